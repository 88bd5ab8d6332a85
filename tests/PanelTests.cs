using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App;
using Localization;
using Xunit;

public class PanelTests
{
    [Fact]
    public void ListPageRefusesEmptyTitleAndDeletedRowStaysDeleted() => Ui.Run(() =>
    {
        string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Kept so the finally block can restore it for later tests.
        string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Mono reads LocalApplicationData from XDG_DATA_HOME on each call, so the custom rows live here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            Directory.CreateDirectory(Path.Combine(data, StringDecoder.GetString404()));
            // One row of 12 cells with the status in column 9, the layout the list page reads.
            File.WriteAllText(Path.Combine(data, StringDecoder.GetString404(), StringDecoder.GetString405()),
                "[[\"Row A\",\"Row A\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"" + StringDecoder.GetString312() + "\",\"\",\"\"]]");
            Control page = NewRecordsPanel(data).BuildListPage();
            using (Host(page))
            {
                ListBox list = Find<ListBox>(page, l => true);
                Assert.Single(list.Items);
                string refused = null;
                // Armed before the click, because the click blocks in the modal dialog until the
                // dialog closes.
                OnDialog(dialog =>
                {
                    // The boxes start with the stand-in's text for an empty field; the user empties the title.
                    Find<TextBox>(dialog, t => true).Text = string.Empty;
                    Find<Button>(dialog, b => b.Text == StringDecoder.GetString425()).PerformClick();
                    refused = Find<Label>(dialog, l => l.ForeColor == Color.Firebrick).Text;
                });
                Find<Button>(page, b => b.Text == StringDecoder.GetString409()).PerformClick();
                Assert.Equal(StringDecoder.GetString426(), refused);
                // The refused title leaves the list as it was.
                Assert.Single(list.Items);

                list.SelectedIndex = 0;
                Find<Button>(page, b => b.Text == StringDecoder.GetString411()).PerformClick();
                Assert.Empty(list.Items);
                // A new panel over the same folder reloads the rows and shows none, so the
                // deletion was saved.
                Assert.Empty(Find<ListBox>(NewRecordsPanel(data).BuildListPage(), l => true).Items);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
            Directory.Delete(data, true);
        }
    });

    [Fact]
    public void ExcludedPageStaysOutOfThePackageOnEveryBuild() => Ui.Run(() =>
    {
        SearchPanel panel = NewSearchPanel();
        using (Host(panel))
        {
            Parse(panel, "A1" + StringDecoder.GetString72() + "B2");
            RecordCard card = Cards(panel).Single(c => c.GetRecord().Id == "B2");
            Assert.Equal(StringDecoder.GetString31(), card.GetDecision());
            card.GetSecondaryButton().PerformClick();
            Assert.Equal(StringDecoder.GetString30(), Cards(panel).Single(c => c.GetRecord().Id == "B2").GetDecision());

            // Built twice to show the exclusion holds on a rebuild and is not lost after the first
            // one.
            for (int i = 0; i < 2; i++)
            {
                Find<Button>(panel, b => b.Text == StringDecoder.GetString217()).PerformClick();
                string package = Find<TextBox>(panel, t => t.ReadOnly).Text;
                Assert.Contains("A1", package);
                Assert.DoesNotContain("B2", package);
                Assert.Contains(StringDecoder.GetString255() + 1 + StringDecoder.GetString256(), Find<Label>(panel, l => l.Text.StartsWith(StringDecoder.GetString252())).Text);
            }
        }
    });

    [Fact]
    public void FilterClickDisposesReplacedControlsAndResizeWidensTheCards() => Ui.Run(() =>
    {
        SearchPanel panel = NewSearchPanel();
        using (Form host = Host(panel))
        {
            Parse(panel, "A1");
            RecordCard card = Cards(panel).Single();
            Button all = Find<Button>(panel, b => b.Text.StartsWith(StringDecoder.GetString233()));
            all.PerformClick();
            // The filter click rebuilds the controls, so both the old card and the clicked button
            // are disposed.
            Assert.True(card.IsDisposed);
            Assert.True(all.IsDisposed);

            int width = Cards(panel).Single().Width;
            // Widening the host by 300 pixels lays the cards out again.
            host.Width += 300;
            Assert.True(Cards(panel).Single().Width > width);
        }
    });

