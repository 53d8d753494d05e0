using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace XAreaApp.Areas
{
    /// <summary>
    /// What one shared parameter needs: its name, data type, parameter group and GUID, how it shows
    /// in Revit, and the categories it is bound to. BindingCategoryIds must be set before set-up.
    /// </summary>
    public class SharedProperty
    {
        public string Name { get; set; }
        public ForgeTypeId DataType { get; set; }
        public ForgeTypeId GroupTypeId { get; set; }
        public Guid Guid { get; set; }
        public string Tooltip { get; set; } = "";
        public Category OwnerCategory { get; set; }
        public bool Visible { get; set; } = true;
        public string Description { get; set; } = "";
        public List<long> BindingCategoryIds { get; set; } = new List<long>();

        public SharedProperty(string name, ForgeTypeId dataType, ForgeTypeId groupTypeId, Guid guid)
        {
            Name = name;
            DataType = dataType;
            GroupTypeId = groupTypeId;
            Guid = guid;
        }

        public SharedProperty(string name, ForgeTypeId dataType, ForgeTypeId groupTypeId, Guid guid, string tooltip, Category ownerCategory, bool visible, string description)
            : this(name, dataType, groupTypeId, guid)
        {
            Tooltip = tooltip;
            OwnerCategory = ownerCategory;
            Visible = visible;
            Description = description;
        }
    }
}
