using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App;
using Localization;
using Xunit;

public class MainFormTests
{
    // Mono reads XDG_DATA_HOME on every LocalApplicationData lookup, so each test gets its own
    // LicenseStore and ItemStore folder.
    static string UseFreshDataFolder()
    {
        // The variable is set before GetFolderPath so the folder created below lies under this new
        // temp directory.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.dU()));
        return folder;
    }

    // One trial copy in LicenseStore's own layout. With the stand-in format the checksum text
    // does not depend on the hash, and a last-seen time of now keeps the store from rewriting it.
    static void WriteTrialStart(DateTime start)
    {
        long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
        {
            { StringDecoder.eQ(), 2 }, { StringDecoder.eP(), start.ToString("o") }, { StringDecoder.ep(), now }, { StringDecoder.eq(), 0u.ToString(StringDecoder.eo()) }
        });
        // CurrentUser scope ties the data to the account running the tests; the file holds it as
        // Base64 text.
        byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        // Only the eF copy is written; the ef copy is absent.
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.dU(), StringDecoder.eF()), Convert.ToBase64String(data));
    }

    static T Get<T>(MainForm form, string field)
    {
        // A renamed field makes GetField return null, so the test fails with
        // NullReferenceException here.
        return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    static void Call(MainForm form, string method, params object[] args)
    {
        try
        {
            typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }
        catch (TargetInvocationException e)
        {
            // Rethrows the inner exception with its own stack trace, so Assert.Throws sees the
            // real type and not TargetInvocationException.
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }

    static void ClickTab(MainForm form, string page)
    {
        TabPage target = Get<TabPage>(form, page);
        // Each tab button holds its page in Tag; Single fails if no button, or more than one,
        // points at the page.
        Get<List<SelectableButton>>(form, "tabButtons").Single(b => b.Tag == target).PerformClick();
    }

    [Fact]
    public void TabButtonsSwitchPagesWhileTheTrialRuns() => Ui.Run(() =>
    {
        UseFreshDataFolder();
        using (MainForm form = new MainForm(null))
        {
            form.Show();
            TabControl tabs = Get<TabControl>(form, "tabs");
            // With no trial file the trial starts fresh, so every page, gated or not, must open.
            foreach (string page in new[] { "substanceTab", "hazardTab", "lawTab", "LibraryTab", "lawListTab", "LicenseTab", "CheckTab" })
            {
                ClickTab(form, page);
                Assert.Same(Get<TabPage>(form, page), tabs.SelectedTab);
            }
        }
    });

    [Fact]
    public void ExpiredTrialSendsGatedTabToTheLicencePage() => Ui.Run(() =>
    {
        UseFreshDataFolder();
        WriteTrialStart(DateTime.UtcNow.AddDays(-3));
        using (MainForm form = new MainForm(null))
        {
            form.Show();
            TabControl tabs = Get<TabControl>(form, "tabs");
            // Once the trial has expired, the gated tab sends the user to the licence page.
            ClickTab(form, "substanceTab");
            Assert.Same(Get<TabPage>(form, "LicenseTab"), tabs.SelectedTab);
            Assert.StartsWith(StringDecoder.eK(), Get<Label>(form, "LicenseStatusLabel").Text);
            // The library tab stays reachable after expiry.
            ClickTab(form, "LibraryTab");
            Assert.Same(Get<TabPage>(form, "LibraryTab"), tabs.SelectedTab);
        }
    });

    [Fact]
    public void RefreshStatusShowsTheTrialDaysLeftAndARefusedKey() => Ui.Run(() =>
    {
        UseFreshDataFolder();
        WriteTrialStart(DateTime.UtcNow.AddHours(-1));
        using (MainForm form = new MainForm(null))
        {
            Label status = Get<Label>(form, "LicenseStatusLabel");
            Call(form, "RefreshStatus");
            // A start one hour ago leaves 2 days of the trial.
            Assert.Equal(StringDecoder.ei() + StringDecoder.GetString234() + StringDecoder.eM() + 2 + StringDecoder.em(), status.Text);

            // A key the verifier refuses is shown as refused.
            Get<TextBox>(form, "notesBox").Text = StringDecoder.eW() + ".abcd.efgh";
            // The handler is called directly with a null sender; it reads the key from notesBox.
            Call(form, "OnActivateClicked", null, EventArgs.Empty);
            Assert.Equal(StringDecoder.GetString1202(), status.Text);
            Assert.Equal(Color.Firebrick, status.ForeColor);
        }
    });

    [Fact]
    public void LibraryTabAddsDeletesExportsAndImportsAnEntry() => Ui.Run(() =>
    {
        string folder = UseFreshDataFolder();
        using (MainForm form = new MainForm(null))
        {
            ListBox list = Get<ListBox>(form, "libraryList");
            // A code of only whitespace throws InvalidDataException and adds nothing.
            Assert.Throws<InvalidDataException>(() => Call(form, "AddEntry", " ", "x"));
            Assert.Empty(Get<List<CacheItem>>(form, "entries"));

            Call(form, "AddEntry", "GB 50016-2014", "Fire code");
            Assert.StartsWith("GB 50016-2014", list.Items[0].ToString());
            string backup = Path.Combine(folder, "backup.json");
            // Exported before removal, so the import below has the entry to restore.
            Get<ItemStore>(form, "library").Export(backup);

            Call(form, "RemoveEntry", Get<List<CacheItem>>(form, "entries")[0]);
            Assert.Empty(Get<List<CacheItem>>(form, "entries"));

            Call(form, "ImportEntries", backup);
            Assert.Equal("Fire code", Get<List<CacheItem>>(form, "entries").Single().Name);
            Assert.Single(list.Items.Cast<object>());
        }
    });

    [Fact]
    public void LibraryKeepsAnUnreadableFileAndDropsAnAbolishedEntryReturnedWithoutItsCode() => Ui.Run(() =>
    {
        UseFreshDataFolder();
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.dU(), "office-library.json");
        // Truncated JSON that the store cannot read.
        File.WriteAllText(file, "[{");
        using (MainForm form = new MainForm(null))
        {
            Assert.Empty(Get<List<CacheItem>>(form, "entries"));
            Call(form, "AddEntry", "GB 1000-2020", "Sample rules");
            // The first save keeps the unreadable file as .bak with its content unchanged.
            Assert.Equal("[{", File.ReadAllText(file + ".bak"));

            ItemStore store = Get<ItemStore>(form, "library");
            // A valid record for the stored code that comes back with an empty Code removes the
            // entry.
            store.ImportRecords(new[] { new ImportRecord { RequestedCode = "GB 1000-2020", Code = string.Empty, IsValid = true, Status = StringDecoder.GetString316() } });
            Assert.Empty(store.GetAllItems());
        }
    });

    [Fact]
    public void CheckReportsTheCitationFoundInTheDocument() => Ui.Run(() =>
    {
        UseFreshDataFolder();
        string path = Path.GetTempFileName();
        // The sample sits four levels above the test output folder; the copy goes to a temp file
        // so the sample itself is not changed.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/sample-document.txt"), path, true);
        // The sample's third item is the one citation the placeholder pattern finds.
        string citation = File.ReadAllLines(path).Single(line => line.StartsWith("3 ")).Substring(2);
        using (new ServiceFixture())
        using (MainForm form = new MainForm(new WordHost.WordApplication(path)))
        {
            // Raised as the button's click raises it: on a shown form Mono would also lay out the
            // result card, which takes it some 20 seconds for the 22,833-character citation.
            Button check = Get<Button>(form, "CheckButton");
            Call(form, "OnCheckClickedAsync", check, EventArgs.Empty);
            // The button is enabled again when the check finishes, so messages are pumped until
            // then.
            Ui.Pump(() => check.Enabled);
            Assert.Equal(StringDecoder.GetString1217() + 1 + StringDecoder.GetString1218() + 0 + StringDecoder.GetString602() + StringDecoder.GetString1219() + 1 + StringDecoder.GetString602() + StringDecoder.GetString110(), Get<Label>(form, "StatusLabel").Text);
            ImportStatus found = (ImportStatus)Get<ListBox>(form, "itemList").Items.Cast<object>().Single();
            // The code is compared without regard to case.
            Assert.Equal(citation, found.Metadata.Code, ignoreCase: true);
        }
    });
}
