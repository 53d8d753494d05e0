/*
 * Creates temporary debugging elements in a Revit document: text notes, model and detail curves,
 * point markers, adaptive polylines and extruded DirectShapes. Every creator passes the new
 * element's UniqueId to the shared static storage object, and CleanUpDebug later reads those ids
 * back and deletes the elements in one transaction. Most creators take a useTransaction flag. When
 * it is true they start and commit their own Transaction; when it is false the caller must already
 * have a transaction open on the document. Point and polyline markers need families, which are
 * found by name or else built from a template in the application's family template path, loaded
 * into the project and renamed. Named line styles are found or created as subcategories of the
 * Lines category and then assigned to the new curves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SolbeVio.Utilities;

namespace XAreaApp
{
    /// <summary>
    /// All members are static, so the only state kept between calls is the storage field, which
    /// every document shares.
    /// </summary>
    public class XDebugUtils
    {
        /// <summary>
        /// Every creator calls Set with the document and the new element's UniqueId. CleanUpDebug
        /// calls Get and ReSet, so this field is what links the elements created here to their
        /// later removal.
        /// </summary>
        private static XDebugStorageEx storage = new XDebugStorageEx();
        /// <summary>
        /// Tolerance on the summed absolute X and Y of a line's direction, used to tell a vertical
        /// line from one with any horizontal run when choosing a sketch-plane normal.
        /// </summary>
        public const double _eps = 1.0e-9;

        /// <summary>
        /// View types for which CreateDetailCurve returns null without trying to create anything;
        /// ThreeD is included, so detail curves are never attempted in 3D views.
        /// </summary>
        private static List<ViewType> viewTypesNonGrapchical = new List<ViewType>()
        {
            ViewType.CostReport,
            ViewType.ColumnSchedule,
            ViewType.Internal,
            ViewType.LoadsReport,
            ViewType.PanelSchedule,
            ViewType.PresureLossReport,
            ViewType.ProjectBrowser,
            ViewType.Rendering,
            ViewType.Report,
            ViewType.Schedule,
            ViewType.SystemBrowser,
            ViewType.ThreeD,
            ViewType.Undefined,
            ViewType.Walkthrough
        };
        /// <summary>
        /// Deletes every recorded debug element that still exists in doc. It always opens its own
        /// transaction, so it must be called when no other transaction is open on the document.
        /// </summary>
        public static void CleanUpDebug(Document doc)
        {
            // The UniqueIds collected here are the ones the creators below passed to storage.Set.
            IList<string> uids = storage.Get(doc);
            ICollection<ElementId> ids = new List<ElementId>();

            foreach (string uid in uids)
            {
                // Looking up an element by its UniqueId string gives null once that element is
                // gone, for example after the user deleted it or undid its creation, so stale ids
                // are skipped rather than passed to Delete.
                var elem = doc.GetElement(uid);
                if(elem == null) continue;
                if(!elem.IsValidObject) continue;
                ids.Add(elem.Id);
            }
            // When nothing recorded still exists, the method returns before ReSet, so the stored
            // ids are left as they are.
            if(ids.Count == 0) return;
            using (Transaction t = new(doc, "clean"))
            {
                t.Start();
                // All surviving elements are deleted in a single call, so one transaction covers
                // the whole cleanup and a single undo brings them all back.
                doc.Delete(ids);
                t.Commit();

            }
            // Resetting only after the commit means that the ids stay recorded if Delete or Commit
            // throws.
            storage.ReSet(doc);
        }

        /// <summary>
        /// Returns the material named materialName, creating it first if the name is free. With
        /// useTransaction false, the caller must have an open transaction, because both branches
        /// modify the document. Transparency is a percentage from 0 (opaque) to 100.
        /// </summary>
        public static Material GetOrCreateMaterial(Document doc, Color color, string materialName, bool useTransaction, int transparency = 0)
        {
            // The LINQ query is deferred. It runs only in the else branch below, where the name is
            // known to be in use.
            var ps = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().Where(t => t.Name == materialName);
            using (Transaction t = new(doc, "create"))
            {
                if (useTransaction) t.Start();
                Material m;
                // IsNameUnique is true when no material has this name yet, so that is the case in
                // which a new material is created and given the color.
                if (Material.IsNameUnique(doc, materialName))
                {
                    ElementId id = Material.Create(doc, materialName);
                    m = doc.GetElement(id) as Material;
                    m.Color = color;
                    m.UseRenderAppearanceForShading = false;
                    m.Transparency = transparency;
                }
                else
                {
                    m = ps.Where(t => t.Name == materialName).FirstOrDefault();
                    m.UseRenderAppearanceForShading = false;
                    m.Transparency = transparency;
                }
                // The commit is paired with the conditional Start. With useTransaction false, the
                // Transaction object is disposed without ever being started.
                if (useTransaction) t.Commit();
                return m;
            }
        }

        private static GraphicsStyle GetGraphicStyle(Document doc)
        {
            var graphicStylesCollector = new FilteredElementCollector(doc);
            graphicStylesCollector.OfClass(typeof(GraphicsStyle));
            var graphicStyle = graphicStylesCollector.Cast<GraphicsStyle>().FirstOrDefault(gs =>
            {
                return gs.Name.Equals("Walls");
            });
            return graphicStyle;
        }
        /// <summary>
        /// Places one text note per element id in view, reading the id's ToString. Notes go at the
        /// element's location point or, failing that, at the centre of its bounding box in that
        /// view. Returns null for an unlocked 3D view, because Revit only accepts text notes in 3D
        /// views that are locked.
        /// </summary>
        public static List<TextNote> CreateTextElementIDs(View view, ICollection<ElementId> selectedIds, bool useTransaction, TextNoteOptions tno = null)
        {
            if (view is View3D)
            {
                View3D view3D = view as View3D;
                if (!view3D.IsLocked) return null;
            }
            var doc = view.Document;
            // When no options are given, the notes use the document's default text note type,
            // centred horizontally on the point.
            if (tno == null)
            {
                tno = new TextNoteOptions();
                ElementId typeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                tno.HorizontalAlignment = HorizontalTextAlignment.Center;
                tno.TypeId = typeId;
            }
            var textNotes = new List<TextNote>();
            using (Transaction t = new(doc, "TagElementId"))
            {
                if (useTransaction) t.Start();
                foreach (ElementId id in selectedIds)
                {
                    Element e = doc.GetElement(id);
                    // Point-based elements have a LocationPoint. Line-based elements and others
                    // fall through to the bounding-box branch.
                    LocationPoint lp = e.Location as LocationPoint;
                    XYZ pp = null;
                    if (lp != null)
                    {
                        pp = lp.Point;
                    }
                    else
                    {
                        // The centre is Min plus half the diagonal. For Min (0,0,0) and Max
                        // (4,2,0), size is (4,2,0) and the note goes at (2,1,0).
                        var bb = e.get_BoundingBox(view);
                        XYZ size = bb.Max - bb.Min;
                        pp = bb.Min + size / 2;
                    }
                    TextNote tn = TextNote.Create(doc, view.Id, pp, id.ToString(), tno);
                    textNotes.Add(tn);
                    // Each note is recorded as soon as it is created, so notes made before a later
                    // failure in this loop are still found by CleanUpDebug.
                    storage.Set(doc, tn.UniqueId);
                }
                if (useTransaction) t.Commit();
            }
            return textNotes;
        }
        /// <summary>
        /// Places one text note with arbitrary text at point. It uses the same 3D-lock rule and
        /// default options as CreateTextElementIDs and records the note for cleanup.
        /// </summary>
        public static TextNote CreateText(View view, XYZ point, string text, bool useTransaction, TextNoteOptions tno = null)
        {
            TextNote tn = null;
            if (view is View3D)
            {
                View3D view3D = view as View3D;
                if (!view3D.IsLocked) return null;
            }
            var doc = view.Document;
            if (tno == null)
            {
                tno = new TextNoteOptions();
                ElementId typeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                tno.HorizontalAlignment = HorizontalTextAlignment.Center;
                tno.TypeId = typeId;
            }
            using (Transaction t = new(doc, "TagElementId"))
            {
                if (useTransaction) t.Start();
                tn = TextNote.Create(doc, view.Id, point, text, tno);
                storage.Set(doc, tn.UniqueId);
                if (useTransaction) t.Commit();
            }
            return tn;
        }

        /// <summary>
        /// Returns the text note type named typeName, or duplicates the first text note type in the
        /// document under that name and restyles the copy. It has no transaction flag, so creating
        /// the type needs a transaction the caller has already opened.
        /// </summary>
        public static TextNoteType GetOrCreateTextNoteType(Document doc, string typeName, string fontName = "Arial", double textSize = 5)
        {
            List<TextNoteType> tts = new FilteredElementCollector(doc).WhereElementIsElementType().OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            // The existing type is returned only when exactly one type carries the name. In that
            // case none of the style settings below are applied to it.
            if (tts.Where(t => t.Name == typeName).Count() == 1) return tts.First(t => t.Name == typeName);
            var tt = tts.First().Duplicate(typeName) as TextNoteType;
            // TEXT_BOX_VISIBLE is written three times below; the last write wins, so the new type
            // ends with the value 0.
            tt.get_Parameter(BuiltInParameter.TEXT_BOX_VISIBLE).Set(1);
            tt.get_Parameter(BuiltInParameter.LINE_COLOR).Set(0);
            tt.get_Parameter(BuiltInParameter.LINE_PEN).Set(0);
            tt.get_Parameter(BuiltInParameter.TEXT_BACKGROUND).Set(0);
            tt.get_Parameter(BuiltInParameter.TEXT_BOX_VISIBLE).Set(1);
            tt.get_Parameter(BuiltInParameter.TEXT_BOX_VISIBLE).Set(0);

            tt.get_Parameter(BuiltInParameter.TEXT_FONT).SetValueString(fontName);
            // textSize is taken in the document's display length unit. If lengths display in
            // millimetres, the default 5 becomes 5 / 304.8 ≈ 0.0164 internal feet.
            var utype = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
            var size = UnitUtils.ConvertToInternalUnits(textSize, utype);
            tt.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(size);
            tt.get_Parameter(BuiltInParameter.FILL_PATTERN_BACKGROUND).Set(0);
            tt.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD).Set(1);
            return tt;
        }

        /// <summary>
        /// Converts every Line segment of every loop into its own model line through the
        /// single-curve overload. Arcs and other curve types are skipped. With useTransaction true,
        /// each segment gets its own transaction and sketch plane.
        /// </summary>
        public static List<ModelLine> CreateModelLine(Document doc, IList<CurveLoop> loops, bool useTransaction, string lineTypeName = "", Color color = null, int lineWeight = 1)
        {
            var modelLines = new List<ModelLine>();
            foreach (var loop in loops)
            {
                foreach (var cl in loop)
                {
                    if (cl is not Line) continue;
                    var line = cl as Line;
                    var ml = CreateModelLine(doc, line, useTransaction, lineTypeName, color, lineWeight);
                    if (ml != null) modelLines.Add(ml);
                }
            }
            return modelLines;
        }
        /// <summary>
        /// Same as the overload above, for one CurveLoop; only Line segments produce model lines.
        /// </summary>
        public static List<ModelLine> CreateModelLine(Document doc, CurveLoop loop, bool useTransaction, string lineTypeName = "", Color color = null, int lineWeight = 1)
        {
            var modelLines = new List<ModelLine>();
            foreach (var cl in loop)
            {
                if (cl is not Line) continue;
                var line = cl as Line;
                var ml = CreateModelLine(doc, line, useTransaction, lineTypeName, color, lineWeight);
                if (ml != null) modelLines.Add(ml);
            }
            return modelLines;
        }
        /// <summary>
        /// Same per-segment conversion for a plain list of curves; segments that are not Line are
        /// skipped and short ones yield no entry.
        /// </summary>
        public static List<ModelLine> CreateModelLine(Document doc, List<Curve> loop, bool useTransaction, string lineTypeName = "", Color color = null, int lineWeight = 1)
        {
            var modelLines = new List<ModelLine>();
            foreach (var cl in loop)
            {
                if (cl is not Line) continue;
                var line = cl as Line;
                var ml = CreateModelLine(doc, line, useTransaction, lineTypeName, color, lineWeight);
                if (ml != null) modelLines.Add(ml);
            }
            return modelLines;
        }
        /// <summary>
        /// Same conversion for nested curve lists. The collected lines are not returned, so callers
        /// only get the side effect and the recorded ids.
        /// </summary>
        public static void CreateModelLine(Document doc, List<List<Curve>> loop, bool useTransaction, string lineTypeName = "", Color color = null, int lineWeight = 1)
        {
            var modelLines = new List<ModelLine>();
            foreach (var lo in loop)
            {
                foreach (var cl in lo)
                {
                    if (cl is not Line) continue;
                    var line = cl as Line;
                    var ml = CreateModelLine(doc, line, useTransaction, lineTypeName, color, lineWeight);
                    if (ml != null) modelLines.Add(ml);
                }
            }
        }
        /// <summary>
        /// Draws curve on the view's own sketch plane, so the curve has to lie in that plane for
        /// creation to succeed. Returns null for curves shorter than the application's
        /// ShortCurveTolerance.
        /// </summary>
        public static ModelCurve CreateModelCurve(ViewPlan view, Curve line, bool useTransaction, string lineStyleName = "", Color color = null, int lineWeight = 1)
        {
            Document doc = view.Document;
            XYZ p1 = line.GetEndPoint(0);
            XYZ p2 = line.GetEndPoint(1);
            if (p1.DistanceTo(p2) < doc.Application.ShortCurveTolerance) return null;
            // A Line is rebuilt from its endpoints. An Arc is rebuilt through its endpoints and
            // its normalised midpoint (parameter 0.5). Other curve types are passed on unchanged.
            if (line is Line) line = Line.CreateBound(p1, p2);
            else if (line is Arc) line = Arc.Create(p1, p2, line.Evaluate(0.5, true));
            ModelCurve mc = null;
            using (Transaction t = new(doc, "debug_line"))
            {
                if (useTransaction) t.Start();
                mc = doc.IsFamilyDocument ? doc.FamilyCreate.NewModelCurve(line, view.SketchPlane) : doc.Create.NewModelCurve(line, view.SketchPlane);
                if (!String.IsNullOrEmpty(lineStyleName))
                {
                    // If the curve already offers a style named "<Invisible lines>", that style is
                    // applied and lineStyleName is not used. Otherwise the named subcategory is
                    // found or created and then applied.
                    if (!SetLinestyle(mc, "<Invisible lines>")) SetLineStyle(mc, BuiltInCategory.OST_Lines, lineStyleName, color, lineWeight);
                }
                storage.Set(doc, mc.UniqueId);
                // HasStarted is true only when this method called Start, so a transaction that the
                // caller owns is never committed here.
                if (t.HasStarted()) t.Commit();
            }
            return mc as ModelLine;
        }
        public static List<ModelCurve> CreateModelCurve(ViewPlan view, List<Curve> curves, bool useTransaction, string lineStyleName = "", Color color = null, int lineWeight = 1)
        {
            List<ModelCurve> mCurves = new List<ModelCurve>();
            foreach (Curve curve in curves)
            {
                var mc = CreateModelCurve(view, curve, useTransaction, lineStyleName, color, lineWeight);
                if (mc != null) mCurves.Add(mc);
            }
            return mCurves;
        }
        /// <summary>
        /// Assigns the first allowed line style of dc whose name matches exactly, returning true;
        /// returns false when no allowed style has that name. The caller must have a transaction
        /// open.
        /// </summary>
        public static bool SetLinestyle(CurveElement dc, string name)
        {
            ICollection<ElementId> Ids = dc.GetLineStyleIds();
            foreach (var ie in Ids)
            {
                Element ee = dc.Document.GetElement(ie);
                if (ee.Name == name)
                {
                    dc.LineStyle = ee;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Draws the straight chord between the curve's endpoints as a model line, on a new sketch
        /// plane that contains the line. Returns null for segments shorter than
        /// ShortCurveTolerance.
        /// </summary>
        public static ModelLine CreateModelLine(Document doc, Curve line, bool useTransaction, string lineStyleName = "", Color color = null, int lineWeight = 1)
        {
            XYZ p1 = line.GetEndPoint(0);
            XYZ p2 = line.GetEndPoint(1);
            if (p1.DistanceTo(p2) < doc.Application.ShortCurveTolerance) return null;
            // Any curve type becomes a straight line here. An arc therefore turns into the chord
            // between its two ends.
            line = Line.CreateBound(p1, p2);

            XYZ lineVector = p2 - p1;
            // The summed absolute X and Y run is zero only for a vertical line. Crossing such a
            // line with BasisZ would give a zero vector that cannot be normalised.
            double xySum = Math.Abs(lineVector.X) + Math.Abs(lineVector.Y);

            // For a line from (0,0,0) to (3,4,0) the run is 7, so BasisZ is used and the normal is
            // (3,4,0)×Z normalised = (0.8,-0.6,0). For a vertical line from (0,0,0) to (0,0,5),
            // BasisY is used and the normal is (-1,0,0).
            XYZ vector1 = xySum > _eps ? XYZ.BasisZ : XYZ.BasisY;
            XYZ vector2 = lineVector.CrossProduct(vector1).Normalize();

            // The plane passes through p1, and its normal is perpendicular to the line, so the
            // line lies in the plane as NewModelCurve requires.
            Plane geomPlane = Plane.CreateByNormalAndOrigin(vector2, p1);

            ModelCurve mc = null;

            using (Transaction t = new Transaction(doc, "debug_line"))
            {
                if (useTransaction) t.Start();
                // A new sketch plane is made for every call. Only the curve's UniqueId is
                // recorded, not the plane's.
                SketchPlane sp = SketchPlane.Create(doc, geomPlane);
                mc = doc.IsFamilyDocument ? doc.FamilyCreate.NewModelCurve(line, sp) : doc.Create.NewModelCurve(line, sp);
                // SetLineStyle uses a SubTransaction, so it only works while a transaction is
                // active. In this method that is the one started here or the caller's.
                if (!String.IsNullOrEmpty(lineStyleName)) SetLineStyle(mc, BuiltInCategory.OST_Lines, lineStyleName, color, lineWeight);
                storage.Set(doc, mc.UniqueId);
                if (t.HasStarted()) t.Commit();
            }
            return mc as ModelLine;
        }

        /// <summary>
        /// Builds a NURBS curve through points with every weight equal to 1 and draws it as a model
        /// curve on a plane through its start point. The normal is taken from BasisZ of the
        /// derivatives at parameter 0. Unlike the line creators, it always uses the project
        /// creation API.
        /// </summary>
        public static ModelCurve CreateNurbSpline(Document doc, List<XYZ> points, bool useTransaction, string lineStyleName = "", Color color = null, int lineWeight = 1)
        {
            ModelCurve modelCurve;
            List<double> weights = new List<double>();
            for (int i = 0; i < points.Count; i++) weights.Add(1); //'set weight equal to 1 for each point

            // The weights list has one entry per point, as CreateCurve expects matching counts.
            NurbSpline nurbSpline = NurbSpline.CreateCurve(points, weights) as NurbSpline;
            XYZ startPoint = nurbSpline.GetEndPoint(0);
            XYZ normal = nurbSpline.ComputeDerivatives(0, true).BasisZ.Normalize();
            using (Transaction t = new Transaction(doc))
            {
                if (useTransaction) t.Start("CreateNurbSpline");
                SketchPlane sp = SketchPlane.Create(doc,
                                                    Autodesk.Revit.DB.Plane.CreateByNormalAndOrigin(normal, startPoint));
                modelCurve = doc.Create.NewModelCurve(nurbSpline, sp);
                if (!String.IsNullOrEmpty(lineStyleName)) SetLineStyle(modelCurve, BuiltInCategory.OST_Lines, lineStyleName, color, lineWeight);
                storage.Set(doc, modelCurve.UniqueId);
                if (useTransaction) t.Commit();
            }
            return modelCurve;
        }
        /// <summary>
        /// Creates a view-specific detail curve. Returns null for the listed non-graphical view
        /// types, for curves shorter than ShortCurveTolerance, or if Revit rejects the curve.
        /// Styling happens after the commit, through SetCurveLineStyle.
        /// </summary>
        public static DetailCurve CreateDetailCurve(View view, Curve curve, bool useTransaction, string lineStyleName = "", Color color = null, int lineWeight = 1)
        {
            if (viewTypesNonGrapchical.Contains(view.ViewType)) return null;
            Document doc = view.Document;
            if (curve.Length < doc.Application.ShortCurveTolerance) return null;
            DetailCurve dc = null;
            using (Transaction t = new(doc, "debug_line"))
            {
                if (useTransaction) t.Start();
                try
                {
                    // Family documents need the FamilyCreate API and project documents the Create
                    // API; calling the wrong one fails.
                    dc = doc.IsFamilyDocument ? doc.FamilyCreate.NewDetailCurve(view, curve) : doc.Create.NewDetailCurve(view, curve);
                }
                catch
                {
                    // On failure, only a transaction started here is rolled back. With
                    // useTransaction false, the caller's transaction stays open and the method
                    // just returns null.
                    if (t.HasStarted()) t.RollBack();
                    return null;
                }
                storage.Set(doc, dc.UniqueId);
                if (t.HasStarted()) t.Commit();
            }
            // The style is applied after this method's own commit, in separate transactions when
            // useTransaction is true. Otherwise it joins the caller's transaction.
            SetCurveLineStyle(dc, lineStyleName, color, lineWeight, useTransaction);
            return dc;
        }
        /// <summary>
        /// Creates one detail curve per loop segment of any curve type, dropping segments that the
        /// single-curve overload rejects.
        /// </summary>
        public static List<DetailCurve> CreateDetailCurve(View view, CurveLoop loop, bool useTransaction, string lineStyleName = "", Color color = null, int lineWeight = 1)
        {
            var detailCurves = new List<DetailCurve>();
            foreach (var cl in loop)
            {
                var dc = CreateDetailCurve(view, cl, useTransaction, lineStyleName, color, lineWeight);
                if (dc != null) detailCurves.Add(dc);
            }
            return detailCurves;
        }
        /// <summary>
        /// Places the annotation point-marker family at point in view. It fills Comments and, when
        /// the family has parameters named X and Y, stores the point's coordinates there. The ?.
        /// calls skip any parameter the family lacks.
        /// </summary>
        public static void CreatePoint(View view, XYZ point, bool useTransaction, string comments = "")
        {
            // The symbol may have to be created and loaded first; see GetOrCreateDetailPointFamily
            // and LoadFamily for how that behaves inside or outside an open transaction.
            FamilySymbol symbol = GetOrCreateDetailPointFamily(view.Document, useTransaction);
            using (Transaction t = new Transaction(view.Document, "point"))
            {
                if (useTransaction) t.Start();
                FamilyInstance fi = view.Document.Create.NewFamilyInstance(point, symbol, view);
                // Regeneration runs only when this method owns the transaction; inside a caller's
                // transaction the instance parameters are set without it.
                if (useTransaction) view.Document.Regenerate();
                fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comments);
                fi.LookupParameter("X")?.Set(point.X);
                fi.LookupParameter("Y")?.Set(point.Y);
                storage.Set(view.Document, fi.UniqueId);
                if (useTransaction) t.Commit();
            }
        }
        /// <summary>
        /// Places a model point-marker instance of the family called name at point and records it
        /// for cleanup. The marker's Comments parameter is set to comments when it exists.
        /// </summary>
        public static FamilyInstance CreatePoint(Document doc, XYZ point, string name, bool useTransaction, string comments = "")
        {
            FamilySymbol symbol = GetOrCreateModelPointFamily(doc, name, useTransaction);
            // A symbol that is no longer valid, for example after its family was removed, triggers
            // a second lookup or build.
            if (!symbol.IsValidObject)
            {
                symbol = GetOrCreateModelPointFamily(doc, name, useTransaction);
            }
            FamilyInstance fi = null;
            using (Transaction t = new Transaction(doc, "point"))
            {
                // The failure preprocessor is attached only when this method starts the
                // transaction. A caller's transaction keeps its own failure handling.
                if (useTransaction)
                {
                    t.Start();
                    FailureHandlingOptions options = t.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new IgnoreDuplicateInstance());
                    t.SetFailureHandlingOptions(options);
                }
                fi = doc.Create.NewFamilyInstance(point, symbol, Autodesk.Revit.DB.Structure.StructuralType.UnknownFraming);
                // Regeneration runs before the parameter is written, so the new instance's
                // parameters are set only after the document has been updated.
                doc.Regenerate();
                fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comments);
                storage.Set(doc, fi.UniqueId);
                if (useTransaction) t.Commit();
            }
            return fi;
        }
        public static FamilyInstance CreateTripod(UIDocument uidoc, Face face, XYZ point, bool useTransaction, string comments = "")
        {
            Document doc = uidoc.Document;
            FamilySymbol symbol = null;
            if (symbol == null) return null;
            FamilyInstance fi = null;
            using (Transaction t = new Transaction(doc, "point"))
            {
                if (useTransaction)
                {
                    t.Start();
                    FailureHandlingOptions options = t.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new IgnoreDuplicateInstance());
                    t.SetFailureHandlingOptions(options);
                }
                fi = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(doc, symbol);
                doc.Regenerate();
                IList<ElementId> placePointIds = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(fi);
                ReferencePoint refPoint = doc.GetElement(placePointIds[0]) as ReferencePoint;
                Transform trans = Transform.Identity;
                trans.Origin = point;
                refPoint.SetCoordinateSystem(trans);
                storage.Set(doc, fi.UniqueId);
                if (useTransaction) t.Commit();
            }
            return fi;
        }
        private static bool GetExistingFamily(Document docProject, string familyName, out FamilySymbol symbol)
        {
            Family f = null;
            symbol = null;
            List<Family> existingFamilies = new FilteredElementCollector(docProject).OfClass(typeof(Family)).Cast<Family>().Where(t => t.Name == familyName).ToList();
            foreach (var existingFamily in existingFamilies)
            {
                if (existingFamily.Name == familyName)
                {
                    f = existingFamily;
                    break;
                }
            }
            if (f != null)
            {
                symbol = docProject.GetElement(f.GetFamilySymbolIds().First()) as FamilySymbol;
                if (symbol.IsValidObject)
                {
                    return true;
                }
            }
            return false;
        }
        private static ReferenceArray CreateReferenceArray(Document docfamily, int vertexCount)
        {
            List<CurveByPoints> curves = new List<CurveByPoints>();
            ReferencePointArray pointsA = new ReferencePointArray();
            for (int i = 0; i < vertexCount; i++)
            {
                var ptRef = docfamily.FamilyCreate.NewReferencePoint(new XYZ(i, 0, 0));
                AdaptiveComponentFamilyUtils.MakeAdaptivePoint(docfamily, ptRef.Id, AdaptivePointType.PlacementPoint);
                pointsA.Append(ptRef);
            }
            for (int i = 0; i < pointsA.Size; i++)
            {
                if (i == 0) continue;
                ReferencePointArray line = new ReferencePointArray();
                line.Append(pointsA[i - 1]);
                line.Append(pointsA[i]);
                CurveByPoints curve = docfamily.FamilyCreate.NewCurveByPoints(line);
                curve.IsReferenceLine = true;
                curves.Add(curve);
            }
            ReferenceArray ra = new ReferenceArray();
            foreach (CurveByPoints curve in curves) ra.Append(curve.GeometryCurve.Reference);
            return ra;
        }
        private static bool GetFamilyTemplate(Document docProject, string templateName, out string famTemplate)
        {
            famTemplate = Path.Combine(docProject.Application.FamilyTemplatePath, "Metric Generic Model Adaptive.rft");
            if (!File.Exists(famTemplate))
            {
                var templatePaths = Directory.GetFiles(docProject.Application.FamilyTemplatePath, "Metric Generic Model Adaptive.rft", SearchOption.AllDirectories);
                if (templatePaths.Count() == 0) return false;
                famTemplate = templatePaths.ElementAt(0);
                return true;
            }
            return true;
        }
        /// <summary>
        /// Places a two-point adaptive polyline instance whose placement points are moved to the
        /// curve's two ends. Only the endpoints are used, so an arc becomes a straight segment.
        /// </summary>
        public static FamilyInstance CreatePolyline(Document doc, Curve line, bool useTransaction, string comments = "")
        {
            // A vertex count of 2 selects, or builds, the family named "debug_polyline_2".
            FamilySymbol symbol = GetOrCreate3DPolylineFamily(doc, 2, useTransaction);
            FamilyInstance fi = null;
            using (Transaction t = new Transaction(doc, "adaptive_line"))
            {
                if (useTransaction)
                {
                    t.Start();
                    FailureHandlingOptions options = t.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new IgnoreDuplicateInstance());
                    t.SetFailureHandlingOptions(options);
                }
                fi = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(doc, symbol);
                IList<ElementId> placePointIds = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(fi);
                // Both placement points are moved before the single Regenerate, which then updates
                // the instance geometry once.
                SetPlacementPoint(doc, line.GetEndPoint(0), placePointIds[0]);
                SetPlacementPoint(doc, line.GetEndPoint(1), placePointIds[1]);
                doc.Regenerate();
                fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comments);
                storage.Set(doc, fi.UniqueId);
                if (useTransaction) t.Commit();
            }
            return fi;
        }
        /// <summary>
        /// Draws a chain of curves as one adaptive polyline with curves.Count + 1 vertices; for 3
        /// curves that is the "debug_polyline_4" family.
        /// </summary>
        public static FamilyInstance CreatePolyline(Document doc, List<Curve> curves, bool useTransaction, string comments = "")
        {
            FamilySymbol symbol = GetOrCreate3DPolylineFamily(doc, curves.Count + 1, useTransaction);
            FamilyInstance fi = null;
            using (Transaction t = new Transaction(doc, "adaptive_point"))
            {
                if (useTransaction)
                {
                    t.Start();
                    FailureHandlingOptions options = t.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new IgnoreDuplicateInstance());
                    t.SetFailureHandlingOptions(options);
                }
                fi = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(doc, symbol);
                // Regeneration before reading the placement point ids makes sure the new
                // instance's points exist.
                doc.Regenerate();
                IList<ElementId> placePointIds = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(fi);
                for (int i = 0; i < placePointIds.Count; i++)
                {
                    // Curve i sets points i and i+1, so neighbouring curves share a point and the
                    // later curve's start overwrites the earlier curve's end. With 2 curves: c0
                    // sets p0 and p1, c1 sets p1 again and p2. The last index only gets a value
                    // from the curve before it.
                    if (i < placePointIds.Count - 1)
                    {
                        SetPlacementPoint(doc, curves[i].GetEndPoint(0), placePointIds[i]);
                        SetPlacementPoint(doc, curves[i].GetEndPoint(1), placePointIds[i + 1]);
                    }
                }
                fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comments);
                storage.Set(doc, fi.UniqueId);
                if (useTransaction) t.Commit();
            }
            return fi;
        }
        /// <summary>
        /// Same as the list overload for a CurveLoop. A closed loop of n curves gives n+1 placement
        /// points, with the last one placed at the first curve's start.
        /// </summary>
        public static FamilyInstance CreatePolyline(Document doc, CurveLoop curves, bool useTransaction, string comments = "")
        {
            FamilySymbol symbol = GetOrCreate3DPolylineFamily(doc, curves.Count() + 1, useTransaction);
            FamilyInstance fi = null;
            using (Transaction t = new Transaction(doc, "adaptive_point"))
            {
                if (useTransaction)
                {
                    t.Start();
                    FailureHandlingOptions options = t.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new IgnoreDuplicateInstance());
                    t.SetFailureHandlingOptions(options);
                }
                fi = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(doc, symbol);
                doc.Regenerate();
                IList<ElementId> placePointIds = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(fi);
                for (int i = 0; i < placePointIds.Count; i++)
                {
                    if (i < placePointIds.Count - 1)
                    {
                        SetPlacementPoint(doc, curves.ElementAt(i).GetEndPoint(0), placePointIds[i]);
                        SetPlacementPoint(doc, curves.ElementAt(i).GetEndPoint(1), placePointIds[i + 1]);
                    }
                }
                fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comments);
                storage.Set(doc, fi.UniqueId);
                if (useTransaction) t.Commit();
            }
            return fi;
        }
        /// <summary>
        /// Places an adaptive polyline with one vertex per point, moving placement point i to
        /// points[i]. points.Count selects the family, so the two lists are the same length.
        /// </summary>
        public static FamilyInstance CreatePolyline(Document doc, List<XYZ> points, bool useTransaction, string comments = "")
        {
            FamilySymbol symbol = GetOrCreate3DPolylineFamily(doc, points.Count, useTransaction);
            FamilyInstance fi = null;
            using (Transaction t = new Transaction(doc, "polyline"))
            {
                if (useTransaction)
                {
                    t.Start();
                    FailureHandlingOptions options = t.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new IgnoreDuplicateInstance());
                    t.SetFailureHandlingOptions(options);
                }
                fi = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(doc, symbol);
                doc.Regenerate();
                IList<ElementId> placePointIds = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(fi);
                for (int i = 0; i < placePointIds.Count; i++)
                {
                    SetPlacementPoint(doc, points[i], placePointIds[i]);
                }
                fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comments);
                storage.Set(doc, fi.UniqueId);
                if (useTransaction) t.Commit();
            }
            return fi;
        }
        /// <summary>
        /// Returns the first symbol of the annotation family "debug_point_detail", or builds that
        /// family from the generic annotation template. The marker drawn is a circle with two
        /// crossing diagonals. Returns null when the template cannot be found or has no sheet view
        /// to draw on.
        /// </summary>
        private static FamilySymbol GetOrCreateDetailPointFamily(Document docProject, bool useTransaction = true)
        {
            string familyName = "debug_point_detail";
            List<FamilySymbol> symbolsInSession = new FilteredElementCollector(docProject)
                     .OfCategoryId(new ElementId(BuiltInCategory.OST_GenericAnnotation))
                     .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(t => t.FamilyName == familyName).ToList();

            if (symbolsInSession.Count > 0)
            {
                if (symbolsInSession.First().IsValidObject)
                {
                    return symbolsInSession.First();
                }
            }

            // The template is looked for first in the Annotations folder and then anywhere below
            // the template path. The first file found by the recursive search is used.
            string templatPath = Path.Combine(docProject.Application.FamilyTemplatePath, "Annotations", "Metric Generic Annotation.rft");

            if (!File.Exists(templatPath))
            {
                var templatePaths = Directory.GetFiles(docProject.Application.FamilyTemplatePath, "Metric Generic Annotation.rft", SearchOption.AllDirectories);
                if (templatePaths.Count() == 0) return null;
                templatPath = templatePaths.ElementAt(0);
            }
            var docfamily = docProject.Application.NewFamilyDocument(templatPath);

            // The size comes from the family document's own display units. In millimetres, 5
            // becomes about 0.0164 ft for the circle radius, and each diagonal runs from
            // (-1.5·size, -1.5·size) to (1.5·size, 1.5·size).
            ForgeTypeId utype = docfamily.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
            double size = UnitUtils.ConvertToInternalUnits(5, utype);
            double scale = 1.5;
            Curve arc = Arc.Create(XYZ.Zero, size, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY);
            Line l1 = Line.CreateBound(new XYZ(size * -scale, size * -scale, 0), new XYZ(size * scale, size * scale, 0));
            Line l2 = Line.CreateBound(new XYZ(size * -scale, size * scale, 0), new XYZ(size * scale, size * -scale, 0));

            using (Transaction t = new Transaction(docfamily, "curve"))
            {
                t.Start();
                FilteredElementCollector txts = new FilteredElementCollector(docfamily).WhereElementIsNotElementType().OfClass(typeof(TextNote));
                // Text notes that the template already contains are deleted, so only the circle
                // and cross remain in the loaded family.
                if (txts.Count() > 0)
                {
                    docfamily.Delete(txts.ToElementIds());
                }
                FilteredElementCollector views = new FilteredElementCollector(docfamily).OfClass(typeof(ViewSheet));
                if (views.Count() == 0)
                {
                    t.RollBack();
                    docfamily.Close(false);
                    return null;
                }
                ViewSheet view = views.FirstElement() as ViewSheet;
                docfamily.FamilyCreate.NewDetailCurve(view, arc);
                docfamily.FamilyCreate.NewDetailCurve(view, l1);
                docfamily.FamilyCreate.NewDetailCurve(view, l2);
                t.Commit();
            }

            // The family document is closed only after loading; LoadFamily chooses between a
            // direct load and a copy, depending on whether the project already has a transaction
            // open.
            Family f = LoadFamily(docProject, docfamily);
            docfamily.Close(false);
            var symbols = f.GetFamilySymbolIds();
            FamilySymbol symbol = docProject.GetElement(symbols.First()) as FamilySymbol;
            // The rename happens in the project document. Without useTransaction the caller's open
            // transaction covers it.
            using (Transaction t = new Transaction(docProject, "name"))
            {
                if (useTransaction) t.Start();
                f.Name = familyName;
                symbol.Name = familyName;
                if (useTransaction) t.Commit();
            }
            return symbol;
        }
        /// <summary>
        /// Returns the first symbol of the family called familyName, or builds a generic model
        /// family with a horizontal circle and cross and loads it. The symbol is activated before
        /// it is returned, as Revit requires before instances can be placed.
        /// </summary>
        private static FamilySymbol GetOrCreateModelPointFamily(Document docProject, string familyName, bool useTransaction = true)
        {
            Family f = null;
            FamilySymbol symbol = null;

            List<Family> existingFamilies = new FilteredElementCollector(docProject).OfClass(typeof(Family)).Cast<Family>().Where(t => t.Name == familyName).ToList();
            foreach (var existingFamily in existingFamilies)
            {
                if (existingFamily.Name == familyName)
                {
                    f = existingFamily;
                    break;
                }
            }
            if (f != null)
            {
                symbol = docProject.GetElement(f.GetFamilySymbolIds().First()) as FamilySymbol;
                if (symbol.IsValidObject)
                {
                    return symbol;
                }
            }

            string templatPath = Path.Combine(docProject.Application.FamilyTemplatePath, "Metric Generic Model.rft");

            if (!File.Exists(templatPath))
            {
                var templatePaths = Directory.GetFiles(docProject.Application.FamilyTemplatePath, "Metric Generic Model.rft", SearchOption.AllDirectories);
                if (templatePaths.Count() == 0) return null;
                templatPath = templatePaths.ElementAt(0);
            }
            var utype = docProject.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
            // The marker size comes from the project's display units: 40 units scaled by 4 gives a
            // circle of radius 160 units. In millimetres that is 160 / 304.8 ≈ 0.525 ft, and the
            // diagonals span ±160 units on both X and Y.
            double size = UnitUtils.ConvertToInternalUnits(40, utype);
            double scale = 4;
            var docfamily = docProject.Application.NewFamilyDocument(templatPath);
            Curve arc = Arc.Create(XYZ.Zero, size * scale, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY);
            Line l1 = Line.CreateBound(new XYZ(size * -scale, size * -scale, 0), new XYZ(size * scale, size * scale, 0));
            Line l2 = Line.CreateBound(new XYZ(size * -scale, size * scale, 0), new XYZ(size * scale, size * -scale, 0));

            using (Transaction t = new Transaction(docfamily, "create_debug_family"))
            {
                t.Start();
                // Only sketch planes whose normal is almost +Z are used, so the circle and cross
                // lie flat. The first such plane in collector order is chosen.
                List<SketchPlane> sketchPlanes = new FilteredElementCollector(docfamily).OfClass(typeof(SketchPlane)).Cast<SketchPlane>().Where(s => s.GetPlane().Normal.IsAlmostEqualTo(XYZ.BasisZ)).ToList();
                if (sketchPlanes.Count() == 0)
                {
                    if (useTransaction) t.RollBack();
                    return null;
                }
                SketchPlane sepDesign = sketchPlanes.First();
                docfamily.FamilyCreate.NewModelCurve(arc, sepDesign);
                docfamily.FamilyCreate.NewModelCurve(l1, sepDesign);
                docfamily.FamilyCreate.NewModelCurve(l2, sepDesign);
                t.Commit();
            }

            // Loading must follow the family transaction's commit; otherwise the curves drawn
            // above would not be in the loaded family.
            f = LoadFamily(docProject, docfamily);
            docfamily.Close(false);
            var symbols = f.GetFamilySymbolIds();
            symbol = docProject.GetElement(symbols.First()) as FamilySymbol;
            using (Transaction t = new Transaction(docProject, "create_debug_symbol"))
            {
                if (useTransaction) t.Start();
                if (f != null) f.Name = familyName;
                symbol.Name = familyName;
                // An inactive symbol cannot be placed, so activation happens here inside the same
                // transaction as the rename.
                if (!symbol.IsActive) symbol.Activate();
                if (useTransaction) t.Commit();
            }
            return symbol;
        }
        /// <summary>
        /// Returns the symbol of the adaptive family "debug_polyline_" + vertexCount, building it
        /// when missing. Each vertex count gets its own family, so a 3-point and a 5-point polyline
        /// use different families.
        /// </summary>
        private static FamilySymbol GetOrCreate3DPolylineFamily(Document docProject, int vertexCount, bool useTransaction = true)
        {
            string familyName = "debug_polyline_" + vertexCount.ToString();
            Family f = null;
            FamilySymbol symbol = null;
            List<Family> existingFamilies = new FilteredElementCollector(docProject).OfClass(typeof(Family)).Cast<Family>().Where(t => t.Name == familyName).ToList();
            foreach (var existingFamily in existingFamilies)
            {
                if (existingFamily.Name == familyName)
                {
                    f = existingFamily;
                    break;
                }
            }
            if (f != null)
            {
                symbol = docProject.GetElement(f.GetFamilySymbolIds().First()) as FamilySymbol;
                if (symbol.IsValidObject)
                {
                    return symbol;
                }
            }

            string templatPath = Path.Combine(docProject.Application.FamilyTemplatePath, "Metric Generic Model Adaptive.rft");

            if (!File.Exists(templatPath))
            {
                var templatePaths = Directory.GetFiles(docProject.Application.FamilyTemplatePath, "Metric Generic Model Adaptive.rft", SearchOption.AllDirectories);
                if (templatePaths.Count() == 0) return null;
                templatPath = templatePaths.ElementAt(0);
            }
            var docfamily = docProject.Application.NewFamilyDocument(templatPath);

            using (Transaction t = new Transaction(docfamily, "create_debug_family"))
            {
                t.Start();
                ReferencePointArray pointsA = new ReferencePointArray();
                // Reference points start at (i,0,0) and are made placement points in this order.
                // Instances later move them to the real coordinates through SetPlacementPoint.
                for (int i = 0; i < vertexCount; i++)
                {
                    var ptRef = docfamily.FamilyCreate.NewReferencePoint(new XYZ(i, 0, 0));
                    AdaptiveComponentFamilyUtils.MakeAdaptivePoint(docfamily, ptRef.Id, AdaptivePointType.PlacementPoint);
                    pointsA.Append(ptRef);
                }

                CurveByPoints polyline = null;
                // Each consecutive pair of points is joined by its own CurveByPoints, giving
                // vertexCount - 1 segments. A count of 1 gives a family with a single point and no
                // curve.
                for (int i = 0; i < pointsA.Size; i++)
                {
                    if (i == 0) continue;
                    else
                    {
                        ReferencePointArray line = new ReferencePointArray();
                        line.Append(pointsA[i - 1]);
                        line.Append(pointsA[i]);

                        polyline = docfamily.FamilyCreate.NewCurveByPoints(line);
                    }
                }

                t.Commit();
            }

            // Loading and the later rename follow the same pattern as the model point family,
            // including activation of the symbol.
            f = LoadFamily(docProject, docfamily);
            docfamily.Close(false);
            var symbols = f.GetFamilySymbolIds();
            symbol = docProject.GetElement(symbols.First()) as FamilySymbol;
            using (Transaction t = new Transaction(docProject, "create_debug_symbol"))
            {
                if (useTransaction) t.Start();
                if (f != null) f.Name = familyName;
                symbol.Name = familyName;
                if (!symbol.IsActive) symbol.Activate();
                if (useTransaction) t.Commit();
            }
            return symbol;
        }

        /// <summary>
        /// Builds a mass family by extruding the loop on the template's first level by height. The
        /// result is saved to the temp folder per index i, not loaded into a project.
        /// </summary>
        public static void GetOrCreateMass(Autodesk.Revit.ApplicationServices.Application app, CurveLoop loop, double height,int i, bool useTransaction = true)
        {
            // The Metric Mass template is looked for directly and then recursively; the method
            // returns without doing anything if it is not found.
            string templatPath = Path.Combine(app.FamilyTemplatePath, "Metric Mass.rft");
            if (!File.Exists(templatPath))
            {
                var templatePaths = Directory.GetFiles(app.FamilyTemplatePath, "Metric Mass.rft", SearchOption.AllDirectories);
                if (templatePaths.Count() == 0) return;
                templatPath = templatePaths.ElementAt(0);
            }

            var docfamily = app.NewFamilyDocument(templatPath);
            Form profile = null;

            using (Transaction t = new Transaction(docfamily, "create_debug_family"))
            {
                t.Start();
                // The profile is sketched on the first level element of the template; the loop's
                // curves have to lie in that level's plane for NewModelCurve to accept them.
                Reference level = (new FilteredElementCollector(docfamily).WhereElementIsNotElementType().OfClass(typeof(Level)).Cast<Level>()).First().GetPlaneReference();
                var ss = SketchPlane.Create(docfamily, level);

                List<ModelCurve> modelCurves = new List<ModelCurve>();
                foreach (Curve curve in loop)
                {
                    var mc = docfamily.FamilyCreate.NewModelCurve(curve, ss);
                    modelCurves.Add(mc);
                }
                ReferenceArray ra = new ReferenceArray();
                foreach (ModelCurve mc in modelCurves) ra.Append(mc.GeometryCurve.Reference);
                // The first argument true asks for a solid form, extruded along +Z from the
                // profile built from the model curves' references.
                profile = docfamily.FamilyCreate.NewExtrusionForm(true, ra, XYZ.BasisZ);
                profile.AreProfilesConstrained = true;
                var p = profile.get_Parameter(BuiltInParameter.FORM_EXTRUSION_DEPTH);
                // The depth is set only when the form exposes the extrusion-depth parameter;
                // otherwise the form keeps the depth Revit chose.
                if (p != null) p.Set(height);
                t.Commit();
            }
            // The index i keeps saved files apart, for example i = 3 gives TempA_3.rfa in the
            // user's temp folder.
            string path = Path.Combine(Path.GetTempPath(), "TempA_"+i.ToString() +".rfa");
            docfamily.SaveAs(path);
            docfamily.Close();
        }
        private static FamilySymbol GetOrCreate3DPolyPipeFamily(Document docProject, int vertexCount, bool useTransaction = true)
        {
            Family f = null;
            string familyName = "debug_polypipe_" + vertexCount.ToString();
            FamilySymbol symbol = null;
            List<Family> existingFamilies = new FilteredElementCollector(docProject).OfClass(typeof(Family)).Cast<Family>().Where(t => t.Name == familyName).ToList();
            foreach (var existingFamily in existingFamilies)
            {
                if (existingFamily.Name == familyName)
                {
                    f = existingFamily;
                    break;
                }
            }
            if (f != null)
            {
                symbol = docProject.GetElement(f.GetFamilySymbolIds().First()) as FamilySymbol;
                if (symbol.IsValidObject)
                {
                    return symbol;
                }
            }

            string templatPath = Path.Combine(docProject.Application.FamilyTemplatePath, "Metric Generic Model Adaptive.rft");

            if (!File.Exists(templatPath))
            {
                var templatePaths = Directory.GetFiles(docProject.Application.FamilyTemplatePath, "Metric Generic Model Adaptive.rft", SearchOption.AllDirectories);
                if (templatePaths.Count() == 0) return null;
                templatPath = templatePaths.ElementAt(0);
            }
            var docfamily = docProject.Application.NewFamilyDocument(templatPath);
            ReferencePointArray pointsA = new ReferencePointArray();
            using (Transaction t = new Transaction(docfamily, "create_debug_family"))
            {
                t.Start();
                for (int i = 0; i < vertexCount; i++)
                {
                    var ptRef = docfamily.FamilyCreate.NewReferencePoint(new XYZ(i, 0, 0));
                    AdaptiveComponentFamilyUtils.MakeAdaptivePoint(docfamily, ptRef.Id, AdaptivePointType.PlacementPoint);
                    pointsA.Append(ptRef);
                }

                for (int i = 0; i < pointsA.Size; i++)
                {
                    if (i == 0) continue;
                    else
                    {
                        ReferencePointArray line = new ReferencePointArray();
                        line.Append(pointsA[i - 1]);
                        line.Append(pointsA[i]);

                        docfamily.FamilyCreate.NewCurveByPoints(line);
                    }
                }

                ReferencePoint refPtA = pointsA[0];
                var refA = refPtA.GetCoordinatePlaneReferenceXZ();
                var a = refPtA.GetGeometryObjectFromReference(refA);
                var b = docfamily.GetElement(refA);

                SketchPlane sketchPlane = SketchPlane.Create(docfamily, refA);
                
                Arc arc = Arc.Create(XYZ.Zero, 1.0, 0, Math.PI,
                                   XYZ.BasisX, XYZ.BasisZ);
                docfamily.FamilyCreate.NewModelCurve(arc, sketchPlane);

                t.Commit();
            }
            f = LoadFamily(docProject, docfamily);
            docfamily.Close(false);
            var symbols = f.GetFamilySymbolIds();
            symbol = docProject.GetElement(symbols.First()) as FamilySymbol;
            using (Transaction t = new Transaction(docProject, "create_debug_symbol"))
            {
                if (useTransaction) t.Start();
                if (f != null) f.Name = familyName;
                symbol.Name = familyName;
                if (!symbol.IsActive) symbol.Activate();
                if (useTransaction) t.Commit();
            }
            return symbol;
        }
        /// <summary>
        /// Loads a family document into docProject and returns the resulting Family.
        /// Family.LoadFamily cannot run while the target document has an open transaction, so in
        /// that case the family is loaded into a temporary project and copied across instead.
        /// </summary>
        private static Family LoadFamily(Document docProject, Document docfamily)
        {
            Family f;
            if (!docProject.IsModifiable)
            {
                // Not modifiable means no transaction is open on the project, so a direct load is
                // allowed.
                f = docfamily.LoadFamily(docProject);
            }
            else
            {
                // The temporary imperial project receives the family first; its units do not
                // matter because only the family and its symbols are copied.
                Document doci = docProject.Application.NewProjectDocument(UnitSystem.Imperial);
                f = docfamily.LoadFamily(doci);
                ISet<ElementId> symbolIds = f.GetFamilySymbolIds();
                // The family id is added to its symbol ids so that the copy brings across both the
                // family and its types, within the caller's open transaction.
                symbolIds.Add(f.Id);
                var ids = ElementTransformUtils.CopyElements(doci, symbolIds.ToList<ElementId>(), docProject, Transform.Identity, new CopyPasteOptions());
                foreach (var x in ids)
                {
                    var el = docProject.GetElement(x);
                    // Among the copied ids, the one that resolves to a Family in the project
                    // replaces the reference from the temporary document before that document is
                    // closed.
                    if (el is Family)
                    {
                        f = el as Family;
                        break;
                    }
                }
                doci.Close(false);
            }
            return f;
        }

        /// <summary>
        /// Moves an adaptive placement point by giving it a coordinate system with origin newpt and
        /// unrotated axes.
        /// </summary>
        private static void SetPlacementPoint(Document doc, XYZ newpt, ElementId refId)
        {
            ReferencePoint pt = doc.GetElement(refId) as ReferencePoint;
            Transform trans = Transform.Identity;
            trans.Origin = newpt;
            pt.SetCoordinateSystem(trans);
        }

        private static Material FindMaterialByColor(Document doc, Color color)
        {
            Material m;
            IEnumerable<Material> ps = new FilteredElementCollector(doc)
                          .OfClass(typeof(Material)).Cast<Material>()
                          .Where(x => x.Color.Red == color.Red)
                          .Where(x => x.Color.Green == color.Green)
                          .Where(x => x.Color.Blue == color.Blue);
            if (ps.Count() == 1)
            {
                m = ps.First();
            }
            else
            {
                ElementId id = Material.Create(doc, Guid.NewGuid().ToString());
                m = doc.GetElement(id) as Material;
                m.Color = color;
                m.UseRenderAppearanceForShading = false;
            }
            return m;
        }

        /// <summary>
        /// Turns a BoundingBoxXYZ into a box-shaped DirectShape using Min and Max as stored,
        /// without applying the box's Transform.
        /// </summary>
        public static DirectShape VisualizeBoundingBox(Document doc, BoundingBoxXYZ box, bool useTransaction = false, string comment = "")
        {
            XYZ p1 = box.Min;
            XYZ p3 = box.Max;
            return VisualizeBoundingBoxXYZ(doc, p1, p3, useTransaction, comment);
        }

        private static SolidOptions GetSolidOptions(Document doc, bool useTransaction)
        {
            Material transparent = GetOrCreateMaterial(doc, ColorExtensionMethods.Grey(Color.InvalidColorValue), "Debug_Transparent", useTransaction, 90);
            GraphicsStyle gs = GetGraphicStyle(doc);
            return new SolidOptions(transparent.Id, gs.Id);
        }

        private static SolidOptions GetSolidOptions(Document doc, ElementId styleId, bool useTransaction)
        {
            Material transparent = GetOrCreateMaterial(doc, ColorExtensionMethods.Grey(Color.InvalidColorValue), "Debug_Transparent", useTransaction, 90);
            return new SolidOptions(transparent.Id, styleId);
        }

        private static SolidOptions GetSolidOptions(ElementId materialId, ElementId styleId, bool useTransaction)
        {
            return new SolidOptions(materialId, styleId);
        }

        /// <summary>
        /// Builds a rectangle at pMin.Z and extrudes it upward by the height difference. For pMin
        /// (0,0,0) and pMax (2,3,4) the corners are (0,0,0), (0,3,0), (2,3,0) and (2,0,0), and the
        /// extrusion height is 4. If pMin and pMax share an X or a Y value, an edge has zero length
        /// and Line.CreateBound throws.
        /// </summary>
        public static DirectShape VisualizeBoundingBoxXYZ(Document doc, XYZ pMin, XYZ pMax, bool useTransaction = false, string comment = "")
        {
            XYZ p1 = pMin;
            XYZ p2 = new XYZ(p1.X, pMax.Y, p1.Z);
            XYZ p3 = new XYZ(pMax.X, pMax.Y, p1.Z);
            XYZ p4 = new XYZ(pMax.X, p1.Y, p1.Z);
            Line lineY1 = Line.CreateBound(p1, p2);
            Line lineY2 = Line.CreateBound(p2, p3);
            Line lineY3 = Line.CreateBound(p3, p4);
            Line lineY4 = Line.CreateBound(p4, p1);

            // The four edges run end to start in order, which CurveLoop.Create requires for a
            // closed loop.
            IList<Curve> curves = new List<Curve> { lineY1, lineY2, lineY3, lineY4 };
            CurveLoop cl = CurveLoop.Create(curves);
            double height = pMax.Z - pMin.Z;
            Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { cl }, XYZ.BasisZ, height);
            
            return CreateDirectShapeFromSolid(doc, solid, useTransaction, comment);
        }

        /// <summary>
        /// Wraps a solid in a DirectShape of category bic, sets its Comments and name, and records
        /// it for cleanup. Commits only when it started the transaction itself.
        /// </summary>
        public static DirectShape CreateDirectShapeFromSolid(Document doc, Solid solid,
         bool useTransaction = false, string commentValue = "",
         BuiltInCategory bic = BuiltInCategory.OST_GenericModel, string name = "debug_solid")
        {
            DirectShape ds = null;
            using (Transaction t = new Transaction(doc, "debug_solid"))
            {
                if (useTransaction) t.Start();
                // The category id comes from the built-in category passed in, which defaults to
                // generic models.
                ds = DirectShape.CreateElement(doc, new ElementId(bic));
                ds.SetShape(new GeometryObject[] { solid });
                ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set(commentValue);
                ds.SetName(name);
                storage.Set(doc, ds.UniqueId);
                if (t.HasStarted()) t.Commit();
            }
            return ds;
        }
        /// <summary>
        /// Creates one DirectShape per solid with the default name "debug_solid". The null check
        /// keeps the returned list free of empty entries.
        /// </summary>
        public static List<DirectShape> CreateDirectShapeFromSolid(Document doc, List<Solid> solids,
         bool useTransaction = false, string commentValue = "",
         BuiltInCategory bic = BuiltInCategory.OST_GenericModel)
        {
            var directShapes = new List<DirectShape>();
            foreach (var solid in solids)
            {
                var ds = CreateDirectShapeFromSolid(doc, solid, useTransaction, commentValue, bic);
                if (ds != null)
                {
                    directShapes.Add(ds);
                }
            }
            return directShapes;
        }
        /// <summary>
        /// Extrudes loop along +Z by height and creates a DirectShape named "DEBUG". Returns false
        /// on any exception, so a bad loop or a failed transaction is reported only through the
        /// return value.
        /// </summary>
        public static bool CreateDirectShapeFromSolid(Document doc, CurveLoop loop, double height,
            bool useTransaction = false, string commentValue = "",
            BuiltInCategory bic = BuiltInCategory.OST_GenericModel)
        {
            try
            {
                var s = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, height);
                var ds = XDebugUtils.CreateDirectShapeFromSolid(doc, s, useTransaction, commentValue, bic, "DEBUG");
                if (ds != null)
                {
                    
                    return true;
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns the subcategory called subCategoryName under categoryId, with its projection
        /// graphics style in gstyleId, creating it when missing. A blank name returns null with
        /// gstyleId null.
        /// </summary>
        public static Category GetOrCreateSubcategory(Document doc, string subCategoryName, ElementId categoryId, out GraphicsStyle gstyleId)
        {
            gstyleId = null;
            if (string.IsNullOrWhiteSpace(subCategoryName)) return null;

            Category cat = Category.GetCategory(doc, categoryId);

            IEnumerable<string> cts = cat.SubCategories.Cast<Category>()
            .Select(t => t.Name).ToList();
            Category realsub = null;
            // An existing subcategory is returned as it is; its material is not changed.
            if (cts.Where(t => t == subCategoryName).Any())
            {
                realsub = cat.SubCategories.Cast<Category>().Where(t => t.Name == subCategoryName).First();
                GraphicsStyle gs = realsub.GetGraphicsStyle(GraphicsStyleType.Projection);
                if (gs != null) gstyleId = gs;
                return realsub;
            }
            // A new subcategory gets a material of the same name at transparency 80, colored with
            // ColorExtensionMethods.Grey. Because GetOrCreateMaterial is called with false, this
            // needs a transaction the caller has opened.
            realsub = doc.Settings.Categories.NewSubcategory(cat, subCategoryName);
            Material m = GetOrCreateMaterial(doc, ColorExtensionMethods.Grey(Color.InvalidColorValue), subCategoryName, false, 80);
            realsub.Material = m;
            GraphicsStyle gst = realsub.GetGraphicsStyle(GraphicsStyleType.Projection);
            if (gst != null) gstyleId = gst;
            return realsub;
        }

        private static void CreateMaterialsForSpecialSubcategories(Document doc, int id, Category category, string subCategoryName)
        {
            Material transparent = GetOrCreateMaterial(doc, ColorExtensionMethods.Grey(Color.InvalidColorValue), "", false, 80);
            category.Material = transparent;
        }

        private static Plane CreatePlane(Line line, double shortCurveTolerance)
        {
            XYZ p1 = line.GetEndPoint(0);
            XYZ p2 = line.GetEndPoint(1);
            if (p1.DistanceTo(p2) < shortCurveTolerance) return null;
            XYZ lineVector = p2 - p1;
            double xySum = Math.Abs(lineVector.X) + Math.Abs(lineVector.Y);

            XYZ vector1 = xySum > _eps ? XYZ.BasisZ : XYZ.BasisY;
            XYZ vector2 = lineVector.CrossProduct(vector1).Normalize();
            return Plane.CreateByNormalAndOrigin(vector2, p1);
        }

        /// <summary>
        /// Makes sure a Lines subcategory called lineStyleName exists with the given color, line
        /// pattern and weight, then assigns it to curve as its line style. An empty name does
        /// nothing. With useTransaction true, up to two separate transactions are committed.
        /// </summary>
        private static void SetCurveLineStyle(CurveElement curve, string lineStyleName, Color color, int lineWeight, bool useTransaction = false)
        {
            Document doc = curve.Document;
            if (lineStyleName == "") return;

            System.Drawing.Color realRoomColor = System.Drawing.Color.Black;
            // A null color falls back to black, built from the System.Drawing black components.
            if (color == null) color = new Color(realRoomColor.R, realRoomColor.G, realRoomColor.B);

            Categories categories = doc.Settings.Categories;
            long p = -3000010L;
            // The pattern id is the fixed value held in p, applied to the projection style of the
            // subcategory in both branches.
            ElementId pattern = new ElementId(p);

            Category lineCategory = categories.get_Item(BuiltInCategory.OST_Lines);

            Category newLineSubcategory = null;

            // A missing subcategory is created. An existing one is overwritten with the same
            // color, pattern and weight, so repeated calls with new colors restyle every curve
            // already using that name.
            if (!lineCategory.SubCategories.Contains(lineStyleName))
            {
                FilteredElementCollector gs = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement));

                using (Transaction t = new Transaction(doc, "create_style"))
                {
                    if (useTransaction) t.Start();
                    newLineSubcategory = categories.NewSubcategory(lineCategory, lineStyleName);
                    newLineSubcategory.LineColor = color;
                    newLineSubcategory.SetLinePatternId(pattern, GraphicsStyleType.Projection);
                    newLineSubcategory.SetLineWeight(lineWeight, GraphicsStyleType.Projection);
                    if (useTransaction) t.Commit();
                }
            }
            else
            {
                newLineSubcategory = lineCategory.SubCategories[lineStyleName];
                using (Transaction t = new Transaction(doc, "create_style"))
                {
                    if (useTransaction) t.Start();
                    newLineSubcategory.LineColor = color;
                    newLineSubcategory.SetLinePatternId(pattern, GraphicsStyleType.Projection);
                    newLineSubcategory.SetLineWeight(lineWeight, GraphicsStyleType.Projection);
                    if (useTransaction) t.Commit();
                }
            }

            Element lineStyle = null;
            ICollection<ElementId> lineStyleIds = curve.GetLineStyleIds();
            // Subcategories of Lines appear among the curve's allowed line styles, so the name
            // match finds the style that was just created or updated.
            foreach (var elementId in lineStyleIds)
            {
                Element ee = curve.Document.GetElement(elementId);
                if (ee.Name.Equals(lineStyleName))
                {
                    lineStyle = ee;
                    break;
                }
            }
            // The method returns quietly when no allowed style matches, leaving the curve's
            // current style in place.
            if (lineStyle == null) return;
            using (Transaction t = new Transaction(curve.Document, "set_style"))
            {
                // The set_style transaction is started only when useTransaction is true; otherwise
                // the assignment joins the caller's transaction.
                if (!useTransaction) { }
                else t.Start();
                curve.LineStyle = lineStyle;
                if (!useTransaction) { }
                else t.Commit();
            }
        }
        private static List<GraphicsStyle> GetGraphicsStyles(Document doc)
        {
            ICollection<ElementId> ids = new List<ElementId>();
            using (Transaction t = new Transaction(doc, "temp"))
            {
                t.Start();
                try
                {
                    Line line = Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0));
                    SketchPlane sketchPlane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
                    ModelCurve modelCurveTemp = doc.Create.NewModelCurve(line, sketchPlane);
                    ids = modelCurveTemp.GetLineStyleIds();
                    t.RollBack();
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("Error", ex.Message);
                    t.RollBack();
                }
            }
            List<GraphicsStyle> styles = new List<GraphicsStyle>();
            foreach (ElementId id in ids)
            {
                GraphicsStyle pp = doc.GetElement(id) as GraphicsStyle;
                styles.Add(pp);
            }
            return styles;
        }

        /// <summary>
        /// Assigns the allowed line style whose name matches lineStyleName exactly. A null or empty
        /// name counts as success and changes nothing.
        /// </summary>
        private static bool SetLineStyle(CurveElement curveElem, string lineStyleName)
        {
            if (string.IsNullOrEmpty(lineStyleName)) return true;
            Element lineStyle = null;
            ICollection<ElementId> lineStyleIds = curveElem.GetLineStyleIds();
            foreach (var elementId in lineStyleIds)
            {
                Element ee = curveElem.Document.GetElement(elementId);
                if (ee.Name.Equals(lineStyleName))
                {
                    lineStyle = ee;
                    break;
                }
            }
            if (lineStyle == null) return false;
            // A SubTransaction must sit inside an active Transaction, so this method only works
            // while the caller or one of the creators above has a transaction running.
            using (SubTransaction t = new SubTransaction(curveElem.Document))
            {
                t.Start();
                curveElem.LineStyle = lineStyle;
                t.Commit();
            }
            return true;
        }

        /// <summary>
        /// Creates a subcategory of bic named lineStyleName when missing, with color (black by
        /// default), the fixed pattern id and lineWeight, then assigns it by name. An existing
        /// subcategory is used as it is, without restyling, unlike SetCurveLineStyle.
        /// </summary>
        private static void SetLineStyle(CurveElement curve, BuiltInCategory bic, string lineStyleName, Color color, int lineWeight)
        {
            Document doc = curve.Document;

            Categories categories = doc.Settings.Categories;
            Category lineCategory = categories.get_Item(bic);

            if (!lineCategory.SubCategories.Contains(lineStyleName))
            {
                System.Drawing.Color realRoomColor = System.Drawing.Color.Black;
                if (color == null) color = new Color(realRoomColor.R, realRoomColor.G, realRoomColor.B);

                long pa = -3000010L;
                ElementId pattern = new ElementId(pa);
                Category category;
                using (SubTransaction t = new SubTransaction(doc))
                {
                    t.Start();

                    category = categories.NewSubcategory(lineCategory, lineStyleName);
                    // The weight is set twice, and the later call with lineWeight is the one that
                    // remains.
                    category.SetLineWeight(1, GraphicsStyleType.Projection);
                    category.LineColor = color;
                    category.SetLinePatternId(pattern, GraphicsStyleType.Projection);
                    category.SetLineWeight(lineWeight, GraphicsStyleType.Projection);
                    t.Commit();
                }
            }
            // The return value of the name lookup is discarded, so a name that is not among the
            // curve's allowed styles leaves the style unchanged without any signal.
            SetLineStyle(curve, lineStyleName);
            return;
        }
    }
}