    [Fact]
    public void OtherFilterListsEveryRecordItCounts() => Ui.Run(() =>
    {
        RecordsPanel panel = NewRecordsPanel(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        using (Host(panel))
        {
            // Records as a load leaves them: a valid one and one of a kind that is neither valid nor a problem.
            List<QueryOptions> records = Field<List<QueryOptions>>(panel, "records");
            records.Add(new QueryOptions { Id = "a", Label = "a", Kind = StringDecoder.GetString312() });
            records.Add(new QueryOptions { Id = "b", Label = "b", Kind = StringDecoder.GetString223() });
            // RenderRecords is called directly, with the flag set as a finished load would set it.
            typeof(RecordsPanel).GetField("hasLoaded", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(panel, true);
            typeof(RecordsPanel).GetMethod("RenderRecords", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, null);

            Button other = Find<Button>(panel, b => (string)b.Tag == StringDecoder.GetString331());
            // The other filter counts only record "b", so its text starts with 1.
            Assert.StartsWith("1", other.Text);
            other.PerformClick();
            Assert.True(other.IsDisposed);
            Assert.Equal(new object[] { records[1] }, Field<ListBox>(panel, "recordList").Items.Cast<object>());
        }
    });

    [Fact]
    public void EditorOverrideResolvesUnknownTermAndEmptyCodeRemovesIt() => Ui.Run(() =>
    {
        SearchPanel panel = NewSearchPanel();
        using (Host(panel))
        {
            Parse(panel, "Z9");
            Assert.Equal(StringDecoder.GetString6(), panel.CurrentResult.Pages.Single().Source);

            OnDialog(dialog =>
            {
                Find<TextBox>(dialog, t => true).Text = "Substance A";
                ((Button)dialog.AcceptButton).PerformClick();
            });
            Cards(panel).Single().GetEditButton().PerformClick();
            PageRecord page = panel.CurrentResult.Pages.Single();
            // The entered name now resolves the term to code A1.
            Assert.Equal("A1", page.Code);
            Assert.Equal(StringDecoder.GetString25(), page.Source);

            string shown = null;
            OnDialog(dialog =>
            {
                TextBox root = Find<TextBox>(dialog, t => true);
                shown = root.Text;
                root.Text = string.Empty;
                ((Button)dialog.AcceptButton).PerformClick();
            });
            Cards(panel).Single().GetEditButton().PerformClick();
            // The dialog opens with the override entered before.
            Assert.Equal("Substance A", shown);
            // Emptying the override returns the term to the unresolved state.
            Assert.Equal(StringDecoder.GetString6(), panel.CurrentResult.Pages.Single().Source);
        }
    });

    private static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    private static RecordsPanel NewRecordsPanel(string data)
    {
        return new RecordsPanel(new DocumentSearcher(null), new FenlenixApiClient(new LicenseStore(data)));
    }

    private static SearchPanel NewSearchPanel()
    {
        string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        LicenseStore access = new LicenseStore(data);
        SessionClient sessionClient = new SessionClient(access, new FenlenixApiClient(access));
        return new SearchPanel(new DocumentSearcher(null), sessionClient, new ApiClient(sessionClient));
    }

    private static void Parse(SearchPanel panel, string brief)
    {
        Find<TextBox>(panel, t => t.Multiline && !t.ReadOnly).Text = brief;
        Find<Button>(panel, b => b.Text == StringDecoder.GetString212()).PerformClick();
    }

    private static List<RecordCard> Cards(Control root)
    {
        return All(root).OfType<RecordCard>().ToList();
    }

    private static Form Host(Control content)
    {
        // The form is shown so that layout and resize events actually run.
        Form form = new Form { Size = new Size(900, 800) };
        form.Controls.Add(content);
        form.Show();
        return form;
    }

    // Runs the action once a modal dialog is open, and closes the dialog if the action left it open.
    private static void OnDialog(Action<Form> action)
    {
        // A Windows Forms timer ticks on the UI thread, which the modal loop keeps pumping, so it
        // can find the dialog while ShowDialog blocks.
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (dialog == null)
            {
                return;
            }
            // Disposed on the first tick that finds a dialog, so the action runs only once.
            timer.Dispose();
            try
            {
                action(dialog);
            }
            finally
            {
                // Closing a dialog the action left open lets ShowDialog return, so the test cannot
                // hang.
                if (dialog.Visible)
                {
                    dialog.Close();
                }
            }
        };
        timer.Start();
    }

    private static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        // First throws when no control matches.
        return All(root).OfType<T>().First(match);
    }

    /// <summary>
    /// Walks the tree depth first, yielding each parent before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control inner in All(child))
            {
                yield return inner;
            }
        }
    }
}
