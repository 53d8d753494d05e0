// Stand-in for Revit's user-interface API: commands, the active document and selection, task
// dialogs (written to standard output) and the ribbon.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(Document document) { ActiveUIDocument = new UIDocument(document); }
        public UIDocument ActiveUIDocument { get; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection => new Selection.Selection(Document);
        public View ActiveGraphicalView => Document.GetElement(new ElementId(Document.activeViewId)) as View;
    }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            // This prints one line and returns at once instead of showing a modal dialog; Close is
            // what Revit's one-button dialog gives back too.
            Console.WriteLine(title + ": " + mainInstruction);
            return TaskDialogResult.Close;
        }
    }

    /// <summary>
    /// Revit's enum has more members, among them Cancel, Yes and No, and Close is 8 there, so
    /// integer casts won't match.
    /// </summary>
    public enum TaskDialogResult { None, Ok, Close }

    public class UIControlledApplication
    {
        readonly List<(string tab, RibbonPanel panel)> panels = new List<(string, RibbonPanel)>();
        public List<RibbonPanel> GetRibbonPanels() => GetRibbonPanels("");
        public List<RibbonPanel> GetRibbonPanels(string tabName) => panels.Where(p => p.tab == tabName).Select(p => p.panel).ToList();
        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel("", panelName);
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (panels.Any(p => p.tab == tabName && p.panel.Name == panelName)) throw new ArgumentException("The panel already exists.");
            if (tabName != "" && !Autodesk.Windows.ComponentManager.Ribbon.Tabs.Any(t => t.Title == tabName)) throw new ArgumentException("The tab does not exist.");
            var panel = new RibbonPanel(panelName);
            panels.Add((tabName, panel));
            return panel;
        }
        public void CreateRibbonTab(string tabName)
        {
            if (Autodesk.Windows.ComponentManager.Ribbon.Tabs.Any(t => t.Title == tabName)) throw new ArgumentException("The tab already exists.");
            Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(new Autodesk.Windows.RibbonTab { Title = tabName });
        }
    }

    public class RibbonPanel
    {
        readonly List<RibbonItem> items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Revit also accepts split buttons, combo boxes and text boxes; this stub throws for
            // anything but push and pulldown buttons.
            RibbonItem item = itemData switch
            {
                PushButtonData p => new PushButton(p),
                PulldownButtonData d => new PulldownButton(d),
                _ => throw new ArgumentException("Unknown ribbon item."),
            };
            items.Add(item);
            return item;
        }
    }

    public abstract class RibbonItemData
    {
        object largeImage;
        /// <summary>
        /// The name and text are dropped, so unlike Revit's class there is no Name or Text to read
        /// back.
        /// </summary>
        protected RibbonItemData(string name, string text) { }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)largeImage; set => largeImage = value; }
    }

    public class PushButtonData : RibbonItemData
    {
        /// <summary>
        /// The assembly and class names are ignored, so the button is never bound to a command as
        /// Revit binds it.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { }
    }

    public class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public abstract class RibbonItem
    {
        object largeImage;
        protected RibbonItem(RibbonItemData data) { }
        public string ToolTip { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)largeImage; set => largeImage = value; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data) { }
    }

    public class PulldownButton : RibbonItem
    {
        readonly List<PushButton> buttons = new List<PushButton>();
        internal PulldownButton(PulldownButtonData data) : base(data) { }
        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var b = new PushButton(buttonData);
            buttons.Add(b);
            return b;
        }
    }

    /// <summary>A ribbon text box; its value is what the user typed.</summary>
    public class TextBox
    {
        public object Value { get; set; } = "";
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        readonly Document doc;
        internal Selection(Document document) { doc = document; }
        public ICollection<ElementId> GetElementIds() => doc.selection.Select(i => new ElementId(i)).ToList();
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet : System.Collections.Generic.List<Element> { }
}

namespace Autodesk.Windows
{
    public class RibbonTab
    {
        public string Title { get; set; }
    }

    public class RibbonControl
    {
        public System.Collections.ObjectModel.ObservableCollection<RibbonTab> Tabs { get; } = new System.Collections.ObjectModel.ObservableCollection<RibbonTab>();
    }

    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }
}
