/*
 * Static helpers for a Revit add-in. The loop getters pull one or all boundary CurveLoops from
 * rooms, spaces, areas, site subregions, building pads, levels or any element with solid geometry;
 * spatial elements go through GetSpatialElementBoundaryOptions and the IFC exporter's
 * room-boundary call, and other elements go through GetElementSolids and GetBottomFace. The
 * parameter writers all check for null, optionally check worksharing, and reject read-only
 * parameters before calling Parameter.Set, and SetParameter picks a writer by the target's storage
 * type. Other helpers read parameter values, find browser-organization sort parameters, test
 * orientation with a 1e-9 tolerance, and build ribbon tabs, panels, pulldowns and buttons.
 */
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using System.Windows.Forms;
using Autodesk.Revit.DB.IFC;
using System.Reflection;
using Autodesk.Revit.DB.Structure;

namespace XAreaApp
{
    /// <summary>
    /// Holds only static members and extension methods. Lengths are compared in Revit's internal
    /// unit, feet, which is why the inch constants below are fractions of one.
    /// </summary>
    public static class XUtils
    {
        /// <summary>
        /// Each character in this string is swapped for an underscore by ReplaceIllegalCharacters.
        /// </summary>
        static string illegalChars = "\\:{}[]|;<>?`~";
        /// <summary>
        /// Panel name used by the single-argument GetOrCreateRibbonPanel.
        /// </summary>
        private static readonly string xLabName = "[X]LAB";
        /// <summary>
        /// One inch expressed in feet (1/12).
        /// </summary>
        private const double _inch = 1.0 / 12.0;
        /// <summary>
        /// One sixteenth of an inch in feet, 1/192 or about 0.0052 ft. SortCurvesContiguous treats
        /// two endpoints closer than this as joined.
        /// </summary>
        private const double _sixteenth = _inch / 16.0;
        /// <summary>
        /// Default tolerance for IsZero, IsEqual, IsParallel and the orientation tests. Comparisons
        /// against it are strict, so a value of exactly 1e-9 does not count as zero.
        /// </summary>
        public const double _eps = 1.0e-9;

        /// <summary>
        /// Builds the XML text of a Revit .addin manifest for one application entry, line by line
        /// with Environment.NewLine. The text is held in the local s.
        /// </summary>
        public static void CreateManifest(LabFeatureId feature)
        {
            string s = "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"no\"?>" + Environment.NewLine;
            s += "<RevitAddIns>" + Environment.NewLine;

            s += "  <AddIn Type=\"Application\">" + Environment.NewLine;
            s += "    <Name>XAREA</Name>" + Environment.NewLine;
            // The assembly file name is the enum member's name plus ".dll", so a value printing as
            // "XArea" gives "XArea.dll".
            s += "    <Assembly>" + feature.ToString() + ".dll</Assembly>" + Environment.NewLine;
            s += "\t<FullClassName>XAREA.App</FullClassName>" + Environment.NewLine;
            // A new GUID is generated on every call, so two calls never produce identical manifest
            // text.
            s += "    <ClientId>" + Guid.NewGuid().ToString() + "</ClientId>" + Environment.NewLine;
            s += "    <VendorId>XAREA</VendorId>" + Environment.NewLine;
            s += "\t<VendorDescription>XAREA</VendorDescription>" + Environment.NewLine;
            s += "  </AddIn>" + Environment.NewLine;

            s += "</RevitAddIns>";



        }
        /// <summary>
        /// Returns a bound line centred on p that runs 1000 times v in each direction. With a unit
        /// v this is a 2000 ft line, long enough to cross any geometry near p when it is used for
        /// intersection tests.
        /// </summary>
        public static Line CreateIntersectLine(XYZ p, XYZ v)
        {
            // A translation by 1000·v is applied forwards and backwards to get the two ends: p0 =
            // p − 1000v and p1 = p + 1000v.
            Autodesk.Revit.DB.Transform tr = Autodesk.Revit.DB.Transform.CreateTranslation(v * 1000);
            XYZ p0 = tr.Inverse.OfPoint(p);
            XYZ p1 = tr.OfPoint(p);
            return Line.CreateBound(p0, p1);
        }
        /// <summary>
        /// Reorders the list in place so that each curve's end meets the next curve's start,
        /// reversing curves where needed. It is a greedy chain: for slot i0 it looks only at later
        /// curves, takes the first one that touches, and moves it to slot i0+1. Example: P→Q, P→R,
        /// R→Q. At slot 0 no start matches Q, but the third curve's end does, so it is reversed to
        /// Q→R and swapped into slot 1. At slot 1 the end of P→R matches R, so it is reversed in
        /// place, giving P→Q, Q→R, R→P.
        /// </summary>
        public static void SortCurvesContiguous(this IList<Curve> curves)
        {
            int n = curves.Count;

            // Each pass fixes the curve at i0+1; earlier slots are never revisited, so one wrong
            // early pick cannot be undone later.
            for (int i0 = 0; i0 < n; ++i0)
            {
                Curve curve0 = curves[i0];
                XYZ a = curve0.GetEndPoint(1);
                XYZ b;
                double d;
                // The last curve needs no successor, so the search counts as satisfied. The
                // closing gap back to the first curve is not checked.
                bool found = (i0 + 1 >= n);

                // A candidate's start point is tested before its end point, so a curve that
                // touches at both ends keeps its direction.
                for (int i1 = i0 + 1; i1 < n; ++i1)
                {
                    b = curves[i1].GetEndPoint(0);
                    d = b.DistanceTo(a);

                    // Start of the candidate lies within 1/16 inch of the current end, so it can
                    // be used without reversal.
                    if (_sixteenth > d) // a close to b
                    {
                        // A swap is needed only when the match is not already in the next slot.
                        if (i0 + 1 != i1)
                        {
                            Curve tmp = curves[i0 + 1];
                            curves[i0 + 1] = curves[i1];
                            curves[i1] = tmp;
                        }
                        found = true;
                        break;
                    }
                    // Start did not match, so the end point is tried; a match here means the curve
                    // runs the wrong way and must be reversed before it is placed.
                    b = curves[i1].GetEndPoint(1);
                    d = b.DistanceTo(a);

                    if (_sixteenth > d) // a close to b
                    {
                        // When the match already sits in the next slot, it is replaced by its
                        // reversed copy; otherwise the reversed copy goes to i0+1 and the
                        // displaced curve moves to where the match was.
                        if (i0 + 1 == i1)
                        {
                            curves[i0 + 1] = CreateReversedCurve(curves[i1]);
                        }
                        else
                        {
                            Curve tmp = curves[i0 + 1];
                            curves[i0 + 1] = CreateReversedCurve(curves[i1]);
                            curves[i1] = tmp;
                        }
                        found = true;
                        break;
                    }
                }
                // Any slot other than the last with no touching successor aborts the whole sort,
                // leaving the list partly reordered.
                if (!found)
                {
                    throw new Exception("SortCurvesContiguous: non-contiguous input curves");
                }
            }
        }

        /// <summary>
        /// Returns a new curve with the same shape and opposite direction. Only lines and arcs are
        /// handled; any other curve type raises NotImplementedException, so SortCurvesContiguous
        /// fails on splines or ellipses that need flipping.
        /// </summary>
        static Curve CreateReversedCurve(Curve orig)
        {
            if (!IsSupported(orig))
            {
                throw new NotImplementedException("CreateReversedCurve for type " + orig.GetType().Name);
            }
            if (orig is Line)
            {
                // A reversed line is built by swapping the two endpoints.
                return Line.CreateBound(orig.GetEndPoint(1), orig.GetEndPoint(0));
            }
            else if (orig is Arc)
            {
                // The arc is rebuilt from its swapped ends plus the point at normalized parameter
                // 0.5. A point on the original arc pins down the same circle, so only the
                // direction changes.
                return Arc.Create(
                  orig.GetEndPoint(1),
                  orig.GetEndPoint(0),
                  orig.Evaluate(0.5, true));
            }
            else
            {
                throw new Exception("CreateReversedCurve - Unreachable");
            }
        }

