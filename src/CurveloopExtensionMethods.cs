/*
 * Turns a Revit CurveLoop into point lists and derives a centre and an area from it.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;

#pragma warning disable CS8602, CA1416 // Dereference of a possibly null reference.

namespace XAreaApp
{
  public static class CurveloopExtensionMethods
  {
    /// <summary>
    /// Takes one start point per curve, so a closed loop gives each vertex once and an arc adds
    /// only its start.
    /// </summary>
    public static List<XYZ> ToPoints(this CurveLoop loop)
    {
      List<XYZ> points = new List<XYZ>();
      foreach (var curve in loop)
      {
        points.Add(curve.GetEndPoint(0));
      }

      return points;
    }

    /// <summary>
    /// Drops Z: lines add their start point, while other curves add every tessellated point
    /// including both ends, so the next curve's start can repeat.
    /// </summary>
    public static List<UV> ToUVPoints(this CurveLoop loop)
    {
      List<UV> points = new List<UV>();
      foreach (var curve in loop)
      {
        if (curve is Line)
          points.Add(new UV(curve.GetEndPoint(0).X, curve.GetEndPoint(0).Y));
        else
        {
          foreach (var p in curve.Tessellate())
          {
            points.Add(new UV(p.X, p.Y));
          }
        }
      }

      return points;
    }

    /// <summary>
    /// Returns the centre of the axis-aligned box around the tessellated points, which is not the
    /// area centroid.
    /// </summary>
    public static XYZ Center(this CurveLoop curveLoop)
    {
      List<XYZ> pts = new List<XYZ>();
      foreach (var curve in curveLoop)
      {
        pts.AddRange(curve.Tessellate());
      }
      
      BoundingBoxXYZ bb = new BoundingBoxXYZ();
      bb.Clear();
      bb.ExpandToContain(pts);
      return bb.Min + (bb.Max - bb.Min) / 2.0;
    }

    public static double Area(this CurveLoop curveLoop)
    {
      IList<CurveLoop> curveLoopList = new List<CurveLoop>();
      curveLoopList.Add(curveLoop);
      // Stays -1 when the area computation throws.
      double area = -1;

      try 
      { 
        area = ExporterIFCUtils.ComputeAreaOfCurveLoops(curveLoopList); 
      }
      catch
      {
      }

      return area;
    }
  }
}
