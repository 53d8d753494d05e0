// Stand-in for Revit's API: creating curves, family instances, reference points and forms, adaptive
// components, copying between models, and the IFC exporter's boundary and area helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class ItemFactoryBase
    {
        internal readonly DB.Document doc;
        internal ItemFactoryBase(DB.Document document) { doc = document; }

        public ModelCurve NewModelCurve(Curve curve, SketchPlane sketchPlane)
        {
            var n = sketchPlane.GetPlane().Normal;
            var o = sketchPlane.GetPlane().Origin;
            if (curve.Tessellate().Any(p => Math.Abs((p - o).DotProduct(n)) > 1.0e-6)) throw new ArgumentException("The curve is not in the sketch plane.");
            var mc = curve is Line ? new ModelLine() : new ModelCurve();
            mc.curve = curve;
            mc.sketchPlaneId = sketchPlane.Id.Value;
            return doc.AddElement(mc);
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view is View3D || view is ViewSchedule) throw new ArgumentException("Detail curves need a view that shows details.");
            var dc = new DetailCurve { curve = geometryCurve, ownerViewId = view.Id.Value, categoryId = (long)BuiltInCategory.OST_Lines };
            return doc.AddElement(dc);
        }
    }

    public class Document : ItemFactoryBase
    {
        internal Document(DB.Document document) : base(document) { }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, View specView)
        {
            var fi = Place(location, symbol);
            fi.ownerViewId = specView.Id.Value;
            return fi;
        }

        /// <summary>A second instance of a type at the same place posts a duplicate-instances warning.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            if (doc.elements.Values.OfType<FamilyInstance>().Any(i => i.typeId == symbol.Id.Value && i.point != null && i.point.IsAlmostEqualTo(location)))
                doc.PostWarning(BuiltInFailures.OverlapFailures.DuplicateInstances, "There are identical instances in the same place.");
            return Place(location, symbol);
        }

        FamilyInstance Place(XYZ location, FamilySymbol symbol)
        {
            var fi = new FamilyInstance { point = location, typeId = symbol.Id.Value, categoryId = symbol.categoryId };
            return doc.AddElement(fi, symbol.Name);
        }
    }

    public class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(DB.Document document) : base(document) { }

        public ReferencePoint NewReferencePoint(XYZ worldPosition)
        {
            var rp = new ReferencePoint { point = worldPosition, coordinates = Transform.CreateTranslation(worldPosition) };
            return doc.AddElement(rp);
        }

        public CurveByPoints NewCurveByPoints(ReferencePointArray points)
        {
            // Revit's NewCurveByPoints takes two or more points and makes a spline through them.
            // This stub throws for any count but two.
            if (points.Size != 2) throw new ArgumentException("This stand-in joins two points.");
            var c = new CurveByPoints { curve = Line.CreateBound(points[0].Position, points[1].Position) };
            return doc.AddElement(c);
        }

        public Form NewExtrusionForm(bool isSolid, ReferenceArray profile, XYZ direction)
        {
            if (profile.Size == 0 || profile.Any(r => r.Curve == null)) throw new ArgumentException("The profile needs curve references.");
            // The isSolid and direction arguments are ignored, so unlike in Revit the form carries
            // no extrusion geometry.
            return doc.AddElement(new Form(), "Extrusion", (long)BuiltInCategory.OST_Mass);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public static class AdaptiveComponentFamilyUtils
    {
        public static void MakeAdaptivePoint(Document familyDocument, ElementId refPointId, AdaptivePointType type)
        {
            // The point type is ignored, so every point made adaptive counts as a placement point
            // when the family is loaded. Revit counts only placement points.
            familyDocument.Modify();
            ((ReferencePoint)familyDocument.GetElement(refPointId)).adaptive = true;
        }
    }

    public static class AdaptiveComponentInstanceUtils
    {
        /// <summary>An instance with one reference point per placement point of its family.</summary>
        public static FamilyInstance CreateAdaptiveComponentInstance(Document document, FamilySymbol familySymbol)
        {
            var fi = document.Create.NewFamilyInstance(XYZ.Zero, familySymbol, StructuralType.NonStructural);
            for (int i = 0; i < familySymbol.placementPoints; i++)
                document.AddElement(new ReferencePoint { hostId = fi.Id.Value, point = new XYZ(i, 0, 0), coordinates = Transform.CreateTranslation(new XYZ(i, 0, 0)) });
            return fi;
        }

        public static IList<ElementId> GetInstancePlacementPointElementRefIds(FamilyInstance famInst) =>
            famInst.Document.elements.Values.OfType<ReferencePoint>().Where(p => p.hostId == famInst.Id.Value).OrderBy(p => p.Id.Value).Select(p => p.Id).ToList();
    }

    public class CopyPasteOptions { }

    public static class ElementTransformUtils
    {
        /// <summary>Copies elements into another model; references among the copied ones follow the copies.</summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument,
            Transform transform, CopyPasteOptions options)
        {
            destinationDocument.Modify();
            var map = new Dictionary<long, long>();
            var copies = new List<Element>();
            foreach (var id in elementsToCopy)
            {
                var copy = sourceDocument.GetElement(id).CloneInto(destinationDocument);
                copy.Id = new ElementId(destinationDocument.NextId());
                copy.UniqueId = Guid.NewGuid() + "-" + copy.Id.Value.ToString("x8");
                if (copy.point != null) copy.point = transform.OfPoint(copy.point);
                map[id.Value] = copy.Id.Value;
                copies.Add(copy);
            }
            foreach (var copy in copies)
            {
                copy.Remap(i => map.TryGetValue(i, out var n) ? n : i);
                destinationDocument.elements.Add(copy.Id.Value, copy);
            }
            return copies.Select(c => c.Id).ToList();
        }
    }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
    }

    public class AreaVolumeSettings
    {
        public static AreaVolumeSettings GetAreaVolumeSettings(Document document) => new AreaVolumeSettings();
        /// <summary>
        /// This is always Finish here, whatever the model is set to. Revit returns the model's own
        /// setting for the given type.
        /// </summary>
        public SpatialElementBoundaryLocation GetSpatialElementBoundaryLocation(SpatialElementType type) => SpatialElementBoundaryLocation.Finish;
    }
}

namespace Autodesk.Revit.DB.IFC
{
    public static class ExporterIFCUtils
    {
        /// <summary>The boundary loops of a room or area, from the model file.</summary>
        public static IList<CurveLoop> GetRoomBoundaryAsCurveLoopArray(SpatialElement spatialElement, SpatialElementBoundaryOptions options, bool includeFloorThickness) =>
            ModelFile.Loops(spatialElement.boundary);

        /// <summary>The first loop's area less the areas of the others, as holes.</summary>
        public static double ComputeAreaOfCurveLoops(IList<CurveLoop> curveLoops) =>
            curveLoops.Count == 0 ? 0 : curveLoops[0].AreaVector().GetLength() - curveLoops.Skip(1).Sum(l => l.AreaVector().GetLength());
    }
}
