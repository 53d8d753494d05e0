/*
 * Axis-aligned box arithmetic on Revit BoundingBoxXYZ and Outline values: growing a box point by
 * point, finding centres and measuring overlap. The overlap and expand methods read only the min
 * and max corners and ignore any Transform, so both boxes must already share one coordinate frame.
 * Building a box from scattered points means calling Clear and then ExpandToContain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

#pragma warning disable CS8602, CA1416 // Dereference of a possibly null reference.
#pragma warning disable CS8604 // Possible null reference argument.

namespace XAreaApp
{
  public static class BoundingBoxXyzExtensionMethods
  {
    /// <summary>
    /// Tests whether a point lies on the segment: the distances from the point to both ends add up
    /// to the segment length only when it does. For the segment (0,0,0)-(4,0,0), the point (2,0,0)
    /// gives 0, so true, while (2,1,0) gives about 0.47 times 4, so false.
    /// </summary>
    public static bool Contains(this global::Autodesk.Revit.DB.Line line, global::Autodesk.Revit.DB.XYZ p, double tolerance = 1e-9)
    {
      XYZ p1 = line.GetEndPoint(0);
      XYZ p2 = line.GetEndPoint(1);

      double l1 = p1.DistanceTo(p2);
      double l2 = p1.DistanceTo(p);
      double l3 = p.DistanceTo(p2);

      return (l2 + l3 - l1) * l1 < tolerance;
    }

    /// <summary>
    /// Leaves Min at +MaxValue and Max at -MaxValue, an inverted box that the first ExpandToContain
    /// collapses onto its point.
    /// </summary>
    public static void Clear(this BoundingBoxXYZ bb)
    {
      double d = double.MaxValue;
      bb.Min = new XYZ(d, d, d);
      bb.Max = -bb.Min;
    }

    public static void ExpandToContain(this BoundingBoxXYZ bb, XYZ p)
    {
      bb.Min = new XYZ(
        Math.Min(bb.Min.X, p.X),
        Math.Min(bb.Min.Y, p.Y),
        Math.Min(bb.Min.Z, p.Z));

      bb.Max = new XYZ(
        Math.Max(bb.Max.X, p.X),
        Math.Max(bb.Max.Y, p.Y),
        Math.Max(bb.Max.Z, p.Z));
    }

    /// <summary>
    /// Adds the componentwise minimum and maximum corners, so an empty sequence makes
    /// Enumerable.Min throw.
    /// </summary>
    public static void ExpandToContain(this BoundingBoxXYZ bb, IEnumerable<XYZ> pts)
    {
      bb.ExpandToContain(
        new XYZ(
          pts.Min(p => p.X),
          pts.Min(p => p.Y),
          pts.Min(p => p.Z)));
      bb.ExpandToContain(new XYZ(
          pts.Max(p => p.X),
          pts.Max(p => p.Y),
          pts.Max(p => p.Z)));
    }

    public static void ExpandToContain(this BoundingBoxXYZ bb, BoundingBoxXYZ other)
    {
      bb.ExpandToContain(other.Min);
      bb.ExpandToContain(other.Max);
    }

    public static XYZ Center(this BoundingBoxXYZ bb)
    {
      return bb.Min + (bb.Max - bb.Min) / 2.0;
    }

    public static XYZ Center(this Outline bb)
    {
      return bb.MinimumPoint + (bb.MaximumPoint - bb.MinimumPoint) / 2.0;
    }

    /// <summary>
    /// Evaluates the middle of the face's UV parameter box, which is a point on the surface that,
    /// for a trimmed face, may lie outside the face's edges.
    /// </summary>
    public static XYZ Center(this Face pf)
    {
      UV uv = pf.GetBoundingBox().Min + (pf.GetBoundingBox().Max - pf.GetBoundingBox().Min) / 2.0;
      return pf.Evaluate(uv);
    }

    public static double IntersectingVolume(this BoundingBoxXYZ bb1, BoundingBoxXYZ bb2)
    {
      return IntersectingVolume(bb1.Min, bb1.Max, bb2.Min, bb2.Max);
    }

    public static double IntersectingArea(this BoundingBoxXYZ bb1, BoundingBoxXYZ bb2)
    {
      return IntersectingArea(bb1.Min, bb1.Max, bb2.Min, bb2.Max);
    }

    public static double IntersectingVolume(this BoundingBoxXYZ bb1, Outline bb2)
    {
      return IntersectingVolume(bb1.Min, bb1.Max, bb2.MinimumPoint, bb2.MaximumPoint);
    }

    public static double IntersectingArea(this BoundingBoxXYZ bb1, Outline bb2)
    {
      return IntersectingArea(bb1.Min, bb1.Max, bb2.MinimumPoint, bb2.MaximumPoint);
    }

    /// <summary>
    /// Math.Max keeps the result non-negative: boxes that do not overlap give 0.
    /// </summary>
    public static double IntersectingVolume(XYZ min_a, XYZ max_a, XYZ min_B, XYZ max_B)
    {
      double S = IntersectingArea(min_a, max_a, min_B, max_B);
      double D1 = Math.Max(min_a.Z, min_B.Z);
      double D2 = Math.Min(max_a.Z, max_B.Z);
      double D = Math.Max(0, D2 - D1);
      return S * D;
    }

    /// <summary>
    /// Uses only the overlap of the X and Y ranges. For (0,0)-(2,2) and (1,1)-(3,3), both overlaps
    /// are 1, so the area is 1.
    /// </summary>
    public static double IntersectingArea(XYZ min_a, XYZ max_a, XYZ min_B, XYZ max_B)
    {
      double A1 = Math.Max(min_a.X, min_B.X);
      double A2 = Math.Min(max_a.X, max_B.X);
      double A = Math.Max(0, A2 - A1);
      double B1 = Math.Max(min_a.Y, min_B.Y);
      double B2 = Math.Min(max_a.Y, max_B.Y);
      double B = Math.Max(0, B2 - B1);

      return A * B;
    }

    /// <summary>
    /// The bounds are not clamped, so for disjoint boxes Min exceeds Max on at least one axis.
    /// </summary>
    public static BoundingBoxXYZ IntersectingBoundingBox(this BoundingBoxXYZ bb1, BoundingBoxXYZ bb2)
    {
      double MinX = Math.Max(bb2.Min.X, bb1.Min.X);
      double MinY = Math.Max(bb2.Min.Y, bb1.Min.Y);
      double MinZ = Math.Max(bb2.Min.Z, bb1.Min.Z);

      double MaxX = Math.Min(bb2.Max.X, bb1.Max.X);
      double MaxY = Math.Min(bb2.Max.Y, bb1.Max.Y);
      double MaxZ = Math.Min(bb2.Max.Z, bb1.Max.Z);

      BoundingBoxXYZ res1 = new BoundingBoxXYZ();
      res1.Min = new XYZ(MinX, MinY, MinZ);
      res1.Max = new XYZ(MaxX, MaxY, MaxZ);

      return res1;
    }
  }
}
