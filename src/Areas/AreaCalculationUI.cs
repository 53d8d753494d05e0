/*
 * Shows a dialog that lists the document's area schedules and two options, loading the saved
 * choices when the form loads and writing them back when it closes. Load reads the stored
 * AreaStorageEx, fills the combo from GetAreaschedules and selects the saved schedule through
 * SetIndex. Run builds a new settings object from the current controls and hands it, with the
 * document, to AreaUtilities. Those choices are only stored when the form closes, through
 * AreaStorageEx.SetSettings.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace XAreaApp.Areas
{
    public partial class AreaCalculationUI : System.Windows.Forms.Form
    {
        /// <summary>
        /// A combo entry that pairs a schedule's display name with its element id as a long;
        /// ToString returns Name, so the data-bound ComboBox shows the name.
        /// </summary>
        internal class ScheduleItem
        {
            public ScheduleItem(string name, long id)
            {
                Name = name;
                ScheduleId = id;
            }
            public long ScheduleId { get; set; }
            public string Name { get; set; }
            public override string ToString()
            {
                return Name;
            }
        }
        private Document Doc { get; set; }
        private AreaStorageEx Settings { get; set; }
        public AreaCalculationUI(Document doc)
        {
            InitializeComponent();
            Doc = doc;
            // Makes the designer size the smallest size the user can resize the form to.
            MinimumSize = Size;
        }

        /// <summary>
        /// Returns a lazy query of non-template schedule views whose definition category is Areas,
        /// each projected to its name and id value.
        /// </summary>
        internal IEnumerable<ScheduleItem> GetAreaschedules()
        {
            return new FilteredElementCollector(Doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(t => t.ViewType == ViewType.Schedule)
                .Where(t => t.IsTemplate == false)
                .Where(t => t.Definition.CategoryId == new ElementId(BuiltInCategory.OST_Areas))
                .Select(t => new ScheduleItem(t.Name, t.Id.Value));
        }

        /// <summary>
        /// Selects the entry whose ScheduleId equals value, skipping entries that are not a
        /// ScheduleItem or whose id no longer resolves to a ViewSchedule in Doc; with no match,
        /// index 0 is selected. Example: with ids 101 and 205, a value of 205 gives index 1 and a
        /// value of 999 gives index 0.
        /// </summary>
        protected void SetIndex(ComboBox combo, long value)
        {
            if (combo.Items.Count == 0) return;
            int index = 0;
            for (int i = 0; i < combo.Items.Count; i++)
            {
                ScheduleItem item = combo.Items[i] as ScheduleItem;
                if (item == null) continue;
                ViewSchedule view = Doc.GetElement(new ElementId(item.ScheduleId)) as ViewSchedule;
                if (view == null) continue;
                if (item.ScheduleId == value)
                {
                    index = i;
                    break;
                }
            }
            combo.SelectedIndex = index;
        }

        private void AreaCalculationUI_Load(object sender, EventArgs e)
        {
            Settings = AreaStorageEx.GetSettings(Doc);

            //// get areascedules
            var view_schedules = GetAreaschedules().ToList();
            // With no area schedules, a placeholder with id -1 keeps the list non-empty, so
            // SelectedItem is still a ScheduleItem on Run and on close.
            if (!view_schedules.Any())
            {
                view_schedules.Insert(0, new ScheduleItem("<None>", -1));
            }
            cmbAreaSchedules.DataSource = view_schedules;
            SetIndex(cmbAreaSchedules, Settings.ViewScheduleId);
            chkFilled.Checked = Settings.UseFilledRegions;
            chkLinks.Checked = Settings.IncludeLinks;
        }

        private void btRun_Click(object sender, EventArgs e)
        {
            ScheduleItem selected = cmbAreaSchedules.SelectedItem as ScheduleItem;
            AreaStorageEx new_settings = new AreaStorageEx()
            {
                ViewScheduleId = selected.ScheduleId,
                IncludeLinks = chkLinks.Checked,
                UseFilledRegions = chkFilled.Checked,
            };
            AreaUtilities util = new AreaUtilities(new_settings, Doc);
            util.Execute();
        }

        /// <summary>
        /// Saves the current choices each time the form closes, inside the transaction that
        /// SetSettings opens.
        /// </summary>
        private void AreaCalculationUI_FormClosing(object sender, FormClosingEventArgs e)
        {
            ScheduleItem selected = cmbAreaSchedules.SelectedItem as ScheduleItem;
            AreaStorageEx new_settings = new AreaStorageEx()
            {
                ViewScheduleId = selected.ScheduleId,
                IncludeLinks = chkLinks.Checked,
                UseFilledRegions = chkFilled.Checked,
            };
            AreaStorageEx.SetSettings(new_settings, Doc);
        }
    }
}
