using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Form = System.Windows.Forms.Form;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Models for the tests: the sample model, or one made of the given element lines.</summary>
static class Model
{
    public const string ZoneName = "721bf021-e0af-4e70-bdd9-3c2ac76499b9";
    public const string ZoneCategory = "b8c17ebf-e638-4de9-96e6-94d7495cd083";

    public static string TempFile() => Path.Combine(Path.GetTempPath(), "xarea-" + Guid.NewGuid() + ".xml");

    public static Document Sample()
    {
        string path = TempFile();
        File.Copy("SampleModel.xml", path);
        return new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(path);
    }

    public static Document Open(string elements, string root = "activeView=\"-1\"")
    {
        string path = TempFile();
        File.WriteAllText(path, "<Model " + root + ">" + elements + "</Model>");
        return new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(path);
    }

    public static Document Reopen(Document doc)
    {
        doc.Save();
        return new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(doc.PathName);
    }

    /// <summary>A room line with its zone parameters.</summary>
    public static string Room(int id, string zone, string category, double area, string extra = "") =>
        $"<Element class=\"Room\" id=\"{id}\" level=\"1\" area=\"{area}\" loc=\"0 0 0\" {extra}><P n=\"ZoneName\" g=\"{ZoneName}\" s=\"spec:string.text\" v=\"{zone}\" />" +
        $"<P n=\"ZoneCategory\" g=\"{ZoneCategory}\" s=\"spec:string.text\" v=\"{category}\" /></Element>";

    /// <summary>Link type and instance lines naming a linked model file made of the given element lines.</summary>
    public static string Link(int id, string elements, string typeAttributes = "")
    {
        string path = TempFile();
        File.WriteAllText(path, "<Model>" + elements + "</Model>");
        return $"<Element class=\"RevitLinkType\" id=\"{id}\" path=\"{Path.GetFileName(path)}\" {typeAttributes} /><Element class=\"RevitLinkInstance\" id=\"{id + 1}\" type=\"{id}\" />";
    }

    public static T Edit<T>(Document doc, Func<T> change)
    {
        using var t = new Transaction(doc, "edit");
        t.Start();
        T result = change();
        t.Commit();
        return result;
    }

    public static void Edit(Document doc, Action change) => Edit(doc, () => { change(); return true; });

    public static ExternalCommandData CommandData(Document doc) => new ExternalCommandData(new UIApplication(doc));

    /// <summary>Runs the action and returns what it wrote to standard output.</summary>
    public static string Output(Action action)
    {
        var old = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { action(); }
        finally { Console.SetOut(old); }
        return writer.ToString();
    }

    /// <summary>Acts on the next window of that class shown, from the modal loop that shows it.</summary>
    public static IDisposable OnDialog(string formClass, Action<Form> act)
    {
        var timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name == formClass);
            if (form == null) return;
            timer.Stop();
            timer.Dispose();
            act(form);
        };
        timer.Start();
        return timer;
    }

    public static T Control<T>(Form form, string name) where T : System.Windows.Forms.Control => (T)form.Controls.Find(name, true).Single();

    public static double Value(Document doc, long id, string guid) => doc.GetElement(new ElementId(id)).get_Parameter(new Guid(guid)).AsDouble();
}

static class MessageBoxText
{
    /// <summary>The text of a message box, as Mono's message box window keeps it.</summary>
    public static string Of(Form box) =>
        (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
}
