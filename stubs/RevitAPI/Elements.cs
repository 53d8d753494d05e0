// Stand-in for Revit's API: the kinds of element the add-in reads and makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public class ElementType : Element
    {
        public ElementType Duplicate(string name)
        {
            doc.Modify();
            var copy = (ElementType)CloneInto(doc);
            copy.entities.Clear();
            copy.Id = new ElementId(doc.NextId());
            copy.UniqueId = Guid.NewGuid() + "-" + copy.Id.Value.ToString("x8");
            copy.name = name;
            doc.elements.Add(copy.Id.Value, copy);
            return copy;
        }
    }

    public class SpatialElement : Element
    {
        internal double area;
        public double Area => area;
        public Level Level => doc.GetElement(LevelId) as Level;
        public override string Name { get => get_Parameter(BuiltInParameter.ROOM_NAME).AsString(); set => get_Parameter(BuiltInParameter.ROOM_NAME).Set(value); }
        internal override void Init()
        {
            AddParameter(BuiltInParameter.ROOM_NAME, StorageType.String, name);
            AddParameter(BuiltInParameter.ROOM_NUMBER, StorageType.String);
            AddParameter(BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double).compute = e => ((SpatialElement)e).area;
        }
    }

    public class Area : SpatialElement
    {
        public Area() { categoryId = (long)BuiltInCategory.OST_Areas; }
    }

    public class Level : Element
    {
        public Level() { categoryId = (long)BuiltInCategory.OST_Levels; }
        public double Elevation => point?.Z ?? 0;
        public Reference GetPlaneReference() => new Reference(this) { Plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, Elevation)) };
        internal override void Init() => AddParameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY, StorageType.Integer, 1);
    }

    public class DesignOption : Element
    {
        internal bool primary;
        public bool IsPrimary => primary;
        internal override void Write(XElement x) => x.SetAttributeValue("primary", primary);
        internal override void Read(XElement x) => primary = (bool?)x.Attribute("primary") ?? false;
    }

    public class ProjectInfo : Element
    {
        public ProjectInfo() { categoryId = (long)BuiltInCategory.OST_ProjectInformation; }
    }

    public class View : Element
    {
        internal ViewType viewType = ViewType.FloorPlan;
        internal bool isTemplate;
        internal long sketchPlaneId = -1;
        internal HashSet<long> shows = new HashSet<long>(), hidden = new HashSet<long>();

        public ViewType ViewType => viewType;
        public bool IsTemplate => isTemplate;
        public Level GenLevel => doc.GetElement(LevelId) as Level;
        public SketchPlane SketchPlane
        {
            get => doc.GetElement(new ElementId(sketchPlaneId)) as SketchPlane;
            set { doc.Modify(); sketchPlaneId = value.Id.Value; }
        }
        public void HideElements(ICollection<ElementId> elementIds)
        {
            doc.Modify();
            foreach (var id in elementIds) hidden.Add(id.Value);
        }

        internal virtual bool Shows(Element e) => shows.Contains(e.Id.Value) || e.ownerViewId == Id.Value;
        internal IEnumerable<Element> Shown() => doc.elements.Values.Where(e => e != this && Shows(e) && !hidden.Contains(e.Id.Value));

        internal override void Write(XElement x)
        {
            x.SetAttributeValue("viewType", viewType);
            if (isTemplate) x.SetAttributeValue("template", true);
            if (shows.Count > 0) x.SetAttributeValue("shows", string.Join(" ", shows));
            if (hidden.Count > 0) x.SetAttributeValue("hidden", string.Join(" ", hidden));
        }
        internal override void Read(XElement x)
        {
            if (x.Attribute("viewType") != null) viewType = (ViewType)Enum.Parse(typeof(ViewType), (string)x.Attribute("viewType"));
            isTemplate = (bool?)x.Attribute("template") ?? false;
            shows = ModelFile.Ids((string)x.Attribute("shows"));
            hidden = ModelFile.Ids((string)x.Attribute("hidden"));
        }
    }

    public class ViewPlan : View { }

    public class View3D : View
    {
        internal bool locked;
        internal BoundingBoxXYZ sectionBox;
        public View3D() { viewType = ViewType.ThreeD; }
        public bool IsLocked => locked;
        public void SetSectionBox(BoundingBoxXYZ boundingBox) { doc.Modify(); sectionBox = boundingBox; }
        internal override void Write(XElement x) { base.Write(x); x.SetAttributeValue("locked", locked); }
        internal override void Read(XElement x) { base.Read(x); locked = (bool?)x.Attribute("locked") ?? false; }
    }

    public class ViewSheet : View
    {
        public ViewSheet() { viewType = ViewType.DrawingSheet; }
    }

    public class ViewSchedule : View
    {
        internal long scheduleCategory = -1;
        public ViewSchedule() { viewType = ViewType.Schedule; }
        public ScheduleDefinition Definition => new ScheduleDefinition(new ElementId(scheduleCategory));
        internal override bool Shows(Element e) => e.categoryId == scheduleCategory && !(e is ElementType) || base.Shows(e);
        internal override void Write(XElement x) { base.Write(x); x.SetAttributeValue("scheduleCategory", (BuiltInCategory)scheduleCategory); }
        internal override void Read(XElement x) { base.Read(x); scheduleCategory = ModelFile.CategoryId((string)x.Attribute("scheduleCategory")); }
    }

    public class ScheduleDefinition
    {
        internal ScheduleDefinition(ElementId categoryId) { CategoryId = categoryId; }
        public ElementId CategoryId { get; }
    }

    public class FilledRegion : Element
    {
        public FilledRegion() { categoryId = (long)BuiltInCategory.OST_DetailComponents; }
        public IList<CurveLoop> GetBoundaries() => ModelFile.Loops(boundary);
        internal override void Init() =>
            AddParameter(BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double).compute = e => ModelFile.Area(e.boundary);
    }

    public class DataStorage : Element
    {
        public static DataStorage Create(Document document) => document.AddElement(new DataStorage());
    }

    public class RevitLinkInstance : Element
    {
        [NonSerialized] Document linked;
        public Document GetLinkDocument()
        {
            var type = doc.GetElement(GetTypeId()) as RevitLinkType;
            if (type == null || type.locallyUnloaded || type.status != LinkedFileStatus.Loaded) return null;
            string path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(doc.PathName)), type.path);
            if (!File.Exists(path)) return null;
            return linked ??= doc.Application.OpenDocumentFile(path);
        }
    }

    public class RevitLinkType : ElementType
    {
        internal bool locallyUnloaded;
        internal LinkedFileStatus status = LinkedFileStatus.Loaded;
        internal string path = "";
        public bool LocallyUnloaded => locallyUnloaded;
        public bool IsExternalFileReference() => true;
        public ExternalFileReference GetExternalFileReference() => new ExternalFileReference(path == "" ? LinkedFileStatus.NotFound : status);
        internal override void Write(XElement x)
        {
            x.SetAttributeValue("path", path);
            x.SetAttributeValue("status", status);
            x.SetAttributeValue("locallyUnloaded", locallyUnloaded);
        }
        internal override void Read(XElement x)
        {
            path = (string)x.Attribute("path") ?? "";
            if (x.Attribute("status") != null) status = (LinkedFileStatus)Enum.Parse(typeof(LinkedFileStatus), (string)x.Attribute("status"));
            locallyUnloaded = (bool?)x.Attribute("locallyUnloaded") ?? false;
        }
    }

    public class ExternalFileReference
    {
        readonly LinkedFileStatus status;
        internal ExternalFileReference(LinkedFileStatus linkedFileStatus) { status = linkedFileStatus; }
        public LinkedFileStatus GetLinkedFileStatus() => status;
    }

    public class Material : Element
    {
        internal Color color = Color.InvalidColorValue;
        internal int transparency;
        internal bool useRenderAppearance = true;
        public Color Color { get => color; set { doc.Modify(); color = value; } }
        public int Transparency { get => transparency; set { doc.Modify(); transparency = value; } }
        public bool UseRenderAppearanceForShading { get => useRenderAppearance; set { doc.Modify(); useRenderAppearance = value; } }
        public static bool IsNameUnique(Document document, string name) => !document.elements.Values.OfType<Material>().Any(m => m.Name == name);
        public static ElementId Create(Document document, string name)
        {
            if (!IsNameUnique(document, name)) throw new ArgumentException("The name is already in use.");
            return document.AddElement(new Material(), name).Id;
        }
    }

    public class GraphicsStyle : Element { }

    public class LinePatternElement : Element { }

    public class TextNoteOptions
    {
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
    }

    public class TextNote : Element
    {
        internal string text = "";
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            if (!(document.GetElement(options.TypeId) is TextNoteType)) throw new ArgumentException("The options name no text type.");
            var note = document.AddElement(new TextNote(), "", (long)BuiltInCategory.OST_TextNotes);
            note.ownerViewId = viewId.Value;
            note.typeId = options.TypeId.Value;
            note.point = position;
            note.text = text;
            return note;
        }
        internal override void Write(XElement x) => x.SetAttributeValue("text", text);
        internal override void Read(XElement x) => text = (string)x.Attribute("text") ?? "";
    }

    public class TextNoteType : ElementType
    {
        internal override void Init()
        {
            foreach (var bip in new[] { BuiltInParameter.TEXT_BOX_VISIBLE, BuiltInParameter.LINE_COLOR, BuiltInParameter.LINE_PEN,
                BuiltInParameter.TEXT_BACKGROUND, BuiltInParameter.FILL_PATTERN_BACKGROUND, BuiltInParameter.LEADER_ARROWHEAD })
                AddParameter(bip, StorageType.Integer, 0);
            AddParameter(BuiltInParameter.TEXT_FONT, StorageType.String, "Arial");
            AddParameter(BuiltInParameter.TEXT_SIZE, StorageType.Double, 2.5 / 304.8);
        }
    }

    public class SketchPlane : Element
    {
        internal Plane plane;
        public Plane GetPlane() => plane;
        public static SketchPlane Create(Document document, Plane plane)
        {
            var sp = document.AddElement(new SketchPlane());
            sp.plane = plane;
            return sp;
        }
        public static SketchPlane Create(Document document, Reference planarReference) =>
            Create(document, planarReference.Plane ?? throw new ArgumentException("The reference is not planar."));
        internal override void Write(XElement x) => x.SetAttributeValue("plane", ModelFile.Text(plane.Origin) + ", " + ModelFile.Text(plane.Normal));
        internal override void Read(XElement x)
        {
            var pts = ModelFile.Points((string)x.Attribute("plane") ?? "0 0 0, 0 0 1");
            plane = Plane.CreateByNormalAndOrigin(pts[1], pts[0]);
        }
    }

    public class CurveElement : Element
    {
        internal Curve curve;
        internal long sketchPlaneId = -1, lineStyleId = -1;
        public Curve GeometryCurve => curve;
        public SketchPlane SketchPlane => doc.GetElement(new ElementId(sketchPlaneId)) as SketchPlane;
        public Element LineStyle
        {
            get => doc.GetElement(new ElementId(lineStyleId));
            set
            {
                if (!GetLineStyleIds().Contains(value.Id)) throw new ArgumentException("The style is not a line style.");
                doc.Modify();
                lineStyleId = value.Id.Value;
            }
        }
        /// <summary>The styles of the Lines category and its subcategories.</summary>
        public ICollection<ElementId> GetLineStyleIds() => doc.categories.Values
            .Where(c => c.Id.Value == (long)BuiltInCategory.OST_Lines || c.parent?.Id.Value == (long)BuiltInCategory.OST_Lines)
            .Select(c => new ElementId(c.styleId)).ToList();
        internal override void Init()
        {
            lineStyleId = doc.GetCategory((long)BuiltInCategory.OST_Lines)?.styleId ?? -1;
            curve = curve?.WithReference(this);
        }
        internal override GeometryElement Geometry() => new GeometryElement(new GeometryObject[] { curve });
    }

    public class ModelCurve : CurveElement
    {
        public ModelCurve() { categoryId = (long)BuiltInCategory.OST_Lines; }
    }
    public class ModelLine : ModelCurve { }
    public class DetailCurve : CurveElement { }

    public class CurveByPoints : CurveElement
    {
        internal bool isReferenceLine;
        public bool IsReferenceLine { get => isReferenceLine; set { doc.Modify(); isReferenceLine = value; } }
    }

    public class Family : Element
    {
        internal HashSet<long> symbolIds = new HashSet<long>();
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(symbolIds.Select(i => new ElementId(i)));
        internal override void Write(XElement x) => x.SetAttributeValue("symbols", string.Join(" ", symbolIds));
        internal override void Read(XElement x) => symbolIds = ModelFile.Ids((string)x.Attribute("symbols"));
        internal override void Remap(Func<long, long> map) => symbolIds = new HashSet<long>(symbolIds.Select(map));
    }

    public class FamilySymbol : ElementType
    {
        internal long familyId = -1;
        internal bool active;
        internal int placementPoints;
        public Family Family => doc.GetElement(new ElementId(familyId)) as Family;
        public string FamilyName => Family?.Name ?? "";
        public bool IsActive => active;
        public void Activate() { doc.Modify(); active = true; }
        internal override void Write(XElement x)
        {
            x.SetAttributeValue("family", familyId);
            x.SetAttributeValue("placementPoints", placementPoints);
        }
        internal override void Read(XElement x)
        {
            familyId = (long?)x.Attribute("family") ?? -1;
            placementPoints = (int?)x.Attribute("placementPoints") ?? 0;
        }
        internal override void Remap(Func<long, long> map) => familyId = map(familyId);
    }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol => doc.GetElement(GetTypeId()) as FamilySymbol;
        /// <summary>A placed instance given a box shows it as its symbol's geometry moved to the box.</summary>
        internal override GeometryElement Geometry() => box == null ? null : new GeometryElement(new GeometryObject[]
            { new GeometryInstance(new GeometryElement(new GeometryObject[] { Solid.FromBox(XYZ.Zero, box.Max - box.Min) }), Transform.CreateTranslation(box.Min)) });
        internal override void Init() => AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String);
    }

    public class ReferencePoint : Element
    {
        internal bool adaptive;
        internal Transform coordinates = Transform.Identity;
        public XYZ Position => coordinates.Origin;
        public void SetCoordinateSystem(Transform coordinateSystem)
        {
            doc.Modify();
            coordinates = coordinateSystem;
            point = coordinateSystem.Origin;
        }
        public Reference GetCoordinatePlaneReferenceXZ() =>
            new Reference(this) { Plane = Plane.CreateByOriginAndBasis(coordinates.Origin, coordinates.BasisX, coordinates.BasisZ) };
        internal override void Read(XElement x) => coordinates = Transform.CreateTranslation(point ?? XYZ.Zero);
    }

    public class Form : Element
    {
        internal bool profilesConstrained;
        public bool AreProfilesConstrained { get => profilesConstrained; set { doc.Modify(); profilesConstrained = value; } }
        internal override void Init() => AddParameter(BuiltInParameter.FORM_EXTRUSION_DEPTH, StorageType.Double, 0.0);
    }

    public class DirectShape : Element
    {
        internal List<GeometryObject> shape = new List<GeometryObject>();
        public static DirectShape CreateElement(Document document, ElementId categoryId) =>
            document.AddElement(new DirectShape(), "", categoryId.Value);
        public void SetShape(IList<GeometryObject> shapeGeometry) { doc.Modify(); shape = shapeGeometry.ToList(); }
        public void SetName(string name) { Name = name; }
        internal override void Init() => AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String);
        internal override GeometryElement Geometry() => new GeometryElement(shape);
    }

    public class ParameterElement : Element
    {
        internal Definition definition;
        public Definition GetDefinition() => definition;
        internal override void Write(XElement x)
        {
            if (definition.Guid != Guid.Empty) x.SetAttributeValue("guid", definition.Guid);
            x.SetAttributeValue("spec", definition.DataType);
        }
        internal override void Read(XElement x)
        {
            var spec = new ForgeTypeId((string)x.Attribute("spec") ?? SpecTypeId.String.Text.TypeId);
            definition = x.Attribute("guid") != null
                ? new ExternalDefinition(name, spec, new Guid((string)x.Attribute("guid")))
                : new InternalDefinition(name, Definition.StorageOf(spec), BuiltInParameter.INVALID, spec);
        }
    }

    public class SharedParameterElement : ParameterElement { }

    public class TopographySurface : Element
    {
        internal bool subRegion;
        public bool IsSiteSubRegion => subRegion;
        public SiteSubRegion AsSiteSubRegion() => subRegion ? new SiteSubRegion(this) : null;
        internal override void Write(XElement x) => x.SetAttributeValue("subRegion", subRegion);
        internal override void Read(XElement x) => subRegion = (bool?)x.Attribute("subRegion") ?? false;
    }

    public class SiteSubRegion
    {
        readonly Element element;
        internal SiteSubRegion(Element topography) { element = topography; }
        public IList<CurveLoop> GetBoundary() => ModelFile.Loops(element.boundary);
    }

    public class WorksetId
    {
        internal WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static WorksetId InvalidWorksetId => new WorksetId(-1);
    }

    public class Workset
    {
        internal Workset(string name) { Name = name; }
        public string Name { get; }
    }

    public class WorksetTable
    {
        readonly Document doc;
        internal WorksetTable(Document document) { doc = document; }
        public Workset GetWorkset(WorksetId id) =>
            id.IntegerValue >= 1 && id.IntegerValue <= doc.worksets.Count ? new Workset(doc.worksets[id.IntegerValue - 1]) : null;
    }

    public static class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
        {
            owner = document.GetElement(elementId)?.owner ?? "";
            return owner == "" ? CheckoutStatus.NotOwned
                : owner == document.Application.Username ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
        }
        public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId)
        {
            string s = document.GetElement(elementId)?.updates ?? "";
            return s == "" ? ModelUpdatesStatus.CurrentWithCentral : (ModelUpdatesStatus)Enum.Parse(typeof(ModelUpdatesStatus), s);
        }
    }

    public class FolderItemInfo
    {
        internal FolderItemInfo(ElementId id) { ElementId = id; }
        public ElementId ElementId { get; }
    }

    /// <summary>Browser folders: the parameters schedules or sheets are grouped by, from the model file.</summary>
    public class BrowserOrganization
    {
        readonly List<long> parameters;
        BrowserOrganization(List<long> folderParameters) { parameters = folderParameters; }
        public static BrowserOrganization GetCurrentBrowserOrganizationForSchedules(Document document) => new BrowserOrganization(document.scheduleFolders);
        public static BrowserOrganization GetCurrentBrowserOrganizationForSheets(Document document) => new BrowserOrganization(document.sheetFolders);
        public IList<FolderItemInfo> GetFolderItems(ElementId elementId) => parameters.Select(id => new FolderItemInfo(new ElementId(id))).ToList();
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public Room() { categoryId = (long)BuiltInCategory.OST_Rooms; }
    }

    public class BuildingPad : Element
    {
        public IList<CurveLoop> GetBoundary() => ModelFile.Loops(boundary);
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {
        public Space() { categoryId = (long)BuiltInCategory.OST_MEPSpaces; }
    }
}
