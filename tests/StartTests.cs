using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;
using Fenlenix.OfficeNative;
using Localization;
using Microsoft.Office.Core;
using WordHost;
using Xunit;

public class StartTests
{
    [Fact]
    public void OpenFenlenixShowsTheMainWindowAndOpenHazardSelectsItsPage() => Ui.Run(() =>
    {
        // GetTempFileName leaves the file empty; one character is written so the host opens a
        // document with content.
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "a");
        using (var host = new HostForm(path))
        {
            host.Show();
            var addIn = (FenlenixOfficeAddin)host.AddIn;

            addIn.OpenFenlenix(null);
            // Single() fails if a second main window exists; tests run one at a time, so only this
            // test's forms are open.
            MainForm form = Application.OpenForms.OfType<MainForm>().Single();
            Assert.True(form.Visible);

            addIn.OpenHazard(null);
            Assert.Equal(StringDecoder.GetString570(), form.Controls.OfType<TabControl>().Single().SelectedTab.Text);

            host.Close();
            // Closing the host must also dispose the main window, so none outlives its document.
            Assert.True(form.IsDisposed);
        }
    });

    [Fact]
    public void OpenLawReplacesATaskPaneThatFailsToShow() => Ui.Run(() =>
    {
        var factory = new PaneFactory();
        var addIn = new FenlenixOfficeAddin();
        // Every pane the add-in creates from here on is recorded in factory.Panes.
        addIn.CTPFactoryAvailable(factory);
        addIn.OpenFenlenix(null);
        // Showing the first pane again now throws COMException.
        factory.Panes[0].Dead = true;

        addIn.OpenLaw(null);
        // OpenLaw must make a new pane rather than reuse the one that threw, and show it.
        Assert.Equal(2, factory.Panes.Count);
        Assert.True(factory.Panes[1].Visible);
    });

    // Plays the host's task pane factory; a dead pane throws when it is shown, as a released COM pane does.
    sealed class PaneFactory : ICTPFactory
    {
        internal readonly List<Pane> Panes = new List<Pane>();

        public CustomTaskPane CreateCTP(string id, string title, object parentWindow)
        {
            Panes.Add(new Pane());
            return Panes[Panes.Count - 1];
        }
    }

    sealed class Pane : CustomTaskPane
    {
        internal bool Dead;
        bool visible;

        public object ContentControl { get; } = new FenlenixTaskPaneControl();

        public bool Visible
        {
            get { return visible; }
            // Throws before storing, so a dead pane keeps its old Visible value.
            set { if (Dead) throw new COMException(); visible = value; }
        }

        public MsoCTPDockPosition DockPosition { get; set; }

        public int Width { get; set; }

        public void Delete()
        {
        }
    }

    [Fact]
    public void OpenLawAsTheFirstCallShowsTheProfilePage() => Ui.Run(() =>
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "a");
        using (var host = new HostForm(path))
        {
            host.Show();
            ((FenlenixOfficeAddin)host.AddIn).OpenLaw(null);
            // Read before Close, because closing the host disposes the main window.
            string page = Application.OpenForms.OfType<MainForm>().Single().Controls.OfType<TabControl>().Single().SelectedTab.Text;
            host.Close();
            Assert.Equal(StringDecoder.GetString388(), page);
        }
    });
}
