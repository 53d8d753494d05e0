// Stand-in for Revit's API: the enumerations and type ids that the add-in names. Values are this
// stand-in's own; built-in parameters and categories are negative, and -1 means none.
using System;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Areas = -2003200,
        OST_Rooms = -2000160,
        OST_MEPSpaces = -2003600,
        OST_Levels = -2000240,
        OST_ProjectInformation = -2003101,
        OST_DetailComponents = -2002000,
        OST_GenericAnnotation = -2000150,
        OST_GenericModel = -2000151,
        OST_Lines = -2000051,
        OST_Walls = -2000011,
        OST_TextNotes = -2000300,
        OST_VolumeOfInterest = -2006000,
        OST_Mass = -2003400,
    }

    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ROOM_NAME = -1006,
        ROOM_NUMBER = -1007,
        HOST_AREA_COMPUTED = -1012,
        LEVEL_IS_BUILDING_STORY = -1013,
        ALL_MODEL_INSTANCE_COMMENTS = -1010,
        TEXT_BOX_VISIBLE = -1020,
        LINE_COLOR = -1021,
        LINE_PEN = -1022,
        TEXT_BACKGROUND = -1023,
        TEXT_FONT = -1024,
        TEXT_SIZE = -1025,
        FILL_PATTERN_BACKGROUND = -1026,
        LEADER_ARROWHEAD = -1027,
        FORM_EXTRUSION_DEPTH = -1030,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum ViewType
    {
        Undefined, FloorPlan, AreaPlan, ThreeD, Schedule, DrawingSheet, Report, CostReport, ColumnSchedule, Internal, LoadsReport, PanelSchedule,
        PresureLossReport, ProjectBrowser, Rendering, SystemBrowser, Walkthrough
    }

    public enum ElementTypeGroup { TextNoteType }
    public enum HorizontalTextAlignment { Left, Center }
    public enum GraphicsStyleType { Projection, Cut }
    public enum SpatialElementBoundaryLocation { Finish, Center }
    public enum SpatialElementType { Room, Area, Space }
    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }
    public enum ModelUpdatesStatus { CurrentWithCentral, UpdatedInCentral, DeletedInCentral }
    public enum LinkedFileStatus { Loaded, Unloaded, NotFound }
    public enum UnitSystem { Imperial, Metric }
    public enum AdaptivePointType { PlacementPoint }
    public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }
    public enum FailureProcessingResult { Continue }

    /// <summary>Revit's identifier for specs, units and parameter groups.</summary>
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    /// <summary>
    /// The type ids built here are short strings with no version, unlike the versioned ids that
    /// Revit's SpecTypeId, GroupTypeId and UnitTypeId return, so an id made here never equals a
    /// TypeId string read from Revit.
    /// </summary>
    public static class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("spec:length");
        public static ForgeTypeId Area => new ForgeTypeId("spec:area");
        public static class String { public static ForgeTypeId Text => new ForgeTypeId("spec:string.text"); }
        public static class Boolean { public static ForgeTypeId YesNo => new ForgeTypeId("spec:bool.yesno"); }
        public static class Int { public static ForgeTypeId Integer => new ForgeTypeId("spec:int.integer"); }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Area => new ForgeTypeId("group:area");
        public static ForgeTypeId Ifc => new ForgeTypeId("group:ifc");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters => new ForgeTypeId("unit:millimeters");
        public static ForgeTypeId Centimeters => new ForgeTypeId("unit:centimeters");
        public static ForgeTypeId Meters => new ForgeTypeId("unit:meters");
        public static ForgeTypeId Feet => new ForgeTypeId("unit:feet");
        public static ForgeTypeId SquareMeters => new ForgeTypeId("unit:squareMeters");
        public static ForgeTypeId SquareFeet => new ForgeTypeId("unit:squareFeet");
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, UnknownFraming }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        /// <summary>
        /// The mode is dropped and no Mode property is kept, whereas Revit's attribute stores it in
        /// Mode, which Revit uses when it runs the command.
        /// </summary>
        public TransactionAttribute(TransactionMode mode) { }
    }
}
