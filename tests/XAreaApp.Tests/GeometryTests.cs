/*
 * Pins the geometry helpers in BoundingBoxUtil and XUtils with shapes whose answers can be checked
 * by hand. These cover scope boxes, curve sorting, rotated and overlapping boxes, loops, solids,
 * and the boundaries of rooms, pads and topography subregions. Each expected value is worked out
 * from the coordinates given in its test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using XAreaApp;
using Xunit;

public class GeometryTests
{
    /// <summary>
    /// Numbers must agree to six decimals and points within 1e-6, which absorbs rounding from
    /// transforms and arcs.
    /// </summary>
    static void Near(double expected, double actual) => Assert.Equal(expected, actual, 6);
    static void Near(XYZ expected, XYZ actual) => Assert.True(expected.IsAlmostEqualTo(actual, 1e-6), $"{expected} != {actual}");

    [Fact]
    public void ScopeBoxGivesItsBoxFootprintAndSolid()
    {
        var doc = Model.Open("<Element class=\"Element\" id=\"1\" cat=\"OST_VolumeOfInterest\" box=\"5 5 1, 15 25 4\" />");
        var scopeBox = doc.GetElement(new ElementId(1));

        // The box is kept in local coordinates. The transform origin sits at the min corner and
        // Max is the extent (10, 20, 3), so mapping Max through the transform gives the model
        // corner (15, 25, 4).
        var box = BoundingBoxUtil.GetScopeBoxBoundingBoxXYZ(scopeBox);
        Near(new XYZ(5, 5, 1), box.Transform.Origin);
        Near(new XYZ(10, 20, 3), box.Max);
        Near(new XYZ(15, 25, 4), box.Transform.OfPoint(box.Max));

        // The footprint is 10 × 20 = 200 with four edges, and the solid extrudes it by the height
        // 3 to a volume of 600.
        Assert.True(BoundingBoxUtil.GetScopeBoxFootprint(scopeBox, out CurveLoop footprint));
        Near(200, footprint.Area());
        var solid = BoundingBoxUtil.GetScopeBoxSolid(scopeBox, out footprint);
        Near(600, solid.Volume);
        Assert.Equal(4, footprint.Count());
    }

    [Fact]
    public void CurvesAreSortedAndReversedIntoAChain()
    {
        XYZ a = XYZ.Zero, b = new XYZ(4, 0, 0), c = new XYZ(4, 3, 0), d = new XYZ(0, 3, 0);
        // The curves are out of order and d→c must flip to c→d. The sorted chain is a→b, the arc
        // b→c, c→d, d→a, so the arc lands second and its midpoint is still (5, 1.5, 0).
        IList<Curve> curves = new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(d, c), Line.CreateBound(d, a), Arc.Create(b, c, new XYZ(5, 1.5, 0)) };
        curves.SortCurvesContiguous();
        for (int i = 0; i < 3; i++) Near(curves[i].GetEndPoint(1), curves[i + 1].GetEndPoint(0));
        Near(a, curves[3].GetEndPoint(1));
        Assert.IsType<Arc>(curves[1]);
        Near(new XYZ(5, 1.5, 0), curves[1].Evaluate(0.5, true));

        // a→b and c→d share no end point, so sorting throws. Assert.Throws requires exactly
        // System.Exception, not a subclass.
        IList<Curve> gap = new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(c, d) };
        Assert.Throws<Exception>(() => gap.SortCurvesContiguous());
    }

    [Fact]
    public void RotatedBoxesAreMeasuredInModelCoordinates()
    {
        var box = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(2, 1, 1) };
        // Local x maps to model +Y and local y to -X, so the corner (2, 1, 1) lands at (-1, 2, 1).
        // Both helpers take min and max over the mapped corners.
        box.Transform = new Transform { BasisX = XYZ.BasisY, BasisY = -XYZ.BasisX, BasisZ = XYZ.BasisZ };
        foreach (var model in new[] { BoundingBoxUtil.BoundingBoxInModelCoordinate(box), XUtils.BoundingBoxInModelCoordinate(box) })
        {
            Near(new XYZ(-1, 0, 0), model.Min);
            Near(new XYZ(0, 2, 1), model.Max);
        }
        Assert.Null(XUtils.BoundingBoxInModelCoordinate(null));
        // Center ignores the transform: it is the midpoint of the local Min and Max.
        Near(new XYZ(1, 0.5, 0.5), box.Center());
    }

    [Fact]
    public void BoxesIntersectInTheirOverlap()
    {
        var a = new BoundingBoxXYZ { Min = new XYZ(1, 1, 1), Max = new XYZ(5, 5, 5) };
        var b = new BoundingBoxXYZ { Min = new XYZ(3, 2, 2), Max = new XYZ(7, 4, 6) };
        // The overlap spans x 3 to 5, y 2 to 4 and z 2 to 5. That gives a plan area of 2 × 2 = 4
        // and a volume of 2 × 2 × 3 = 12.
        Near(4, a.IntersectingArea(b));
        Near(12, a.IntersectingVolume(new Outline(b.Min, b.Max)));
        var overlap = a.IntersectingBoundingBox(b);
        Near(new XYZ(3, 2, 2), overlap.Min);
        Near(new XYZ(5, 4, 5), overlap.Max);
        // This box shares no x or y range with a, and its z range only touches a's at 1, so both
        // measures come out 0.
        var apart = new BoundingBoxXYZ { Min = new XYZ(6, 6, 0), Max = new XYZ(8, 8, 1) };
        Near(0, a.IntersectingArea(apart));
        Near(0, a.IntersectingVolume(apart));
    }

    [Fact]
    public void LoopsGiveTheirPointsCentreAndArea()
    {
        var doc = Model.Open("<Element class=\"FilledRegion\" id=\"1\" boundary=\"0 0 0, 6 0 0, 6 2 0, 0 2 0\" />" +
            "<Element class=\"FilledRegion\" id=\"2\" boundary=\"0 0 0, 6 0 0, 6 2 0; 1 1 0, 2 1 0, 2 1.5 0\" />");
        // Region 1 is a single rectangle. Region 2 has a second, inner loop, which makes its
        // boundary invalid.
        Assert.True(BoundingBoxUtil.GetValidFilledRegionBoundary((FilledRegion)doc.GetElement(new ElementId(1)), out CurveLoop loop));
        Assert.False(BoundingBoxUtil.GetValidFilledRegionBoundary((FilledRegion)doc.GetElement(new ElementId(2)), out _));
        Assert.Equal(4, loop.ToPoints().Count);
        // The 6 × 2 rectangle has centre (3, 1, 0) and area 12; its bounds take the given height 9
        // as their top.
        Near(new XYZ(3, 1, 0), loop.Center());
        Near(12, loop.Area());
        var bounds = XUtils.GetCurveLoopBounds(loop, 9);
        Near(new XYZ(6, 2, 9), bounds.Max);
        Assert.Equal(4, loop.ToUVPoints().Count);
        XYZ left = new XYZ(-2, 0, 0), right = new XYZ(2, 0, 0);
        // Half a circle of radius 2, closed by its diameter, has area π × 2² / 2 = 2π, so the
        // arc's bulge is measured and not just its end points.
        Near(2 * Math.PI, CurveLoop.Create(new List<Curve> { Line.CreateBound(left, right), Arc.Create(right, left, new XYZ(0, 2, 0)) }).Area());
    }

    [Fact]
    public void SolidsGiveTheirBottomFace()
    {
        var doc = Model.Open("<Element class=\"FamilyInstance\" id=\"1\" box=\"2 3 1, 5 7 3.5\" /><Element class=\"Element\" id=\"2\" box=\"0 0 0, 1 1 1\" />");
        // A 3 × 4 × 2.5 box gives one solid of volume 30.
        var solids = XUtils.GetElementSolids(doc.GetElement(new ElementId(1)).get_Geometry(new Options()));
        Assert.Single(solids);
        Near(30, solids[0].Volume);
        var bottom = XUtils.GetBottomFace(solids[0]);
        Near(-XYZ.BasisZ, bottom.FaceNormal);
        Near(12, bottom.Area);
        Assert.All(bottom.GetEdgesAsCurveLoops()[0].ToPoints(), p => Near(1, p.Z));
        // The bottom face lies at z = 1 with area 3 × 4 = 12, centred at the middle of x 2 to 5
        // and y 3 to 7.
        Near(new XYZ(3.5, 5, 1), bottom.Center());
        Assert.True(XUtils.IsHorizontal(bottom));
        // A plain element with only a box also yields a loop, here 1 × 1.
        Assert.True(XUtils.GetCurveLoop(null, doc.GetElement(new ElementId(2)), new Options(), out CurveLoop loop));
        Near(1, loop.Area());
    }

    [Fact]
    public void ZonesGiveTheirBoundaryLoop()
    {
        var doc = Model.Open("<Element class=\"Room\" id=\"1\" area=\"4\" boundary=\"0 0 0, 2 0 0, 2 2 0, 0 2 0; 0.5 0.5 0, 1 0.5 0, 1 1 0\" />" +
            "<Element class=\"Room\" id=\"2\" area=\"4\" /><Element class=\"BuildingPad\" id=\"3\" boundary=\"0 0 0, 3 0 0, 3 3 0\" />" +
            "<Element class=\"TopographySurface\" id=\"4\" subRegion=\"true\" boundary=\"0 0 0, 1 0 0, 1 1 0\" />");
        // GetCurveLoop gives only the 2 × 2 outer loop (area 4). GetCurveLoops also returns the
        // inner triangle of area 0.125, so the computed area is 4 − 0.125 = 3.875.
        Assert.True(XUtils.GetCurveLoop(null, doc.GetElement(new ElementId(1)), new Options(), out CurveLoop loop));
        Near(4, loop.Area());
        Assert.True(XUtils.GetCurveLoops(null, doc.GetElement(new ElementId(1)), new Options(), out IList<CurveLoop> loops));
        Near(3.875, Autodesk.Revit.DB.IFC.ExporterIFCUtils.ComputeAreaOfCurveLoops(loops));
        // A room without a boundary gives false. The pad triangle gives 3 × 3 / 2 = 4.5 and the
        // subregion triangle gives 0.5.
        Assert.False(XUtils.GetCurveLoop(null, doc.GetElement(new ElementId(2)), new Options(), out _));
        Assert.True(XUtils.GetCurveLoop(null, doc.GetElement(new ElementId(3)), new Options(), out loop));
        Near(4.5, loop.Area());
        Assert.True(XUtils.GetCurveLoops(null, doc.GetElement(new ElementId(4)), new Options(), out loops));
        Near(0.5, loops[0].Area());
    }
}
