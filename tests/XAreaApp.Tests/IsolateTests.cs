/*
 * Tests for the command that hides rooms and areas outside the active plan's zone, run on sample
 * models whose XML each test rewrites and reopens. Isolate runs the command while capturing
 * console output and closing the message box it shows. Hidden then lists which of the fixed ids
 * 10, 11 and 20–24 a plan view no longer collects. The tests check the result, the box text, each
 * plan's hidden set and, after a save, the file.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using XAreaApp;
using Xunit;

public class IsolateTests
{
    /// <summary>
    /// The dialog watcher is started before Execute so that it can close the modal box the command
    /// opens, which would otherwise block Execute from returning.
    /// </summary>
    static (Result result, string output, string box) Isolate(Document doc)
    {
        // box stays null if no MessageBoxForm ever appears.
        string message = "", box = null;
        Result result = Result.Failed;
        string output = Model.Output(() =>
        {
            using var timer = Model.OnDialog("MessageBoxForm", form =>
            {
                box = MessageBoxText.Of(form);
                form.Close();
            });
            result = new CmdHideOtherAreasAndRooms().Execute(Model.CommandData(doc), ref message, new ElementSet());
        });
        return (result, output, box);
    }

    /// <summary>
    /// Except keeps the fixed array's order. For example, if view 3 still yields 10, 20, 21 and 22,
    /// the result is {11, 23, 24}.
    /// </summary>
    static long[] Hidden(Document doc, long view) =>
        new[] { 10L, 11, 20, 21, 22, 23, 24 }.Except(new FilteredElementCollector(doc, new ElementId(view)).Select(e => e.Id.Value)).ToArray();

    [Fact]
    public void HidesTheRoomsAndAreasOutsideTheZoneOfTheActivePlan()
    {
        var doc = Model.Sample();
        var (result, _, box) = Isolate(doc);
        Assert.Equal(Result.Succeeded, result);
        Assert.Contains("3 elements hidden", box);
        Assert.Equal(new long[] { 11, 23, 24 }, Hidden(doc, 3));
        // Reopen saves first, so this checks that the hidden ids are written into the model file.
        Assert.Contains("hidden=\"11 23 24\"", System.IO.File.ReadAllText(Model.Reopen(doc).PathName));
        // The other plan, view 4, is left untouched.
        Assert.Empty(Hidden(doc, 4));
    }

    static Document Sample(string activeView, string selection)
    {
        var doc = Model.Sample();
        // This only has an effect if the sample root holds exactly activeView="3" selection="".
        // Otherwise the model opens unchanged.
        string text = System.IO.File.ReadAllText(doc.PathName).Replace("activeView=\"3\" selection=\"\"", $"activeView=\"{activeView}\" selection=\"{selection}\"");
        System.IO.File.WriteAllText(doc.PathName, text);
        return new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(doc.PathName);
    }

    [Fact]
    public void TheZoneComesFromTheSelectionOrTheViewName()
    {
        // With element 11 selected, only 11 and 23 stay visible in view 3.
        var doc = Sample("3", "11");
        Isolate(doc);
        Assert.Equal(new long[] { 10, 20, 21, 22, 24 }, Hidden(doc, 3));

        // With view 6 active and plans 3 and 4 selected, both plans are processed and each ends
        // with its own hidden set.
        doc = Sample("6", "3 4 20");
        Isolate(doc);
        Assert.Equal(new long[] { 11, 23, 24 }, Hidden(doc, 3));
        Assert.Equal(new long[] { 10, 20, 21, 22, 24 }, Hidden(doc, 4));

        doc = Sample("3", "20 21");
        var (result, _, box) = Isolate(doc);
        Assert.Equal(Result.Succeeded, result);
        Assert.Contains("0 elements hidden", box);

        doc = Sample("3", "");
        // This adds Area 8 and lists it in the shown ids. The box then reports 4 hidden, but
        // Hidden checks only the fixed ids, so 8 is the fourth.
        System.IO.File.WriteAllText(doc.PathName, System.IO.File.ReadAllText(doc.PathName).Replace("<Element class=\"Area\" id=\"10\"",
            "<Element class=\"Area\" id=\"8\" level=\"1\" area=\"40\" loc=\"30 30 0\" /><Element class=\"Area\" id=\"10\"").Replace("shows=\"10 11", "shows=\"8 10 11"));
        doc = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(doc.PathName);
        (result, _, box) = Isolate(doc);
        Assert.Contains("4 elements hidden", box);
        Assert.Equal(new long[] { 11, 23, 24 }, Hidden(doc, 3));
    }

    [Fact]
    public void MissingZoneNameRollsBackEveryPlan()
    {
        var doc = Sample("6", "3 4");
        // Room 25 has no P children, so it lacks ZoneName. Plan 4 shows it, and the failure leaves
        // neither plan with anything hidden.
        string text = System.IO.File.ReadAllText(doc.PathName).Replace("<Element class=\"Room\" id=\"24\"", "<Element class=\"Room\" id=\"25\" level=\"1\" area=\"5\" loc=\"1 1 0\" /><Element class=\"Room\" id=\"24\"")
            .Replace("id=\"4\" name=\"Arealplan H0102\" level=\"1\" viewType=\"AreaPlan\" shows=\"10 11 20 21 22 23 24\"", "id=\"4\" name=\"Arealplan H0102\" level=\"1\" viewType=\"AreaPlan\" shows=\"10 11 20 21 22 23 24 25\"");
        System.IO.File.WriteAllText(doc.PathName, text);
        doc = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(doc.PathName);
        var (result, output, _) = Isolate(doc);
        Assert.Equal(Result.Failed, result);
        Assert.Contains("Parameter ZoneName does not exist on Rooms", output);
        Assert.Empty(Hidden(doc, 3));
        Assert.Empty(Hidden(doc, 4));
    }
}
