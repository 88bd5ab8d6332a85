/*
 * Shows citations found in a document as owner-drawn cards, and keeps a user-maintained list of
 * 12-slot string rows on disk as JSON. A load reads the document text through the searcher and
 * rebuilds the citation index from the custom rows. It then finds citations, asks the API client
 * to parse each distinct Id once, resolves every occurrence and renders the results through the
 * current filter. After every render the filter buttons, summary and item heights are rebuilt, and
 * the header must be laid out before the list and empty panel because its height sets their top.
 * Card clicks are hit-tested against the same rectangles the drawing code uses, and a separately
 * built list page edits, imports, exports and deletes custom rows, saving each change at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Localization;

namespace App
{
    internal sealed class RecordsPanel : UserControl
    {
        private static readonly Color BackgroundColor = Color.FromArgb(244, 248, 253);
        private static readonly Color CardColor = Color.White;
        private static readonly Color TextColor = Color.FromArgb(24, 49, 78);
        private static readonly Color MutedTextColor = Color.FromArgb(86, 110, 139);
        private static readonly Color BorderColor = Color.FromArgb(205, 219, 236);
        private static readonly Color AccentColor = Color.FromArgb(21, 101, 204);
        /// <summary>
        /// Allowed values for slot 2 (category) of a custom row. ValidateRow rejects any non-empty
        /// category outside this array, and the edit dialog offers only these. The last entry is
        /// the dialog's default when a row has no category.
        /// </summary>
        private static readonly string[] Categories = new[] { StringDecoder.GetString464(), StringDecoder.GetString371(), StringDecoder.GetString465(), StringDecoder.GetString466(), StringDecoder.GetString467(), StringDecoder.GetString468(), StringDecoder.GetString469(), StringDecoder.GetString470(), StringDecoder.GetString471(), StringDecoder.GetString472(), StringDecoder.GetString172() };
        /// <summary>
        /// Allowed values for slot 9 (status) of a custom row. Unlike the category, the status must
        /// always be one of these for ValidateRow to pass. The first entry is the dialog's default,
        /// and FormatStatusItem swaps each one for a display caption.
        /// </summary>
        private static readonly string[] Statuses = new[] { StringDecoder.GetString312(), StringDecoder.GetString462(), StringDecoder.GetString334(), StringDecoder.GetString223(), StringDecoder.GetString119(), StringDecoder.GetString316(), StringDecoder.GetString6() };
        private readonly DocumentSearcher searcher;
        private readonly FenlenixApiClient apiClient;
        /// <summary>
        /// Raised from LoadRecordsAsync's finally block, so it fires after both successful and
        /// failed loads. It does not fire when the searcher is null, because that check returns
        /// before the try.
        /// </summary>
        internal event EventHandler Loaded;
        /// <summary>
        /// Rebuilt from customRows before each load and after a card edit. It finds citations in
        /// text and resolves each Id to a kind, detail and row.
        /// </summary>
        private readonly CitationIndex citationIndex = new CitationIndex();
        /// <summary>
        /// Results of the most recent successful load: one entry per citation occurrence, in the
        /// order FindCitations returned them. The list control only ever shows a filtered subset of
        /// this.
        /// </summary>
        private readonly List<QueryOptions> records = new List<QueryOptions>();
        private readonly Panel headerPanel = new Panel();
        private readonly FilterButton loadButton = new FilterButton { Text = StringDecoder.GetString388(), style = ButtonStyle.Accent };
        private readonly FilterButton resetButton = new FilterButton { Text = StringDecoder.GetString211(), style = ButtonStyle.Plain };
        private readonly FilterButton importButton = new FilterButton { Text = StringDecoder.GetString389(), style = ButtonStyle.Plain };
        /// <summary>
        /// User rows, each a string array of 12 slots: title, title again, category, detail, code,
        /// alternate code, link, second link, email, status, note and extra, going by the dialog
        /// fields that fill them. They are read from the store file in the constructor and written
        /// back after every change.
        /// </summary>
        private readonly List<string[]> customRows = new List<string[]>();
        private readonly Label summaryLabel = new Label();
        private readonly Label statusLabel = new Label();
        private readonly FlowLayoutPanel filterPanel = new FlowLayoutPanel();
        private readonly BufferedListBox recordList = new BufferedListBox();
        private readonly Panel emptyPanel = new Panel();
        private readonly Label emptyIcon = new Label();
        private readonly Label emptyTitle = new Label();
        private readonly Label emptyHint = new Label();
        /// <summary>
        /// Filter key for the card list. It holds one of the four keys the filter buttons carry,
        /// and GetString205() lets every record through.
        /// </summary>
        private string currentFilter = StringDecoder.GetString205();
        private string storePath;
        /// <summary>
        /// Set when reading the store file threw, so the first save copies the old file aside
        /// before overwriting it.
        /// </summary>
        private bool storeUnreadable;
        /// <summary>
        /// True once a load has completed. Together with the record count it decides whether the
        /// empty panel or the list is visible.
        /// </summary>
        private bool hasLoaded;
        /// <summary>
        /// Refresh action of the most recently built list page. The edit dialog calls it so that a
        /// row saved from a card also appears on that page. Each BuildListPage call replaces it.
        /// </summary>
        private Action refreshListPage;
        private readonly ToolTip toolTip = new ToolTip();
        /// <summary>
        /// Custom rows are read before the layout is built, so a later load indexes them from
        /// memory without reading the file again.
        /// </summary>
        public RecordsPanel(DocumentSearcher searcher, FenlenixApiClient apiClient)
        {
            this.searcher = searcher;
            this.apiClient = apiClient;
            Dock = DockStyle.Fill;
            BackColor = BackgroundColor;
            Font = new Font(StringDecoder.GetString36(), 9f);
            LoadCustomRows();
            InitializeLayout();
        }

        /// <summary>
        /// Wires every event handler once and sets up the controls. The header, list and empty
        /// panel are not docked, so all their positions come from LayoutControls, which runs at the
        /// end and again on each resize. The filter row and the list start hidden until a load
        /// fills them.
        /// </summary>
        private void InitializeLayout()
        {
            headerPanel.Dock = DockStyle.None;
            headerPanel.BackColor = BackgroundColor;
            headerPanel.Padding = new Padding(12, 12, 12, 8);
            loadButton.Click += new EventHandler(OnLoadClicked);
            resetButton.Click += new EventHandler(OnResetClicked);
            resetButton.Enabled = false;
            summaryLabel.AutoSize = false;
            summaryLabel.ForeColor = TextColor;
            summaryLabel.Font = new Font(Font.FontFamily, 9.5f, FontStyle.Regular);
            summaryLabel.Text = StringDecoder.GetString390();
            statusLabel.AutoSize = false;
            statusLabel.ForeColor = MutedTextColor;
            statusLabel.Text = StringDecoder.GetString391();
            filterPanel.FlowDirection = FlowDirection.LeftToRight;
            filterPanel.WrapContents = true;
            filterPanel.BackColor = BackgroundColor;
            filterPanel.Visible = false;
            headerPanel.Controls.AddRange(new Control[] { loadButton, resetButton, summaryLabel, filterPanel, statusLabel });
            recordList.Dock = DockStyle.None;
            recordList.BackColor = BackgroundColor;
            recordList.BorderStyle = BorderStyle.None;
            recordList.IntegralHeight = false;
            // Variable owner-draw gives each card its own height from MeasureItem. Those heights
            // are later corrected through SetItemHeight when the width changes.
            recordList.DrawMode = DrawMode.OwnerDrawVariable;
            recordList.Visible = false;
            recordList.MeasureItem += new MeasureItemEventHandler(OnMeasureItem);
            recordList.DrawItem += new DrawItemEventHandler(OnDrawItem);
            recordList.MouseDown += new MouseEventHandler(OnListMouseDown);
            recordList.MouseMove += new MouseEventHandler(OnListMouseMove);
            recordList.MouseLeave += new EventHandler(OnListMouseLeave);
            Disposed += new EventHandler(OnDisposed);
            recordList.KeyDown += new KeyEventHandler(OnListKeyDown);
            recordList.Resize += new EventHandler(OnListResize);
            emptyPanel.Dock = DockStyle.None;
            emptyPanel.BackColor = BackgroundColor;
            emptyIcon.AutoSize = false;
            emptyIcon.Text = StringDecoder.GetString392();
            emptyIcon.TextAlign = ContentAlignment.MiddleCenter;
            emptyIcon.Font = new Font(Font.FontFamily, 18f, FontStyle.Bold);
            emptyIcon.ForeColor = AccentColor;
            emptyIcon.BackColor = Color.FromArgb(225, 238, 255);
            emptyTitle.AutoSize = false;
            emptyTitle.Text = StringDecoder.GetString393();
            emptyTitle.TextAlign = ContentAlignment.MiddleCenter;
            emptyTitle.Font = new Font(Font.FontFamily, 11f, FontStyle.Bold);
            emptyTitle.ForeColor = TextColor;
            emptyHint.AutoSize = false;
            emptyHint.Text = StringDecoder.GetString394();
            emptyHint.TextAlign = ContentAlignment.TopCenter;
            emptyHint.ForeColor = MutedTextColor;
            emptyPanel.Controls.AddRange(new Control[] { emptyIcon, emptyTitle, emptyHint });
            emptyPanel.Resize += new EventHandler(OnEmptyPanelResize);
            Controls.Add(recordList);
            Controls.Add(emptyPanel);
            Controls.Add(headerPanel);
            Resize += new EventHandler(OnPanelResize);
            LayoutControls();
        }

        /// <summary>
        /// Order matters here. LayoutHeader sets headerPanel.Height from its content, and only then
        /// can the list and the empty panel start at the header's bottom and take the remaining
        /// height, clamped at zero for a very short control. Both share one rectangle, and their
        /// Visible flags decide which one shows.
        /// </summary>
        private void LayoutControls()
        {
            LayoutHeader();
            headerPanel.SetBounds(0, 0, ClientSize.Width, headerPanel.Height);
            int top = headerPanel.Bottom;
            int height = Math.Max(0, ClientSize.Height - top);
            recordList.SetBounds(0, top, ClientSize.Width, height);
            emptyPanel.SetBounds(0, top, ClientSize.Width, height);
            LayoutEmptyState();
            // Puts the header back on top of the z-order after the sibling rectangles are reset.
            headerPanel.BringToFront();
        }

        /// <summary>
        /// Stacks the header from the top down: the load and reset buttons on one row, then the
        /// summary, the filter buttons when visible, and finally the status, each height measured
        /// from its wrapped text. The usable width is the client width minus 12 on each side, but
        /// never below 190; a 400-pixel control gives 376. The resulting headerPanel.Height is what
        /// LayoutControls uses as the list's top.
        /// </summary>
        private void LayoutHeader()
        {
            int width = Math.Max(190, ClientSize.Width - 24);
            int left = 12, top = 12, buttonHeight = Math.Max(36, TextRenderer.MeasureText(loadButton.Text, loadButton.Font).Height + 15);
            int loadWidth = Math.Min(width, Math.Max(112, TextRenderer.MeasureText(loadButton.Text, loadButton.Font).Width + 38));
            int resetWidth = Math.Max(70, TextRenderer.MeasureText(resetButton.Text, resetButton.Font).Width + 28);
            // When both buttons and the 8-pixel gap do not fit, the reset button gives up width
            // first, down to 62. With width 190 and a 112-pixel load button, reset gets 190 - 112
            // - 8 = 70.
            if (loadWidth + resetWidth + 8 > width)
            {
                resetWidth = Math.Max(62, width - loadWidth - 8);
            }

            loadButton.SetBounds(left, top, loadWidth, buttonHeight);
            resetButton.SetBounds(left + loadWidth + 8, top, resetWidth, buttonHeight);
            int importWidth = Math.Min(width, Math.Max(112, TextRenderer.MeasureText(importButton.Text, importButton.Font).Width + 24));
            importButton.SetBounds(left, loadButton.Bottom + 7, importWidth, buttonHeight);
            int summaryTop = loadButton.Bottom + 12;
            int summaryHeight = TextRenderer.MeasureText(summaryLabel.Text, summaryLabel.Font, new Size(width, 0), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 2;
            summaryLabel.SetBounds(left, summaryTop, width, Math.Max(22, summaryHeight));
            int nextTop = summaryLabel.Bottom + 7;
            if (filterPanel.Visible)
            {
                // The panel first gets a generous 120-pixel height so the flow layout can wrap
                // buttons into rows. After PerformLayout the height shrinks to the lowest child's
                // bottom plus 2, never below 34.
                filterPanel.SetBounds(left, nextTop, width, 120);
                foreach (Control control in filterPanel.Controls)
                {
                    FilterButton button = control as FilterButton;
                    if (button != null)
                    {
                        // Each toggle is sized to its text plus padding, at least 68 by 32, before
                        // the flow layout arranges them.
                        int buttonWidth = Math.Max(68, TextRenderer.MeasureText(button.Text, button.Font).Width + 22);
                        button.Size = new Size(buttonWidth, Math.Max(32, TextRenderer.MeasureText(button.Text, button.Font).Height + 12));
                    }
                }
                filterPanel.PerformLayout();
                int bottom = 0;
                foreach (Control control in filterPanel.Controls)
                {
                    bottom = Math.Max(bottom, control.Bottom);
                }
                filterPanel.Height = Math.Max(34, bottom + 2);
                nextTop = filterPanel.Bottom + 5;
            }

            // Status text can wrap to several lines. Its measured height, at least 20, is the last
            // piece of the header height.
            int statusHeight = TextRenderer.MeasureText(statusLabel.Text, statusLabel.Font, new Size(width, 0), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 2;
            statusLabel.SetBounds(left, nextTop, width, Math.Max(20, statusHeight));
            headerPanel.Height = statusLabel.Bottom + 8;
        }

        /// <summary>
        /// Centers a 132-pixel block of icon, title and hint horizontally, about a third of the way
        /// down. For a 600 by 400 panel: top = max(20, (400 - 132) / 3) = 89, the 54-pixel icon
        /// starts at x = (600 - 54) / 2 = 273, and the texts are 564 wide.
        /// </summary>
        private void LayoutEmptyState()
        {
            if (emptyPanel == null)
            {
                return;
            }

            int textWidth = Math.Max(180, emptyPanel.ClientSize.Width - 36);
            int blockHeight = 132;
            int top = Math.Max(20, (emptyPanel.ClientSize.Height - blockHeight) / 3);
            int iconSize = 54;
            emptyIcon.SetBounds(Math.Max(0, (emptyPanel.ClientSize.Width - iconSize) / 2), top, iconSize, iconSize);
            // The rounded region is rebuilt on each layout because it is made from the icon's
            // current size.
            ApplyRoundedRegion(emptyIcon, 16);
            emptyTitle.SetBounds(18, emptyIcon.Bottom + 10, textWidth, 28);
            // The hint height comes from wrapping its text at textWidth, with a floor of 44
            // pixels.
            int hintHeight = TextRenderer.MeasureText(emptyHint.Text, emptyHint.Font, new Size(textWidth, 0), TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak).Height + 4;
            emptyHint.SetBounds(18, emptyTitle.Bottom + 5, textWidth, Math.Max(44, hintHeight));
        }

        /// <summary>
        /// Maps a record kind to its badge and details caption. Four kinds have their own caption.
        /// Every other kind, GetString331() included, gets the GetString397() caption, which the
        /// last filter button also uses.
        /// </summary>
        private static string GetKindText(string kind)
        {
            if (kind == StringDecoder.GetString312())
            {
                return StringDecoder.GetString315();
            }

            if (kind == StringDecoder.GetString337())
            {
                return StringDecoder.GetString395();
            }

            if (kind == StringDecoder.GetString334())
            {
                return StringDecoder.GetString335();
            }

            if (kind == StringDecoder.GetString119())
            {
                return StringDecoder.GetString396();
            }

            return StringDecoder.GetString397();
        }

        /// <summary>
        /// Three kinds count as problems. UpdateSummary, MatchesFilter and the problem filter
        /// button all use this single test, so their counts agree.
        /// </summary>
        private static bool IsProblem(QueryOptions record)
        {
            return record.Kind == StringDecoder.GetString119() || record.Kind == StringDecoder.GetString337() || record.Kind == StringDecoder.GetString334();
        }

        /// <summary>
        /// Badge text color. GetString312(), GetString334() and GetString331() each have their own
        /// color, and every other kind shares one. GetKindBackColor keeps the same branches so text
        /// and fill stay paired.
        /// </summary>
        private static Color GetKindForeColor(string kind)
        {
            if (kind == StringDecoder.GetString312())
            {
                return Color.FromArgb(0, 128, 87);
            }

            if (kind == StringDecoder.GetString334())
            {
                return Color.FromArgb(190, 50, 42);
            }

            if (kind == StringDecoder.GetString331())
            {
                return Color.FromArgb(96, 110, 128);
            }

            return Color.FromArgb(181, 112, 0);
        }

        private static Color GetKindBackColor(string kind)
        {
            if (kind == StringDecoder.GetString312())
            {
                return Color.FromArgb(231, 247, 239);
            }

            if (kind == StringDecoder.GetString334())
            {
                return Color.FromArgb(253, 235, 234);
            }

            if (kind == StringDecoder.GetString331())
            {
                return Color.FromArgb(237, 241, 245);
            }

            return Color.FromArgb(255, 244, 211);
        }

        /// <summary>
        /// Puts every record into exactly one of three buckets, checking GetString312() first, then
        /// problems, then the rest, so the three counts always add up to records.Count. It then
        /// rebuilds the four filter buttons with fresh counts and re-runs the layout, because the
        /// summary and the button rows can change the header height.
        /// </summary>
        private void UpdateSummary()
        {
            int validCount = 0;
            int problemCount = 0;
            int otherCount = 0;
            foreach (QueryOptions record in records)
            {
                if (record.Kind == StringDecoder.GetString312())
                {
                    validCount++;
                }
                else if (IsProblem(record))
                {
                    problemCount++;
                }
                else
                {
                    otherCount++;
                }
            }

            summaryLabel.Text = string.Format(StringDecoder.GetString398(), records.Count, validCount, problemCount, otherCount);
            statusLabel.Text = records.Count == 0 ? StringDecoder.GetString400() : StringDecoder.GetString399();
            filterPanel.SuspendLayout();
            ClearFilterButtons();
            // These four keys must match the branches in MatchesFilter. A key it does not
            // recognize falls through to its last branch and selects the remaining records.
            AddFilterButton(StringDecoder.GetString205(), records.Count, StringDecoder.GetString401());
            AddFilterButton(StringDecoder.GetString312(), validCount, StringDecoder.GetString402());
            AddFilterButton(StringDecoder.GetString17(), problemCount, StringDecoder.GetString403());
            AddFilterButton(StringDecoder.GetString331(), otherCount, StringDecoder.GetString397());
            filterPanel.ResumeLayout();
            // The filter row only shows when there is at least one record; otherwise its height
            // drops out of the header.
            filterPanel.Visible = records.Count > 0;
            LayoutControls();
        }

        private void ClearFilterButtons()
        {
            // Disposing a button also takes it out of the panel.
            while (filterPanel.Controls.Count > 0)
            {
                filterPanel.Controls[0].Dispose();
            }
        }

        /// <summary>
        /// Each button carries its filter key in Tag and shows its count before the caption. A
        /// click stores the key and re-renders, which rebuilds every button, so the selected look
        /// always comes from currentFilter and never from the old button.
        /// </summary>
        private void AddFilterButton(string filter, int count, string caption)
        {
            FilterButton button = new FilterButton { Tag = filter, Text = count + StringDecoder.GetString234() + caption, style = ButtonStyle.Toggle, isSelected = currentFilter == filter, Margin = new Padding(0, 0, 6, 5) };
            button.Click += (sender, e) =>
            {
                currentFilter = Convert.ToString(button.Tag);
                RenderRecords();
            };
            filterPanel.Controls.Add(button);
        }

        /// <summary>
        /// The checks run in order: GetString205() passes everything, GetString312() passes only
        /// that kind, GetString17() passes the problem kinds, and any other key passes records that
        /// are neither.
        /// </summary>
        private bool MatchesFilter(QueryOptions record)
        {
            if (currentFilter == StringDecoder.GetString205())
            {
                return true;
            }

            if (currentFilter == StringDecoder.GetString312())
            {
                return record.Kind == StringDecoder.GetString312();
            }

            if (currentFilter == StringDecoder.GetString17())
            {
                return IsProblem(record);
            }

            return record.Kind != StringDecoder.GetString312() && !IsProblem(record);
        }

        /// <summary>
        /// Runs the whole load on the UI thread with one awaited network call; text loading and
        /// citation search are synchronous. A disabled load button doubles as a guard against a
        /// second load starting while one is pending. On any failure the previous records stay in
        /// place and the button caption is restored. The finally block always re-enables the
        /// button, resets the cursor and raises Loaded.
        /// </summary>
        internal async Task LoadRecordsAsync()
        {
            // With no searcher the method stops before the try, so neither the button nor the
            // Loaded event is touched.
            if (searcher == null)
            {
                statusLabel.Text = StringDecoder.GetString1175();
                LayoutControls();
                return;
            }

            if (!loadButton.Enabled)
            {
                return;
            }

            // Kept so that either failure path can put back the caption shown before the load
            // started.
            string previousButtonText = loadButton.Text;
            try
            {
                loadButton.Enabled = false;
                loadButton.Text = StringDecoder.GetString1176();
                statusLabel.Text = StringDecoder.GetString1177();
                Cursor = Cursors.WaitCursor;
                LayoutControls();
                // Forces a repaint so the busy caption and status appear before the synchronous
                // text load holds the thread.
                Update();
                string text = searcher.LoadText();
                // The index is rebuilt from the in-memory custom rows on every load, so rows added
                // since the last load take part.
                citationIndex.BuildIndex(customRows);
                List<QueryOptions> found = citationIndex.FindCitations(text);
                // Collects each distinct Id once, in first-seen order and compared ordinally, so
                // the API gets one entry per Id even when a citation occurs many times. For
                // occurrences A, B, A the request holds A, B.
                List<string> uniqueKeys = new List<string>();
                HashSet<string> seenKeys = new HashSet<string>(StringComparer.Ordinal);
                foreach (QueryOptions record in found)
                {
                    if (seenKeys.Add(record.Id))
                    {
                        uniqueKeys.Add(record.Id);
                    }
                }

                Dictionary<string, List<string[]>> groupedRows;
                try
                {
                    // A failure here is reported with its own message prefix and returns early;
                    // the outer finally still runs.
                    groupedRows = await apiClient.ParseRegulationsAsync(uniqueKeys);
                }
                catch (Exception ex)
                {
                    statusLabel.Text = StringDecoder.GetString1178() + ex.Message;
                    loadButton.Text = previousButtonText;
                    LayoutControls();
                    return;
                }

                // Records are only cleared after the API call succeeded, so a failed request
                // leaves the previous results on screen.
                records.Clear();
                foreach (QueryOptions record in found)
                {
                    // An Id missing from the response leaves rows null, and ResolveFrom gets that
                    // null. Every occurrence is resolved and kept, not just each Id. The resolved
                    // kind, detail, row and plain text are copied onto the found record itself.
                    List<string[]> rows;
                    groupedRows.TryGetValue(record.Id, out rows);
                    QueryOptions resolved = citationIndex.ResolveFrom(record.Id, record.Label, rows);
                    record.Kind = resolved.Kind;
                    record.Detail = resolved.Detail;
                    record.Row = resolved.Row;
                    record.PlainText = resolved.PlainText;
                    records.Add(record);
                }

                hasLoaded = true;
                // A fresh load always starts on the all-records filter and switches the load
                // button to its reload caption.
                currentFilter = StringDecoder.GetString205();
                loadButton.Text = StringDecoder.GetString1179();
                resetButton.Enabled = true;
                RenderRecords();
            }
            catch (Exception ex)
            {
                statusLabel.Text = StringDecoder.GetString1180() + ex.Message;
                loadButton.Text = previousButtonText;
                LayoutControls();
            }
            finally
            {
                Cursor = Cursors.Default;
                loadButton.Enabled = true;
                if (Loaded != null)
                {
                    Loaded(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Returns the panel to its starting state: no records, default filter and texts, no filter
        /// buttons, and the empty panel shown. Custom rows and the citation index are left as they
        /// are.
        /// </summary>
        internal void ResetView()
        {
            records.Clear();
            currentFilter = StringDecoder.GetString205();
            hasLoaded = false;
            loadButton.Text = StringDecoder.GetString388();
            resetButton.Enabled = false;
            summaryLabel.Text = StringDecoder.GetString390();
            statusLabel.Text = StringDecoder.GetString391();
            ClearFilterButtons();
            filterPanel.Visible = false;
            recordList.Items.Clear();
            recordList.Visible = false;
            emptyPanel.Visible = true;
            LayoutControls();
        }

        /// <summary>
        /// Resolves the store file under the user's local application data folder once and caches
        /// the path. The folder is created on that first call, and a failure there surfaces as an
        /// exception to the caller.
        /// </summary>
        private string GetStorePath()
        {
            if (!string.IsNullOrEmpty(storePath))
            {
                return storePath;
            }

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.GetString404());
            Directory.CreateDirectory(folder);
            storePath = Path.Combine(folder, StringDecoder.GetString405());
            return storePath;
        }

        /// <summary>
        /// Reads the store file as a JSON array of string arrays. A missing file just means no
        /// rows. Entries that are null or shorter than 12 strings are dropped; longer ones are kept
        /// whole. Any exception, including a file whose JSON is null so that the loop fails,
        /// happens before any row is added, leaving no rows and marking the store unreadable.
        /// </summary>
        private void LoadCustomRows()
        {
            customRows.Clear();
            try
            {
                string path = GetStorePath();
                if (!File.Exists(path))
                {
                    return;
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                List<List<string>> rows = serializer.Deserialize<List<List<string>>>(File.ReadAllText(path));
                foreach (List<string> row in rows)
                {
                    if (row != null && row.Count >= 12)
                    {
                        customRows.Add(row.ToArray());
                    }
                }
            }
            catch
            {
                storeUnreadable = true;
            }
        }

        /// <summary>
        /// Writes every custom row as JSON in UTF-8 without a byte-order mark, replacing the whole
        /// file. Errors are swallowed, so callers carry on as if the save worked. If the backup
        /// copy throws, the flag stays set and the file is not written.
        /// </summary>
        private void SaveCustomRows()
        {
            try
            {
                List<List<string>> rows = new List<List<string>>();
                foreach (string[] row in customRows)
                {
                    rows.Add(new List<string>(row));
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // A file that could not be read at startup is kept beside the new one before the
                // first save replaces it.
                if (storeUnreadable)
                {
                    File.Copy(GetStorePath(), GetStorePath() + ".bak", true);
                    storeUnreadable = false;
                }

                File.WriteAllText(GetStorePath(), serializer.Serialize(rows), new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a new management page on each call, bound to the shared customRows list. Its list
        /// box is filled in customRows order and refilled after every change. A list index is
        /// therefore also the row's index in customRows, which the delete button relies on.
        /// </summary>
        internal Control BuildListPage()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            panel.Font = new Font(StringDecoder.GetString36(), 9f);
            ListBox listBox = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
            foreach (string[] row in customRows)
            {
                listBox.Items.Add(FormatRow(row));
            }

            Label countLabel = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6), Text = string.Format(StringDecoder.GetString406(), customRows.Count) };
            // Capping the width makes the auto-sized label wrap its text instead of growing past
            // the panel.
            panel.Resize += (sender, e) =>
            {
                countLabel.MaximumSize = new Size(Math.Max(100, panel.ClientSize.Width), 0);
            };
            Action refreshList = () =>
            {
                listBox.Items.Clear();
                foreach (string[] row in customRows)
                {
                    listBox.Items.Add(FormatRow(row));
                }

                countLabel.Text = string.Format(StringDecoder.GetString1181(), customRows.Count);
            };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(6) };
            Button helpButton = new Button { Text = StringDecoder.GetString407() };
            Button importRowsButton = new Button { Text = StringDecoder.GetString408() };
            Button addButton = new Button { Text = StringDecoder.GetString409() };
            Button exportButton = new Button { Text = StringDecoder.GetString410() };
            Button deleteButton = new Button { Text = StringDecoder.GetString411() };
            foreach (Button button in new[] { helpButton, importRowsButton, addButton, exportButton, deleteButton })
            {
                button.AutoSize = true;
                buttons.Controls.Add(button);
            }

            helpButton.Click += new EventHandler(OnHelpClicked);
            // The list is refreshed after the import whether it succeeded, failed or was
            // cancelled.
            importRowsButton.Click += async (sender, e) =>
            {
                await ImportAsync(panel);
                refreshList();
            };
            // EditRow with no row opens an empty dialog. The list is refreshed only when the
            // dialog closed with OK.
            addButton.Click += (sender, e) =>
            {
                if (EditRow())
                {
                    refreshList();
                }
            };
            exportButton.Click += new EventHandler(OnExportClicked);
            deleteButton.Click += (sender, e) =>
            {
                // The range check keeps a stale or empty selection from removing anything.
                if (listBox.SelectedIndex >= 0 && listBox.SelectedIndex < customRows.Count)
                {
                    customRows.RemoveAt(listBox.SelectedIndex);
                    SaveCustomRows();
                    refreshList();
                }
            };
            // Stored so that the edit dialog, even when opened from a card, can refresh this page.
            refreshListPage = refreshList;
            // Docking is laid out from the last-added control to the first. The top label and the
            // bottom buttons claim their edges before the Fill list box takes what remains.
            panel.Controls.Add(listBox);
            panel.Controls.Add(buttons);
            panel.Controls.Add(countLabel);
            return panel;
        }

        /// <summary>
        /// One-line list text built from the title, slot 4 and slot 8. An empty slot is left out
        /// together with the text that would surround it.
        /// </summary>
        private static string FormatRow(string[] row)
        {
            return string.Format(StringDecoder.GetString412(), row[0],
                string.IsNullOrEmpty(row[4]) ? StringDecoder.GetString254() : StringDecoder.GetString109() + row[4] + StringDecoder.GetString110(),
                string.IsNullOrEmpty(row[8]) ? StringDecoder.GetString254() : StringDecoder.GetString234() + row[8] + StringDecoder.GetString366());
        }

        /// <summary>
        /// Shows the row dialog modally and disposes it afterwards. True means a row was saved and
        /// the dialog closed with OK.
        /// </summary>
        private bool EditRow(string[] row = null)
        {
            using (Form dialog = CreateRowDialog(row))
            {
                return dialog.ShowDialog(this) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Builds the modal row editor, each field a row appended to a two-column table by
        /// AddTextRow or AddComboRow. A null row becomes a blank 12-slot array, so every field
        /// starts from its default. The save handler validates the row, replaces any row with the
        /// same title, saves and closes; validation errors stay in the dialog.
        /// </summary>
        private Form CreateRowDialog(string[] row)
        {
            Form form = new Form();
            if (row == null)
            {
                row = new string[12];
            }

            form.Text = StringDecoder.GetString413();
            form.StartPosition = FormStartPosition.CenterParent;
            form.Size = new Size(600, 640);
            form.MinimumSize = new Size(480, 500);
            form.Font = new Font(StringDecoder.GetString36(), 9f);
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 0,
                GrowStyle = TableLayoutPanelGrowStyle.AddRows,
                Padding = new Padding(14),
                AutoScroll = true,
                BackColor = Color.White
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            TextBox titleBox = AddTextRow(layout, StringDecoder.GetString414(), row[0] ?? StringDecoder.GetString254());
            ComboBox categoryBox = AddComboRow(layout, StringDecoder.GetString415(), Categories, row[2] ?? StringDecoder.GetString172());
            TextBox detailBox = AddTextRow(layout, StringDecoder.GetString416(), row[3] ?? StringDecoder.GetString254());
            TextBox codeBox = AddTextRow(layout, StringDecoder.GetString417(), row[4] ?? StringDecoder.GetString254());
            TextBox altCodeBox = AddTextRow(layout, StringDecoder.GetString418(), row[5] ?? StringDecoder.GetString254());
            // For six of the categories the code and alternate-code rows are hidden and disabled,
            // and the save handler checks Enabled to write those slots as GetString254(). A hidden
            // row becomes Absolute with height 0 so it collapses. A shown row goes back to
            // AutoSize, which does not use the height value.
            Action toggleRows = () =>
            {
                string[] hiddenCategories = new[] { StringDecoder.GetString464(), StringDecoder.GetString371(), StringDecoder.GetString465(), StringDecoder.GetString470(), StringDecoder.GetString471(), StringDecoder.GetString472() };
                bool hide = Array.IndexOf(hiddenCategories, categoryBox.Text) >= 0;
                foreach (Control control in new Control[] { codeBox, altCodeBox })
                {
                    int rowIndex = layout.GetRow(control);
                    control.Visible = !hide;
                    control.Enabled = !hide;
                    layout.GetControlFromPosition(0, rowIndex).Visible = !hide;
                    layout.RowStyles[rowIndex].SizeType = hide ? SizeType.Absolute : SizeType.AutoSize;
                    layout.RowStyles[rowIndex].Height = 0;
                }
            };
            categoryBox.SelectedIndexChanged += (sender, e) => toggleRows();
            // Runs once so a row opened with one of those categories starts with the two rows
            // already hidden.
            toggleRows();
            TextBox linkBox = AddTextRow(layout, StringDecoder.GetString419(), row[6] ?? StringDecoder.GetString254());
            TextBox secondLinkBox = AddTextRow(layout, StringDecoder.GetString420(), row[7] ?? StringDecoder.GetString254());
            TextBox emailBox = AddTextRow(layout, StringDecoder.GetString421(), row[8] ?? StringDecoder.GetString254());
            ComboBox statusBox = AddComboRow(layout, StringDecoder.GetString422(), Statuses, row[9] ?? StringDecoder.GetString312());
            statusBox.FormattingEnabled = true;
            // Format changes only the displayed text, so SelectedItem and the saved slot 9 keep
            // the raw status value.
            statusBox.Format += new ListControlConvertEventHandler(FormatStatusItem);
            TextBox noteBox = AddTextRow(layout, StringDecoder.GetString423(), row[10] ?? StringDecoder.GetString254());
            TextBox extraBox = AddTextRow(layout, StringDecoder.GetString424(), row[11] ?? StringDecoder.GetString254());
            Label errorLabel = new Label { ForeColor = Color.Firebrick, AutoSize = true, Text = StringDecoder.GetString254() };
            Button saveButton = new Button { Text = StringDecoder.GetString425(), Dock = DockStyle.Fill, AutoSize = true, MinimumSize = new Size(0, 36) };
            saveButton.Click += (sender, e) =>
            {
                try
                {
                    string code = codeBox.Enabled ? codeBox.Text.Trim() : StringDecoder.GetString254();
                    // Slot 1 repeats the title. An enabled but blank alternate code takes the
                    // code's value, and a disabled one is written as GetString254().
                    string[] values = new[] { titleBox.Text.Trim(), titleBox.Text.Trim(), categoryBox.Text, detailBox.Text.Trim(), code,
                        !altCodeBox.Enabled ? StringDecoder.GetString254() : string.IsNullOrEmpty(altCodeBox.Text.Trim()) ? code : altCodeBox.Text.Trim(),
                        linkBox.Text.Trim(), secondLinkBox.Text.Trim(), emailBox.Text.Trim(), Convert.ToString(statusBox.SelectedItem),
                        noteBox.Text.Trim(), extraBox.Text.Trim() };
                    string error = ValidateRow(values);
                    if (!string.IsNullOrEmpty(error))
                    {
                        errorLabel.Text = error;
                    }
                    else
                    {
                        // A row with the same title, compared ordinally, is replaced: the old
                        // entry is removed and the new one appended at the end. Titles therefore
                        // stay unique among rows saved through this dialog.
                        customRows.RemoveAll(existing => string.Equals(existing[0], values[0], StringComparison.Ordinal));
                        customRows.Add(values);
                        SaveCustomRows();
                        if (refreshListPage != null)
                        {
                            refreshListPage();
                        }

                        // Setting DialogResult on a modal form closes it, and EditRow then sees
                        // OK.
                        form.DialogResult = DialogResult.OK;
                    }
                }
                catch (Exception ex)
                {
                    errorLabel.Text = ex.Message;
                }
            };
            // The error label and the save button each get a full-width row after the field rows,
            // added the same way as in AddTextRow.
            int errorRow = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(errorLabel, 0, errorRow);
            layout.SetColumnSpan(errorLabel, 2);
            int buttonRow = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(saveButton, 0, buttonRow);
            layout.SetColumnSpan(saveButton, 2);
            form.Controls.Add(layout);
            return form;
        }

        /// <summary>
        /// Appends one row with the caption in column 0 and the text box in column 1. The row index
        /// is taken from RowCount before it is incremented, and a matching AutoSize RowStyle is
        /// added so that RowStyles stays indexed by row for toggleRows.
        /// </summary>
        private static TextBox AddTextRow(TableLayoutPanel layout, string caption, string value)
        {
            int rowIndex = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = caption, Anchor = AnchorStyles.Left, AutoSize = true, Margin = new Padding(0, 7, 0, 0) }, 0, rowIndex);
            TextBox textBox = new TextBox { Text = value, Anchor = AnchorStyles.Left | AnchorStyles.Right, Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) };
            layout.Controls.Add(textBox, 1, rowIndex);
            return textBox;
        }

        /// <summary>
        /// Same row pattern as AddTextRow, but with a drop-down list. A non-empty value is applied
        /// through SelectedItem, and if it is not among the items the box is left with no
        /// selection. An empty value selects the first item.
        /// </summary>
        private static ComboBox AddComboRow(TableLayoutPanel layout, string caption, string[] items, string selected)
        {
            int rowIndex = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = caption, Anchor = AnchorStyles.Left, AutoSize = true, Margin = new Padding(0, 7, 0, 0) }, 0, rowIndex);
            ComboBox comboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left | AnchorStyles.Right, Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) };
            foreach (string item in items)
            {
                comboBox.Items.Add(item);
            }

            if (!string.IsNullOrEmpty(selected))
            {
                comboBox.SelectedItem = selected;
            }
            else if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }

            layout.Controls.Add(comboBox, 1, rowIndex);
            return comboBox;
        }

        /// <summary>
        /// Checks a 12-slot row in a fixed order and returns the first error, a prefix plus the
        /// offending value, or GetString254() when all checks pass; callers treat a null or empty
        /// result as success. The title is required, and the category may be empty but otherwise
        /// must be listed. The status must always be listed, and the two links and the email are
        /// pattern-checked only when non-empty. Slots 1, 3, 4, 5, 10 and 11 are not checked.
        /// </summary>
        private static string ValidateRow(string[] row)
        {
            if (string.IsNullOrEmpty(row[0]))
            {
                return StringDecoder.GetString426();
            }

            string category = row[2];
            if (!string.IsNullOrEmpty(category) && !new HashSet<string>(Categories).Contains(category))
            {
                return StringDecoder.GetString427() + category;
            }

            string status = row[9];
            if (!new HashSet<string>(Statuses).Contains(status))
            {
                return StringDecoder.GetString428() + status;
            }

            if (!string.IsNullOrEmpty(row[6]) && !IsValidLink(row[6]))
            {
                return StringDecoder.GetString429() + row[6];
            }

            if (!string.IsNullOrEmpty(row[7]) && !IsValidLink(row[7]))
            {
                return StringDecoder.GetString430() + row[7];
            }

            if (!string.IsNullOrEmpty(row[8]) && !Regex.IsMatch(row[8], StringDecoder.GetString431()))
            {
                return StringDecoder.GetString432() + row[8];
            }

            return StringDecoder.GetString254();
        }

        private static bool IsValidLink(string value)
        {
            return Regex.IsMatch(value, StringDecoder.GetString433());
        }

        /// <summary>
        /// Sends a chosen file of at most 1,048,576 bytes (1 MiB) to the API client for parsing and
        /// reads the rows under one result key. Each item that is a sequence becomes a 12-slot row:
        /// extra fields are dropped, missing ones stay null, and a null field becomes
        /// GetString254(). Rows that fail ValidateRow count as skipped. The rest are appended
        /// without the same-title replacement the edit dialog does. The store is saved once at the
        /// end, even when nothing was imported.
        /// </summary>
        private async Task ImportAsync(Control owner)
        {
            using (OpenFileDialog openDialog = new OpenFileDialog())
            {
                openDialog.Filter = StringDecoder.GetString1182();
                openDialog.Title = StringDecoder.GetString1183();
                if (openDialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return;
                }

                FileInfo selectedFile = new FileInfo(openDialog.FileName);
                if (selectedFile.Length > 1048576)
                {
                    MessageBox.Show(owner, StringDecoder.GetString1184(), StringDecoder.GetString389(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                try
                {
                    byte[] fileBytes = File.ReadAllBytes(selectedFile.FullName);
                    Dictionary<string, object> parsedResult = await apiClient.UploadFileAsync(fileBytes, selectedFile.Name);
                    object rowsValue;
                    if (!parsedResult.TryGetValue(StringDecoder.GetString532(), out rowsValue))
                    {
                        MessageBox.Show(owner, StringDecoder.GetString1185(), StringDecoder.GetString389(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }

                    // Any enumerable value is accepted as the row list. A missing key and a
                    // non-enumerable value get the same message.
                    IEnumerable rows = rowsValue as IEnumerable;
                    if (rows == null)
                    {
                        MessageBox.Show(owner, StringDecoder.GetString1185(), StringDecoder.GetString389(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }

                    int importedCount = 0;
                    int skippedCount = 0;
                    foreach (object item in rows)
                    {
                        IEnumerable fields = item as IEnumerable;
                        if (fields != null)
                        {
                            // Slots past the last field provided stay null. A row whose title slot
                            // is null fails ValidateRow.
                            string[] row = new string[12];
                            int index = 0;
                            foreach (object field in fields)
                            {
                                if (index >= 12)
                                {
                                    break;
                                }

                                row[index] = field == null ? StringDecoder.GetString254() : Convert.ToString(field);
                                index++;
                            }

                            string error = ValidateRow(row);
                            if (!string.IsNullOrEmpty(error))
                            {
                                skippedCount++;
                            }
                            else
                            {
                                customRows.Add(row);
                                importedCount++;
                            }
                        }
                    }

                    SaveCustomRows();
                    MessageBox.Show(owner, string.Format(StringDecoder.GetString1186(), importedCount, skippedCount > 0 ? StringDecoder.GetString1187() + skippedCount + StringDecoder.GetString602() : StringDecoder.GetString254()), StringDecoder.GetString389(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(owner, StringDecoder.GetString1188() + ex.Message, StringDecoder.GetString389(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }

        /// <summary>
        /// Uploads a copy of every custom row after a yes/no confirmation. The count shown comes
        /// from the response when it has the count key; otherwise the local row count is shown.
        /// </summary>
        private async Task ExportAsync()
        {
            if (customRows.Count == 0)
            {
                MessageBox.Show(this, StringDecoder.GetString1189(), StringDecoder.GetString410(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            if (MessageBox.Show(this, string.Format(StringDecoder.GetString1190(), customRows.Count), StringDecoder.GetString410(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                List<IList<string>> rowsToUpload = new List<IList<string>>();
                foreach (string[] row in customRows)
                {
                    rowsToUpload.Add(new List<string>(row));
                }

                Dictionary<string, object> uploadResult = await apiClient.UploadRowsAsync(rowsToUpload);
                object countValue;
                int uploadedCount = uploadResult.TryGetValue(StringDecoder.GetString1191(), out countValue) ? Convert.ToInt32(countValue) : customRows.Count;
                MessageBox.Show(this, string.Format(StringDecoder.GetString1192(), uploadedCount), StringDecoder.GetString410(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, StringDecoder.GetString1193() + ex.Message, StringDecoder.GetString410(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Refills the list with records that pass the current filter, then rebuilds the summary
        /// and buttons. Visibility depends on all records, not on the filtered ones, so a filter
        /// matching nothing shows an empty list rather than the empty panel. Heights are set now
        /// and once more through BeginInvoke, after messages already queued have run, when the
        /// list's width may have changed.
        /// </summary>
        private void RenderRecords()
        {
            recordList.BeginUpdate();
            recordList.Items.Clear();
            foreach (QueryOptions record in records)
            {
                if (MatchesFilter(record))
                {
                    recordList.Items.Add(record);
                }
            }

            recordList.EndUpdate();
            UpdateSummary();
            emptyPanel.Visible = !hasLoaded || records.Count == 0;
            recordList.Visible = hasLoaded && records.Count > 0;
            if (recordList.Visible)
            {
                recordList.BringToFront();
                UpdateItemHeights();
                if (IsHandleCreated)
                {
                    BeginInvoke(new MethodInvoker(RefreshItemHeights));
                }
            }

            headerPanel.BringToFront();
        }

        /// <summary>
        /// Items that are not records get a fixed height of 100.
        /// </summary>
        private void MeasureRecord(MeasureItemEventArgs e)
        {
            QueryOptions record = GetRecordAt(e.Index);
            if (record == null)
            {
                e.ItemHeight = 100;
                return;
            }

            e.ItemHeight = MeasureRecordHeight(record, recordList.ClientSize.Width);
        }

        /// <summary>
        /// Follows DrawRecord's vertical layout to size a card, clamped to 126..250 pixels. Take a
        /// record not of kind GetString331() with a 20-pixel title (raised to 26), a 30-pixel
        /// detail and no preview: 24 + 26 + 8 + 30 + 0 + 45 + 14 = 147. The same record of that
        /// kind adds 38 for the extra button row and gets 185. A sum over 250 is cut, and
        /// DrawRecord then shortens the detail with an ellipsis.
        /// </summary>
        private int MeasureRecordHeight(QueryOptions record, int width)
        {
            int contentWidth = Math.Max(150, width - 44);
            using (Font titleFont = CreateListFont(0.7f, FontStyle.Bold))
            using (Font bodyFont = CreateListFont(0f, FontStyle.Regular))
            using (Font smallFont = CreateListFont(-0.5f, FontStyle.Regular))
            {
                int badgeWidth = Math.Max(54, TextRenderer.MeasureText(GetKindText(record.Kind), bodyFont).Width + 18);
                int titleWidth = Math.Max(72, contentWidth - badgeWidth - 12);
                int titleHeight = MeasureTextHeight(StringDecoder.GetString329() + record.Id + StringDecoder.GetString330(), titleFont, titleWidth);
                int detailHeight = MeasureTextHeight(record.Detail ?? string.Empty, bodyFont, contentWidth);
                string preview = GetLabelPreview(record);
                int previewHeight = string.IsNullOrEmpty(preview) ? 0 : MeasureTextHeight(preview, smallFont, contentWidth) + 5;
                return Math.Min(250, Math.Max(126, 24 + Math.Max(titleHeight, 26) + 8 + detailHeight + previewHeight + 45 + 14 + (record.Kind == StringDecoder.GetString331() ? 38 : 0)));
            }
        }

        /// <summary>
        /// Recomputes every item's height for the current width through the list-box message, so a
        /// width change re-wraps the text of cards already in the list. It does nothing before the
        /// handle exists. Invalidate repaints the list with the new heights.
        /// </summary>
        private void UpdateItemHeights()
        {
            if (!recordList.IsHandleCreated)
            {
                return;
            }

            int width = recordList.ClientSize.Width;
            for (int index = 0; index < recordList.Items.Count; index++)
            {
                QueryOptions record = GetRecordAt(index);
                if (record != null)
                {
                    recordList.SetItemHeight(index, MeasureRecordHeight(record, width));
                }
            }

            recordList.Invalidate();
        }

        /// <summary>
        /// Paints one card in this order: the background, the rounded card (highlighted when
        /// selected), the kind badge at top right with the title beside it, the wrapped detail, an
        /// optional label preview, then the action buttons.
        /// </summary>
        private void DrawRecord(DrawItemEventArgs e)
        {
            if (e.Index < 0)
            {
                return;
            }

            QueryOptions record = GetRecordAt(e.Index);
            if (record == null)
            {
                return;
            }

            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush background = new SolidBrush(BackgroundColor))
            {
                e.Graphics.FillRectangle(background, e.Bounds);
            }

            // The card is inset 6 horizontally and 4 vertically, and the content a further 14 and
            // 13. The width and height floors keep the rectangles valid in a narrow list.
            Rectangle card = new Rectangle(e.Bounds.Left + 6, e.Bounds.Top + 4, Math.Max(20, e.Bounds.Width - 12), Math.Max(20, e.Bounds.Height - 8));
            using (GraphicsPath path = CreateRoundedPath(card, 12))
            using (SolidBrush fill = new SolidBrush(selected ? Color.FromArgb(239, 247, 255) : CardColor))
            using (Pen border = new Pen(selected ? Color.FromArgb(104, 164, 234) : BorderColor, selected ? 1.6f : 1f))
            {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(border, path);
            }

            Rectangle content = new Rectangle(card.Left + 14, card.Top + 13, Math.Max(120, card.Width - 28), card.Height - 26);
            using (Font titleFont = CreateListFont(0.7f, FontStyle.Bold))
            using (Font bodyFont = CreateListFont(0f, FontStyle.Regular))
            using (Font smallFont = CreateListFont(-0.5f, FontStyle.Regular))
            {
                string kindText = GetKindText(record.Kind);
                int badgeWidth = Math.Max(54, TextRenderer.MeasureText(kindText, bodyFont).Width + 18);
                Rectangle badge = new Rectangle(content.Right - badgeWidth, content.Top, badgeWidth, 26);
                DrawBadge(e.Graphics, badge, GetKindBackColor(record.Kind), kindText, GetKindForeColor(record.Kind), bodyFont);
                int titleWidth = Math.Max(72, content.Width - badgeWidth - 12);
                string title = StringDecoder.GetString329() + record.Id + StringDecoder.GetString330();
                int titleHeight = MeasureTextHeight(title, titleFont, titleWidth);
                Rectangle titleBounds = new Rectangle(content.Left, content.Top, titleWidth, titleHeight);
                TextRenderer.DrawText(e.Graphics, title, titleFont, titleBounds, Color.FromArgb(15, 64, 115), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                Rectangle detailsButton, copyButton;
                GetActionButtonBounds(e.Bounds, out detailsButton, out copyButton);
                if (record.Kind == StringDecoder.GetString331())
                {
                    // Records of kind GetString331() get an edit button in the bottom slot, so the
                    // other two move up 38 pixels. HandleMouseDown and UpdateHover repeat this
                    // shift, and MeasureRecordHeight reserves the extra 38, so clicks land on what
                    // is drawn.
                    detailsButton.Offset(0, -38);
                    copyButton.Offset(0, -38);
                }

                // Text must stop 8 pixels above the buttons.
                int buttonsTop = detailsButton.Top - 8;
                int detailTop = content.Top + Math.Max(titleHeight, badge.Height) + 8;
                int detailHeight = MeasureTextHeight(record.Detail ?? string.Empty, bodyFont, content.Width);
                int availableHeight = Math.Max(bodyFont.Height, buttonsTop - detailTop);
                string preview = GetLabelPreview(record);
                int previewHeight = string.IsNullOrEmpty(preview) ? 0 : MeasureTextHeight(preview, smallFont, content.Width) + 5;
                // The detail keeps at least two lines when it has them; beyond that it gives way
                // to the preview. Example: detail 80 high, line height 15, available 60, preview
                // 20. The minimum is min(80, 34) = 34, the shown height min(80, max(34, 40)) = 40,
                // and the rest ends in an ellipsis.
                int minDetailHeight = Math.Min(detailHeight, bodyFont.Height * 2 + 4);
                int shownDetailHeight = Math.Min(detailHeight, Math.Max(minDetailHeight, availableHeight - previewHeight));
                Rectangle detailBounds = new Rectangle(content.Left, detailTop, content.Width, shownDetailHeight);
                TextRenderer.DrawText(e.Graphics, record.Detail ?? string.Empty, bodyFont, detailBounds, MutedTextColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                if (!string.IsNullOrEmpty(preview))
                {
                    int previewTop = detailBounds.Bottom + 5;
                    // The preview takes whatever height remains above the buttons, at least one
                    // line of its font.
                    int previewSpace = Math.Max(smallFont.Height, buttonsTop - previewTop);
                    Rectangle previewBounds = new Rectangle(content.Left, previewTop, content.Width, previewSpace);
                    TextRenderer.DrawText(e.Graphics, preview, smallFont, previewBounds, Color.FromArgb(112, 126, 145), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                }

                DrawActionButton(e.Graphics, detailsButton, StringDecoder.GetString434(), bodyFont);
                DrawActionButton(e.Graphics, copyButton, StringDecoder.GetString435(), bodyFont);
                if (record.Kind == StringDecoder.GetString331())
                {
                    DrawActionButton(e.Graphics, GetEditButtonBounds(e.Bounds), StringDecoder.GetString436(), bodyFont);
                }
            }
        }

        /// <summary>
        /// Handles left clicks only. The clicked item is selected first, so the actions below,
        /// which read the selection, act on it. A saved edit rebuilds the citation index, but the
        /// shown records keep their resolved values until the next load. A click outside every
        /// button highlights the record in the document.
        /// </summary>
        private void HandleMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            int index = recordList.IndexFromPoint(e.Location);
            if (index < 0 || index >= recordList.Items.Count)
            {
                return;
            }

            Rectangle itemBounds = recordList.GetItemRectangle(index);
            Rectangle detailsButton, copyButton;
            GetActionButtonBounds(itemBounds, out detailsButton, out copyButton);
            recordList.SelectedIndex = index;
            QueryOptions record = GetRecordAt(index);
            if (record != null && record.Kind == StringDecoder.GetString331())
            {
                detailsButton.Offset(0, -38);
                copyButton.Offset(0, -38);
                if (GetEditButtonBounds(itemBounds).Contains(e.Location))
                {
                    if (EditRow(CitationIndex.ToRecord(record)))
                    {
                        citationIndex.BuildIndex(customRows);
                        ShowStatus(StringDecoder.GetString437());
                    }

                    return;
                }
            }

            if (detailsButton.Contains(e.Location))
            {
                ShowDetails();
                return;
            }

            if (copyButton.Contains(e.Location))
            {
                CopySelected();
                return;
            }

            HighlightSelected();
        }

        /// <summary>
        /// Uses the same hit test as HandleMouseDown to pick the tooltip text. The tooltip is only
        /// reassigned when that text differs, so an unchanged tip is not set again on every mouse
        /// move.
        /// </summary>
        private void UpdateHover(Point location)
        {
            int index = recordList.IndexFromPoint(location);
            if (index < 0 || index >= recordList.Items.Count)
            {
                recordList.Cursor = Cursors.Default;
                toolTip.SetToolTip(recordList, StringDecoder.GetString254());
                return;
            }

            recordList.Cursor = Cursors.Hand;
            QueryOptions record = GetRecordAt(index);
            Rectangle itemBounds = recordList.GetItemRectangle(index);
            Rectangle detailsButton, copyButton;
            GetActionButtonBounds(itemBounds, out detailsButton, out copyButton);
            bool hasEditButton = record != null && record.Kind == StringDecoder.GetString331();
            if (hasEditButton)
            {
                detailsButton.Offset(0, -38);
                copyButton.Offset(0, -38);
            }

            string tip;
            if (detailsButton.Contains(location))
            {
                tip = StringDecoder.GetString440();
            }
            else if (copyButton.Contains(location))
            {
                tip = StringDecoder.GetString439();
            }
            else if (hasEditButton && GetEditButtonBounds(itemBounds).Contains(location))
            {
                tip = StringDecoder.GetString438();
            }
            else
            {
                tip = StringDecoder.GetString329() + record.Id + StringDecoder.GetString330();
            }

            if (toolTip.GetToolTip(recordList) != tip)
            {
                toolTip.SetToolTip(recordList, tip);
            }
        }

        /// <summary>
        /// The edit button fills the bottom slot, 45 pixels above the item's bottom. The other
        /// buttons, shifted up 38, end at bottom - 52, which leaves a 7-pixel gap above it.
        /// </summary>
        private static Rectangle GetEditButtonBounds(Rectangle itemBounds)
        {
            return new Rectangle(itemBounds.Left + 20, itemBounds.Bottom - 45, 130, 31);
        }

        /// <summary>
        /// The details button sits 20 pixels in from the left and the copy button 9 pixels to its
        /// right. Both are 92 by 31 and start 45 pixels above the item bottom. Drawing and both hit
        /// tests call this, so a change here moves all of them together.
        /// </summary>
        private static void GetActionButtonBounds(Rectangle itemBounds, out Rectangle detailsButton, out Rectangle copyButton)
        {
            int top = itemBounds.Bottom - 45;
            detailsButton = new Rectangle(itemBounds.Left + 20, top, 92, 31);
            copyButton = new Rectangle(detailsButton.Right + 9, top, 92, 31);
        }

        private static void DrawActionButton(Graphics graphics, Rectangle bounds, string text, Font font)
        {
            using (GraphicsPath path = CreateRoundedPath(bounds, 7))
            using (SolidBrush fill = new SolidBrush(Color.White))
            using (Pen border = new Pen(Color.FromArgb(158, 183, 213)))
            {
                graphics.FillPath(fill, path);
                graphics.DrawPath(border, path);
            }

            TextRenderer.DrawText(graphics, text, font, bounds, TextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// The badge ends are fully round because the radius is half the height.
        /// </summary>
        private static void DrawBadge(Graphics graphics, Rectangle bounds, Color backColor, string text, Color foreColor, Font font)
        {
            using (GraphicsPath path = CreateRoundedPath(bounds, bounds.Height / 2))
            using (SolidBrush fill = new SolidBrush(backColor))
            {
                graphics.FillPath(fill, path);
            }

            TextRenderer.DrawText(graphics, text, font, bounds, foreColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Sizes are offsets from the list font but never below 11. With the 9-point font set in
        /// the constructor and inherited by the list, all three fonts come out at 11, and only the
        /// bold style sets the title apart. Callers dispose the returned font.
        /// </summary>
        private Font CreateListFont(float sizeDelta, FontStyle style)
        {
            float size = Math.Max(11f, recordList.Font.Size + sizeDelta);
            return new Font(recordList.Font.FontFamily, size, style, recordList.Font.Unit);
        }

        /// <summary>
        /// Returns the wrapped height of the text at the given width, never narrower than 40. Empty
        /// text measures 0, so optional blocks take no space.
        /// </summary>
        private static int MeasureTextHeight(string text, Font font, int width)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            return TextRenderer.MeasureText(text, font, new Size(Math.Max(40, width), 0), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
        }

        /// <summary>
        /// Trims the label, cuts it to 110 characters plus a marker, and adds a prefix. A null
        /// record or a blank label yields an empty string, which callers treat as no preview.
        /// </summary>
        private static string GetLabelPreview(QueryOptions record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.Label))
            {
                return string.Empty;
            }

            string text = record.Label.Trim();
            if (text.Length > 110)
            {
                text = text.Substring(0, 110) + StringDecoder.GetString441();
            }

            return StringDecoder.GetString442() + text;
        }

        /// <summary>
        /// Returns null for an index outside the list or for an item that is not a record, so
        /// callers can skip it.
        /// </summary>
        private QueryOptions GetRecordAt(int index)
        {
            if (index < 0 || index >= recordList.Items.Count)
            {
                return null;
            }

            return recordList.Items[index] as QueryOptions;
        }

        /// <summary>
        /// Asks the searcher to highlight the selected record in the document. The boolean result
        /// picks the status text, and any exception, including the one from ToBookMetadata, becomes
        /// status text as well.
        /// </summary>
        private void HighlightSelected()
        {
            QueryOptions record = GetSelectedRecord();
            if (record == null)
            {
                ShowStatus(StringDecoder.GetString443());
                return;
            }

            try
            {
                if (!searcher.HighlightMatch(ToBookMetadata(record)))
                {
                    ShowStatus(StringDecoder.GetString444() + record.Id + StringDecoder.GetString330());
                }
                else
                {
                    ShowStatus(StringDecoder.GetString445() + record.Id + StringDecoder.GetString330());
                }
            }
            catch (Exception ex)
            {
                ShowStatus(StringDecoder.GetString446() + ex.Message);
            }
        }

        /// <summary>
        /// Status text can wrap, so every change re-runs the layout to resize the header.
        /// </summary>
        private void ShowStatus(string text)
        {
            statusLabel.Text = text;
            LayoutControls();
        }

        /// <summary>
        /// Builds match metadata from the record's matched text, position, length and occurrence.
        /// The same values serve for the match, the replacement, the display text and the base
        /// code, and line and column are left at -1.
        /// </summary>
        private static BookMetadata ToBookMetadata(QueryOptions record)
        {
            string matchText = record.MatchText;
            // A record without matched text or with a negative position cannot be located in the
            // document. The exception is caught by HighlightSelected and shown as status text.
            if (string.IsNullOrEmpty(matchText) || record.Position < 0)
            {
                throw new InvalidOperationException(StringDecoder.GetString447());
            }

            BookMetadata metadata = new BookMetadata();
            metadata.MatchText = matchText;
            metadata.ReplacementText = matchText;
            metadata.DisplayText = matchText;
            metadata.Name = record.Id;
            metadata.Code = record.Id;
            metadata.BaseCode = matchText;
            metadata.MatchIndex = record.Position;
            metadata.MatchLength = record.MatchLength;
            metadata.ReplacementIndex = record.Position;
            metadata.ReplacementLength = record.MatchLength;
            metadata.MatchOccurrence = record.Occurrence;
            metadata.ReplacementOccurrence = record.Occurrence;
            metadata.DisplayTextOccurrence = record.Occurrence;
            metadata.BaseCodeOccurrence = record.Occurrence;
            metadata.MatchLine = -1;
            metadata.ReplacementLine = -1;
            metadata.MatchColumn = -1;
            metadata.ReplacementColumn = -1;
            // A carriage return, line feed or bell character in the matched text sets
            // HasInvisibleChars.
            metadata.HasInvisibleChars = matchText.IndexOfAny(new[] { '\r', '\n', '\u0007' }) >= 0;
            return metadata;
        }

        /// <summary>
        /// Builds the multi-line details text. The record's Id, kind and detail come first, then
        /// row slots 2, 3, 10, 6, 7, 8 and 11, then the label, each only when present. The length
        /// checks also allow a Row shorter than 12 slots.
        /// </summary>
        private string BuildDetails(QueryOptions record)
        {
            StringBuilder text = new StringBuilder();
            // Row may be null when nothing resolved. A blank 12-slot array lets the field
            // checks below run unchanged.
            string[] fields = record.Row ?? new string[12];
            text.AppendLine(StringDecoder.GetString448() + record.Id + StringDecoder.GetString330());
            text.AppendLine(StringDecoder.GetString449() + GetKindText(record.Kind));
            if (!string.IsNullOrEmpty(record.Detail))
            {
                text.AppendLine(StringDecoder.GetString450() + record.Detail);
            }

            if (fields.Length > 2 && !string.IsNullOrEmpty(fields[2]))
            {
                text.AppendLine(StringDecoder.GetString451() + fields[2]);
            }

            if (fields.Length > 3 && !string.IsNullOrEmpty(fields[3]))
            {
                text.AppendLine(StringDecoder.GetString452() + fields[3]);
            }

            if (fields.Length > 10 && !string.IsNullOrEmpty(fields[10]))
            {
                text.AppendLine(StringDecoder.GetString453() + fields[10]);
            }

            if (fields.Length > 6 && !string.IsNullOrEmpty(fields[6]))
            {
                text.AppendLine(StringDecoder.GetString454() + fields[6]);
            }

            if (fields.Length > 7 && !string.IsNullOrEmpty(fields[7]))
            {
                text.AppendLine(StringDecoder.GetString455() + fields[7]);
            }

            if (fields.Length > 8 && !string.IsNullOrEmpty(fields[8]))
            {
                text.AppendLine(StringDecoder.GetString456() + fields[8]);
            }

            if (fields.Length > 11 && !string.IsNullOrEmpty(fields[11]))
            {
                text.AppendLine(StringDecoder.GetString457() + fields[11]);
            }

            if (!string.IsNullOrEmpty(record.Label))
            {
                text.AppendLine(StringDecoder.GetString442() + record.Label);
            }

            return text.ToString();
        }

        /// <summary>
        /// Opens a modal, read-only view of BuildDetails. Its copy button puts the same display
        /// text on the clipboard as CopySelected.
        /// </summary>
        private void ShowDetails()
        {
            QueryOptions record = GetSelectedRecord();
            if (record == null)
            {
                ShowStatus(StringDecoder.GetString443());
                return;
            }

            using (Form form = new Form())
            {
                form.Text = StringDecoder.GetString458();
                form.Size = new Size(620, 520);
                form.MinimumSize = new Size(420, 320);
                form.StartPosition = FormStartPosition.CenterParent;
                TextBox textBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = BuildDetails(record) };
                textBox.Font = Font;
                Button copyButton = new Button { Text = StringDecoder.GetString459(), Dock = DockStyle.Bottom, Height = 42 };
                copyButton.Click += (sender, e) =>
                {
                    Clipboard.SetText(CitationIndex.BuildDisplayText(record));
                    ShowStatus(StringDecoder.GetString1194());
                };
                form.Controls.Add(textBox);
                form.Controls.Add(copyButton);
                form.ShowDialog(this);
            }
        }

        private void CopySelected()
        {
            QueryOptions record = GetSelectedRecord();
            if (record == null)
            {
                ShowStatus(StringDecoder.GetString443());
                return;
            }

            Clipboard.SetText(CitationIndex.BuildDisplayText(record));
            ShowStatus(StringDecoder.GetString460());
        }

        private QueryOptions GetSelectedRecord()
        {
            return recordList.SelectedItem as QueryOptions;
        }

        /// <summary>
        /// Builds a closed rounded rectangle from four quarter arcs, clockwise from the top-left
        /// corner. The diameter is twice the radius, but no more than the shorter side and at least
        /// 2. A 100 by 26 badge with radius 13 gets diameter 26, giving semicircular ends.
        /// </summary>
        private static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
        {
            int diameter = Math.Max(2, Math.Min(Math.Min(bounds.Width, bounds.Height), radius * 2));
            GraphicsPath path = new GraphicsPath();
            Rectangle arc = new Rectangle(bounds.Left, bounds.Top, diameter, diameter);
            path.AddArc(arc, 180f, 90f);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270f, 90f);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0f, 90f);
            arc.X = bounds.Left;
            path.AddArc(arc, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Clips the control to a rounded shape. Zero-size controls are skipped, and the replaced
        /// region is disposed after the new one is set.
        /// </summary>
        private static void ApplyRoundedRegion(Control control, int radius)
        {
            if (control.Width <= 0 || control.Height <= 0)
            {
                return;
            }

            using (GraphicsPath path = CreateRoundedPath(new Rectangle(0, 0, control.Width, control.Height), radius))
            {
                Region oldRegion = control.Region;
                control.Region = new Region(path);
                if (oldRegion != null)
                {
                    oldRegion.Dispose();
                }
            }
        }

        /// <summary>
        /// Custom-painted flat button used for load, reset and the filter toggles. The panel sets
        /// style and isSelected, and the next paint picks them up.
        /// </summary>
        private sealed class FilterButton : Button
        {
            private bool isHovered;
            internal bool isSelected;
            internal ButtonStyle style = ButtonStyle.Plain;
            internal FilterButton()
            {
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                UseVisualStyleBackColor = false;
                Cursor = Cursors.Hand;
                TabStop = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            protected override void OnMouseEnter(EventArgs e)
            {
                isHovered = true;
                Invalidate();
                base.OnMouseEnter(e);
            }
            protected override void OnMouseLeave(EventArgs e)
            {
                isHovered = false;
                Invalidate();
                base.OnMouseLeave(e);
            }
            protected override void OnEnabledChanged(EventArgs e)
            {
                Invalidate();
                base.OnEnabledChanged(e);
            }
            /// <summary>
            /// Colors follow a fixed precedence: disabled, then accent, then a selected toggle,
            /// then the plain look; hover changes only the accent and plain fills. The background
            /// is cleared to the parent's color so the corners outside the rounded path match it.
            /// The path is one pixel smaller than the control so its right and bottom edges are
            /// drawn inside.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Color fillColor;
                Color textColor;
                Color borderColor;
                if (!Enabled)
                {
                    fillColor = Color.FromArgb(230, 235, 242);
                    textColor = Color.FromArgb(145, 154, 166);
                    borderColor = Color.FromArgb(210, 218, 228);
                }
                else if (style == ButtonStyle.Accent)
                {
                    fillColor = isHovered ? Color.FromArgb(13, 83, 180) : RecordsPanel.AccentColor;
                    textColor = Color.White;
                    borderColor = fillColor;
                }
                else if (style == ButtonStyle.Toggle && isSelected)
                {
                    fillColor = Color.FromArgb(227, 240, 255);
                    textColor = RecordsPanel.AccentColor;
                    borderColor = Color.FromArgb(107, 164, 232);
                }
                else
                {
                    fillColor = isHovered ? Color.FromArgb(242, 247, 253) : Color.White;
                    textColor = RecordsPanel.TextColor;
                    borderColor = Color.FromArgb(158, 183, 213);
                }

                e.Graphics.Clear(Parent == null ? RecordsPanel.BackgroundColor : Parent.BackColor);
                Rectangle bounds = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
                using (GraphicsPath path = RecordsPanel.CreateRoundedPath(bounds, style == ButtonStyle.Toggle ? 8 : 9))
                using (SolidBrush fill = new SolidBrush(fillColor))
                using (Pen border = new Pen(borderColor))
                {
                    e.Graphics.FillPath(fill, path);
                    e.Graphics.DrawPath(border, path);
                }

                TextRenderer.DrawText(e.Graphics, Text, Font, bounds, textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                if (Focused && ShowFocusCues)
                {
                    ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(bounds, -4, -4), textColor, fillColor);
                }
            }
        }

        /// <summary>
        /// List box whose item heights can change after the items are added. LB_SETITEMHEIGHT is
        /// the Win32 list-box message that sets one item's height in an owner-draw variable list;
        /// wParam carries the index and lParam the height.
        /// </summary>
        private sealed class BufferedListBox : ListBox
        {
            private const int LB_SETITEMHEIGHT = 416;
            [DllImport("user32.dll", EntryPoint = "SendMessage")]
            private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
            internal BufferedListBox()
            {
                SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            }
            internal void SetItemHeight(int index, int height)
            {
                if (IsHandleCreated)
                {
                    SendMessage(Handle, LB_SETITEMHEIGHT, new IntPtr(index), new IntPtr(height));
                }
            }
        }

        /// <summary>
        /// LoadRecordsAsync shows its own load failures in the status label.
        /// </summary>
        private async void OnLoadClicked(object sender, EventArgs e)
        {
            await LoadRecordsAsync();
        }

        private void OnResetClicked(object sender, EventArgs e)
        {
            ResetView();
        }

        private void OnMeasureItem(object sender, MeasureItemEventArgs e)
        {
            MeasureRecord(e);
        }

        private void OnDrawItem(object sender, DrawItemEventArgs e)
        {
            DrawRecord(e);
        }

        private void OnListMouseDown(object sender, MouseEventArgs e)
        {
            HandleMouseDown(e);
        }

        private void OnListMouseMove(object sender, MouseEventArgs e)
        {
            UpdateHover(e.Location);
        }

        private void OnListMouseLeave(object sender, EventArgs e)
        {
            recordList.Cursor = Cursors.Default;
            toolTip.SetToolTip(recordList, StringDecoder.GetString254());
        }

        private void OnDisposed(object sender, EventArgs e)
        {
            toolTip.Dispose();
        }

        /// <summary>
        /// Enter highlights the selected record in the document, and Ctrl+C copies it. Both are
        /// marked handled so the list does not process the key further.
        /// </summary>
        private void OnListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                HighlightSelected();
                e.Handled = true;
            }
            else if (e.Control && e.KeyCode == Keys.C)
            {
                CopySelected();
                e.Handled = true;
            }
        }

        /// <summary>
        /// A new width changes text wrapping, so every card height is recomputed.
        /// </summary>
        private void OnListResize(object sender, EventArgs e)
        {
            UpdateItemHeights();
        }

        private void OnEmptyPanelResize(object sender, EventArgs e)
        {
            LayoutEmptyState();
        }

        private void OnPanelResize(object sender, EventArgs e)
        {
            LayoutControls();
        }

        /// <summary>
        /// Opens GetString461() through the shell. Any failure is ignored.
        /// </summary>
        private static void OnHelpClicked(object sender, EventArgs e)
        {
            try
            {
                Process.Start(StringDecoder.GetString461());
            }
            catch
            {
            }
        }

        private async void OnExportClicked(object sender, EventArgs e)
        {
            await ExportAsync();
        }

        /// <summary>
        /// Maps status values to display captions, and a value without an entry is shown as is. The
        /// map is rebuilt on every Format call.
        /// </summary>
        private static void FormatStatusItem(object sender, ListControlConvertEventArgs e)
        {
            Dictionary<string, string> captions = new Dictionary<string, string>
            {
                { StringDecoder.GetString312(), StringDecoder.GetString315() },
                { StringDecoder.GetString462(), StringDecoder.GetString463() },
                { StringDecoder.GetString334(), StringDecoder.GetString335() },
                { StringDecoder.GetString223(), StringDecoder.GetString318() },
                { StringDecoder.GetString119(), StringDecoder.GetString396() },
                { StringDecoder.GetString316(), StringDecoder.GetString317() },
                { StringDecoder.GetString6(), StringDecoder.GetString321() }
            };
            string value = Convert.ToString(e.ListItem);
            e.Value = captions.ContainsKey(value) ? captions[value] : value;
        }

        /// <summary>
        /// BeginInvoke target in RenderRecords; it repeats the height pass once queued messages
        /// have run.
        /// </summary>
        private void RefreshItemHeights()
        {
            UpdateItemHeights();
        }

        /// <summary>
        /// Accent is the filled load button, Toggle the filter buttons whose look depends on
        /// isSelected, and Plain the rest.
        /// </summary>
        private enum ButtonStyle
        {
            Accent = 0,
            Plain = 1,
            Toggle = 2
        }
    }
}
