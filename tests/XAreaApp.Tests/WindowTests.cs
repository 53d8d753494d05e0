/*
 * Tests for the Report window and ProgressDialog, followed by a startup check of embedded icons
 * and the add-in manifest. Report runs modally while a dialog watcher reads its grid and closes
 * it. ProgressDialog runs its form on its own thread, so the tests wait until it is shown, set
 * properties from the test thread and read values back through Invoke. A first close or cancel
 * only requests cancelling, and a second one closes the dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using XAreaApp;
using Xunit;

public class WindowTests
{
    [Fact]
    public void ReportShowsOneMessageARow()
    {
        var report = new Report(new List<string> { "first", "second" });
        List<string> rows = null;
        // headers starts true and rows null, so the assertions fail if the handler never ran.
        bool headers = true;
        using (var timer = Model.OnDialog("Report", form =>
        {
            var grid = Model.Control<DataGridView>(form, "dataGridView1");
            rows = grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value.ToString()).ToList();
            headers = grid.ColumnHeadersVisible || grid.RowHeadersVisible;
            form.Close();
        }))
            report.ShowDialog();
        Assert.Equal(new[] { "first", "second" }, rows);
        Assert.False(headers);
    }

    /// <summary>
    /// Invoke runs read on the form's thread synchronously and returns its result as object, which
    /// is then cast.
    /// </summary>
    static T OnForm<T>(ProgressDialog dialog, System.Func<T> read) => (T)dialog.Invoke(read);

    /// <summary>RunDialog returns as soon as the handle exists. Under Mono the dialog's thread claims it a
    /// moment later, and until then Invoke runs on the caller, where Close only posts WM_CLOSE and the
    /// Dispose after it can drop it; by Shown the dialog's thread has claimed it.</summary>
    static void Run(ProgressDialog dialog)
    {
        dialog.RunDialog();
        // SpinUntil returns false after 5 s without throwing, so a dialog that never shows fails
        // only at a later assertion.
        SpinWait.SpinUntil(dialog.IsShown, 5000);
    }

    [Fact]
    public void ProgressDialogRunsOnItsOwnThread()
    {
        var big = new ProgressDialog("Big", "Item ", 150, 100, 200, true, false);
        Assert.Equal((150, 100, 200), (big.ProgressValue, big.ProgressMin, big.ProgressMax));
        var dialog = new ProgressDialog("Areas", "Rooms ", 0, 0, 5, true, false);
        Run(dialog);
        dialog.ProgressMax = 10;
        dialog.ProgressIncrement(3, true);
        dialog.TitleText = "Counting";
        // The text is the prefix, then the value, then the max in brackets: "Rooms " + 3 + "
        // (10)", after raising max to 10 and incrementing by 3 from 0.
        Assert.Equal("Rooms 3 (10)", dialog.ProgressText);
        Assert.Equal(3, OnForm(dialog, () => dialog.ProgressValue));
        Assert.Equal("Counting", OnForm(dialog, () => dialog.Text));
        dialog.SetCancelButtonEnableStatus(false);
        Assert.False(OnForm(dialog, () => Model.Control<Button>(dialog, "btnCancel").Enabled));
        dialog.CloseIt();
        SpinWait.SpinUntil(dialog.IsClosed, 5000);
        Assert.True(dialog.IsClosed());
    }

    [Fact]
    public void CancelIsRequestedFirstAndClosesSecond()
    {
        var dialog = new ProgressDialog("Areas", "Rooms ", 0, 0, 10, false, true) { CancellingText = "Stopping" };
        Run(dialog);
        // later is never run; its false flag shows that CancelPending belongs to each instance.
        var later = new ProgressDialog("Later", "", 0, 0, 10, false, true);
        // The first Close only sets CancelPending and the form stays open.
        dialog.Invoke(new MethodInvoker(dialog.Close));
        SpinWait.SpinUntil(() => dialog.CancelPending, 5000);
        Assert.True(dialog.CancelPending);
        Assert.False(later.CancelPending);
        Assert.False(dialog.IsClosed());
        dialog.Invoke(new MethodInvoker(dialog.Close));
        SpinWait.SpinUntil(dialog.IsClosed, 5000);
        Assert.True(dialog.IsClosed());

        var dialog2 = new ProgressDialog("Areas", "Rooms ", 0, 0, 10, false, true) { CancellingText = "Stopping" };
        Run(dialog2);
        var cancel = Model.Control<Button>(dialog2, "btnCancel");
        // Invoke is synchronous, so CancelPending can be read without waiting. The click also sets
        // the button to "Cancelling" and the label to CancellingText.
        dialog2.Invoke(new MethodInvoker(cancel.PerformClick));
        Assert.True(dialog2.CancelPending);
        Assert.Equal("Cancelling", OnForm(dialog2, () => cancel.Text));
        Assert.Equal("Stopping", OnForm(dialog2, () => Model.Control<Label>(dialog2, "progressText").Text));
        dialog2.Invoke(new MethodInvoker(cancel.PerformClick));
        SpinWait.SpinUntil(dialog2.IsClosed, 5000);
        Assert.True(dialog2.IsClosed());
    }
}

/// <summary>
/// Checks that both icons are embedded and that the manifest's Assembly and FullClassName match the
/// assembly holding CmdAreaCalculation.
/// </summary>
public class StartupTests
{
    [Fact]
    public void TheManifestNamesTheAppAndItsIconsAreEmbedded()
    {
        var assembly = typeof(XAreaApp.CmdAreaCalculation).Assembly;
        foreach (var icon in new[] { "XAreaApp.Icons.SyncRoomArea.png", "XAreaApp.Icons.isolate_area.jpg" })
            Assert.NotNull(assembly.GetManifestResourceStream(icon));
        // XAreaApp.addin is loaded from the working directory.
        var manifest = System.Xml.Linq.XDocument.Load("XAreaApp.addin").Root.Element("AddIn");
        Assert.Equal("XAreaApp.dll", (string)manifest.Element("Assembly"));
        Assert.NotNull(assembly.GetType((string)manifest.Element("FullClassName")));
    }
}
