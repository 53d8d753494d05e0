/*
 * Rebuilds a scope box from the straight edges of its geometry, as an oriented box, as a bottom
 * footprint loop or as an extruded solid. Each builder takes the lower end of the first vertical
 * edge as its base corner. The oriented box uses the three edges that meet at that corner as its
 * axes, while the footprint and the solid use the horizontal edges at that corner's height.
 * BoundingBoxInModelCoordinate turns an oriented box back into an axis-aligned one.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace XAreaApp
{
    public static class BoundingBoxUtil
    {
        /// <summary>
        /// Direction runs from end 0 to end 1, so a positive Z component means end 0 is the lower
        /// end; a horizontal line, with a Z component of 0, yields end 1.
        /// </summary>
        private static XYZ GetLowerZEndPoint(Line line)
        {
            return line.GetEndPoint(line.Direction.Z > 0 ? 0 : 1);
        }

        private static object IsVerticalLine(Line line)
        {
            return line.Direction.CrossProduct(XYZ.BasisZ).IsAlmostEqualTo(XYZ.Zero);
        }

        private static bool IsUpVector(XYZ xyz)
        {
            return xyz.Normalize().IsAlmostEqualTo(XYZ.BasisZ);
        }

        /// <summary>
        /// Only top-level Line objects from the default-options geometry are kept, so other curve
        /// types and nested geometry instances are skipped.
        /// </summary>
        private static List<Line> GetScopeBoxLines(Element scopeBox)
        {
            GeometryElement geoElem = scopeBox.get_Geometry(new Options());
            List<Line> lines = new List<Line>();
            foreach (var geoElement in geoElem)
            {
                if (geoElement is Line)
                    lines.Add(geoElement as Line);
            }

            return lines;
        }

        /// <summary>
        /// Returns the far end when endPoint matches either end within Revit's tolerance, and null
        /// when the curve does not touch it, which lets callers keep just the edges meeting at one
        /// corner.
        /// </summary>
        private static XYZ GetOppositeEndPoint(Curve line, XYZ endPoint)
        {
            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);

            if (p1.IsAlmostEqualTo(endPoint))
                return p0;
            else if (p0.IsAlmostEqualTo(endPoint))
                return p1;

            return null;
        }

        /// <summary>
        /// The box lives in its own local frame: Min is the local origin, Max holds the three edge
        /// lengths, and Transform places that frame in the model. Edges (10,0,0), (0,5,0) and
        /// (0,0,3) give a Max of (10,5,3).
        /// </summary>
        public static BoundingBoxXYZ GetBoundingBoxXYZ(XYZ origin, XYZ v_x, XYZ v_y, XYZ v_z)
        {
            Transform transform = Transform.Identity;
            transform.Origin = origin;
            transform.BasisX = v_x.Normalize();
            transform.BasisY = v_y.Normalize();
            transform.BasisZ = v_z.Normalize();
            BoundingBoxXYZ bbxyz = new BoundingBoxXYZ();
            bbxyz.Transform = transform;
            bbxyz.Min = XYZ.Zero;
            bbxyz.Max = new XYZ(v_x.GetLength(), v_y.GetLength(), v_z.GetLength());
            return bbxyz;
        }

        public static BoundingBoxXYZ GetScopeBoxBoundingBoxXYZ(Element scopeBox)
        {
            var lines = GetScopeBoxLines(scopeBox);
            List<Line> verticalLines = lines.Where(l => l.IsVertical()).ToList();

            XYZ origin = GetLowerZEndPoint(verticalLines[0]);
            
            // These are vectors from the corner to the far ends of the edges that meet it; a box
            // corner has three such edges.
            var v = lines.Select(l => GetOppositeEndPoint(l, origin)).Where(p => p != null).Select(p => p - origin);

            XYZ v_z = v.Where(v => IsUpVector(v)).ToList()[0];

            var planVectors = v.Where(v => !v.IsAlmostEqualTo(v_z)).ToList();
            var v_a = planVectors[0];
            var v_b = planVectors[1];

            // Orders the two plan edges so that X cross Y points along Z, which makes the frame
            // right-handed. For v_a (0,5,0) and v_b (10,0,0) the cross product is (0,0,-50), which
            // is not up, so they swap to X (10,0,0) and Y (0,5,0).
            var twoVectors = (v_a.CrossProduct(v_b).Normalize().IsAlmostEqualTo(v_z.Normalize())) ? (v_a, v_b) : (v_b, v_a);

            XYZ v_x = twoVectors.Item1;
            XYZ v_y = twoVectors.Item2;

            return GetBoundingBoxXYZ(origin, v_x, v_y, v_z);            
        }

        public static Solid GetScopeBoxSolid(Element scopeBox, out CurveLoop footprint)
        {
            footprint = null;
            var lines = GetScopeBoxLines(scopeBox);
            List<Line> verticalLines = lines.Where(l => l.IsVertical()).ToList();
            List<Line> horizontalLines = lines.Where(l => l.IsHorizontal()).ToList();

            XYZ min = GetLowerZEndPoint(verticalLines[0]);

            double height = verticalLines[0].Length;

            // Keeps the bottom edges, meaning horizontal edges whose start lies at the base
            // corner's height, and SortCurvesContiguous orders them end to end before the loop is
            // built.
            var curves = horizontalLines.Where(t => (t.GetEndPoint(0).Z).IsEqual(min.Z)).Cast<Curve>().ToList();
            curves.SortCurvesContiguous();

            // Unlike GetScopeBoxFootprint, this method does not catch a failure of
            // CurveLoop.Create, so the failure reaches the caller.
            footprint = CurveLoop.Create(curves);

            Solid extra = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { footprint }, XYZ.BasisZ, height);

            return extra;
        }

        public static bool GetValidFilledRegionBoundary(FilledRegion filledRegion, out CurveLoop footprint)
        {
            footprint = null;

            IList<CurveLoop> list = filledRegion.GetBoundaries();
            // A region with more than one loop, such as one with a hole, returns false and leaves
            // footprint null; a region with no loops makes First throw.
            if (list.Count > 1) return false;

            footprint = list.First();

            return true; 
        }

        public static bool GetScopeBoxFootprint(Element scopeBox, out CurveLoop footprint)
        {
            footprint = null;
            var lines = GetScopeBoxLines(scopeBox);
            List<Line> verticalLines = lines.Where(l => l.IsVertical()).ToList();
            List<Line> horizontalLines = lines.Where(l => l.IsHorizontal()).ToList();

            XYZ ptMin = GetLowerZEndPoint(verticalLines[0]);

            double dHeight = verticalLines[0].Length;

            var curves = horizontalLines.Where(t => (t.GetEndPoint(0).Z).IsEqual(ptMin.Z)).Cast<Curve>().ToList();
            curves.SortCurvesContiguous();
            // CurveLoop.Create throws when the sorted edges do not form one contiguous loop, and
            // that case returns false with footprint still null.
            try
            {
                footprint = CurveLoop.Create(curves);
            }
            catch
            {
                return false;
            }

            return true;
        }

        // Test function for creating bounding box from scopebox
        public static void Test(Element scopeBox, View3D view3d)
        {
            BoundingBoxXYZ bb = GetScopeBoxBoundingBoxXYZ(scopeBox);
            // Opens its own transaction, so the caller must not already have one open on this
            // document.
            using (Transaction t = new Transaction(scopeBox.Document, "set view section box to scope box extents"))
            {
                t.Start();
                view3d.SetSectionBox(bb);
                t.Commit();
            }
        }

        /// <summary>
        /// Maps all eight corners through the box Transform and returns the axis-aligned box around
        /// them. For example, Min (0,0,0) and Max (2,1,0) rotated 90 degrees about Z give x from -1
        /// to 0 and y from 0 to 2.
        /// </summary>
        public static BoundingBoxXYZ BoundingBoxInModelCoordinate(BoundingBoxXYZ bbox)
        {
            if (bbox == null) return null;

            double[] arrDx = new double[] { bbox.Min.X, bbox.Max.X };
            double[] arrDy = new double[] { bbox.Min.Y, bbox.Max.Y };
            double[] arrDz = new double[] { bbox.Min.Z, bbox.Max.Z };

            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            XYZ tfBox;

            for (int ix = 0; ix < 2; ix++)
            {
                for (int iy = 0; iy < 2; iy++)
                {
                    for (int iz = 0; iz < 2; iz++)
                    {
                        tfBox = bbox.Transform.OfPoint(new XYZ(arrDx[ix], arrDy[iy], arrDz[iz]));

                        minX = Math.Min(minX, tfBox.X);
                        minY = Math.Min(minY, tfBox.Y);
                        minZ = Math.Min(minZ, tfBox.Z);

                        maxX = Math.Max(maxX, tfBox.X);
                        maxY = Math.Max(maxY, tfBox.Y);
                        maxZ = Math.Max(maxZ, tfBox.Z);
                    }
                }
            }

            BoundingBoxXYZ bbNew = new BoundingBoxXYZ();
            bbNew.Max = new XYZ(maxX, maxY, maxZ);
            bbNew.Min = new XYZ(minX, minY, minZ);

            return bbNew;
        }
    }
}
