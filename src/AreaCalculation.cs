/*
 * Holds two ribbon commands. CmdAreaCalculation calls InitShared on the document and then shows
 * the calculation dialog modally. CmdHideOtherAreasAndRooms maps area plan views to one chosen
 * area each, either from the active view or from area plans selected by the user. Then, in one
 * transaction, it hides every other area and every room whose ZoneName differs from that area's
 * number in each plan, and reports how many elements were hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;

using XAreaApp.Areas;

namespace XAreaApp {
    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdAreaCalculation : IExternalCommand {

#pragma warning disable 0618
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            Areas.AreaParameterUtil pUtil = new AreaParameterUtil();
            // InitShared runs before the dialog is built, so an exception it throws ends the
            // command before any window opens.
            pUtil.InitShared(doc);

            // ShowDialog blocks until the user closes the window, and the using block then
            // disposes it.
            using ( var ac = new AreaCalculationUI( doc ) ) {
                ac.ShowDialog();
            }

            return Result.Succeeded;
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdHideOtherAreasAndRooms : IExternalCommand {

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;

            Dictionary<ElementId, Autodesk.Revit.DB.Area> dict = new Dictionary<ElementId, Area>();
            KeyValuePair<ElementId, Autodesk.Revit.DB.Area> pair;
            // The active view is tried first. Only when it yields no area are the selected plan
            // views scanned, so selected plans are ignored whenever the active area plan resolves.
            // Example: the active view is a floor plan and three area plans are selected, two
            // named after an area number, giving two entries.
            if ( GetAreaInCurrentView( uidoc, out pair ) ) {
                dict.Add( pair.Key, pair.Value );
            }
            if ( dict.Count == 0 )
                dict = GetPlansWithAreas( uidoc );
            
            // Filtering on both categories lets one view-scoped collector return the areas and the
            // rooms of each plan.
            List<ElementId> categories = new List<ElementId>(){
                                                                new ElementId( BuiltInCategory.OST_Areas ),
                                                                new ElementId( BuiltInCategory.OST_Rooms )
                                                              };
            ElementMulticategoryFilter filter = new ElementMulticategoryFilter( categories );
            int retVal = 0;
            // All plans are changed in one transaction. Returning Failed inside it skips Commit,
            // so disposing the started transaction rolls back what was hidden in earlier plans
            // too.
            using ( Transaction t = new Transaction( uidoc.Document, "Isolate Zones" ) ) {
                t.Start();
                foreach ( var pl in dict ) {
                    List<ElementId> eleToHide = new List<ElementId>();
                    ViewPlan plan = uidoc.Document.GetElement( pl.Key ) as ViewPlan;
                    Autodesk.Revit.DB.Area area = pl.Value;
                    string zoneName = "";

                    // If the area has no number value, zoneName stays empty and the plan is still
                    // processed. A number that is set but empty skips the plan.
                    Parameter param = area.get_Parameter( BuiltInParameter.ROOM_NUMBER );
                    if ( param != null && param.HasValue ) {
                        zoneName = param.AsString();
                        if ( string.IsNullOrEmpty( zoneName ) )
                            continue;
                    }
                    // Giving the view id limits the collector to elements shown in that plan, so
                    // other plans and levels are untouched.
                    FilteredElementCollector collector = new FilteredElementCollector( uidoc.Document, plan.Id );
                    collector = collector.WhereElementIsNotElementType().WherePasses( filter );
                    if ( !collector.Any() )
                        continue;
                    foreach ( Element ele in collector ) {

                        // The chosen area itself always stays visible.
                        if ( ele.Id == area.Id ) continue;
                        Autodesk.Revit.DB.Architecture.Room room = ele as Autodesk.Revit.DB.Architecture.Room;
                        if ( room != null ) {
                            // The first room without a ZoneName parameter stops the whole command
                            // with an error.
                            Parameter roomZoneName = room.LookupParameter( "ZoneName" );
                            if ( roomZoneName == null ) {
                                TaskDialog.Show( "Error", "Parameter ZoneName does not exist on Rooms" );
                                return Result.Failed;
                            }
                            string zone = roomZoneName.AsString();
                            // Plain string equality, so case differs count as a mismatch, and a
                            // room with no ZoneName value is hidden. Example: area number "A1"
                            // keeps rooms with ZoneName "A1" and hides those with "a1" or "B2".
                            if (zone != zoneName) eleToHide.Add( room.Id );
                        } else {
                            eleToHide.Add( ele.Id );
                        }
                    }
                    if ( eleToHide.Count == 0 )
                        continue;
                    plan.HideElements( eleToHide );
                    // The total sums all plans and is shown after the transaction commits.
                    retVal += eleToHide.Count;
                }
                t.Commit();
            }
            System.Windows.Forms.MessageBox.Show( retVal.ToString() + " elements hidden" );
            return Result.Succeeded;
        }

        /// <summary>
        /// Works only when the active view is an area plan. With exactly one selected element that
        /// is an Area, that area is used as selected; with none selected, the area is found by view
        /// name; two or more selected elements give false. The key is always the active view's id.
        /// </summary>
        private bool GetAreaInCurrentView( UIDocument uidoc, out KeyValuePair<ElementId, Autodesk.Revit.DB.Area> pair ) {
            pair = new KeyValuePair<ElementId, Autodesk.Revit.DB.Area>();
            ICollection<ElementId> selection = uidoc.Selection.GetElementIds();
            if ( !( uidoc.ActiveGraphicalView.ViewType == ViewType.AreaPlan ) ) return false;
            if ( selection.Count == 1 ) {
                Element ele = uidoc.Document.GetElement( selection.First() );
                Autodesk.Revit.DB.Area a = ele as Autodesk.Revit.DB.Area;
                if ( a != null ) {
                    pair = new KeyValuePair<ElementId, Area>( uidoc.ActiveGraphicalView.Id, a );
                    return true;
                }
            } else if ( selection.Count == 0 ) {
                Autodesk.Revit.DB.Area a;
                if ( GetAreaFromView( uidoc.ActiveGraphicalView, out a ) ) {
                    pair = new KeyValuePair<ElementId, Autodesk.Revit.DB.Area>( uidoc.ActiveGraphicalView.Id, a );
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Selected elements that are not area plan views are skipped. Plan ids come from the
        /// selection, so each key is added at most once.
        /// </summary>
        private Dictionary<ElementId, Autodesk.Revit.DB.Area> GetPlansWithAreas( UIDocument uidoc ) {
            Dictionary<ElementId, Autodesk.Revit.DB.Area> plans = new Dictionary<ElementId, Autodesk.Revit.DB.Area>();
            ICollection<ElementId> selection = uidoc.Selection.GetElementIds();
            foreach ( ElementId eleId in selection ) {
                ViewPlan plan = uidoc.Document.GetElement( eleId ) as ViewPlan;
                if ( plan != null && plan.ViewType == ViewType.AreaPlan ) {
                    Autodesk.Revit.DB.Area a;
                    if ( GetAreaFromView( plan, out a ) )
                        plans.Add( plan.Id, a );
                }
            }
            return plans;
        }

        /// <summary>
        /// Returns the first area in the view that has a positive area and a number that the view
        /// name ends with. Example: in a view named "Level 1 - B12", areas numbered "12" and "B12"
        /// both match, and whichever the collector yields first is taken.
        /// </summary>
        private bool GetAreaFromView(View view, out Autodesk.Revit.DB.Area area ) {
            area = null;
            // OfClass keeps SpatialElements, the Where then keeps only Areas, and Area > 0 drops
            // those whose computed area is zero.
            IEnumerable< SpatialElement > areas = new FilteredElementCollector( view.Document, view.Id )
                                                .WhereElementIsNotElementType()
                                                .OfCategory( BuiltInCategory.OST_Areas )
                                                .OfClass( typeof( SpatialElement ) )
                                                .Cast< SpatialElement >()
                                                .Where( t => t is Autodesk.Revit.DB.Area )
                                                .Where( t => t.Area > 0 );
            foreach ( SpatialElement sa in areas ) {
                Parameter param = sa.get_Parameter( BuiltInParameter.ROOM_NUMBER );
                if ( param == null ) continue;
                string zoneName = param.AsString();
                if ( zoneName != null && view.Name.EndsWith( zoneName ) ) {
                    area = (Autodesk.Revit.DB.Area)sa;
                    return true;
                }
            }
            return false;
        }

    }

}