        /// <summary>
        /// True for Line and Arc only, the two types CreateReversedCurve can flip.
        /// </summary>
        public static bool IsSupported(Curve curve)
        {
            return curve is Line || curve is Arc;
        }
        /// <summary>
        /// Returns an axis-aligned box in model coordinates that encloses the given box after its
        /// Transform is applied, or null for null input. For example, a unit box rotated 45° about
        /// Z gets a wider X and Y range than the original.
        /// </summary>
        public static BoundingBoxXYZ BoundingBoxInModelCoordinate(BoundingBoxXYZ bbox)
        {
            if (null == bbox)
                return null;

            // Use the Transform property to convert points from the
            // bounding box coordinates (BBCoords) to model coordinates (MCoords).

            // now need to find the bounding box reflected in the modified space
            double[] vXs = new double[] { bbox.Min.X, bbox.Max.X };
            double[] vYs = new double[] { bbox.Min.Y, bbox.Max.Y };
            double[] vZs = new double[] { bbox.Min.Z, bbox.Max.Z };

            double x_min = double.MaxValue;
            double y_min = double.MaxValue;
            double z_min = double.MaxValue;
            double x_max = double.MinValue;
            double y_max = double.MinValue;
            double z_max = double.MinValue;
            XYZ tempPnt;
            // All eight corner combinations of min and max on X, Y and Z are visited, because
            // after a rotation any corner can become the extreme on any axis.
            for (int x = 0; x < 2; x++)
            {
                for (int y = 0; y < 2; y++)
                {
                    for (int z = 0; z < 2; z++)
                    {
                        // Each corner is mapped through the box's own Transform before the running
                        // minima and maxima are updated.
                        tempPnt = bbox.Transform.OfPoint(new XYZ(vXs[x], vYs[y], vZs[z]));
                        x_min = Math.Min(x_min, tempPnt.X);
                        y_min = Math.Min(y_min, tempPnt.Y);
                        z_min = Math.Min(z_min, tempPnt.Z);
                        x_max = Math.Max(x_max, tempPnt.X);
                        y_max = Math.Max(y_max, tempPnt.Y);
                        z_max = Math.Max(z_max, tempPnt.Z);
                    }
                }
            }
            // The new box is created with its default transform, so its Min and Max are taken
            // directly as model coordinates.
            BoundingBoxXYZ retVal = new BoundingBoxXYZ();
            retVal.Max = new XYZ(x_max, y_max, z_max);
            retVal.Min = new XYZ(x_min, y_min, z_min);
            return retVal;
        }
        /// <summary>
        /// Gets one outline loop for a zone element and reports success. Spatial elements use the
        /// exporter boundary; site subregions and building pads use their first boundary loop;
        /// levels use their own geometry. Any other element uses the first edge loop of the largest
        /// downward face of its largest solid. On failure loop stays null.
        /// </summary>
        public static bool GetCurveLoop(Autodesk.Revit.DB.View3D view, Element zone, Autodesk.Revit.DB.Options options, out CurveLoop loop)
        {
            loop = null;
            SpatialElement spatialElement = zone as SpatialElement;
            if (spatialElement != null)
            {
                SpatialElementBoundaryOptions spatialBoundaryOptions = GetSpatialElementBoundaryOptions(spatialElement);
                // Rooms and MEP spaces are forced to wall centre lines, overriding the document's
                // area and volume setting. Areas keep the setting read by
                // GetSpatialElementBoundaryOptions.
                if (zone.Category.Id == new ElementId(BuiltInCategory.OST_Rooms) || zone.Category.Id == new ElementId(BuiltInCategory.OST_MEPSpaces))
                {
                    spatialBoundaryOptions.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Center;
                }
                // If the exporter call fails or yields nothing, control falls to the final return
                // false; the non-spatial branches are never tried.
                if (GetSpatialBoundaries(spatialElement, spatialBoundaryOptions, out loop)) return true;
            }
            else
            {
                TopographySurface ts = zone as TopographySurface;
                SiteSubRegion topoSubRegion;
                IList<CurveLoop> curveloops;
                // Only topography surfaces that are site subregions take this path. Element 0 of
                // the boundary list is read without checking the count.
                if (ts != null && ts.IsSiteSubRegion)
                {
                    topoSubRegion = ts.AsSiteSubRegion();
                    curveloops = topoSubRegion.GetBoundary();
                    loop = curveloops[0];
                    return true;
                }
                // Building pads are handled the same way: the first of their boundary loops is
                // returned.
                BuildingPad bp = zone as BuildingPad;
                if (bp != null)
                {
                    curveloops = bp.GetBoundary();
                    loop = curveloops[0];
                    return true;
                }
                // Levels have no solid of their own in normal geometry, so they go through
                // GetLoopFromLevel with the supplied 3D view.
                Level lvl = zone as Level;
                if (lvl != null)
                {
                    return GetLoopFromLevel(view, lvl, out loop);
                }
                // Generic path: the caller's geometry options are used here, unlike the level
                // branch, which builds its own.
                GeometryElement geo = zone.get_Geometry(options);
                List<Solid> solids = GetElementSolids(geo);
                if (solids == null || solids.Count == 0)
                    return false;
                // Sorting by volume and taking Last picks the largest solid. Ties keep list order,
                // so the later of equal solids wins.
                Solid solid = solids.OrderBy(t => t.Volume).Last();
                // Null means the solid has no planar face pointing straight down, and the method
                // then reports failure.
                PlanarFace pface = GetBottomFace(solid);
                if (null == pface)
                    return false;
                // Only the first loop from the face is returned; any further loops on the face are
                // dropped.
                IList<CurveLoop> loops = pface.GetEdgesAsCurveLoops();
                if (null != loops && loops.Count > 0)
                {
                    loop = loops[0];
                    return true;
                }

            }
            return false;

        }
        /// <summary>
        /// Single-loop wrapper around the IFC exporter's room boundary call. Any exception from the
        /// exporter is caught and turned into false, and an empty result also gives false;
        /// otherwise the first boundary loop is returned.
        /// </summary>
        static bool GetSpatialBoundaries(SpatialElement spatialElement, SpatialElementBoundaryOptions options, out CurveLoop loop)
        {
            loop = null;
            IList<CurveLoop> boundaries = new List<CurveLoop>();
            try
            {
                // The third argument is passed as true to the exporter utility; the options decide
                // which boundary line, such as finish or centre, is traced.
                boundaries = ExporterIFCUtils.GetRoomBoundaryAsCurveLoopArray(spatialElement, options, true);
            }
            catch (Exception e)
            {
                return false;
            }
            // Only index 0 is kept when the call returns several loops.
            if (boundaries.Count > 0)
            {
                loop = boundaries[0];
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Reads the level's geometry as seen in the given 3D view, including objects not normally
        /// visible, and takes the first solid it finds. Face 0 of that solid is cast to PlanarFace,
        /// and its first edge loop becomes the result.
        /// </summary>
        private static bool GetLoopFromLevel(Autodesk.Revit.DB.View3D view, Level level, out CurveLoop loop)
        {
            loop = null;
            // IncludeNonVisibleObjects is set so that geometry the level keeps hidden in the view
            // is still returned.
            GeometryElement ge = level.get_Geometry(new Autodesk.Revit.DB.Options() { View = view, IncludeNonVisibleObjects = true });
            if (null == ge)
            {
                return false;
            }
            // Only the first Solid in the top-level geometry is used; geometry instances are not
            // unwrapped here, unlike in GetElementSolids.
            Solid solid = ge.Where(t => t is Solid).FirstOrDefault() as Solid;
            if (null == solid)
                return false;
            // The cast uses as, so a non-planar first face yields null here.
            PlanarFace pFace = solid.Faces[0] as PlanarFace;
            IList<CurveLoop> loops = pFace.GetEdgesAsCurveLoops();
            if (null != loops && loops.Count > 0)
            {
                loop = loops[0];
                return true;
            }
            return true;
        }

        /// <summary>
        /// Collects the Revit link instances in the document that can actually be read. A link is
        /// dropped when it has no loaded document, when its type cannot be found or is locally
        /// unloaded, or when its external file reference reports NotFound or Unloaded.
        /// </summary>
        public static IList<RevitLinkInstance> GetRVTLinkedInstances(Autodesk.Revit.DB.Document doc)
        {
            IEnumerable<RevitLinkInstance> lnks = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>();
            IList<RevitLinkInstance> rvtLinks = new List<RevitLinkInstance>();
            foreach (var linkInst in lnks)
            {
                Autodesk.Revit.DB.Document d = linkInst.GetLinkDocument();
                if (null == d)
                {
                    // This could be a linked file indicating "Not Found", 
                    // or a file that is not loaded (unloaded) or worksets may be closed because not needed.
                    // This would cause exception in ExporterIFC. 
                    // So we must not collect this space. 
                    continue;
                }
                // The link type is looked up through the instance's type id; instances whose type
                // is not a RevitLinkType are skipped.
                RevitLinkType lnkType = doc.GetElement(linkInst.GetTypeId()) as RevitLinkType;
                if (null == lnkType)
                {
                    continue;
                }
                if (lnkType.LocallyUnloaded)
                {
                    // RevitLink is unloaded
                    continue;
                }
                // Only links backed by an external file reference have a status to check; others
                // pass straight through to the result list.
                if (lnkType.IsExternalFileReference())
                {
                    LinkedFileStatus linkStatus = lnkType.GetExternalFileReference().GetLinkedFileStatus();
                    // The revit link file may be missing, not loaded. 
                    // If the revit link is not loaded, 
                    if (linkStatus.Equals(LinkedFileStatus.NotFound) || linkStatus.Equals(LinkedFileStatus.Unloaded))
                    {
                        continue;
                    }
                }
                rvtLinks.Add(linkInst);
            }
            return rvtLinks;
        }
        /// <summary>
        /// Tells whether the current user can edit the element, and returns the checkout owner
        /// through owner. Null input gives false. A non-workshared document gives true with owner
        /// left empty.
        /// </summary>
        public static bool ElementIsAvailable(Element element, out string owner)
        {
            owner = "";
            if (null == element)
                return false;
            bool retVal = true;

            // if element is not workshared, return true
            if (!element.Document.IsWorkshared)
                return true;

            // GetCheckoutStatus also fills owner with the user name the worksharing system reports
            // for the element.
            CheckoutStatus checkoutStatus = WorksharingUtils.GetCheckoutStatus(element.Document, element.Id, out owner);

            // Only ownership by another user blocks editing here; elements owned by the current
            // user or not owned at all keep retVal true.
            switch (checkoutStatus)
            {
                case CheckoutStatus.OwnedByOtherUser:
                    retVal = false;
                    break;
                default: break;
            }

            //see if any updates
            ModelUpdatesStatus updateStatus = WorksharingUtils.GetModelUpdatesStatus(element.Document, element.Id);
            // The update check runs even when the ownership check has already failed. Either
            // condition alone makes the result false, and an element deleted or changed in the
            // central model counts as unavailable.
            switch (updateStatus)
            {
                case ModelUpdatesStatus.DeletedInCentral:
                case ModelUpdatesStatus.UpdatedInCentral:
                    retVal = false;
                    break;
                default: break;
            }


            return retVal;
        }

        /// <summary>
        /// Clears a parameter according to its storage type: strings become empty, integers 0,
        /// doubles 0.0. The ElementId branch passes InvalidElementId to SetElementIdParameter, with
        /// any exception turned into false. Other storage types return false.
        /// </summary>
        public static bool ReSetParameter(Parameter p)
        {
            if (p.StorageType == StorageType.String)
            {
                return XUtils.SetStringParameter(String.Empty, p);
            }
            else if (p.StorageType == StorageType.Integer)
            {
                return XUtils.SetIntParameter(0, p);
            }
            else if (p.StorageType == StorageType.Double)
            {
                return XUtils.SetDoubleParameter(0.0, p);
            }
            else if (p.StorageType == StorageType.ElementId)
            {
                try
                {
                    return XUtils.SetElementIdParameter(ElementId.InvalidElementId, p);
                }
                catch
                {

                    return false;
                }

            }
            return false;
        }
        /// <summary>
        /// Same as the one-argument overload, except that string parameters receive value. For
        /// integer, double and ElementId parameters value is ignored, and they are reset the same
        /// way.
        /// </summary>
        public static bool ReSetParameter(Parameter p, string value)
        {
            if (p.StorageType == StorageType.String)
            {
                return XUtils.SetStringParameter(value, p);
            }
            else if (p.StorageType == StorageType.Integer)
            {
                return XUtils.SetIntParameter(0, p);
            }
            else if (p.StorageType == StorageType.Double)
            {
                return XUtils.SetDoubleParameter(0.0, p);
            }
            else if (p.StorageType == StorageType.ElementId)
            {
                try
                {
                    return XUtils.SetElementIdParameter(ElementId.InvalidElementId, p);
                }
                catch
                {

                    return false;
                }

            }
            return false;
        }
        /// <summary>
        /// Shared guard for the setters: null parameter → false; checkWS true and element not
        /// editable per ElementIsAvailable → false; read-only → false; otherwise the result of
        /// Parameter.Set is returned.
        /// </summary>
        public static bool SetStringParameter(string value, Parameter p, bool checkWS = false)
        {
            if (null == p)
                return false;
            // A null string is written as an empty string rather than rejected.
            if (null == value)
                value = "";
            string owner;
            // The worksharing check is opt-in and off by default, so most callers skip the
            // central-model queries.
            if (checkWS && !ElementIsAvailable(p.Element, out owner))
                return false;
            if (p.IsReadOnly)
                return false;
            return p.Set(value);
        }
        /// <summary>
        /// Integer version of the setter guard; no value checks are made, so 0 and negative values
        /// are written as given.
        /// </summary>
        public static bool SetIntParameter(int value, Parameter p, bool checkWS = false)
        {
            if (null == p)
                return false;

            string owner;
            if (checkWS && !ElementIsAvailable(p.Element, out owner))
                return false;
            if (p.IsReadOnly)
                return false;
            return p.Set(value);
        }
        /// <summary>
        /// Double version of the setter guard; the value is written as is, in internal units, with
        /// no conversion.
        /// </summary>
        public static bool SetDoubleParameter(double value, Parameter p, bool checkWS = false)
        {
            if (null == p)
                return false;
            string owner;
            if (checkWS && !ElementIsAvailable(p.Element, out owner))
                return false;
            if (p.IsReadOnly)
                return false;
            return p.Set(value);
        }
        /// <summary>
        /// ElementId version of the setter guard. It also rejects a null id, and any exception
        /// thrown by Parameter.Set is swallowed, leaving the result false.
        /// </summary>
        public static bool SetElementIdParameter(ElementId value, Parameter p, bool checkWS = false)
        {
            if (null == p || null == value)
                return false;

            // InvalidElementId is refused outright, so this method cannot clear an ElementId
            // parameter.
            if (value == ElementId.InvalidElementId)
                return false;

            string owner;
            if (checkWS && !ElementIsAvailable(p.Element, out owner))
                return false;
            if (p.IsReadOnly)
                return false;
            bool retVal = false;
            try
            {
                retVal = p.Set(value);
            }
            catch
            {

            }
            return retVal;
        }
        /// <summary>
        /// Flattens a geometry element into a list of solids with non-zero volume. Solids inside
        /// geometry instances are included through their instance geometry. Null input gives an
        /// empty list, never null.
        /// </summary>
        public static List<Solid> GetElementSolids(GeometryElement geomElem)
        {
            List<Solid> retVal = new List<Solid>();
            if (null == geomElem)
                return retVal;

            // The geometry is first run through GetTransformed with the identity transform, and
            // the loop below works on that result.
            geomElem = geomElem.GetTransformed(
              Autodesk.Revit.DB.Transform.Identity);

            foreach (GeometryObject g in geomElem)
            {
                GeometryInstance gi = g as GeometryInstance;

                // Instances, such as family instances, hold their solids one level down;
                // GetInstanceGeometry returns them already placed in the model. Instances nested
                // deeper are not searched.
                if (null != gi)
                {
                    GeometryElement geomSymbolElem
                      = gi.GetInstanceGeometry();

                    foreach (GeometryObject gObj in geomSymbolElem)
                    {
                        Solid s = gObj as Solid;
                        if (null == s)
                            continue;

                        // Solids whose volume is within 1e-9 of zero are skipped; these include
                        // empty solids Revit often returns next to the real ones.
                        if (IsZero(s.Volume))
                            continue;

                        retVal.Add(s);
                    }
                }
                else
                {
                    Solid s = g as Solid;
                    if (null == s || IsZero(s.Volume))
                        continue;

                    retVal.Add(s);
                }
            }
            return retVal;
        }
        /// <summary>
        /// Resolves a parameter key to the element's Parameter. Negative keys are treated as
        /// BuiltInParameter values; non-negative keys as the id of a ParameterElement, such as a
        /// shared or project parameter, whose definition is then looked up on the element. Returns
        /// true only when a parameter was found.
        /// </summary>
        public static bool GetParameter(Element element, long parameterKey, out Parameter parameter)
        {
            parameter = null;
            // -1 is BuiltInParameter.INVALID, so it is rejected before the element is even
            // checked.
            if (parameterKey == -1)
                return false;

            if (null == element)
                return false;
            // For example, a key of -5 is cast to the built-in parameter with that value, while a
            // key of 12345 is fetched as an element and must be a ParameterElement.
            if (parameterKey < 0)
            {

                BuiltInParameter bip = (BuiltInParameter)parameterKey;
                parameter = element.get_Parameter(bip);
            }
            else
            {
                // If the id names some other kind of element, the as cast gives null and the
                // parameter stays null.
                ParameterElement pElem = element.Document.GetElement(new ElementId(parameterKey)) as ParameterElement;
                if (null != pElem)
                {
                    parameter = element.get_Parameter(pElem.GetDefinition());
                }
            }
            return null != parameter;
        }
        /// <summary>
        /// Builds boundary options that follow the document's area and volume setting for rooms,
        /// areas or spaces. It starts from Finish, which is kept for null input, for other spatial
        /// element types, or when the settings object is missing.
        /// </summary>
        public static SpatialElementBoundaryOptions GetSpatialElementBoundaryOptions(SpatialElement spatialElement)
        {
            SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions();
            options.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;

            // Get the option to determine where the area and volume calculations
            // are bounded using AreaVolumeSettings class. This can be "Finish", "Core", 
            // "Center" or "CoreCenter".

            if (null == spatialElement)
                return options;
            // The order of the type tests below matters only for dispatch; each subclass maps to
            // its own SpatialElementType key.
            SpatialElementType subRegionType = SpatialElementType.Room;

            // spatialElemen could be Room, Area or MEP Space.
            if (spatialElement is Room)
            {
                subRegionType = SpatialElementType.Room;
            }
            else if (spatialElement is Area)
            {
                subRegionType = SpatialElementType.Area;
            }
            else if (spatialElement is Space)
            {
                subRegionType = SpatialElementType.Space;
            }
            else
            {
                return options;
            }

            // The boundary location is set per element type in the document, so rooms and spaces
            // may trace different lines in the same model.
            AreaVolumeSettings areaVolSettings = AreaVolumeSettings.GetAreaVolumeSettings(spatialElement.Document);
            if (null != areaVolSettings)
            {
                options.SpatialElementBoundaryLocation = areaVolSettings.GetSpatialElementBoundaryLocation(subRegionType);
            }

            return options;
        }
        /// <summary>
        /// Multi-loop version of GetCurveLoop with the same dispatch. It returns every loop from
        /// the boundary, pad, subregion or bottom face instead of the first one. loops starts as an
        /// empty list, so callers get a non-null list even on failure, unless a Revit call below
        /// returns null.
        /// </summary>
        public static bool GetCurveLoops(Autodesk.Revit.DB.View3D view, Element zone, Autodesk.Revit.DB.Options options, out IList<CurveLoop> loops)
        {
            loops = new List<CurveLoop>();
            SpatialElement spatialElement = zone as SpatialElement;
            if (spatialElement != null)
            {
                SpatialElementBoundaryOptions spatialBoundaryOptions = GetSpatialElementBoundaryOptions(spatialElement);
                if (zone.Category.Id == new ElementId(BuiltInCategory.OST_Rooms) || zone.Category.Id == new ElementId(BuiltInCategory.OST_MEPSpaces))
                {
                    spatialBoundaryOptions.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Center;
                }

                // On success the out list is replaced by the exporter's full list of loops, outer
                // boundary and holes included.
                if (GetSpatialBoundaries(spatialElement, spatialBoundaryOptions, out loops))
                {
                    return true;
                }

            }
            else
            {
                // For subregions and pads the loop list is taken from GetBoundary and returned as
                // is, without checking whether it is empty.
                TopographySurface ts = zone as TopographySurface;
                SiteSubRegion topoSubRegion;
                if (ts != null && ts.IsSiteSubRegion)
                {
                    topoSubRegion = ts.AsSiteSubRegion();
                    loops = topoSubRegion.GetBoundary();
                    return true;
                }
                BuildingPad bp = zone as BuildingPad;
                if (bp != null)
                {
                    loops = bp.GetBoundary();
                    return true;
                }

                // Levels produce a single loop, which is wrapped in the list; if the level yields
                // nothing the method falls through to false.
                Level lvl = zone as Level;
                if (lvl != null)
                {
                    // The level branch and the generic solid branch are mutually exclusive here,
                    // so a level never falls back to its solids.
                    CurveLoop loop;
                    if (GetLoopFromLevel(view, lvl, out loop))
                    {
                        loops.Add(loop);
                        return true;
                    }
                }
                else
                {
                    // Generic path, as in GetCurveLoop: largest solid, then largest downward
                    // planar face.
                    GeometryElement geo = zone.get_Geometry(options);
                    List<Solid> solids = GetElementSolids(geo);
                    if (solids == null || solids.Count == 0)
                        return false;
                    Solid solid = solids.OrderBy(t => t.Volume).Last();



                    PlanarFace pface = GetBottomFace(solid);
                    if (null == pface)
                        return false;
                    // All edge loops of the bottom face are returned, so a face with openings
                    // gives its outer loop plus one loop per opening.
                    loops = pface.GetEdgesAsCurveLoops();
                    if (null != loops && loops.Count > 0)
                        return true;
                }

            }
            return false;

        }
        /// <summary>
        /// List version of GetSpatialBoundaries: an exporter exception, a null result or an empty
        /// result all give false. After an exception boundaries is still the empty list created
        /// first.
        /// </summary>
        static bool GetSpatialBoundaries(SpatialElement spatialElement, SpatialElementBoundaryOptions options, out IList<CurveLoop> boundaries)
        {
            boundaries = new List<CurveLoop>();
            try
            {
                boundaries = ExporterIFCUtils.GetRoomBoundaryAsCurveLoopArray(spatialElement, options, true);
            }
            catch (Exception e)
            {
                return false;
            }
            // A null from the exporter leaves boundaries null for the caller while returning
            // false.
            if (null == boundaries || boundaries.Count == 0)
            {
                return false;
            }
            else
                return true;

        }
        /// <summary>
        /// Computes an axis-aligned box around the points the loop yields through ToPoints, with Z
        /// extended upwards by height. Example: loop points at Z = 10 and height 3 give a Z range
        /// of 10 to 13. A loop with no points makes First throw.
        /// </summary>
        public static BoundingBoxXYZ GetCurveLoopBounds(CurveLoop loop, double height = 0)
        {
            // The points come from the ToPoints extension, so the box covers only those points and
            // not any part of an arc that bulges beyond them.
            List<XYZ> pts = loop.ToPoints();
            var bXmin = pts.Select(t => t.X).OrderBy(t => t);
            var bYmin = pts.Select(t => t.Y).OrderBy(t => t);
            var bZmin = pts.Select(t => t.Z).OrderBy(t => t);
            var minX_ = bXmin.First();
            var minY_ = bYmin.First();
            var minZ_ = bZmin.First();
            var maxX_ = bXmin.Last();
            var maxY_ = bYmin.Last();
            // Height is added to the top only, so a negative height can push Max.Z below Min.Z.
            var maxZ_ = bZmin.Last() + height;
            XYZ p0 = new XYZ(minX_, minY_, minZ_);
            XYZ p1 = new XYZ(maxX_, maxY_, maxZ_);
            BoundingBoxXYZ bbo = new BoundingBoxXYZ();

            bbo.Min = p0;
            bbo.Max = p1;
            return bbo;
        }
        /// <summary>
        /// Returns the largest planar face whose normal points straight down (−Z within Revit's
        /// default tolerance), or null when the solid has none. Sloped or curved bottoms do not
        /// count.
        /// </summary>
        public static PlanarFace GetBottomFace(Solid solid)
        {
            List<PlanarFace> faces = new List<PlanarFace>();

            List<Face> fs = solid.Faces.Cast<Face>().ToList();
            for (int i = 0; i < fs.Count; i++)
            {
                if (!(fs[i] is PlanarFace pFace))
                    continue;
                // Faces are matched on their normal only, so every downward face is collected,
                // including the undersides of steps or ledges inside the solid.
                if (pFace.FaceNormal.IsAlmostEqualTo(XYZ.BasisZ.Negate()))
                    faces.Add(pFace);
            }

            if (faces.Count > 0)
            {
                // The largest face by area is taken as the real bottom. Ties keep collection
                // order, so the later face wins.
                var sort = faces.OrderBy(t => t.Area);
                return sort.Last();
            }

            return null;
        }
        /// <summary>
        /// Returns a copy with each character from illegalChars replaced by an underscore, for
        /// example "A:B|C" → "A_B_C". Other characters, including / and spaces, are left as they
        /// are.
        /// </summary>
        public static string ReplaceIllegalCharacters(string stringWithIllegalChar)
        {
            string retVal = stringWithIllegalChar;
            // One Replace per listed character; the string is rebuilt once per entry whether or
            // not that character occurs.
            foreach (char c in illegalChars)
            {
                retVal = retVal.Replace(c.ToString(), "_");
            }
            return retVal;
        }
        /// <summary>
        /// Returns spatial elements of the given category visible in the active graphical view,
        /// keeping only those with positive area, which drops unplaced or unenclosed ones. The LINQ
        /// query is deferred, so it runs again every time it is enumerated.
        /// </summary>
        public static IEnumerable<Element> GetRooms(UIDocument uidoc, BuiltInCategory bic)
        {
            return new FilteredElementCollector(uidoc.Document, uidoc.ActiveGraphicalView.Id).OfClass(
              typeof(SpatialElement)).Cast<SpatialElement>().Where(t => t.Category.Id == new ElementId(bic)).Where(t => t.Area > 0);
        }
        /// <summary>
        /// Returns the distinct element types used by the instances that pass the filter in the
        /// given view. Type ids that do not resolve to an ElementType, such as InvalidElementId
        /// from elements without a type, are skipped.
        /// </summary>
        public static IEnumerable<Element> GetElementTypes(Document doc, ElementId idView, ElementMulticategoryFilter filter)
        {
            // Distinct runs on the type ids, so many instances of one type produce that type only
            // once.
            var ids = new FilteredElementCollector(doc, idView).WhereElementIsNotElementType().WherePasses(filter).Select(t => t.GetTypeId()).Distinct();
            List<Element> roomTypes = new List<Element>();
            ElementType et;
            foreach (var id in ids)
            {
                et = doc.GetElement(id) as ElementType;
                if (null == et)
                    continue;
                roomTypes.Add(et);
            }

            return roomTypes;
        }
        /// <summary>
        /// Looks in the current selection for rooms or MEP spaces. The first selected element in
        /// either category sets bic, and the result is every selected element of that category with
        /// positive area. With a mixed selection, the elements of the other category are ignored.
        /// bic stays -1 cast to BuiltInCategory when neither category is found.
        /// </summary>
        public static bool GetPreselectRooms(UIDocument uidoc, out BuiltInCategory bic, out IEnumerable<Element> rooms)
        {

            rooms = new List<Element>();
            bic = (BuiltInCategory)(-1);
            var ids = uidoc.Selection.GetElementIds();
            if (!ids.Any())
                return false;
            // -1 is used as the "no category found" marker, checked just after the loop.
            BuiltInCategory res = (BuiltInCategory)(-1);
            // Selected elements without a category, such as some internal elements, are skipped
            // rather than ending the search.
            foreach (var id in ids)
            {
                var e = uidoc.Document.GetElement(id);
                if (null == e || null == e.Category)
                    continue;
                if (e.Category.Id == new ElementId(BuiltInCategory.OST_Rooms))
                {
                    res = BuiltInCategory.OST_Rooms;
                    bic = res;
                    break;
                }
                else if (e.Category.Id == new ElementId(BuiltInCategory.OST_MEPSpaces))
                {
                    res = BuiltInCategory.OST_MEPSpaces;
                    bic = res;
                    break;
                }
            }
            if (res == (BuiltInCategory)(-1))
                return false;

            // The collector is limited to the selected ids and re-filtered by category and
            // positive area; rooms is a deferred query, and Any runs it once to set the result.
            rooms = new FilteredElementCollector(uidoc.Document, ids).OfClass(
              typeof(SpatialElement)).Cast<SpatialElement>().Where(t => t.Category.Id == new ElementId(res)).Where(t => t.Area > 0);
            return rooms.Any();
        }
        /// <summary>
        /// Same selection scan as GetPreselectRooms, but the chosen category is not returned to the
        /// caller.
        /// </summary>
        public static bool GetPreselected(UIDocument uidoc, out IEnumerable<Element> rooms)
        {

            rooms = new List<Element>();

            var ids = uidoc.Selection.GetElementIds();
            if (!ids.Any())
                return false;
            BuiltInCategory res = (BuiltInCategory)(-1);
            foreach (var id in ids)
            {
                var e = uidoc.Document.GetElement(id);
                if (null == e || null == e.Category)
                    continue;
                if (e.Category.Id == new ElementId(BuiltInCategory.OST_Rooms))
                {
                    res = BuiltInCategory.OST_Rooms;
                    break;
                }
                else if (e.Category.Id == new ElementId(BuiltInCategory.OST_MEPSpaces))
                {
                    res = BuiltInCategory.OST_MEPSpaces;
                    break;
                }
            }
            if (res == (BuiltInCategory)(-1))
                return false;

            rooms = new FilteredElementCollector(uidoc.Document, ids).OfClass(
              typeof(SpatialElement)).Cast<SpatialElement>().Where(t => t.Category.Id == new ElementId(res)).Where(t => t.Area > 0);
            return rooms.Any();
        }

        /// <summary>
        /// Reads a parameter as a display object. It gives DBNull when there is no value, the
        /// formatted text for doubles, the referenced element's name for ids, 1 or 0 for yes/no, a
        /// workset's name for the "Workset" parameter, a number or the display text for other
        /// integers, and the text, or empty, for strings.
        /// </summary>
        public static void GetParameterValue(Document doc, Parameter para, WorksetTable wsTable, out object retValue)
        {
            retValue = DBNull.Value;
            if (null == para)
                return;
            switch (para.StorageType)
            {
                // Doubles come back as the formatted display string, with units as shown in the
                // UI, not as the internal number.
                case StorageType.Double:

                    if (!para.HasValue)
                    {
                        retValue = DBNull.Value;
                        return;
                    }

                    retValue = para.AsValueString();
                    return;
                // An id that resolves to no element, including InvalidElementId, leaves the result
                // as DBNull.
                case StorageType.ElementId:
                    var idVal = para.AsElementId();

                    if (idVal != null)
                    {
                        var elem = doc.GetElement(idVal);
                        if (null == elem)
                            return;
                        retValue = elem.Name;

                    }
                    return;
                // Integer parameters cover yes/no flags, the workset, enumerations and plain
                // numbers, and are told apart in this order.
                case StorageType.Integer:

                    // Any non-zero yes/no value is normalized to 1.
                    if (SpecTypeId.Boolean.YesNo == para.Definition.GetDataType())
                    {
                        if (para.AsInteger() == 1)
                            retValue = 1;
                        else
                            retValue = 0;
                        return;
                    }

                    // The workset is matched by the parameter's display name, so it depends on the
                    // UI language; outside a workshared document this test is skipped.
                    if (para.Definition.Name == "Workset" && doc.IsWorkshared)
                    {
                        WorksetId wsId = doc.GetWorksetId(para.Element.Id);
                        Workset workset = wsTable.GetWorkset(wsId);
                        if (null != workset)
                        {
                            retValue = workset.Name;
                            return;
                        }
                    }

                    // If the display text parses as a number the raw integer is returned;
                    // otherwise the text is used. For example, an enumeration shown as "Yes"
                    // returns "Yes", while a count shown as "3" returns 3.
                    string value = para.AsValueString();
                    double d;
                    if (!double.TryParse(value, out d))
                    {

                        retValue = para.AsValueString();
                        retValue = retValue ?? string.Empty;
                    }
                    else
                        retValue = para.AsInteger(); // this can be options to YEs or No



                    return;
                // Null strings are normalized to an empty string, unlike missing doubles, which
                // give DBNull.
                case StorageType.String:
                    retValue = para.AsString();
                    retValue = retValue ?? string.Empty;
                    return;
                default: break;
            }

            // Storage types not listed, such as None, yield an empty string.
            retValue = string.Empty;
        }
        /// <summary>
        /// Variant of GetParameterValue that returns false for any value it treats as empty or
        /// unset: a missing value, 0.0, InvalidElementId, integer 0, an empty string or an unknown
        /// workset. Unlike the first variant it returns raw data: the double in internal units and
        /// the ElementId itself rather than names.
        /// </summary>
        public static bool GetParameterValue2(Document doc, Parameter para, WorksetTable wsTable, out object retValue)
        {
            retValue = DBNull.Value;
            if (null == para)
            {

                return false;
            }
            double val;
            ElementId idval;
            string strval;
            double dbval;
            switch (para.StorageType)
            {
                // A double of exactly 0 is reported as no value, so a real zero length cannot be
                // told apart from an unset one.
                case StorageType.Double:

                    if (!para.HasValue)
                    {
                        retValue = DBNull.Value;
                        return false;
                    }
                    val = para.AsDouble();
                    // The test is exact equality with 0, not the _eps tolerance.
                    if (val == 0)
                        return false;
                    retValue = para.AsDouble();
                    return true;
                // Only a non-null, valid id counts; the id is returned without resolving the
                // element.
                case StorageType.ElementId:
                    idval = para.AsElementId();
                    if (idval == null || idval == ElementId.InvalidElementId)
                        return false;

                    retValue = para.AsElementId();
                    return true;
                // A yes/no value of 0 still returns true with retValue 0; only plain integers
                // treat 0 as empty.
                case StorageType.Integer:
                    if (!para.HasValue)
                        return false;
                    if (SpecTypeId.Boolean.YesNo == para.Definition.GetDataType())
                    {
                        if (para.AsInteger() == 0)
                            retValue = 0;
                        else
                            retValue = 1;
                        return true;
                    }

                    // A workshared document with no matching workset gives false without falling
                    // through to the integer checks.
                    if (para.Definition.Name == "Workset" && doc.IsWorkshared)
                    {
                        WorksetId wsId = doc.GetWorksetId(para.Element.Id);
                        Workset workset = wsTable.GetWorkset(wsId);
                        if (null != workset)
                        {
                            retValue = workset.Name;
                            return true;
                        }
                        return false;
                    }

                    // Text that does not parse as a number, such as a level or workset name, is
                    // returned as the value.
                    strval = para.AsValueString();
                    if (!double.TryParse(strval, out dbval)) //Could be Level.Name or workset name
                    {
                        var valStr = para.AsValueString();
                        if (string.IsNullOrEmpty(valStr))
                            return false;
                        retValue = valStr;
                        return true;
                    }
                    // Numeric integers equal to 0 are reported as empty.
                    int iVal = para.AsInteger(); // this could be options to YEs or No
                    if (iVal == 0)
                        return false;

                    retValue = para.AsInteger();
                    return true;
                // Null or empty strings count as no value.
                case StorageType.String:
                    var str = para.AsString();
                    if (string.IsNullOrEmpty(str))
                    {
                        return false;
                    }
                    retValue = str;
                    return true;
                default: break;
            }

            retValue = string.Empty;
            return false;
        }
        /// <summary>
        /// Writes an arbitrary value into a parameter by converting it to the parameter's storage
        /// type. String targets accept ids, as the element name, doubles, as a rounded length in
        /// display units, or anything via ToString. Integer and double targets accept the matching
        /// type or parseable text. ElementId targets accept only valid, non-negative ids.
        /// Everything else returns false.
        /// </summary>
        public static bool SetParameter(Parameter p, object value)
        {
            if (null == p)
                return false;

            // Null becomes an empty string, so it clears a string parameter but fails to parse for
            // integer and double targets.
            if (null == value)
                value = string.Empty;

            // Dispatch is by the target parameter's storage type, not by the type of value.
            if (p.StorageType == StorageType.String)
            {
                // An ElementId written to a text parameter is stored as the referenced element's
                // name; an id with no element returns false.
                if (value is ElementId eidVal)
                {
                    var elem = p.Element.Document.GetElement(eidVal);
                    if (null == elem)
                        return false;
                    return XUtils.SetStringParameter(elem.Name, p);
                }
                else if (value is double)
                {
                    // A double written to text is assumed to be a length in internal feet. It is
                    // converted to the document's length display unit and rounded to a whole
                    // number: 10 ft with millimetres as the unit gives "3048".
                    var doubleValue = (double)value;
                    var unitOptions = p.Element.Document.GetUnits().GetFormatOptions(SpecTypeId.Length);
                    // The unit comes from the document's format options for SpecTypeId.Length, not
                    // from the parameter's own spec.
                    var convered = UnitUtils.ConvertFromInternalUnits(doubleValue, unitOptions.GetUnitTypeId());
                    convered = Math.Round(convered, 0);

                    return XUtils.SetStringParameter(convered.ToString(), p);

                }

                return XUtils.SetStringParameter(value.ToString(), p);
            }
            else if (p.StorageType == StorageType.Integer)
            {
                // Boxed ints are written directly; other values go through their ToString text and
                // int.TryParse, so "12" works and "12.5" fails.
                if (value is int)
                {
                    var iValue = (int)value;
                    return XUtils.SetIntParameter(iValue, p);
                }
                else if (int.TryParse(value.ToString(), out int iValue))
                {
                    return XUtils.SetIntParameter(iValue, p);
                }
                return false;
            }
            else if (p.StorageType == StorageType.Double)
            {
                // A boxed double is written as is; other values are parsed as text with
                // double.TryParse under the current culture, and the parsed number is written
                // without any unit conversion.
                if (value is double)
                {
                    var dValue = (double)value;
                    return XUtils.SetDoubleParameter(dValue, p);
                }
                else if (double.TryParse(value.ToString(), out double dValue))
                {
                    return XUtils.SetDoubleParameter(dValue, p);
                }
                return false;
            }
            else if (p.StorageType == StorageType.ElementId)
            {
                // Values that are not an ElementId fall through to false; an id given as a number
                // or string is not converted.
                if (value is ElementId eidValue)
                {
                    if (eidValue != ElementId.InvalidElementId)
                    {
                        // Negative ids, which denote built-in categories or parameters, are
                        // rejected before the write is attempted.
                        if (eidValue.Value < 0)
                            return false;

                        bool retVal = false;
                        try
                        {
                            retVal = XUtils.SetElementIdParameter(eidValue, p);
                        }
                        catch
                        {
                            return false;
                        }

                        return retVal;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Writes the folder text into the browser sort parameter. Empty text, a missing definition
        /// or an element without that parameter returns false without writing.
        /// </summary>
        public static bool SetBrowserSortParameter(Element elem, Definition defBrowserSort, string BrowserSort)
        {
            if (string.IsNullOrEmpty(BrowserSort))
                return false;

            if (null == defBrowserSort)
                return false;

            var p = elem.get_Parameter(defBrowserSort);

            // A parameter whose Id equals the INVALID built-in parameter id is also treated as
            // absent.
            if (null == p || p.Id == new ElementId(BuiltInParameter.INVALID))
                return false;

            return p.Set(BrowserSort);
        }
        /// <summary>
        /// Uses the document's current browser organization for schedules and returns the first
        /// folder parameter that the schedule actually has.
        /// </summary>
        public static Definition GetScheduleBrowserParameter(ViewSchedule schedule)
        {
            var bo = BrowserOrganization.GetCurrentBrowserOrganizationForSchedules(schedule.Document);

            return GetFirstBrowserSortParameter(bo, schedule);
        }
        public static List<Definition> GetScheduleBrowserParameters(ViewSchedule schedule)
        {
            var bo = BrowserOrganization.GetCurrentBrowserOrganizationForSchedules(schedule.Document);

            return GetBrowserSortParameters(bo, schedule);
        }
        /// <summary>
        /// Sheet counterpart of GetScheduleBrowserParameter, using the browser organization for
        /// sheets.
        /// </summary>
        public static Definition GetSheetBrowserParameter(ViewSheet schedule)
        {
            var bo = BrowserOrganization.GetCurrentBrowserOrganizationForSheets(schedule.Document);

            return GetFirstBrowserSortParameter(bo, schedule);
        }
        /// <summary>
        /// Goes through the browser folders that apply to the element, in the order Revit returns
        /// them, and returns the definition of the first parameter the element really has. Returns
        /// null when no folder maps to a parameter on the element.
        /// </summary>
        public static Definition GetFirstBrowserSortParameter(BrowserOrganization bo, Element elem)
        {
            // Each folder item carries an ElementId that names the grouping parameter: either a
            // ParameterElement or a negative built-in parameter id.
            var folders = bo.GetFolderItems(elem.Id);
            foreach (var info in folders)
            {
                // Project and shared parameters resolve to a ParameterElement; built-in parameters
                // do not, and take the else path.
                var pElem = elem.Document.GetElement(info.ElementId) as ParameterElement;
                Parameter p = null;
                if (null != pElem)
                {
                    p = elem.get_Parameter(pElem.GetDefinition());
                }
                else
                {
                    // The id's numeric value is cast to BuiltInParameter; INVALID is skipped so
                    // that a meaningless folder id is not queried.
                    var bicFolderId = ((BuiltInParameter)info.ElementId.Value);
                    if (bicFolderId != BuiltInParameter.INVALID)
                    {
                        p = elem.get_Parameter(bicFolderId);
                    }

                }
                // Folders grouping by a parameter the element lacks are skipped, and the next
                // folder is tried.
                if (null == p)
                    continue;

                return p.Definition;

            }
            return null;
        }
        /// <summary>
        /// Like GetFirstBrowserSortParameter, but collects every folder parameter the element has,
        /// keeping only string-storage ones, in folder order.
        /// </summary>
        public static List<Definition> GetBrowserSortParameters(BrowserOrganization bo, Element elem)
        {
            var folders = bo.GetFolderItems(elem.Id);
            List<Definition> reDefs = new List<Definition>();
            foreach (var info in folders)
            {
                var pElem = elem.Document.GetElement(info.ElementId) as ParameterElement;
                Parameter p = null;
                if (null != pElem)
                {
                    p = elem.get_Parameter(pElem.GetDefinition());
                }
                else
                {
                    var bicFolderId = ((BuiltInParameter)info.ElementId.Value);
                    if (bicFolderId != BuiltInParameter.INVALID)
                    {
                        p = elem.get_Parameter(bicFolderId);
                    }

                }
                if (null == p)
                    continue;
                //skip workset browser sort
                if (p.StorageType != StorageType.String)
                    continue;

                reDefs.Add(p.Definition);
            }
            return reDefs;
        }
        /// <summary>
        /// Returns the raw folder ids from the browser organization for the element, or an empty
        /// list when GetFolderItems returns null; no parameter lookup is done.
        /// </summary>
        public static List<ElementId> GetBrowserSortElementIds(BrowserOrganization bo, Element elem)
        {
            var folders = bo.GetFolderItems(elem.Id);
            if (folders == null)
                return new List<ElementId>();
            
            return folders.Select(t => t.ElementId).ToList();
        }
        /// <summary>
        /// True when v equals vCompare or its negation within 1e-9. The vectors are not normalized,
        /// so only vectors of equal length compare as parallel: (1,0,0) and (−1,0,0) give true,
        /// while (2,0,0) and (1,0,0) give false.
        /// </summary>
        public static bool IsParallel(XYZ v, XYZ vCompare)
        {
            return v.IsAlmostEqualTo(vCompare, _eps)
              || v.IsAlmostEqualTo(vCompare.Negate(), _eps);
        }
        /// <summary>
        /// A horizontal face has a vertical normal, so the face test is delegated to the vector
        /// test for the opposite orientation.
        /// </summary>
        public static bool IsHorizontal(PlanarFace f)
        {
            return IsVertical(f.FaceNormal);
        }
        /// <summary>
        /// A vertical face, such as a wall side, has a normal with no Z component.
        /// </summary>
        public static bool IsVertical(PlanarFace f)
        {
            return IsHorizontal(f.FaceNormal);
        }
        /// <summary>
        /// Compares the line's unit direction with ±Z using Revit's default IsAlmostEqualTo
        /// tolerance, not _eps.
        /// </summary>
        public static bool IsVertical(this Line line)
        {
            return XYZ.BasisZ.IsAlmostEqualTo(line.Direction)
              || XYZ.BasisZ.IsAlmostEqualTo(
                line.Direction.Negate());
        }
        /// <summary>
        /// A vector is horizontal when its Z component is within 1e-9 of zero; the zero vector also
        /// passes.
        /// </summary>
        public static bool IsHorizontal(XYZ v)
        {
            return IsZero(v.Z);
        }
        public static bool IsVertical(XYZ v)
        {
            return IsZero(v.X) && IsZero(v.Y);
        }
        /// <summary>
        /// Same test as the single-argument overload, with a caller-chosen tolerance on X and Y,
        /// for example 1e-6 for slightly tilted input.
        /// </summary>
        public static bool IsVertical(XYZ v, double tolerance)
        {
            return IsZero(v.X, tolerance) && IsZero(v.Y, tolerance);
        }
        /// <summary>
        /// Edge.Evaluate takes a normalized parameter, so 0.0 and 1.0 are the edge's ends. Only the
        /// chord between them is tested, so a curved edge whose ends lie at the same height counts
        /// as horizontal even if it rises in between.
        /// </summary>
        public static bool IsHorizontal(Edge e)
        {
            XYZ p = e.Evaluate(0.0);
            XYZ q = e.Evaluate(1.0);
            return IsHorizontal(q - p);
        }
        /// <summary>
        /// Tests the vector from start to end, so a zero-length vector would also count as
        /// horizontal.
        /// </summary>
        public static bool IsHorizontal(this Line l)
        {
            XYZ p = l.GetEndPoint(0);
            XYZ q = l.GetEndPoint(1);
            return IsHorizontal(q - p);
        }

        public static bool IsZero(double a)
        {
            return IsZero(a, _eps);
        }

        /// <summary>
        /// Strict comparison: |a| must be below tolerance, so a = tolerance is not zero.
        /// </summary>
        public static bool IsZero(double a, double tolerance)
        {
            return tolerance > Math.Abs(a);
        }

        /// <summary>
        /// Extension form of b − a ≈ 0 using _eps; for example 1.0.IsEqual(1.0 + 1e-10) is true.
        /// </summary>
        public static bool IsEqual(this double a, double b)
        {
            return XUtils.IsZero(b - a);
        }
        /// <summary>
        /// Sets a grid to read-only-style row handling: whole-row selection, columns filling the
        /// width, no row headers, and no adding, deleting or resizing rows or reordering columns by
        /// the user.
        /// </summary>
        public static void InitializeDGV(DataGridView dgv)
        {
            dgv.RowHeadersVisible = false;
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgv.AllowUserToResizeRows = false;
            dgv.AllowUserToDeleteRows = false;
            dgv.AllowUserToAddRows = false;
            dgv.AllowUserToOrderColumns = false;
        }
        /// <summary>
        /// Adds a pulldown to the panel and one push button per dictionary entry: the key is the
        /// button caption and the value is the command type. The same image and tooltip are applied
        /// to the pulldown and every button. Dictionary enumeration order sets the button order.
        /// </summary>
        public static PulldownButton AddPullDownButtons(RibbonPanel panel, Dictionary<string, Type> types, string pullDownName, object image = null, string tooltip = "")
        {
            // A fresh GUID is used as the internal name, so repeated calls add new pulldowns
            // rather than finding existing ones.
            PulldownButton pDown = panel.AddItem(new PulldownButtonData(Guid.NewGuid().ToString(), pullDownName)) as PulldownButton;
            if (image is System.Drawing.Bitmap)
                pDown.LargeImage = GetImageSource(image as System.Drawing.Bitmap);
            else if (image is System.Windows.Media.Imaging.BitmapSource)
                pDown.LargeImage = image as System.Windows.Media.Imaging.BitmapSource;

            // An empty key makes CreatePushButtonData fall back to the split type name.
            foreach (var kv in types)
            {
                pDown.AddPushButton(CreatePushButtonData(kv.Value, kv.Key, image, tooltip));
            }

            return pDown;
        }
        /// <summary>
        /// Adds one push button that runs the command class type from its own assembly file. The
        /// caption defaults to the type name split by SplitOnFirstCapital, and the image may be a
        /// GDI Bitmap or a WPF BitmapSource.
        /// </summary>
        public static bool AddPushButton(RibbonPanel panel, Type type, out PushButton pushButton, string visibleName = "", Object obj = null, string tooltip = "")
        {

            if (visibleName == "")
                visibleName = SplitOnFirstCapital(type.Name);

            // The internal name is a new GUID on each call; the assembly path and full class name
            // are what Revit uses to load and run the command.
            var buttonData = new PushButtonData(Guid.NewGuid().ToString(), visibleName, type.Assembly.Location, type.FullName);
            pushButton = panel.AddItem(buttonData) as PushButton;
            pushButton.ToolTip = tooltip;
            if (obj is System.Drawing.Bitmap)
            {
                pushButton.LargeImage = GetImageSource(obj as System.Drawing.Bitmap);
            }
            else if (obj is System.Windows.Media.Imaging.BitmapSource)
                pushButton.LargeImage = obj as System.Windows.Media.Imaging.BitmapSource;

            return pushButton != null;
        }
        /// <summary>
        /// Builds button data without adding it to a panel, for use in pulldowns or stacks.
        /// Captions and images are handled as in AddPushButton, but no tooltip is set here even
        /// though one is accepted.
        /// </summary>
        public static PushButtonData CreatePushButtonData(Type type, string visibleName = "", Object obj = null, string tooltip = "")
        {
            if (visibleName == "")
                visibleName = SplitOnFirstCapital(type.Name);
            var buttonData = new PushButtonData(Guid.NewGuid().ToString(), visibleName, type.Assembly.Location, type.FullName);


            if (obj is System.Drawing.Bitmap)
            {
                buttonData.LargeImage = GetImageSource(obj as System.Drawing.Bitmap);
            }
            else if (obj is System.Windows.Media.Imaging.BitmapSource)
                buttonData.LargeImage = obj as System.Windows.Media.Imaging.BitmapSource;

            return buttonData;
        }
        /// <summary>
        /// Converts a GDI bitmap into a WPF BitmapSource through its HBITMAP, with no palette and
        /// the full image area, because the ribbon image properties take WPF images.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource GetImageSource(System.Drawing.Bitmap image)
        {


            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                image.GetHbitmap(), IntPtr.Zero, System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()
                );
        }

        /// <summary>
        /// Breaks a name into two caption lines at the first capital letter found at index 3 or
        /// later. For example "CmdAreaTool" → "Cmd\nAreaTool". A name with no such capital keeps
        /// all its text on the first line, followed by a trailing newline.
        /// </summary>
        public static string SplitOnFirstCapital(string inputString)
        {
            string inputstr1 = "";
            string inputstr2 = "";
            bool pass1 = false;
            for (int i = 0; i < inputString.Count(); i++)
            {
                if (pass1)
                    inputstr2 += inputString[i];
                else
                {
                    // Capitals in the first three characters, such as the leading C of "CmdArea",
                    // are ignored so that the first line is never too short.
                    if (i >= 3 && char.IsUpper(inputString[i]))
                    {
                        inputstr2 += inputString[i];
                        pass1 = true;
                        continue;
                    }
                    inputstr1 += inputString[i];
                }
            }
            // The newline is always inserted, even when the second part is empty.
            return inputstr1 + "\n" + inputstr2;
        }
        /// <summary>
        /// Returns the panel named xLabName from the panels GetRibbonPanels returns without a tab
        /// argument, creating it there if it is missing, so repeated calls reuse one panel.
        /// </summary>
        public static RibbonPanel GetOrCreateRibbonPanel(UIControlledApplication uiapp)
        {
            // The lookup is by exact, case-sensitive name; with duplicates the first panel is
            // used.
            var rpLab = uiapp.GetRibbonPanels().Where(t => t.Name == xLabName).FirstOrDefault();
            if (null == rpLab)
                rpLab = uiapp.CreateRibbonPanel(xLabName);
            return rpLab;
        }
        /// <summary>
        /// Same find-or-create as the overload above, with a caller-supplied panel name.
        /// </summary>
        public static RibbonPanel GetOrCreateRibbonPanel(UIControlledApplication uiapp, string panelName)
        {

            var rpLab = uiapp.GetRibbonPanels().Where(t => t.Name == panelName).FirstOrDefault();
            if (null == rpLab)
                rpLab = uiapp.CreateRibbonPanel(panelName);
            return rpLab;
        }
        /// <summary>
        /// Makes sure the tab exists before creating the panel on it. The name lookup searches the
        /// panels of the named tab.
        /// </summary>
        public static RibbonPanel GetOrCreateRibbonPanel(UIControlledApplication uiapp, string tabName, string panelName)
        {
            // The tab must exist before GetRibbonPanels(tabName) or CreateRibbonPanel(tabName, …)
            // is called for it.
            GetOrCreateTab(uiapp, tabName);
            var rpLab = uiapp.GetRibbonPanels(tabName).Where(t => t.Name == panelName).FirstOrDefault();
            if (null == rpLab)
                rpLab = uiapp.CreateRibbonPanel(tabName, panelName);
            return rpLab;
        }
        /// <summary>
        /// Creates the named ribbon tab unless a tab with that title already exists. The result is
        /// false on both paths.
        /// </summary>
        public static bool GetOrCreateTab(UIControlledApplication uiapp, string tabName)
        {
            // Existing tabs are read from the Autodesk.Windows ribbon control rather than from the
            // Revit API, which offers no query for tabs; the check covers every tab on the ribbon.
            Autodesk.Windows.RibbonControl RibbonControl = Autodesk.Windows.ComponentManager.Ribbon;
            

            // Matching is by displayed title, so a tab whose title already equals tabName is
            // treated as present and no new one is created.
            var rt = RibbonControl.Tabs.Where(t => t.Title == tabName).FirstOrDefault();
            if (null == rt)
                uiapp.CreateRibbonTab(tabName);
            return false;
        }

    }
}
