/*
 * Checks the XUtils parameter helpers, element availability in workshared models, and the link,
 * selection, schedule-folder and ribbon lookups. It then checks NVUnitUtils length parsing and the
 * colour shortcuts. Tests build small models from XML rows in which each P entry is a parameter
 * with a storage type or spec, and read results back through LookupParameter.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using XAreaApp;
using Xunit;

public class HelperTests
{
    /// <summary>
    /// Room 2 carries one parameter of each storage type, is owned by another user and sits in
    /// workset Rooms. Length holds 3.2808398950131235 ft, which is one metre, so it formats as 1000
    /// in the default millimetre units.
    /// </summary>
    const string Elements = "<Element class=\"Level\" id=\"1\" name=\"Plan 1\" /><Element class=\"Room\" id=\"2\" name=\"Stue\" area=\"5\" owner=\"kari\" workset=\"Rooms\">" +
        "<P n=\"Text\" t=\"String\" v=\"old\" /><P n=\"Count\" t=\"Integer\" v=\"4\" /><P n=\"Length\" s=\"spec:length\" v=\"3.2808398950131235\" />" +
        "<P n=\"Host\" t=\"ElementId\" v=\"1\" /><P n=\"Done\" s=\"spec:bool.yesno\" v=\"1\" /><P n=\"Workset\" t=\"Integer\" v=\"1\" /></Element>";

    /// <summary>
    /// Looks up a parameter of room 2 by name in the given model.
    /// </summary>
    static Parameter P(Document doc, string name) => doc.GetElement(new ElementId(2)).LookupParameter(name);

    [Fact]
    public void ParametersAreSetAndReadBackByStorageType()
    {
        var doc = Model.Open(Elements);
        // The text "12" is parsed into the integer parameter and read back as an int. A length
        // reads back as its formatted project-unit text.
        Assert.True(Model.Edit(doc, () => XUtils.SetParameter(P(doc, "Count"), "12")));
        Assert.True(XUtils.GetParameterValue2(doc, P(doc, "Count"), doc.GetWorksetTable(), out object value));
        Assert.Equal(12, value);
        XUtils.GetParameterValue(doc, P(doc, "Length"), doc.GetWorksetTable(), out value);
        Assert.Equal("1000", value);
    }

    [Fact]
    public void ValuesAreConvertedToTheStorageType()
    {
        var doc = Model.Open(Elements);
        // A text parameter takes an element id as that element's name, and a length in feet as the
        // formatted "1000". A length parameter takes "2.5" as raw internal feet, with no unit
        // conversion.
        Model.Edit(doc, () => XUtils.SetParameter(P(doc, "Text"), new ElementId(1)));
        Assert.Equal("Plan 1", P(doc, "Text").AsString());
        Model.Edit(doc, () => XUtils.SetParameter(P(doc, "Text"), 3.2808398950131235));
        Assert.Equal("1000", P(doc, "Text").AsString());
        Model.Edit(doc, () => XUtils.SetParameter(P(doc, "Length"), "2.5"));
        Assert.Equal(2.5, P(doc, "Length").AsDouble());
        // Unparsable text, an id of no element and the invalid id all return false, and Host keeps
        // its id 1.
        Assert.False(Model.Edit(doc, () => XUtils.SetParameter(P(doc, "Count"), "many")));
        Assert.False(Model.Edit(doc, () => XUtils.SetParameter(P(doc, "Host"), new ElementId(-5))));
        Assert.False(Model.Edit(doc, () => XUtils.SetElementIdParameter(ElementId.InvalidElementId, P(doc, "Host"))));
        Assert.Equal(1, P(doc, "Host").AsElementId().Value);
        var shared = Model.Open(Elements, "workshared=\"true\"");
        // In the workshared copy the room is owned by another user. Passing true makes the setter
        // refuse it, while the default call still writes.
        Assert.False(Model.Edit(shared, () => XUtils.SetStringParameter("x", P(shared, "Text"), true)));
        Assert.True(Model.Edit(shared, () => XUtils.SetStringParameter("x", P(shared, "Text"))));

        // Reading converts ids to element names and yes/no values to the integer 1.
        XUtils.GetParameterValue(doc, P(doc, "Host"), doc.GetWorksetTable(), out object value);
        Assert.Equal("Plan 1", value);
        XUtils.GetParameterValue(doc, P(doc, "Done"), doc.GetWorksetTable(), out value);
        Assert.Equal(1, value);
        // Built-in parameters are looked up by their numeric value; -1 matches none.
        Assert.True(XUtils.GetParameter(doc.GetElement(new ElementId(2)), (long)BuiltInParameter.ROOM_NAME, out Parameter name));
        Assert.Equal("Stue", name.AsString());
        Assert.False(XUtils.GetParameter(doc.GetElement(new ElementId(2)), -1, out _));
    }

    [Fact]
    public void ResetsClearEachStorageTypeButIds()
    {
        var doc = Model.Open(Elements);
        // The non-short-circuit & makes all three resets run. An element-id parameter cannot be
        // reset and gives false.
        Assert.True(Model.Edit(doc, () => XUtils.ReSetParameter(P(doc, "Text")) & XUtils.ReSetParameter(P(doc, "Count")) & XUtils.ReSetParameter(P(doc, "Length"))));
        Assert.False(Model.Edit(doc, () => XUtils.ReSetParameter(P(doc, "Host"))));
        // Passing a value resets Text to that value. Count resets to 0, and the cleared Length and
        // Count then read as having no value.
        Assert.True(Model.Edit(doc, () => XUtils.ReSetParameter(P(doc, "Text"), "new")));
        Assert.Equal("new", P(doc, "Text").AsString());
        Assert.Equal(0, P(doc, "Count").AsInteger());
        Assert.False(XUtils.GetParameterValue2(doc, P(doc, "Length"), doc.GetWorksetTable(), out _));
        Assert.False(XUtils.GetParameterValue2(doc, P(doc, "Count"), doc.GetWorksetTable(), out _));
    }

    [Fact]
    public void ElementsAreAvailableUnlessOthersHoldThem()
    {
        // Level 1 is owned by another user, level 2 was deleted in central, and level 3 is owned
        // by the current user.
        string rows = "<Element class=\"Level\" id=\"1\" owner=\"kari\" /><Element class=\"Level\" id=\"2\" updates=\"DeletedInCentral\" />" +
            $"<Element class=\"Level\" id=\"3\" owner=\"{System.Environment.UserName}\" />";
        var shared = Model.Open(rows, "workshared=\"true\" worksets=\"Rooms\"");
        // Held elements give false, and ownership also fills in the owner's name. Outside
        // worksharing the same element is available, and null never is.
        Assert.False(XUtils.ElementIsAvailable(shared.GetElement(new ElementId(1)), out string owner));
        Assert.Equal("kari", owner);
        Assert.False(XUtils.ElementIsAvailable(shared.GetElement(new ElementId(2)), out _));
        Assert.True(XUtils.ElementIsAvailable(shared.GetElement(new ElementId(3)), out _));
        Assert.True(XUtils.ElementIsAvailable(Model.Open(rows).GetElement(new ElementId(1)), out _));
        Assert.False(XUtils.ElementIsAvailable(null, out _));

        var doc = Model.Open(Elements, "workshared=\"true\" worksets=\"Rooms\"");
        // The Workset parameter's integer is read back as the workset's name.
        Assert.True(XUtils.GetParameterValue2(doc, P(doc, "Workset"), doc.GetWorksetTable(), out object value));
        Assert.Equal("Rooms", value);
    }

    [Fact]
    public void OnlyLoadedLinksAreListed()
    {
        // Only the loaded link's instance, id 2, is listed. The locally unloaded link, the
        // unloaded link and the link to a missing file are left out.
        var doc = Model.Open(Model.Link(1, "") + Model.Link(3, "", "locallyUnloaded=\"true\"") + Model.Link(5, "", "status=\"Unloaded\"") +
            "<Element class=\"RevitLinkType\" id=\"7\" path=\"missing.xml\" /><Element class=\"RevitLinkInstance\" id=\"8\" type=\"7\" />");
        Assert.Equal(new long[] { 2 }, XUtils.GetRVTLinkedInstances(doc).Select(l => l.Id.Value));
    }

    [Fact]
    public void SelectionViewsAndBrowserFoldersAreRead()
    {
        // The active view shows rooms 2 and 3, but room 3 has no area, so only room 2 is returned.
        // The selection holds space 4 and room 2, and the preselection picks the spaces category
        // with space 4 alone.
        var doc = Model.Open("<Element class=\"ViewPlan\" id=\"1\" shows=\"2 3\" /><Element class=\"Room\" id=\"2\" area=\"5\" /><Element class=\"Room\" id=\"3\" area=\"0\" />" +
            "<Element class=\"Space\" id=\"4\" area=\"5\" /><Element class=\"ViewSchedule\" id=\"5\"><P n=\"Folder\" v=\"Areas\" /><P n=\"Count\" t=\"Integer\" v=\"2\" /></Element>" +
            "<Element class=\"ParameterElement\" id=\"6\" name=\"Folder\" /><Element class=\"ParameterElement\" id=\"7\" name=\"Count\" spec=\"spec:int.integer\" />",
            "activeView=\"1\" selection=\"4 2\" scheduleFolders=\"7 6\"");
        var uidoc = new UIDocument(doc);
        Assert.Equal(new long[] { 2 }, XUtils.GetRooms(uidoc, BuiltInCategory.OST_Rooms).Select(r => r.Id.Value));
        Assert.True(XUtils.GetPreselectRooms(uidoc, out BuiltInCategory bic, out var rooms));
        Assert.Equal(BuiltInCategory.OST_MEPSpaces, bic);
        Assert.Equal(new long[] { 4 }, rooms.Select(r => r.Id.Value));
        var schedule = (ViewSchedule)doc.GetElement(new ElementId(5));
        // scheduleFolders lists Count then Folder. The single lookup gives Count, while the list
        // holds only Folder, and setting through that entry writes Plans into the schedule's
        // Folder value.
        Assert.Equal("Count", XUtils.GetScheduleBrowserParameter(schedule).Name);
        Assert.Equal(new[] { "Folder" }, XUtils.GetScheduleBrowserParameters(schedule).Select(d => d.Name));
        Assert.True(Model.Edit(doc, () => XUtils.SetBrowserSortParameter(schedule, XUtils.GetScheduleBrowserParameters(schedule)[0], "Plans")));
        Assert.Equal("Plans", schedule.LookupParameter("Folder").AsString());
        // The colon and both brackets each become an underscore.
        Assert.Equal("A_B_1_", XUtils.ReplaceIllegalCharacters("A:B[1]"));
    }

    [Fact]
    public void RibbonPanelsAndTabsAreFoundBeforeMade()
    {
        var app = new UIControlledApplication();
        // Repeated calls return the existing panel or tab instead of creating another.
        Assert.Same(XUtils.GetOrCreateRibbonPanel(app, "NS3940 Bolig"), XUtils.GetOrCreateRibbonPanel(app, "NS3940 Bolig"));
        XUtils.GetOrCreateTab(app, "XLAB");
        XUtils.GetOrCreateTab(app, "XLAB");
        Assert.Single(Autodesk.Windows.ComponentManager.Ribbon.Tabs, t => t.Title == "XLAB");
        Assert.Same(XUtils.GetOrCreateRibbonPanel(app, "XLAB", "Areas"), XUtils.GetOrCreateRibbonPanel(app, "XLAB", "Areas"));
        var grid = new System.Windows.Forms.DataGridView();
        // Afterwards the grid has neither its add-row line nor row headers.
        XUtils.InitializeDGV(grid);
        Assert.False(grid.AllowUserToAddRows || grid.RowHeadersVisible);
    }
}

public class UnitTests
{
    [Fact]
    public void LengthsAreRewrittenInTheProjectUnit()
    {
        // Default units are millimetres, so 5 cm becomes 50 mm and a bare 5 is read as 5 mm, which
        // is 5 / 304.8 ft. In metre units, 1.25 m shows with three decimals.
        var units = Model.Open("").GetUnits();
        Assert.True(NVUnitUtils.ValidateAndReformatLengthInput("5 cm", units, out string text));
        Assert.Equal("50 mm", text);
        Assert.True(NVUnitUtils.ValidateAndReformatLengthInput("5", units, out text, out double feet));
        Assert.Equal("5 mm", text);
        Assert.Equal(5 / 304.8, feet, 9);
        var metres = Model.Open("", "units=\"meters\"").GetUnits();
        Assert.Equal("1.250 m", NVUnitUtils.FormatLengthValue(metres, 1.25 / 0.3048));
    }

    [Fact]
    public void FailedParsesKeepTheTypedText()
    {
        var units = Model.Open("").GetUnits();
        // A failed parse returns false with empty out text. A text box keeps what was typed when
        // parsing fails, and valid text is rewritten, so 2 m becomes 2000 mm.
        Assert.False(NVUnitUtils.ValidateAndReformatInput("five", units, SpecTypeId.Length, out string text));
        Assert.Equal("", text);
        var box = new System.Windows.Forms.TextBox { Text = "5 parsecs" };
        Assert.False(NVUnitUtils.ValidateAndReformatTextBoxKN(box, units));
        Assert.Equal("5 parsecs", box.Text);
        box.Text = "2 m";
        Assert.True(NVUnitUtils.ValidateAndReformatTextBoxKN(box, units));
        Assert.Equal("2000 mm", box.Text);

        // For ribbon boxes, the length variant leaves "abc" unchanged. The variant with a default
        // still returns false, but writes "10 mm" in place of the bad text.
        var ribbon = new TextBox { Value = "abc" };
        Assert.False(NVUnitUtils.ValidateAndReformatRibbonTextBoxLength(ribbon, units, out _, out _));
        Assert.Equal("abc", ribbon.Value);
        Assert.False(NVUnitUtils.ValidateAndReformatRibbonTextBox(ribbon, units, SpecTypeId.Length, 10));
        Assert.Equal("10 mm", ribbon.Value);
    }
}

public class ColorTests
{
    [Fact]
    public void ShortcutsGiveNamedColours()
    {
        // The shortcuts are called on InvalidColorValue yet return the named channel values, and
        // Black comes back valid.
        var c = Color.InvalidColorValue;
        Assert.Equal((0, 128, 0), (c.Green().Red, c.Green().Green, c.Green().Blue));
        Assert.Equal((128, 128, 128), (c.Grey().Red, c.Grey().Green, c.Grey().Blue));
        Assert.Equal((255, 0, 255), (c.Magenta().Red, c.Magenta().Green, c.Magenta().Blue));
        Assert.True(c.Black().IsValid && c.Black().Red == 0);
    }
}
