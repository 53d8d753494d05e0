/*
 * Checks the debug drawing helpers in XDebugUtils. Each helper called with its record flag set
 * stores the new element's UniqueId in XDebugStorageEx, and CleanUpDebug deletes what was
 * recorded. Several helpers return null, or reuse an existing element, instead of creating one.
 * The record survives a reopen and keeps creation order.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SolbeVio.Utilities;
using XAreaApp;
using Xunit;

public class DebugTests
{
    /// <summary>
    /// Provides a level with a plan view on it, a 3D view and a schedule, so helpers can be tried
    /// in views that allow or refuse annotation.
    /// </summary>
    const string Plan = "<Element class=\"Level\" id=\"1\" name=\"Plan 1\" /><Element class=\"ViewPlan\" id=\"2\" name=\"Plan 1\" level=\"1\" />" +
        "<Element class=\"View3D\" id=\"3\" /><Element class=\"ViewSchedule\" id=\"4\" />";

    [Fact]
    public void DrawnElementsAreRecordedAndCleanedUp()
    {
        var doc = Model.Open(Plan);
        var view = (View)doc.GetElement(new ElementId(2));
        // Each call below passes true as the record flag; the test later checks that these five
        // ids come back in exactly this order.
        var line = XDebugUtils.CreateModelLine(doc, Line.CreateBound(XYZ.Zero, new XYZ(3, 0, 0)), true, "Debug Red", Color.InvalidColorValue.Red());
        var note = XDebugUtils.CreateText(view, new XYZ(1, 1, 0), "note", true);
        var point = XDebugUtils.CreatePoint(doc, new XYZ(2, 2, 0), "debug_point", true, "p");
        var solid = XDebugUtils.VisualizeBoundingBoxXYZ(doc, XYZ.Zero, new XYZ(2, 3, 4), true, "box");
        var polyline = XDebugUtils.CreatePolyline(doc, new System.Collections.Generic.List<XYZ> { XYZ.Zero, new XYZ(1, 0, 0), new XYZ(1, 1, 1) }, true);

        Assert.Equal("Debug Red", line.LineStyle.Name);
        Assert.Equal("debug_point", point.Symbol.FamilyName);
        // A box from the origin to (2, 3, 4) gives one solid of volume 2 × 3 × 4 = 24.
        Assert.Equal(24, ((Solid)solid.get_Geometry(new Options()).Single()).Volume, 9);
        var corners = Autodesk.Revit.DB.AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(polyline)
            .Select(id => ((ReferencePoint)doc.GetElement(id)).Position).ToList();
        Assert.True(corners[2].IsAlmostEqualTo(new XYZ(1, 1, 1)));
        var drawn = new Element[] { line, note, point, solid, polyline };
        // Reopening shows that the record is stored in the model itself.
        doc = Model.Reopen(doc);
        var recorded = new XDebugStorageEx().Get(doc);
        Assert.Equal(drawn.Select(e => e.UniqueId), recorded);

        // Cleanup deletes every recorded element and the reference points the polyline placed,
        // empties the record, and leaves the plan view alone.
        XDebugUtils.CleanUpDebug(doc);
        Assert.All(drawn, e => Assert.Null(doc.GetElement(e.UniqueId)));
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(ReferencePoint)));
        Assert.Empty(new XDebugStorageEx().Get(doc));
        Assert.NotNull(doc.GetElement(new ElementId(2)));
    }

    [Fact]
    public void ShapesFromALoopOrSolidsAreRecordedOnce()
    {
        var doc = Model.Open(Plan);
        XYZ a = XYZ.Zero, b = new XYZ(2, 0, 0), c = new XYZ(2, 2, 0), d = new XYZ(0, 2, 0);
        var square = CurveLoop.Create(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, d), Line.CreateBound(d, a) });
        // Extrudes the 2 × 2 square by 1; this overload reports success as a bool instead of
        // returning shapes.
        Assert.True(XDebugUtils.CreateDirectShapeFromSolid(doc, square, 1, true));
        var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { square }, XYZ.BasisZ, 3);
        // Passing the same solid twice still gives two shapes, so the input is not deduplicated.
        // Three shapes are recorded in all, in creation order.
        Assert.Equal(2, XDebugUtils.CreateDirectShapeFromSolid(doc, new List<Solid> { solid, solid }, true).Count);
        var shapes = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).ToList();
        Assert.Equal("DEBUG", shapes[0].Name);
        Assert.Equal(shapes.Select(e => e.UniqueId), new XDebugStorageEx().Get(doc));

        XDebugUtils.CleanUpDebug(doc);
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(DirectShape)));

        // The mass file is deleted first so the check below proves GetOrCreateMass wrote it; the 7
        // passed last appears in the file name.
        string mass = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TempA_7.rfa");
        System.IO.File.Delete(mass);
        XDebugUtils.GetOrCreateMass(doc.Application, square, 3, 7);
        Assert.True(System.IO.File.Exists(mass));
    }

    [Fact]
    public void NothingLeftToDeleteKeepsTheRecord()
    {
        var doc = Model.Open(Plan);
        var line = XDebugUtils.CreateModelLine(doc, Line.CreateBound(XYZ.Zero, new XYZ(3, 0, 0)), true);
        // The caller deletes the line itself, so cleanup finds nothing to delete and the stale id
        // stays in the record instead of being dropped.
        Model.Edit(doc, () => doc.Delete(line.Id));
        XDebugUtils.CleanUpDebug(doc);
        Assert.Single(new XDebugStorageEx().Get(doc));
    }

    [Fact]
    public void DrawingRulesGiveNullOrReuse()
    {
        var doc = Model.Open(Plan);
        var plan = (View)doc.GetElement(new ElementId(2));
        Assert.Null(XDebugUtils.CreateModelLine(doc, Line.CreateBound(XYZ.Zero, new XYZ(0.001, 0, 0)), true));
        Assert.Null(XDebugUtils.CreateDetailCurve((View)doc.GetElement(new ElementId(4)), Line.CreateBound(XYZ.Zero, new XYZ(3, 0, 0)), true));
        Assert.NotNull(XDebugUtils.CreateDetailCurve(plan, Line.CreateBound(XYZ.Zero, new XYZ(3, 0, 0)), true));
        Assert.Null(XDebugUtils.CreateText((View)doc.GetElement(new ElementId(3)), XYZ.Zero, "3D", true));

        // A second call with the same material name returns the first material. Its blue colour is
        // kept, while transparency is updated from 20 to 50.
        var first = XDebugUtils.GetOrCreateMaterial(doc, Color.InvalidColorValue.Blue(), "Debug", true, 20);
        var second = XDebugUtils.GetOrCreateMaterial(doc, Color.InvalidColorValue.Red(), "Debug", true, 50);
        Assert.Equal(first.Id, second.Id);
        Assert.Equal(255, second.Color.Blue);
        Assert.Equal(50, second.Transparency);

        // A vertical line cannot lie in a horizontal plane, so it gets a sketch plane whose normal
        // is -X.
        var vertical = XDebugUtils.CreateModelLine(doc, Line.CreateBound(XYZ.Zero, new XYZ(0, 0, 5)), true);
        Assert.True(vertical.SketchPlane.GetPlane().Normal.IsAlmostEqualTo(-XYZ.BasisX));

        // With the record flag false and inside the caller's own edit, the point's family takes
        // the given name.
        var inCallers = Model.Edit(doc, () => XDebugUtils.CreatePoint(doc, new XYZ(4, 4, 0), "caller_point", false));
        Assert.Equal("caller_point", inCallers.Symbol.Family.Name);
        // Two more instances are placed at the same point, one by the helper and one directly; the
        // captured warnings mention identical instances on exactly one line.
        string warnings = Model.Output(() =>
        {
            XDebugUtils.CreatePoint(doc, new XYZ(4, 4, 0), "caller_point", true);
            Model.Edit(doc, () => doc.Create.NewFamilyInstance(new XYZ(4, 4, 0), inCallers.Symbol, Autodesk.Revit.DB.Structure.StructuralType.UnknownFraming));
        });
        Assert.Equal(1, warnings.Split('\n').Count(l => l.Contains("identical instances")));
    }
}
