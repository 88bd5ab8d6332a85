using System.IO;
using System.Linq;
using System.Windows.Forms;
using App;
using Fenlenix.OfficeNative;
using Localization;
using WordHost;
using Xunit;

public class StartTests
{
    [Fact]
    public void OpenFenlenixShowsTheMainWindowAndOpenHazardSelectsItsPage() => Ui.Run(() =>
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "a");
        using (var host = new HostForm(path))
        {
            host.Show();
            var addIn = (FenlenixOfficeAddin)host.AddIn;

            addIn.OpenFenlenix(null);
            MainForm form = Application.OpenForms.OfType<MainForm>().Single();
            Assert.True(form.Visible);

            addIn.OpenHazard(null);
            Assert.Equal(StringDecoder.GetString570(), form.Controls.OfType<TabControl>().Single().SelectedTab.Text);

            host.Close();
            Assert.True(form.IsDisposed);
        }
    });

    [Fact]
    public void OpenLawAsTheFirstCallShowsTheProfilePage() => Ui.Run(() =>
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "a");
        using (var host = new HostForm(path))
        {
            host.Show();
            ((FenlenixOfficeAddin)host.AddIn).OpenLaw(null);
            string page = Application.OpenForms.OfType<MainForm>().Single().Controls.OfType<TabControl>().Single().SelectedTab.Text;
            host.Close();
            Assert.Equal(StringDecoder.GetString388(), page);
        }
    });
}
