/*
 * Exercises the area calculation end to end on small models described in XML. Each test builds a
 * model, adds the shared parameters and runs AreaUtilities, or runs the command through its
 * dialog. It then reads the written sums back from areas, levels and project info by parameter
 * GUID. Together the tests pin which rooms count toward an area's zone, which held elements are
 * skipped, and which early exits leave everything unwritten.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Form = System.Windows.Forms.Form;
using Autodesk.Revit.DB;
using XAreaApp;
using XAreaApp.Areas;
using Xunit;

public class CalculationTests
{
    /// <summary>
    /// These are the GUIDs of the shared parameters the calculation writes to. Model.Value and
    /// get_Parameter look results up by these GUIDs, so they must match those parameters.
    /// </summary>
    const string BRAe = "61b86048-cf00-4543-8998-0c6f8b880e37", BRAb = "8e98f52e-efa8-4542-8097-30e26532b2a9",
        BRAi = "bde5bd3c-c9cf-476b-9122-3a9b39531391", BRAs = "796c9325-cf88-402c-9e21-dd944da34450",
        Open = "5931064b-a755-411e-a4ed-59aab3984ee8", Common = "e72ae710-6489-42c3-9027-74193cf3b768";

    /// <summary>
    /// Runs the command with its dialog driven by act and returns all the text the run printed. The
    /// dialog hook is disposed only after Execute returns, so it stays armed for the whole run.
    /// </summary>
    static string RunDialog(Document doc, Action<Form> act)
    {
        string message = "";
        return Model.Output(() =>
        {
            using var timer = Model.OnDialog("AreaCalculationUI", act);
            new CmdAreaCalculation().Execute(Model.CommandData(doc), ref message, new ElementSet());
        });
    }

    [Fact]
    public void RunWritesTheSumsAndTheDialogKeepsItsChoices()
    {
        var doc = Model.Sample();
        // Ticks chkFilled and then clicks btRun. The sums below come from the sample model; for
        // example, level 1 totals 650, which is the 400 on area 10 plus the 250 on area 11.
        string output = RunDialog(doc, form =>
        {
            Model.Control<CheckBox>(form, "chkFilled").Checked = true;
            Model.Control<Button>(form, "btRun").PerformClick();
            form.Close();
        });

        Assert.Contains("Processed 5 Rooms and 2 Areas", output);
        Assert.Equal(400, Model.Value(doc, 10, BRAb));
        Assert.Equal(50, Model.Value(doc, 10, BRAe));
        Assert.Equal(80, Model.Value(doc, 10, Open));
        Assert.Equal(250, Model.Value(doc, 11, BRAb));
        Assert.Equal(650, Model.Value(doc, 1, BRAb));
        Assert.Equal(100, Model.Value(doc, 1, Common));
        Assert.Equal(1200, Model.Value(doc, 1, BRAi));
        Assert.Equal(1950, Model.Value(doc, 2, BRAs));

        // Reopening proves the dialog's choices were stored in the model. A second dialog opens
        // with chkFilled still ticked and the schedule combo showing the schedule used in the
        // first run.
        doc = Model.Reopen(doc);
        bool filled = false;
        string schedule = null;
        RunDialog(doc, form =>
        {
            filled = Model.Control<CheckBox>(form, "chkFilled").Checked;
            schedule = Model.Control<ComboBox>(form, "cmbAreaSchedules").Text;
            form.Close();
        });
        Assert.True(filled);
        Assert.Equal("Arealskjema BRA", schedule);
    }

    /// <summary>
    /// Declares two levels, project info (id 3) and an area schedule (id 4). Calculate points
    /// ViewScheduleId at 4, and tests replace attributes in this string to mark elements as held.
    /// </summary>
    const string Head = "<Element class=\"Level\" id=\"1\" name=\"Plan 1\" /><Element class=\"Level\" id=\"2\" name=\"Plan 2\" />" +
        "<Element class=\"ProjectInfo\" id=\"3\" /><Element class=\"ViewSchedule\" id=\"4\" scheduleCategory=\"OST_Areas\" />";

    /// <summary>
    /// Every area sits on level 1 at the origin; extra appends raw attributes such as ownership or
    /// central updates.
    /// </summary>
    static string Area(int id, string name, double area, string extra = "") =>
        $"<Element class=\"Area\" id=\"{id}\" name=\"{name}\" level=\"1\" area=\"{area}\" loc=\"0 0 0\" {extra} />";

    /// <summary>
    /// Adds the shared parameters before running. Without them, Execute stops with the missing
    /// BRA-e message, as the last test shows. Returns the model, the printed output and Execute's
    /// result.
    /// </summary>
    static (Document doc, string output, bool ok) Calculate(string elements, bool links = false, string root = "activeView=\"-1\"", string head = Head)
    {
        var doc = Model.Open(head + elements, root);
        new AreaParameterUtil().InitShared(doc);
        bool ok = false;
        string output = Model.Output(() => ok = new AreaUtilities(new AreaStorageEx { ViewScheduleId = 4, IncludeLinks = links }, doc).Execute());
        return (doc, output, ok);
    }

    [Fact]
    public void RoomsMatchTheZoneByExactName()
    {
        // Only room 20 matches: "a" differs in case and "A " has a trailing space, so area 10 gets
        // 30, not 30 + 7 + 5 = 42.
        var (doc, _, _) = Calculate(Area(10, "A", 100) + Model.Room(20, "A", "BRA-b", 30) + Model.Room(21, "a", "BRA-b", 7) + Model.Room(22, "A ", "BRA-b", 5));
        Assert.Equal(30, Model.Value(doc, 10, BRAb));
    }

    [Fact]
    public void UnplacedEmptyAndNonPrimaryOptionRoomsDoNotCount()
    {
        // Of rooms 20 to 24, only 20 (30) and 23 (11, in primary option 6) count, giving 41 and
        // two processed rooms. Room 21 has zero area, 22 sits in non-primary option 5 and 24 has
        // no location.
        var (doc, output, _) = Calculate(Area(10, "A", 100)
            + "<Element class=\"DesignOption\" id=\"5\" primary=\"false\" /><Element class=\"DesignOption\" id=\"6\" primary=\"true\" />"
            + Model.Room(20, "A", "BRA-b", 30) + Model.Room(21, "A", "BRA-b", 0)
            + Model.Room(22, "A", "BRA-b", 7, "option=\"5\"") + Model.Room(23, "A", "BRA-b", 11, "option=\"6\"")
            + Model.Room(24, "A", "BRA-b", 13).Replace("loc=\"0 0 0\"", ""));
        Assert.Equal(41, Model.Value(doc, 10, BRAb));
        Assert.Contains("Processed 2 Rooms", output);
    }

    [Fact]
    public void LinkedRoomsCountOnlyWhenTicked()
    {
        string linked = "<Element class=\"Level\" id=\"1\" name=\"Plan 1\" />" + Model.Room(2, "A", "BRA-b", 9);
        string link = Model.Link(7, linked) + Model.Link(17, linked, "locallyUnloaded=\"true\"") + Model.Link(27, linked, "status=\"NotFound\"");
        string elements = Area(10, "A", 100) + Model.Room(20, "A", "BRA-b", 30) + link;
        // Without links only the host room's 30 counts. With links on, the 9 from link 7 is added,
        // while the locally unloaded link 17 and the not-found link 27 are ignored, so both area
        // 10 and level 1 reach 39.
        Assert.Equal(30, Model.Value(Calculate(elements).doc, 10, BRAb));
        var (doc, output, _) = Calculate(elements, links: true);
        Assert.Equal(39, Model.Value(doc, 10, BRAb));
        Assert.Equal(39, Model.Value(doc, 1, BRAb));
        Assert.Contains("Processed 2 Rooms", output);
    }

    [Fact]
    public void LevelsWithNothingAreResetAndUnmatchedLevelsReported()
    {
        var (doc, _, _) = Calculate(Area(10, "A", 100) + Model.Room(20, "A", "BRA-b", 30));
        var level2 = doc.GetElement(new ElementId(2));
        // Writes stale values of 99 on level 2, which has no areas or rooms, so the next run can
        // be seen resetting them to 0. Meanwhile level 1 gets area 10's 100.
        Model.Edit(doc, () => level2.get_Parameter(new Guid(BRAb)).Set(99.0) && level2.get_Parameter(new Guid(BRAi)).Set(99.0));
        string output = Model.Output(() => new AreaUtilities(new AreaStorageEx { ViewScheduleId = 4 }, doc).Execute());
        Assert.Equal(0, Model.Value(doc, 2, BRAb));
        Assert.Equal(0, Model.Value(doc, 2, BRAi));
        Assert.Equal(100, Model.Value(doc, 1, BRAi));
        // Renaming the room's zone to B leaves area 10 with no matching room, so its earlier 30 is
        // reset to 0 instead of being kept.
        Model.Edit(doc, () => doc.GetElement(new ElementId(20)).get_Parameter(new Guid(Model.ZoneName)).Set("B"));
        new AreaUtilities(new AreaStorageEx { ViewScheduleId = 4 }, doc).Execute();
        Assert.Equal(0, Model.Value(doc, 10, BRAb));

        // The linked level named Plan 9 has no host level of that name, so the run lists it under
        // the mismatch heading.
        output = Calculate(Area(10, "A", 100) + Model.Link(7, "<Element class=\"Level\" id=\"1\" name=\"Plan 9\" />" + Model.Room(2, "A", "BRA-b", 9))
            + Model.Room(20, "A", "BRA-b", 30), links: true).output;
        Assert.Contains("Level name mismatch:" + Environment.NewLine + "Plan 9", output);
    }

    [Fact]
    public void ElementsHeldByOthersAreSkippedAndReported()
    {
        // In this workshared model, area 10 is owned by another user and area 11 was updated in
        // central. Both keep 0 and only area 12 gets its room's 10, and the report names the owner
        // who must save to central.
        var (doc, output, _) = Calculate(Area(10, "A", 100, "owner=\"kari\"") + Area(11, "B", 100, "updates=\"UpdatedInCentral\"") + Area(12, "C", 100)
            + Model.Room(20, "A", "BRA-b", 30) + Model.Room(21, "B", "BRA-b", 20) + Model.Room(22, "C", "BRA-b", 10), root: "activeView=\"-1\" workshared=\"true\"");
        Assert.Equal(0, Model.Value(doc, 10, BRAb));
        Assert.Equal(0, Model.Value(doc, 11, BRAb));
        Assert.Equal(10, Model.Value(doc, 12, BRAb));
        Assert.Contains("kari needs to save to central", output);

        (doc, _, _) = Calculate(Area(12, "C", 100) + Model.Room(22, "C", "BRA-b", 10).Replace("level=\"1\"", "level=\"2\""),
            root: "activeView=\"-1\" workshared=\"true\"", head: Head.Replace("name=\"Plan 2\"", "name=\"Plan 2\" owner=\"kari\""));
        // With level 2 held by another user, its parameter is never written, yet project info
        // still receives a total.
        Assert.False(doc.GetElement(new ElementId(2)).get_Parameter(new Guid(BRAb)).HasValue);
        Assert.Equal(110, Model.Value(doc, 3, BRAs));
    }

    [Fact]
    public void EarlyExitsReportAndWriteNothing()
    {
        // An area of zero size counts as no area, so the run fails before writing anything.
        var (doc, output, ok) = Calculate(Area(10, "A", 0) + Model.Room(20, "A", "BRA-b", 30));
        Assert.False(ok);
        Assert.Contains("Could not find any Areas", output);

        (doc, output, ok) = Calculate(Area(10, "A", 100));
        // With areas but no rooms the run fails. Project info's total is left without any value
        // rather than set to 0; Model.Value reads that as 0, hence both checks.
        Assert.False(ok);
        Assert.Contains("Could not find any rooms.", output);
        Assert.Equal(0, Model.Value(doc, 3, BRAs));
        Assert.False(doc.GetElement(new ElementId(3)).get_Parameter(new Guid(BRAs)).HasValue);

        // This model is opened without InitShared, so the areas lack the shared parameters.
        var other = Model.Open(Head + Area(10, "A", 100) + Model.Room(20, "A", "BRA-b", 30));
        output = Model.Output(() => ok = new AreaUtilities(new AreaStorageEx { ViewScheduleId = 4 }, other).Execute());
        Assert.False(ok);
        Assert.Contains("Areas does not have a \"BRA-e\" parameter", output);

        // An id that is not a schedule in the model is rejected before any calculation.
        output = Model.Output(() => ok = new AreaUtilities(new AreaStorageEx { ViewScheduleId = 99 }, other).Execute());
        Assert.Contains("Current schedule is invalid", output);
    }
}
