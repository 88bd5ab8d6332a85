/*
 * Builds a Windows Forms window that checks the standard codes cited in the open Word document
 * against an online lookup service, keeps a searchable local library of standards, and handles
 * trial and activation state. The constructor creates three tab pages: inspection, library and
 * about. An inspection reads the document text, extracts mentions, looks their codes up in bulk,
 * merges the returned records into the local library, and tries name lookups for codes that stay
 * unresolved. It then renders one clickable card per result, and clicking a card selects it and
 * locates the mention in the document. ApplyResponsiveLayout repositions every page from the
 * current client width; it runs on resize, tab change and first show, and again after
 * PrepareForTaskPane switches to the narrow embedded mode. The library list and the result cards
 * share _serverDate, so both show status labels derived from the same online date.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Fenlenix.OfficeNative
{
    /// <summary>
    /// The window holds four service objects and one set of controls per tab. The controls get
    /// fixed initial bounds when built, and ApplyResponsiveLayout recomputes those bounds for the
    /// real width.
    /// </summary>
    internal sealed class FenlenixWindow : Form
    {
        /// <summary>
        /// Owner-draw variable list boxes measure an item when it is inserted, so a later width
        /// change does not re-measure existing items by itself. This subclass can push heights
        /// straight to the native control and can rebuild its items so that MeasureItem runs again.
        /// </summary>
        private sealed class MeasuredListBox : ListBox
        {
            /// <summary>
            /// Win32 LB_SETITEMHEIGHT message number (0x1A0).
            /// </summary>
            private const int LbSetItemHeight = 416;

            [DllImport("user32.dll", EntryPoint = "SendMessage")]
            private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr parameter, IntPtr value);

            /// <summary>
            /// Sends the item index as wParam and the pixel height as lParam. It does nothing while
            /// no native handle exists, because there is no native list to update yet.
            /// RenderLibrary records whether heights were pushed, so layout can retry once the
            /// handle appears.
            /// </summary>
            internal void SetMeasuredItemHeight(int index, int height)
            {
                if (IsHandleCreated)
                    SendMessage(Handle, LbSetItemHeight, new IntPtr(index), new IntPtr(height));
            }

            /// <summary>
            /// RefreshItems is protected on ListBox, so this wrapper lets the enclosing form
            /// rebuild the native item list, which raises MeasureItem for every item again.
            /// </summary>
            internal void RefreshItemHeights()
            {
                RefreshItems();
            }
        }

        /// <summary>
        /// Extra size factor for task-pane fonts of 12pt or less. A 9pt font becomes 9 × 96 / 72 =
        /// 12px, then 12 × 1.65 = 19.8px.
        /// </summary>
        private const float TaskPaneBodyFontScale = 1.65f;

        /// <summary>
        /// Service objects: the document wrapper built from the host application object, the lookup
        /// client, the local library store, and the license state.
        /// </summary>
        private readonly WordDocumentService _document;
        private readonly StandardsApiClient _api;
        private readonly LocalLibraryStore _library;
        private readonly LicenseManager _license;

        private readonly TabControl _tabs;
        private readonly Button _checkButton;
        private readonly Label _status;
        private readonly Label _stats;
        private readonly FlowLayoutPanel _filters;
        private readonly FlowLayoutPanel _resultCards;
        private readonly TextBox _detail;
        private readonly Button _locateButton;
        private readonly Button _replaceButton;
        private readonly Button _cancelButton;
        private readonly Button _updateButton;
        private readonly Button _onlineButton;
        private readonly TextBox _librarySearch;
        private readonly Label _librarySummary;
        private readonly MeasuredListBox _libraryList;
        /// <summary>
        /// Index-aligned with _libraryList.Items, so list row i is entry i. When nothing matches,
        /// the list holds only a placeholder string while this list is empty.
        /// </summary>
        private List<LibraryEntry> _libraryVisibleRows;
        private readonly TextBox _machine;
        private readonly TextBox _token;
        private readonly Label _licenseStatus;
        private readonly Panel _wechatPanel;
        private readonly Panel _activationPanel;
        private Panel _headerPanel;
        private Label _headerTitle;
        private Label _headerSubtitle;
        private Label _aboutTitle;
        private Label _licenseIntro;
        private Label _wechatLabel;
        private Button _copyWechatButton;

        /// <summary>
        /// One of "all", "current", "warn" or "unknown". Filter buttons set it from their Tag, and
        /// MatchesFilter reads it.
        /// </summary>
        private string _activeFilter = "all";
        /// <summary>
        /// Results of the latest inspection in document order. InspectAsync and OnlineQueryAsync
        /// replace the whole list, and ApplyNameCandidatesAsync changes its items in place.
        /// </summary>
        private List<InspectionResult> _results = new List<InspectionResult>();
        /// <summary>
        /// Result behind the highlighted card, or null when no card is shown. It is read through
        /// SelectedResult().
        /// </summary>
        private InspectionResult _selectedResult;
        /// <summary>
        /// Date taken from the online time service. It stays null until RefreshServerDateAsync
        /// succeeds and is passed to ImplementationStatus.DisplayLabel for every status label.
        /// </summary>
        private DateTime? _serverDate;
        /// <summary>
        /// Set by PrepareForTaskPane. It makes CreateUiFont return enlarged pixel fonts, and it
        /// lets layout force a library re-measure.
        /// </summary>
        private bool _taskPaneMode;
        /// <summary>
        /// Library content width used at the last re-render, so layout rebuilds the list only when
        /// the width really changes.
        /// </summary>
        private int _lastLibraryWidth;
        /// <summary>
        /// True once RenderLibrary has pushed measured heights through a live handle.
        /// </summary>
        private bool _libraryHeightsMeasuredForHandle;

        /// <summary>
        /// The application object is handed to WordDocumentService, and all document reading and
        /// locating goes through that service.
        /// </summary>
        internal FenlenixWindow(object application)
        {
            _document = new WordDocumentService(application);
            _api = new StandardsApiClient();
            _library = new LocalLibraryStore();
            _license = new LicenseManager();
            _tabs = new TabControl();
            _checkButton = new Button();
            _status = new Label();
            _stats = new Label();
            _filters = new FlowLayoutPanel();
            _resultCards = new FlowLayoutPanel();
            _detail = new TextBox();
            _locateButton = new Button();
            _replaceButton = new Button();
            _cancelButton = new Button();
            _updateButton = new Button();
            _onlineButton = new Button();
            _librarySearch = new TextBox();
            _librarySummary = new Label();
            _libraryList = new MeasuredListBox();
            _libraryVisibleRows = new List<LibraryEntry>();
            _machine = new TextBox();
            _token = new TextBox();
            _licenseStatus = new Label();
            _wechatPanel = new Panel();
            _activationPanel = new Panel();

            Text = "鲁班标准 V4.9.0";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 700);
            Size = new Size(1200, 850);
            Font = new Font("Microsoft YaHei UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(246, 248, 251);

            // Docking is laid out from the last-added control backwards. Adding the header after
            // the fill-docked tabs therefore gives the header the top edge first, and the tabs
            // fill what is left below it.
            BuildTabs();
            Controls.Add(_tabs);
            BuildHeader();
            // Sets the license message and activation panel visibility before the first layout,
            // because layout stacks the about page from those controls.
            RefreshLicenseStatus();

            Resize += delegate { ApplyResponsiveLayout(); };
            _tabs.SelectedIndexChanged += delegate
            {
                ApplyResponsiveLayout();
                // The queued second pass runs after the tab switch has finished, when the newly
                // shown page has its final size. The IsHandleCreated check is needed because
                // BeginInvoke throws without a handle.
                if (IsHandleCreated)
                    BeginInvoke(new MethodInvoker(delegate { ApplyResponsiveLayout(); }));
            };
            // Lays out at the real shown size first, then fetches the online date. That fetch
            // swallows its own errors, so an offline start leaves _serverDate null.
            Shown += async delegate
            {
                ApplyResponsiveLayout();
                await RefreshServerDateAsync();
            };
        }

        /// <summary>
        /// Turns the form into a borderless child that fills its host. Fonts are switched from DPI
        /// scaling to fixed pixel sizes, and the layout is recomputed for a 360px-wide pane.
        /// </summary>
        internal void PrepareForTaskPane()
        {
            _taskPaneMode = true;
            // A Form has to stop being top-level before it can be parented inside another control.
            TopLevel = false;
            FormBorderStyle = FormBorderStyle.None;
            Dock = DockStyle.Fill;
            ShowInTaskbar = false;
            WindowState = FormWindowState.Normal;
            MinimumSize = Size.Empty;
            MaximumSize = Size.Empty;
            Size = new Size(360, 720);

            // Autoscaling is turned off before the fonts are converted, so DPI scaling is not
            // applied again on top of the pixel sizes.
            AutoScaleMode = AutoScaleMode.None;
            ConvertFontsToPixels(this);

            ApplyResponsiveLayout();
        }

        /// <summary>
        /// Recursively converts point fonts to enlarged pixel fonts. Fonts of 12pt or less use the
        /// 1.65 factor, larger ones 1.35, and no result is below 13px. For example, the 10pt tab
        /// font becomes 13.33 × 1.65 ≈ 22px, and the 16pt header title becomes 21.33 × 1.35 ≈
        /// 28.8px. A control that inherits its parent's font sees the new pixel font and is
        /// skipped, and so is a repeated call, so sizes do not grow twice.
        /// </summary>
        private static void ConvertFontsToPixels(Control parent)
        {
            if (parent.Font != null && parent.Font.Unit != GraphicsUnit.Pixel)
            {
                Font oldFont = parent.Font;
                float boost = oldFont.SizeInPoints <= 12F ? TaskPaneBodyFontScale : 1.35F;
                float px = Math.Max(13F, oldFont.SizeInPoints * 96F / 72F * boost);
                parent.Font = new Font(
                    oldFont.FontFamily,
                    px,
                    oldFont.Style,
                    GraphicsUnit.Pixel);
            }

            foreach (Control child in parent.Controls)
            {
                ConvertFontsToPixels(child);
            }
        }

        /// <summary>
        /// Returns a new font that the caller must dispose. Outside task-pane mode it is a plain
        /// point font. Inside, it uses the same pixel formula as the body fonts, with no 1.35
        /// branch, so 9pt gives 19.8px.
        /// </summary>
        private Font CreateUiFont(float points, FontStyle style)
        {
            if (!_taskPaneMode)
                return new Font(Font.FontFamily, points, style, GraphicsUnit.Point);

            return new Font(
                Font.FontFamily,
                Math.Max(13F, points * 96F / 72F * TaskPaneBodyFontScale),
                style,
                GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Creates the blue band at the top. The positions set here are only initial, because
        /// ApplyResponsiveLayout moves the title and subtitle and resizes the band to fit their
        /// wrapped height.
        /// </summary>
        private void BuildHeader()
        {
            _headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 76,
                BackColor = Color.FromArgb(25, 91, 171)
            };

            _headerTitle = new Label
            {
                Text = "鲁班标准",
                AutoSize = true,
                Left = 18,
                Top = 9,
                Font = new Font(Font.FontFamily, 16F, FontStyle.Bold),
                ForeColor = Color.White
            };
            _headerPanel.Controls.Add(_headerTitle);

            _headerSubtitle = new Label
            {
                Text = "Office + WPS 兼容版 V4.9.0",
                AutoSize = false,
                Left = 20,
                Top = 45,
                Height = 23,
                ForeColor = Color.FromArgb(220, 234, 252),
                AutoEllipsis = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _headerPanel.Controls.Add(_headerSubtitle);

            Controls.Add(_headerPanel);
        }

        /// <summary>
        /// The page order is fixed: index 0 inspection, 1 library, 2 about. ApplyResponsiveLayout
        /// and InspectAsync refer to pages by these indexes.
        /// </summary>
        private void BuildTabs()
        {
            _tabs.Dock = DockStyle.Fill;
            _tabs.Font = new Font(Font.FontFamily, 10F);
            var inspection = new TabPage("标准核查") { BackColor = BackColor, Padding = new Padding(12) };
            var library = new TabPage("标准库") { BackColor = BackColor, Padding = new Padding(18) };
            var license = new TabPage("关于") { BackColor = BackColor, Padding = new Padding(18) };
            inspection.AutoScroll = true;
            library.AutoScroll = true;
            license.AutoScroll = true;
            _tabs.TabPages.AddRange(new[] { inspection, library, license });
            BuildInspectionTab(inspection);
            BuildLibraryTab(library);
            BuildLicenseTab(license);
        }

        /// <summary>
        /// Builds the toolbar with the action buttons, status lines and filter buttons, plus the
        /// scrolling column of result cards under it.
        /// </summary>
        private void BuildInspectionTab(TabPage tab)
        {
            var toolbar = new Panel { Dock = DockStyle.Top, Height = 148, Padding = new Padding(0, 4, 0, 4) };

            ConfigureTopButton(_checkButton, "开始核查", true);
            _checkButton.Click += async delegate { await InspectAsync(); };

            ConfigureTopButton(_onlineButton, "在线核查", false);
            // Stays disabled until an inspection leaves at least one result that is neither found
            // nor matched by name.
            _onlineButton.Enabled = false;
            _onlineButton.Click += async delegate { await OnlineQueryAsync(); };

            ConfigureTopButton(_cancelButton, "取消", false);
            _cancelButton.Click += delegate
            {
                // Cancels the lookup client's pending network requests. The await in the running
                // task then ends in its catch block.
                _api.CancelAll();
                _status.Text = "已取消联网请求";
                _status.ForeColor = Color.DarkOrange;
            };

            ConfigureTopButton(_updateButton, "检查更新", false);
            _updateButton.Click += async delegate { await CheckUpdateAsync(); };

            _status.Text = "可以核查当前 Word 文档";
            _status.AutoEllipsis = true;
            _status.ForeColor = Color.DimGray;
            _stats.Text = "尚未核查";
            _stats.AutoEllipsis = true;
            _stats.ForeColor = Color.FromArgb(65, 90, 120);
            _filters.FlowDirection = FlowDirection.LeftToRight;
            _filters.WrapContents = false;
            // The four filter buttons start with no text. RenderResults gives each one its label
            // and count, so the text sizes used in layout change after every render.
            foreach (string tag in new[] { "all", "current", "warn", "unknown" })
            {
                var filter = new Button
                {
                    Tag = tag,
                    AutoSize = true,
                    Height = 27,
                    FlatStyle = FlatStyle.Flat,
                    Margin = new Padding(0, 0, 6, 0)
                };
                // Each iteration declares its own filter variable, so every click handler reads
                // the Tag of its own button.
                filter.Click += delegate { _activeFilter = Convert.ToString(filter.Tag); RenderResults(); };
                _filters.Controls.Add(filter);
            }
            toolbar.Controls.AddRange(new Control[]
            {
                _checkButton, _onlineButton, _cancelButton, _updateButton, _status, _stats, _filters
            });

            // The cards panel is added before the toolbar for the same docking reason as the
            // header: the top-docked toolbar, added last, is placed first.
            _resultCards.Dock = DockStyle.Fill;
            _resultCards.FlowDirection = FlowDirection.TopDown;
            _resultCards.WrapContents = false;
            _resultCards.AutoScroll = true;
            _resultCards.Padding = new Padding(2, 4, 2, 8);
            _resultCards.BackColor = BackColor;
            _resultCards.Resize += delegate { ResizeResultCards(); };
            tab.Controls.Add(_resultCards);
            tab.Controls.Add(toolbar);
            // Initial width estimate: the page client width minus its 12px padding on both sides,
            // but at least 260px.
            LayoutInspectionToolbar(toolbar, Math.Max(260, tab.ClientSize.Width - 24));
            // Rendering the empty result list here labels the filter buttons with zero counts
            // before the first layout.
            RenderResults();
        }

        /// <summary>
        /// Recomputes one shared card width. For example, a 400px client area minus 4px padding, a
        /// 17px scrollbar and 4px spare gives 375px; the minimum is 180px. The scrollbar width is
        /// always subtracted, so cards keep the same width whether or not the column is scrolling.
        /// </summary>
        private void ResizeResultCards()
        {
            if (_resultCards == null) return;
            int availableWidth = _resultCards.ClientSize.Width - _resultCards.Padding.Horizontal
                - SystemInformation.VerticalScrollBarWidth - 4;
            int cardWidth = Math.Max(180, availableWidth);
            _resultCards.HorizontalScroll.Enabled = false;
            _resultCards.HorizontalScroll.Visible = false;
            foreach (Control control in _resultCards.Controls)
            {
                Panel card = control as Panel;
                if (card != null) LayoutResultCard(card, cardWidth);
            }
            _resultCards.PerformLayout();
        }

        /// <summary>
        /// Sizes a card and its table from the card width. With 10px padding on each side and 2px
        /// for the border, a 375px card leaves 353px of content. Giving each label that maximum
        /// width makes auto-sized labels wrap, and the table's preferred height for that width then
        /// sets the card height (table + 20 + 2).
        /// </summary>
        private static void LayoutResultCard(Panel card, int cardWidth)
        {
            card.Width = cardWidth;
            int contentWidth = Math.Max(140, cardWidth - card.Padding.Horizontal - 2);
            TableLayoutPanel table = card.Controls.OfType<TableLayoutPanel>().FirstOrDefault();
            if (table == null) return;
            table.Width = contentWidth;
            foreach (Label label in table.Controls.OfType<Label>())
                label.MaximumSize = new Size(contentWidth, 0);
            table.PerformLayout();
            table.Height = table.GetPreferredSize(new Size(contentWidth, 0)).Height;
            card.Height = table.Height + card.Padding.Vertical + 2;
        }

        /// <summary>
        /// Sets only the text, height and colours. LayoutInspectionToolbar sets the widths from the
        /// measured text.
        /// </summary>
        private static void ConfigureTopButton(Button button, string text, bool primary)
        {
            button.Text = text;
            button.Height = 32;
            button.FlatStyle = FlatStyle.Flat;
            if (primary)
            {
                button.BackColor = Color.FromArgb(23, 105, 210);
                button.ForeColor = Color.White;
            }
        }

        /// <summary>
        /// Builds the library page with search, row actions, the owner-drawn list and backup
        /// buttons. ApplyResponsiveLayout finds these buttons again by their exact text, so any
        /// change to a button's text must also change that lookup.
        /// </summary>
        private void BuildLibraryTab(TabPage tab)
        {
            _librarySummary.Text = "搜索标准号或名称";
            _librarySummary.SetBounds(0, 4, 760, 20);
            _librarySearch.SetBounds(0, 28, 360, 30);
            // Every keystroke searches again and rebuilds the whole list.
            _librarySearch.TextChanged += delegate { RenderLibrary(); };

            var refresh = new Button { Text = "刷新", Left = 370, Top = 27, Width = 70, Height = 32 };
            // Reload re-reads the store before the list is rebuilt from it.
            refresh.Click += delegate { _library.Reload(); RenderLibrary(); };
            var add = new Button { Text = "添加", Left = 450, Top = 27, Width = 70, Height = 32 };
            add.Click += delegate { AddLibraryEntry(); };
            var delete = new Button { Text = "删除", Left = 530, Top = 27, Width = 70, Height = 32 };
            delete.Click += delegate { RemoveLibraryEntry(); };
            var sync = new Button { Text = "在线同步", Left = 610, Top = 27, Width = 90, Height = 32 };
            sync.Click += async delegate { await SyncLibraryAsync(); };
            var cleanup = new Button { Text = "清理在线数据", Left = 710, Top = 27, Width = 110, Height = 32 };
            cleanup.Click += delegate
            {
                // CleanupServerRows returns the number of removed rows, and that number is
                // reported to the user.
                int removed = _library.CleanupServerRows();
                RenderLibrary();
                MessageBox.Show(this, "已清理 " + removed + " 条在线导入记录。", "鲁班标准",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            _libraryList.SetBounds(0, 72, 820, 420);
            _libraryList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Never let the ListBox grow a horizontal scrollbar in narrow Task Pane mode.
            // This is an owner-drawn, variable-height item list so each standard record
            // is fully visible and wraps inside the visible pane width.
            _libraryList.HorizontalScrollbar = false;
            _libraryList.DrawMode = DrawMode.OwnerDrawVariable;
            // Rows without a valid index get the 48px minimum. The width given to the measurement
            // is the client width minus 12px, which matches the two 6px insets that DrawItem uses,
            // and it is never below 160px.
            _libraryList.MeasureItem += delegate(object sender, MeasureItemEventArgs e)
            {
                if (e.Index < 0 || e.Index >= _libraryList.Items.Count)
                {
                    e.ItemHeight = 48;
                    return;
                }

                string value = Convert.ToString(_libraryList.Items[e.Index]);
                e.ItemHeight = MeasureLibraryItemHeight(value, Math.Max(160, _libraryList.ClientSize.Width - 12));
            };
            // Draws the first line of the item string in bold as the title and the remaining lines
            // in the regular font below it, both wrapped to the row width.
            _libraryList.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                if (e.Index < 0 || e.Index >= _libraryList.Items.Count) return;
                e.DrawBackground();
                string value = Convert.ToString(_libraryList.Items[e.Index]);
                // The item string is split on the same newline that RenderLibrary inserts between
                // the code/status line and the name.
                string[] lines = value.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                using (Font title = CreateUiFont(9F, FontStyle.Bold))
                using (Font detail = CreateUiFont(9F, FontStyle.Regular))
                {
                    int width = Math.Max(40, e.Bounds.Width - 12);
                    TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
                    string titleText = lines.Length > 0 ? lines[0] : string.Empty;
                    Size titleSize = TextRenderer.MeasureText(titleText, title, new Size(width, 0), flags);
                    Rectangle titleRect = new Rectangle(e.Bounds.Left + 6, e.Bounds.Top + 5, width, titleSize.Height);
                    TextRenderer.DrawText(e.Graphics, titleText, title, titleRect, Color.FromArgb(29, 52, 82), flags);
                    if (lines.Length > 1)
                    {
                        string rest = string.Join(Environment.NewLine, lines.Skip(1).ToArray());
                        // The detail text starts 4px below the title, matching the gap that
                        // MeasureLibraryItemHeight adds. It gets at least 18px even when the row
                        // is shorter than measured.
                        Rectangle restRect = new Rectangle(
                            e.Bounds.Left + 6,
                            titleRect.Bottom + 4,
                            width,
                            Math.Max(18, e.Bounds.Bottom - titleRect.Bottom - 8));
                        TextRenderer.DrawText(e.Graphics, rest, detail, restRect, Color.FromArgb(42, 55, 75), flags);
                    }
                }
                e.DrawFocusRectangle();
            };

            // These fixed bounds are only initial, because layout later places both buttons right
            // below the list.
            var export = new Button { Text = "导出备份", Left = 0, Top = 505, Width = 100, Height = 34, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            export.Click += delegate { ExportLibrary(); };
            var import = new Button { Text = "导入备份", Left = 110, Top = 505, Width = 100, Height = 34, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            import.Click += delegate { ImportLibrary(); };

            tab.Controls.AddRange(new Control[]
            {
                _librarySummary, _librarySearch, refresh, add, delete, sync, cleanup, _libraryList, export, import
            });
            // Fills the list once at build time, before any handle exists, so only MeasureItem
            // heights apply until layout re-renders the list.
            RenderLibrary();
        }

        /// <summary>
        /// Rebuilds the list from a search of the local store. Each item is one string: the first
        /// line is the code and its date-based status, and the second line is the name (or a
        /// placeholder text), followed by an arrow and the latest code when the entry has one.
        /// After the items are rebuilt, row heights are measured again at the current width.
        /// </summary>
        private void RenderLibrary()
        {
            if (_libraryList == null) return;

            _libraryList.BeginUpdate();
            _libraryList.Items.Clear();
            // Replaced together with the items, so the two lists stay index-aligned for
            // RemoveLibraryEntry.
            _libraryVisibleRows = _library.Search(_librarySearch.Text);
            _librarySummary.Text = "搜索标准号或名称 · 本地库共 "
                + _library.Rows.Count + " 条，当前显示 " + _libraryVisibleRows.Count + " 条";

            foreach (LibraryEntry row in _libraryVisibleRows)
            {
                string status = ImplementationStatus.DisplayLabel(row.Status, row.ImplementDate, _serverDate);
                string lifecycle = row.Code + "  ·  " + status
                    + Environment.NewLine + (string.IsNullOrWhiteSpace(row.Name) ? "未填写名称" : row.Name);
                if (!string.IsNullOrWhiteSpace(row.LatestCode))
                    lifecycle += "  →  " + row.LatestCode;
                _libraryList.Items.Add(lifecycle);
            }

            // The placeholder has no entry in _libraryVisibleRows, so selecting it and pressing
            // delete does nothing.
            if (_libraryList.Items.Count == 0)
                _libraryList.Items.Add("本地库暂无匹配标准");

            _libraryList.EndUpdate();
            // Rebuilding the items raises MeasureItem again. The explicit pass below then sets
            // each height through the handle using the current client width.
            _libraryList.RefreshItemHeights();

            if (_libraryList.IsHandleCreated)
            {
                int contentWidth = Math.Max(160, _libraryList.ClientSize.Width - 12);
                for (int index = 0; index < _libraryList.Items.Count; index++)
                    _libraryList.SetMeasuredItemHeight(
                        index,
                        MeasureLibraryItemHeight(Convert.ToString(_libraryList.Items[index]), contentWidth));
                // Tells ApplyResponsiveLayout that heights were pushed through a live handle, so
                // it stops forcing re-renders in task-pane mode.
                _libraryHeightsMeasuredForHandle = true;
            }
            _libraryList.Invalidate();
        }

        /// <summary>
        /// Measures one item as DrawItem will lay it out: the bold first line wrapped to the
        /// content width, plus 4px and the wrapped remaining lines, plus 12px of insets. For
        /// example, a 20px title with a 40px body gives 20 + 44 + 12 = 76px. A null value or a
        /// single line drops the body term, and the result is never below 48px.
        /// </summary>
        private int MeasureLibraryItemHeight(string value, int contentWidth)
        {
            string[] lines = (value ?? string.Empty)
                .Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            using (Font title = CreateUiFont(9F, FontStyle.Bold))
            using (Font detail = CreateUiFont(9F, FontStyle.Regular))
            {
                Size first = TextRenderer.MeasureText(lines.Length > 0 ? lines[0] : string.Empty,
                    title, new Size(contentWidth, 0), flags);
                int titleHeight = first.Height;
                string rest = lines.Length > 1
                    ? string.Join(Environment.NewLine, lines.Skip(1).ToArray())
                    : string.Empty;
                int bodyHeight = string.IsNullOrWhiteSpace(rest)
                    ? 0
                    : TextRenderer.MeasureText(rest, detail, new Size(contentWidth, 0), flags).Height + 4;
                return Math.Max(48, titleHeight + bodyHeight + 12);
            }
        }

        /// <summary>
        /// A cancelled dialog leaves the store unchanged. A manually added entry is stored with
        /// status "current" and FromServer set to false. Errors from the store are shown to the
        /// user instead of being thrown.
        /// </summary>
        private void AddLibraryEntry()
        {
            string code;
            string name;
            if (!LibraryEntryDialog.TryGet(this, out code, out name)) return;
            try
            {
                _library.Upsert(new LibraryEntry { Code = code, Name = name, Status = "current", FromServer = false });
                RenderLibrary();
            }
            catch (Exception error)
            {
                MessageBox.Show(this, SafeMessage(error), "添加失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Relies on the list index matching _libraryVisibleRows. Out-of-range or no selection (−1)
        /// returns without asking. Removal is by code, not by row object.
        /// </summary>
        private void RemoveLibraryEntry()
        {
            int index = _libraryList.SelectedIndex;
            if (index < 0 || index >= _libraryVisibleRows.Count) return;
            LibraryEntry row = _libraryVisibleRows[index];
            var result = MessageBox.Show(this, "删除本地标准 “" + row.Code + "”？", "鲁班标准",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes) return;
            _library.Remove(row.Code);
            RenderLibrary();
        }

        /// <summary>
        /// Looks up every local code online and merges the returned records. An empty store stops
        /// before any request. A failed lookup is reported, and the library is left as it was.
        /// </summary>
        private async Task SyncLibraryAsync()
        {
            List<LibraryEntry> rows = _library.Rows;
            if (rows.Count == 0)
            {
                MessageBox.Show(this, "本地库暂无需要同步的标准。", "鲁班标准",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                var records = await _api.LookupManyAsync(rows.Select(row => row.Code));
                int updated = _library.Merge(records.Values);
                RenderLibrary();
                MessageBox.Show(this, "在线同步完成，更新 " + updated + " 条。", "鲁班标准",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "在线同步失败：" + SafeMessage(error), "鲁班标准",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Suggests a file name with today's date. A cancelled dialog exports nothing, and export
        /// errors are shown as a warning.
        /// </summary>
        private void ExportLibrary()
        {
            using (var dialog = new SaveFileDialog
            {
                Filter = "JSON 备份 (*.json)|*.json",
                FileName = "鲁班标准Office本地库_" + DateTime.Now.ToString("yyyy-MM-dd") + ".json"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    _library.Export(dialog.FileName);
                    MessageBox.Show(this, "本地库备份已导出。", "鲁班标准",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception error)
                {
                    MessageBox.Show(this, SafeMessage(error), "导出失败",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Re-renders only after a successful import. A failed import leaves the list as it was and
        /// shows the error.
        /// </summary>
        private void ImportLibrary()
        {
            using (var dialog = new OpenFileDialog { Filter = "JSON 备份 (*.json)|*.json" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    _library.Import(dialog.FileName);
                    RenderLibrary();
                    MessageBox.Show(this, "本地库备份已导入。", "鲁班标准",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception error)
                {
                    MessageBox.Show(this, SafeMessage(error), "导入失败",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Builds the about page: title, usage and pricing text, a contact panel, the license
        /// status line, the activation panel and a web-page button. The bounds here are only
        /// initial; layout stacks these controls and finds the copy-machine-code, activate and
        /// web-page buttons again by their text.
        /// </summary>
        private void BuildLicenseTab(TabPage tab)
        {
            _aboutTitle = new Label
            {
                Text = "关于鲁班标准",
                Left = 18,
                Top = 16,
                AutoSize = true,
                Font = new Font(Font.FontFamily, 15F, FontStyle.Bold),
                ForeColor = Color.FromArgb(24, 79, 145)
            };
            tab.Controls.Add(_aboutTitle);

            _licenseIntro = new Label
            {
                Text = "打开需要核查的 Word 报告，点击“开始核查当前文档”。"
                    + "单击结果行可定位原文；有替代建议时使用“复制建议内容”后人工修改。"
                    + "\r\n\r\n授权价格：月卡 20 元（30 天），年卡 168 元（365 天），永久卡 388 元（永久有效）。"
                    + "公司集体采购可进行商谈。Office 与 WPS 使用同一机器码和 RB4 签名授权，激活码会自动识别授权类型。",
                Left = 20,
                Top = 54,
                Width = 760,
                Height = 88,
                ForeColor = Color.DimGray,
                AutoEllipsis = false
            };
            tab.Controls.Add(_licenseIntro);

            // The contact panel holds a bold label and a button that copies the contact ID to the
            // clipboard.
            _wechatPanel.SetBounds(20, 148, 760, 68);
            _wechatPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _wechatLabel = new Label
            {
                Text = "请添加微信 vendor_contact 联系授权",
                Left = 0,
                Top = 0,
                AutoSize = true,
                ForeColor = Color.FromArgb(24, 79, 145),
                Font = new Font(Font.FontFamily, 10F, FontStyle.Bold)
            };
            _copyWechatButton = new Button
            {
                Text = "复制微信号",
                Left = 0,
                Top = 28,
                Width = 110,
                Height = 32,
                FlatStyle = FlatStyle.Flat
            };
            _copyWechatButton.Click += delegate
            {
                Clipboard.SetText("vendor_contact");
                MessageBox.Show(this, "微信号 vendor_contact 已复制。", "鲁班标准",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            _wechatPanel.Controls.Add(_wechatLabel);
            _wechatPanel.Controls.Add(_copyWechatButton);
            tab.Controls.Add(_wechatPanel);

            _licenseStatus.SetBounds(20, 224, 700, 40);
            tab.Controls.Add(_licenseStatus);

            _activationPanel.SetBounds(0, 272, 820, 235);
            _activationPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _activationPanel.Controls.Add(new Label { Text = "机器码", Left = 20, Top = 0, AutoSize = true });
            _machine.SetBounds(20, 24, 300, 30);
            _machine.ReadOnly = true;
            // The machine code is shown read-only, so users copy it rather than edit it.
            _machine.Text = _license.MachineCode;
            var copy = new Button { Text = "复制机器码", Left = 330, Top = 22, Width = 110, Height = 32 };
            copy.Click += delegate { Clipboard.SetText(_machine.Text); SetLicenseMessage("机器码已复制"); };
            _activationPanel.Controls.Add(_machine);
            _activationPanel.Controls.Add(copy);

            _activationPanel.Controls.Add(new Label { Text = "激活码", Left = 20, Top = 72, AutoSize = true });
            _token.SetBounds(20, 96, 650, 82);
            _token.Multiline = true;
            _token.ScrollBars = ScrollBars.Vertical;
            // Limits pasted activation text to 2048 characters.
            _token.MaxLength = 2048;
            var activate = new Button
            {
                Text = "验签并激活",
                Left = 20,
                Top = 188,
                Width = 130,
                Height = 36,
                BackColor = Color.FromArgb(23, 105, 210),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            activate.Click += delegate
            {
                LicenseDetail detail;
                // Activate checks the pasted code against this machine. On success the code box is
                // cleared and the status is refreshed, which hides the activation panel for a
                // perpetual plan. On failure only the status line changes.
                if (_license.Activate(_token.Text, out detail))
                {
                    _token.Clear();
                    RefreshLicenseStatus();
                    MessageBox.Show(this, "激活成功。Office 与 WPS 可共用本机授权。", "鲁班标准",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    SetLicenseMessage("激活码无效、已过期或与当前机器码不匹配", true);
                }
            };
            _activationPanel.Controls.Add(_token);
            _activationPanel.Controls.Add(activate);
            tab.Controls.Add(_activationPanel);

            var website = new Button { Text = "打开鲁班标准官网", Left = 20, Top = 442, Width = 160, Height = 36 };
            // Opens the page with the shell's default handler. If that throws, the address is
            // copied to the clipboard and the user is asked to open it.
            website.Click += delegate
            {
                try { Process.Start("https://standards.example/download"); }
                catch { Clipboard.SetText("https://standards.example/download"); MessageBox.Show("网址已复制，请在浏览器打开。", "鲁班标准"); }
            };
            tab.Controls.Add(website);
        }

        /// <summary>
        /// Copies the selected result's replacement text and reports it in the status line. It does
        /// nothing when no result is selected or there is no suggestion.
        /// </summary>
        private void CopySelectedSuggestion()
        {
            InspectionResult item = SelectedResult();
            if (item == null || string.IsNullOrWhiteSpace(item.ReplacementText)) return;
            Clipboard.SetText(item.ReplacementText);
            _status.Text = "建议内容已复制，请在文档中人工替换";
            _status.ForeColor = Color.SeaGreen;
        }

        /// <summary>
        /// Recomputes all three pages from the form's client width. The page width is the client
        /// width minus 28px, at least 260px, so a 360px task pane gives 332px. Header, toolbar,
        /// library and about controls are each stacked below the bottom of the control placed
        /// before them, using measured wrapped text heights.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            int pageWidth = Math.Max(260, ClientSize.Width - 28);
            if (_headerPanel != null && _headerTitle != null && _headerSubtitle != null)
            {
                // The header title gets the full width, and the subtitle's height is the larger of
                // its preferred height and its wrapped measured height, so long text pushes the
                // band taller.
                int headerWidth = Math.Max(180, ClientSize.Width - 36);
                int titleHeight = _headerTitle.PreferredHeight;
                _headerTitle.SetBounds(18, 8, headerWidth, titleHeight);
                int subtitleHeight = Math.Max(
                    _headerSubtitle.PreferredHeight,
                    TextRenderer.MeasureText(
                        _headerSubtitle.Text,
                        _headerSubtitle.Font,
                        new Size(headerWidth, 0),
                        TextFormatFlags.NoPrefix).Height + 2);
                _headerSubtitle.SetBounds(
                    20,
                    _headerTitle.Bottom + 1,
                    Math.Max(180, ClientSize.Width - 44),
                    subtitleHeight);
                // The band ends 7px below the subtitle, so the docked tabs move down with it.
                _headerPanel.Height = _headerSubtitle.Bottom + 7;
            }
            // The toolbar is the first top-docked panel on the inspection page; the fill-docked
            // card panel is skipped by the Dock test.
            Panel inspectionToolbar = _tabs.TabPages[0].Controls.OfType<Panel>().FirstOrDefault(p => p.Dock == DockStyle.Top);
            if (inspectionToolbar != null) LayoutInspectionToolbar(inspectionToolbar, pageWidth);
            if (_status != null) _status.Width = pageWidth;
            if (_stats != null) _stats.Width = pageWidth;
            if (_detail != null) _detail.Width = pageWidth;
            if (_resultCards != null) _resultCards.Width = pageWidth;
            ResizeResultCards();

            TabPage libraryTab = _tabs.TabPages[1];
            if (_librarySummary != null && _librarySearch != null)
            {
                Size summarySize = TextRenderer.MeasureText(_librarySummary.Text, _librarySummary.Font, new Size(pageWidth, 0), TextFormatFlags.WordBreak);
                int summaryHeight = summarySize.Height + 4;
                _librarySummary.SetBounds(0, 4, pageWidth, summaryHeight);
                _librarySearch.SetBounds(0, _librarySummary.Bottom + 4, pageWidth, 28);

                // The buttons are found by their display text, so renaming one without changing
                // this lookup leaves it where it was built.
                Button refresh = libraryTab.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "刷新");
                Button add = libraryTab.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "添加");
                Button delete = libraryTab.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "删除");
                Button sync = libraryTab.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "在线同步");
                Button cleanup = libraryTab.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "清理在线数据");
                Button export = libraryTab.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "导出备份");
                Button import = libraryTab.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "导入备份");
                if (refresh != null && add != null && delete != null && sync != null && cleanup != null)
                {
                    // Flows the five action buttons left to right, wrapping to a new row 38px
                    // lower when the next one would pass the page width. Each is its text width +
                    // 24px, at least 58px. For example, at 332px with 80px buttons, positions 0,
                    // 86 and 172 fit, and the fourth (258 + 80 > 332) wraps.
                    int rowTop = _librarySearch.Bottom + 8;
                    int x = 0;
                    foreach (Button button in new[] { refresh, add, delete, sync, cleanup })
                    {
                        int width = Math.Min(pageWidth, Math.Max(58, TextRenderer.MeasureText(button.Text, button.Font).Width + 24));
                        if (x > 0 && x + width > pageWidth)
                        {
                            x = 0;
                            rowTop += 38;
                        }
                        button.SetBounds(x, rowTop, width, 32);
                        x += width + 6;
                    }
                    int listTop = rowTop + 40;
                    // The list ends 82px above the form bottom but is never shorter than 150px.
                    // For example, a 720px form with the list at 200 gives a bottom of 638 and a
                    // height of 438.
                    int bottomButtonTop = Math.Max(listTop + 150, ClientSize.Height - 82);
                    int listHeight = Math.Max(150, bottomButtonTop - listTop);
                    _libraryList.SetBounds(0, listTop, pageWidth, listHeight);
                    int exportWidth = export == null ? 0 : Math.Max(88, TextRenderer.MeasureText(export.Text, export.Font).Width + 24);
                    int importWidth = import == null ? 0 : Math.Max(88, TextRenderer.MeasureText(import.Text, import.Font).Width + 24);
                    if (export != null) export.SetBounds(0, listTop + listHeight + 10, Math.Min(exportWidth, pageWidth), 32);
                    // Import sits 8px right of export and is narrowed to the width left over, down
                    // to zero on very narrow pages.
                    if (import != null) import.SetBounds(Math.Min(pageWidth, exportWidth + 8), listTop + listHeight + 10,
                        Math.Min(importWidth, Math.Max(0, pageWidth - exportWidth - 8)), 32);

                    // The list is rebuilt only when its content width changed, or when a task-pane
                    // handle exists whose heights were never pushed. This keeps layout passes from
                    // rebuilding the list every time.
                    int currentLibraryWidth = Math.Max(160, _libraryList.ClientSize.Width - 12);
                    if (_lastLibraryWidth != currentLibraryWidth ||
                        (_taskPaneMode && _libraryList.IsHandleCreated && !_libraryHeightsMeasuredForHandle))
                    {
                        _lastLibraryWidth = currentLibraryWidth;
                        RenderLibrary();
                    }
                }
            }

            TabPage aboutTab = _tabs.TabPages[2];
            int licenseWidth = pageWidth;
            if (_licenseIntro != null)
            {
                // About-page stack: title at 12, intro 8px below, contact panel, status line,
                // activation panel, then the web-page button, each 8 to 10px below the previous
                // bottom.
                int titleHeight = _aboutTitle != null ? _aboutTitle.PreferredHeight : 0;
                if (_aboutTitle != null) _aboutTitle.SetBounds(0, 12, licenseWidth, titleHeight);
                _licenseIntro.MaximumSize = new Size(licenseWidth, 0);
                Size introSize = TextRenderer.MeasureText(_licenseIntro.Text, _licenseIntro.Font, new Size(licenseWidth, 0), TextFormatFlags.WordBreak);
                int introHeight = introSize.Height + 6;
                int introTop = _aboutTitle != null ? _aboutTitle.Bottom + 8 : 12;
                _licenseIntro.SetBounds(0, introTop, licenseWidth, introHeight);
                int wechatTop = _licenseIntro.Bottom + 8;
                int labelHeight = _wechatLabel != null
                    ? TextRenderer.MeasureText(_wechatLabel.Text, _wechatLabel.Font, new Size(licenseWidth, 0),
                        TextFormatFlags.WordBreak).Height + 2
                    : 0;
                if (_wechatLabel != null)
                    _wechatLabel.SetBounds(0, 0, licenseWidth, labelHeight);
                if (_copyWechatButton != null)
                {
                    int buttonWidth = Math.Min(licenseWidth, Math.Max(110, TextRenderer.MeasureText(
                        _copyWechatButton.Text, _copyWechatButton.Font, Size.Empty, TextFormatFlags.NoPadding).Width + 24));
                    int buttonHeight = Math.Max(36, TextRenderer.MeasureText(
                        _copyWechatButton.Text, _copyWechatButton.Font, Size.Empty, TextFormatFlags.NoPadding).Height + 12);
                    _copyWechatButton.SetBounds(0, labelHeight + 5, buttonWidth, buttonHeight);
                }
                // The contact panel ends 2px below its button, or below the label when no button
                // exists.
                _wechatPanel.SetBounds(0, wechatTop, licenseWidth,
                    (_copyWechatButton != null ? _copyWechatButton.Bottom : labelHeight) + 2);
                int licenseMessageHeight = TextRenderer.MeasureText(_licenseStatus.Text, _licenseStatus.Font,
                    new Size(licenseWidth, 0), TextFormatFlags.WordBreak).Height + 6;
                _licenseStatus.SetBounds(0, _wechatPanel.Bottom + 8, licenseWidth, Math.Max(30, licenseMessageHeight));
            }
            // 机器码复制按钮 — 右靠
            Button copyMachine = aboutTab.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>())
                .FirstOrDefault(b => b.Text == "复制机器码");
            // Right-aligns the copy button at the page width and stretches the machine-code box up
            // to 8px before it, at least 100px wide.
            if (copyMachine != null)
            {
                int copyMachineWidth = Math.Min(licenseWidth, Math.Max(104, TextRenderer.MeasureText(copyMachine.Text, copyMachine.Font, Size.Empty, TextFormatFlags.NoPadding).Width + 24));
                int copyMachineTop = 22;
                int copyMachineHeight = Math.Max(36, TextRenderer.MeasureText(copyMachine.Text, copyMachine.Font, Size.Empty, TextFormatFlags.NoPadding).Height + 12);
                copyMachine.SetBounds(Math.Max(0, licenseWidth - copyMachineWidth), copyMachineTop, copyMachineWidth, copyMachineHeight);
                _machine.Width = Math.Max(100, copyMachine.Left - _machine.Left - 8);
            }
            else
            {
                _machine.Width = Math.Max(120, licenseWidth - 116);
            }
            var activatePanelTop = (_licenseStatus != null ? _licenseStatus.Bottom : 148) + 8;
            _activationPanel.SetBounds(0, activatePanelTop, licenseWidth, 235);
            _token.Width = Math.Max(180, licenseWidth - 40);
            _licenseStatus.Width = licenseWidth;
            Button activate = _activationPanel.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "验签并激活");
            if (activate != null)
            {
                int activateWidth = Math.Min(licenseWidth, Math.Max(130, TextRenderer.MeasureText(
                    activate.Text, activate.Font, Size.Empty, TextFormatFlags.NoPadding).Width + 28));
                int activateHeight = Math.Max(40, TextRenderer.MeasureText(
                    activate.Text, activate.Font, Size.Empty, TextFormatFlags.NoPadding).Height + 14);
                // The activate button keeps its place inside the panel, and the panel is cut to
                // 10px below it, so the panel height follows the button's measured height.
                activate.SetBounds(20, 188, activateWidth, activateHeight);
                _activationPanel.Height = activate.Bottom + 10;
            }
            Button website = aboutTab.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "打开鲁班标准官网");
            if (website != null)
            {
                int websiteWidth = Math.Min(licenseWidth, Math.Max(160, TextRenderer.MeasureText(
                    website.Text, website.Font, Size.Empty, TextFormatFlags.NoPadding).Width + 28));
                int websiteHeight = Math.Max(40, TextRenderer.MeasureText(
                    website.Text, website.Font, Size.Empty, TextFormatFlags.NoPadding).Height + 14);
                // A hidden activation panel (perpetual plan) is skipped, so the web-page button
                // moves up under the status line.
                int websiteTop = _activationPanel.Visible
                    ? _activationPanel.Bottom + 10
                    : _licenseStatus.Bottom + 10;
                website.SetBounds(0, websiteTop, websiteWidth, websiteHeight);
            }
            // Sets the scroll extent from the last control's bottom, so a short task pane scrolls
            // to the end of the stack.
            aboutTab.AutoScrollMinSize = new Size(licenseWidth, website == null
                ? _activationPanel.Bottom + 10
                : website.Bottom + 12);
        }

        /// <summary>
        /// Places the four toolbar buttons in wrapping rows. Each row's height follows its tallest
        /// button, and the check button is at least 104px wide, the others 74px. The wrapped status
        /// and statistics lines go below the buttons, then the filter row, and the toolbar height
        /// ends 10px under the filters.
        /// </summary>
        private void LayoutInspectionToolbar(Panel toolbar, int width)
        {
            int x = 0, y = 4, rowHeight = 36;
            foreach (Button button in new[] { _checkButton, _onlineButton, _cancelButton, _updateButton })
            {
                Size size = TextRenderer.MeasureText(button.Text, button.Font, Size.Empty, TextFormatFlags.NoPadding);
                int buttonWidth = Math.Min(width, Math.Max(button == _checkButton ? 104 : 74, size.Width + 24));
                int buttonHeight = Math.Max(36, size.Height + 14);
                if (x > 0 && x + buttonWidth > width)
                {
                    x = 0; y += rowHeight + 6; rowHeight = 36;
                }
                button.SetBounds(x, y, buttonWidth, buttonHeight);
                rowHeight = Math.Max(rowHeight, buttonHeight);
                x += buttonWidth + 6;
            }
            int statusTop = y + rowHeight + 8;
            int statusHeight = Math.Max(32, TextRenderer.MeasureText(_status.Text, _status.Font, new Size(width, 0), TextFormatFlags.WordBreak).Height + 6);
            _status.SetBounds(0, statusTop, width, statusHeight);
            int statsHeight = Math.Max(26, TextRenderer.MeasureText(_stats.Text, _stats.Font, new Size(width, 0), TextFormatFlags.WordBreak).Height + 4);
            _stats.SetBounds(0, _status.Bottom + 2, width, statsHeight);
            int filterTop = _stats.Bottom + 4;
            // Wrapping is switched on here and the panel is first given a generous 200px height so
            // all filter buttons get placed. The panel is then shrunk to 8px below the lowest one,
            // at least 38px.
            _filters.WrapContents = true;
            _filters.SetBounds(0, filterTop, width, 200);
            foreach (Button filter in _filters.Controls.OfType<Button>())
            {
                Size size = TextRenderer.MeasureText(filter.Text, filter.Font, Size.Empty, TextFormatFlags.NoPadding);
                // AutoSize is turned off so the measured size is kept instead of the button's own
                // autosize.
                filter.AutoSize = false;
                filter.SetBounds(filter.Left, filter.Top, Math.Max(58, size.Width + 18), Math.Max(34, size.Height + 12));
            }
            _filters.PerformLayout();
            int filterBottom = _filters.Controls.Count == 0 ? 0 : _filters.Controls.OfType<Control>().Max(control => control.Bottom);
            _filters.Height = Math.Max(38, filterBottom + 8);
            toolbar.Height = _filters.Bottom + 10;
        }

        /// <summary>
        /// Runs one inspection. An unactivated copy with no trial uses left jumps to the about
        /// page. Otherwise the document is read, the codes it mentions are looked up and merged
        /// into the library, and the results are built and rendered. A trial use is consumed only
        /// after a completed lookup; an empty document or any exception returns earlier. The
        /// finally block re-enables the button on every path.
        /// </summary>
        private async Task InspectAsync()
        {
            LicenseDetail license = _license.Refresh();
            if (!license.Activated && _license.TrialRemaining <= 0)
            {
                _tabs.SelectedIndex = 2;
                SetLicenseMessage("试用次数已用完，请输入激活码", true);
                return;
            }
            try
            {
                _checkButton.Enabled = false;
                _status.Text = "正在读取并核查当前文档…";
                _status.ForeColor = Color.FromArgb(23, 105, 210);
                string text = _document.ReadText();
                List<StandardMention> mentions = StandardParser.Extract(text);
                if (mentions.Count == 0)
                {
                    _results.Clear();
                    RenderResults();
                    _status.Text = "当前文档未识别到标准编号";
                    return;
                }
                // Missing codes leave record null in the results below, which marks them as
                // unresolved.
                Dictionary<string, StandardRecord> records = await _api.LookupManyAsync(mentions.Select(item => item.Code));
                _library.Merge(records.Values);
                // NameMismatch is true only when the record is found, both names are non-blank,
                // and the cleaned names differ ignoring case.
                _results = mentions.Select(delegate(StandardMention mention)
                {
                    StandardRecord record;
                    records.TryGetValue(mention.Code, out record);
                    return new InspectionResult
                    {
                        Mention = mention,
                        Record = record,
                        NameMismatch = record != null && record.Found && !string.IsNullOrWhiteSpace(mention.Name)
                            && !string.IsNullOrWhiteSpace(record.Name)
                            && !string.Equals(StandardParser.CleanName(mention.Name), StandardParser.CleanName(record.Name),
                                StringComparison.OrdinalIgnoreCase)
                    };
                }).ToList();
                // Name lookups run only for results that are still unresolved, so they may turn
                // unknown results into suspected wrong codes before rendering.
                await ApplyNameCandidatesAsync(_results);
                _onlineButton.Enabled = _results.Any(item => (item.Record == null || !item.Record.Found) && item.NameCandidate == null);
                if (!license.Activated) _license.ConsumeTrial();
                RenderResults();
                _status.Text = "核查完成";
                _status.ForeColor = Color.SeaGreen;
                RefreshLicenseStatus();
            }
            catch (WebException error)
            {
                _status.Text = "在线核查失败：" + NetworkMessage(error);
                _status.ForeColor = Color.Firebrick;
            }
            catch (Exception error)
            {
                _status.Text = "核查失败：" + SafeMessage(error);
                _status.ForeColor = Color.Firebrick;
            }
            finally
            {
                _checkButton.Enabled = true;
            }
        }

        /// <summary>
        /// Parses the online date string. On success it stores the date, promotes pending library
        /// entries that have come into force by that date, and re-renders the library with the new
        /// labels. A promotion count above zero is shown in the status line. Any failure is ignored
        /// and _serverDate keeps its value.
        /// </summary>
        private async Task RefreshServerDateAsync()
        {
            try
            {
                ServerTimeInfo serverTime = await _api.GetServerTimeAsync();
                DateTime beijingDateTime;
                if (serverTime != null && ImplementationStatus.TryParseDate(serverTime.BeijingDate, out beijingDateTime))
                {
                    _serverDate = beijingDateTime.Date;
                    int updated = _library.PromoteDuePending(beijingDateTime.Date);
                    RenderLibrary();
                    if (updated > 0)
                    {
                        _status.Text = "已根据在线日期更新 " + updated + " 条到期标准为现行";
                        _status.ForeColor = Color.SeaGreen;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Re-queries only codes still unresolved, once each, ignoring case. Results with no new
        /// record keep their earlier object. The others are rebuilt with the new record, its
        /// mismatch flag worked out as in the first inspection, and the earlier name candidate.
        /// </summary>
        private async Task OnlineQueryAsync()
        {
            List<string> missing = _results
                .Where(item => (item.Record == null || !item.Record.Found) && item.NameCandidate == null)
                .Select(item => item.Mention.Code)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (missing.Count == 0)
            {
                _onlineButton.Enabled = false;
                _status.Text = "没有需要在线核查的标准";
                return;
            }
            try
            {
                _onlineButton.Enabled = false;
                _status.Text = "正在在线核查未收录标准…";
                var records = await _api.LookupManyAsync(missing);
                _results = _results.Select(delegate(InspectionResult item)
                {
                    StandardRecord record;
                    if (!records.TryGetValue(item.Mention.Code, out record)) return item;
                    return new InspectionResult
                    {
                        Mention = item.Mention,
                        Record = record,
                        NameMismatch = record != null && record.Found && !string.IsNullOrWhiteSpace(item.Mention.Name)
                            && !string.IsNullOrWhiteSpace(record.Name)
                            && !string.Equals(StandardParser.CleanName(item.Mention.Name), StandardParser.CleanName(record.Name),
                                StringComparison.OrdinalIgnoreCase),
                        NameCandidate = item.NameCandidate
                    };
                }).ToList();
                await ApplyNameCandidatesAsync(_results);
                RenderResults();
                _status.Text = "在线核查完成";
            }
            catch (Exception error)
            {
                _status.Text = "在线核查失败：" + SafeMessage(error);
            }
            finally
            {
                // The button state is recomputed after success or failure, so it stays enabled
                // only while unresolved results without a candidate remain.
                _onlineButton.Enabled = _results.Any(item => (item.Record == null || !item.Record.Found) && item.NameCandidate == null);
            }
        }

        /// <summary>
        /// Looks up names for every unresolved result that has a document name, in batches of 20,
        /// changing the results in place. For example, 45 candidates make requests of 20, 20 and 5.
        /// Records match batch items by position: a null record or a short reply leaves that item's
        /// earlier candidate unchanged. A failure stops the remaining batches but keeps candidates
        /// set by earlier ones.
        /// </summary>
        private async Task ApplyNameCandidatesAsync(List<InspectionResult> items)
        {
            List<InspectionResult> candidates = items
                .Where(item => item != null && item.Mention != null
                    && (item.Record == null || !item.Record.Found)
                    && !string.IsNullOrWhiteSpace(item.Mention.Name))
                .ToList();
            if (candidates.Count == 0) return;

            try
            {
                for (int offset = 0; offset < candidates.Count; offset += 20)
                {
                    List<InspectionResult> batch = candidates.Skip(offset).Take(20).ToList();
                    List<StandardRecord> records = await _api.LookupNamesAsync(
                        batch.Select(item => item.Mention));
                    for (int index = 0; index < batch.Count && index < records.Count; index++)
                    {
                        if (records[index] != null) batch[index].NameCandidate = records[index];
                    }
                }
            }
            catch
            {
                // 名称查询仅用于辅助定位错误编号，失败时保留原有编号核查结果。
            }
        }

        /// <summary>
        /// Compares the online version with the built-in 4.9.0. When it is newer, the notes are
        /// shown and the download address is copied to the clipboard. Any error, including a
        /// missing reply, is shown as a warning, and the button is re-enabled in every case.
        /// </summary>
        private async Task CheckUpdateAsync()
        {
            try
            {
                _updateButton.Enabled = false;
                ClientVersionInfo info = await _api.GetClientVersionAsync();
                if (CompareVersion(info.Version, "4.9.0") > 0)
                {
                    string message = "发现新版本 V" + info.Version + "。\r\n" + (info.Notes ?? string.Empty)
                        + "\r\n\r\n下载地址已复制，请在浏览器中打开。";
                    Clipboard.SetText("https://standards.example/download");
                    MessageBox.Show(this, message, "鲁班标准更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(this, "暂无更新，当前已是最新版 V4.9.0。", "鲁班标准",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "检查更新失败：" + SafeMessage(error), "鲁班标准",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _updateButton.Enabled = true;
            }
        }

        /// <summary>
        /// Compares dotted versions part by part as integers. A part that does not parse counts as
        /// 0, and a missing part counts as 0. So "4.10" is greater than "4.9.0" (10 &gt; 9), "4.9"
        /// equals "4.9.0", and null compares as "0".
        /// </summary>
        private static int CompareVersion(string left, string right)
        {
            int[] leftParts = (left ?? string.Empty).Split('.').Select(delegate(string value)
            {
                int number;
                return int.TryParse(value, out number) ? number : 0;
            }).ToArray();
            int[] rightParts = (right ?? string.Empty).Split('.').Select(delegate(string value)
            {
                int number;
                return int.TryParse(value, out number) ? number : 0;
            }).ToArray();
            int count = Math.Max(leftParts.Length, rightParts.Length);
            for (int i = 0; i < count; i++)
            {
                int leftPart = i < leftParts.Length ? leftParts[i] : 0;
                int rightPart = i < rightParts.Length ? rightParts[i] : 0;
                if (leftPart != rightPart) return leftPart.CompareTo(rightPart);
            }
            return 0;
        }

        /// <summary>
        /// Rebuilds the filter labels, the result cards and the statistics line from _results. A
        /// result with no found record and no name candidate counts as unknown. Every other result
        /// counts as current when its display status is the current label, and as a warning
        /// otherwise, so the three counts add up to the "all" count. The first visible card is
        /// selected, or the selection is cleared when the filter hides everything.
        /// </summary>
        private void RenderResults()
        {
            _resultCards.SuspendLayout();
            // Disposing the old cards also removes them, with their tables, labels and buttons.
            while (_resultCards.Controls.Count > 0)
                _resultCards.Controls[0].Dispose();

            int currentCount = 0;
            int warningCount = 0;
            int unknownCount = 0;
            foreach (InspectionResult item in _results)
            {
                bool found = item.Record != null && item.Record.Found;
                bool named = item.NameCandidate != null;
                if (!found && !named)
                {
                    unknownCount++;
                    continue;
                }
                if (DisplayStatus(item) == "现行") currentCount++; else warningCount++;
            }

            foreach (Control control in _filters.Controls)
            {
                Button button = control as Button;
                if (button == null) continue;
                string tag = Convert.ToString(button.Tag);
                int count = tag == "all" ? _results.Count
                    : tag == "current" ? currentCount
                    : tag == "warn" ? warningCount : unknownCount;
                string label = tag == "all" ? "全部" : tag == "current" ? "现行" : tag == "warn" ? "警告" : "未收录";
                button.Text = label + " " + count;
                button.BackColor = tag == _activeFilter ? Color.FromArgb(220, 235, 255) : Color.White;
            }
            foreach (InspectionResult item in _results)
            {
                if (!MatchesFilter(item)) continue;
                _resultCards.Controls.Add(CreateResultCard(item));
            }
            _stats.Text = string.Format("共 {0} 处 · 现行 {1} · 警告 {2} · 未收录 {3}",
                _results.Count, currentCount, warningCount, unknownCount);
            // Selecting the first card also fills the detail text.
            if (_resultCards.Controls.Count > 0)
                SelectResult((Panel)_resultCards.Controls[0]);
            else
            {
                _selectedResult = null;
                _detail.Clear();
                _locateButton.Enabled = _replaceButton.Enabled = false;
            }
            // Layout was suspended while the cards were removed and added, so it is performed once
            // here.
            _resultCards.ResumeLayout(true);
        }

        /// <summary>
        /// Builds one card: a bold code-and-status title, a name line, and for results with
        /// replacement text a suggestion label and a copy button. The background and title colours
        /// are yellow for unknown results; for the others they come from StatusLabel, so current
        /// results are white and the rest pink. Clicks anywhere except the button select the card
        /// and locate the mention.
        /// </summary>
        private Panel CreateResultCard(InspectionResult item)
        {
            bool hasUnknownFlag = (item.Record == null || !item.Record.Found) && item.NameCandidate == null;
            // Uses the same width formula as ResizeResultCards, so new cards match cards that were
            // resized later.
            int cardWidth = Math.Max(180, _resultCards.ClientSize.Width - _resultCards.Padding.Horizontal
                - SystemInformation.VerticalScrollBarWidth - 4);
            int contentWidth = Math.Max(150, cardWidth - 24);
            var card = new Panel
            {
                Width = cardWidth,
                Height = 80,
                Margin = new Padding(0, 0, 0, 8),
                Padding = new Padding(10),
                BackColor = hasUnknownFlag ? Color.FromArgb(255, 251, 235)
                    : item.StatusLabel == "现行" ? Color.White : Color.FromArgb(255, 246, 246),
                BorderStyle = BorderStyle.FixedSingle,
                Tag = item,
                Cursor = Cursors.Hand
            };
            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                ColumnCount = 1,
                RowCount = 0,
                Margin = new Padding(0),
                Padding = new Padding(0),
                Width = contentWidth
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            var title = new Label
            {
                Text = item.Mention.Code + "  ·  " + DisplayStatus(item),
                AutoSize = true,
                MaximumSize = new Size(contentWidth, 0),
                Font = CreateUiFont(9F, FontStyle.Bold),
                ForeColor = hasUnknownFlag ? Color.FromArgb(154, 103, 0)
                    : item.StatusLabel == "现行" ? Color.FromArgb(6, 118, 71) : Color.FromArgb(180, 35, 24),
                Margin = new Padding(0, 0, 0, 5)
            };
            // The title owns a font created for it alone, so the font is disposed together with
            // the label when RenderResults disposes old cards.
            title.Disposed += delegate { title.Font.Dispose(); };
            // The name line prefers the name-match message, then the found record's name, then a
            // not-found message.
            var name = new Label
            {
                Text = item.NameCandidate != null
                    ? "报告编号未收录；名称匹配到 " + item.NameCandidate.Code
                    : item.Record != null && item.Record.Found ? item.Record.Name : "标准库中暂未找到该标准",
                AutoSize = true,
                MaximumSize = new Size(contentWidth, 0),
                ForeColor = Color.FromArgb(52, 64, 84),
                Margin = new Padding(0, 0, 0, 2)
            };
            // Incrementing RowCount after each use appends every control in a new row of the
            // single column.
            body.Controls.Add(title, 0, body.RowCount++);
            body.Controls.Add(name, 0, body.RowCount++);
            if (!string.IsNullOrWhiteSpace(item.ReplacementText))
            {
                var recommendation = new Label
                {
                    Text = (item.NameCandidate != null ? "标准号疑似写错，建议核对为：" : "建议采用：")
                        + item.ReplacementText,
                    AutoSize = true,
                    MaximumSize = new Size(contentWidth, 0),
                    ForeColor = Color.FromArgb(138, 75, 0),
                    Margin = new Padding(0, 4, 0, 4)
                };
                var copy = new Button
                {
                    Text = "复制建议内容",
                    AutoSize = true,
                    MinimumSize = new Size(Math.Min(150, contentWidth), 28),
                    FlatStyle = FlatStyle.Flat,
                    Tag = item,
                    Margin = new Padding(0, 0, 0, 0)
                };
                copy.Click += delegate
                {
                    Clipboard.SetText(item.ReplacementText);
                    _status.Text = "建议内容已复制，请在文档中人工替换";
                    _status.ForeColor = Color.SeaGreen;
                };
                body.Controls.Add(recommendation, 0, body.RowCount++);
                body.Controls.Add(copy, 0, body.RowCount++);
            }
            card.Controls.Add(body);
            LayoutResultCard(card, cardWidth);
            EventHandler click = delegate { SelectResult(card); LocateSelected(); };
            card.Click += click;
            AttachResultClick(body, click);
            return card;
        }

        private static void AttachResultClick(Control container, EventHandler click)
        {
            // Buttons keep their own behavior; every text/spacing control selects the result.
            if (!(container is Button)) container.Click += click;
            // Recursion stops at buttons, so the copy button and anything inside it keep only
            // their own click behaviour.
            foreach (Control child in container.Controls)
                if (!(child is Button)) AttachResultClick(child, click);
        }

        /// <summary>
        /// Chooses a status in priority order: a found name candidate means a suspected wrong code,
        /// then a name mismatch, then not found, and only then the date-based label. A found record
        /// with a mismatched name therefore shows the mismatch even when it is no longer current.
        /// </summary>
        private string DisplayStatus(InspectionResult item)
        {
            if (item == null) return "未知";
            if (item.NameCandidate != null && item.NameCandidate.Found)
                return "标准号疑似错误";
            if (item.NameMismatch)
                return "名称不符";
            if (item.Record == null || !item.Record.Found) return "未收录";
            return ImplementationStatus.DisplayLabel(item.Record.Status, item.Record.ImplementDate, _serverDate);
        }

        /// <summary>
        /// Cards that are not selected are recoloured as at creation time: yellow for unknown
        /// results, else from StatusLabel.
        /// </summary>
        private void SelectResult(Panel card)
        {
            // The chosen card turns light blue, and its result becomes the one the detail text and
            // locate action use.
            _selectedResult = card.Tag as InspectionResult;
            foreach (Control control in _resultCards.Controls)
            {
                Panel panel = control as Panel;
                if (panel == null) continue;
                InspectionResult item = panel.Tag as InspectionResult;
                panel.BackColor = panel == card ? Color.FromArgb(226, 239, 255)
                    : item != null && (item.Record == null || !item.Record.Found) && item.NameCandidate == null ? Color.FromArgb(255, 251, 235)
                    : item != null && item.StatusLabel == "现行" ? Color.White : Color.FromArgb(255, 246, 246);
            }
            ShowSelectedDetail();
        }

        /// <summary>
        /// Uses the same unknown, current and warning split as the counts in RenderResults, so each
        /// filter shows exactly the number on its button. Any other filter value shows everything.
        /// </summary>
        private bool MatchesFilter(InspectionResult item)
        {
            if (_activeFilter == "unknown") return (item.Record == null || !item.Record.Found)
                && item.NameCandidate == null;
            if (_activeFilter == "current") return item.Record != null && item.Record.Found
                && DisplayStatus(item) == "现行";
            if (_activeFilter == "warn") return item.NameCandidate != null
                || (item.Record != null && item.Record.Found && DisplayStatus(item) != "现行");
            return true;
        }

        private InspectionResult SelectedResult()
        {
            return _selectedResult;
        }

        /// <summary>
        /// Builds the detail text from the document text, the recognised code, the status, any
        /// document name, the database fields of a found record, any name match, and any
        /// suggestion. Locate is enabled whenever a result is selected; replace is enabled only
        /// when there is replacement text.
        /// </summary>
        private void ShowSelectedDetail()
        {
            InspectionResult item = SelectedResult();
            if (item == null)
            {
                _detail.Clear();
                _locateButton.Enabled = _replaceButton.Enabled = false;
                return;
            }
            StandardRecord record = item.Record;
            var lines = new List<string>
            {
                "文档原文：" + item.Mention.Raw,
                "识别编号：" + item.Mention.Code,
                "状态：" + DisplayStatus(item)
            };
            if (!string.IsNullOrWhiteSpace(item.Mention.Name)) lines.Add("文档名称：" + item.Mention.Name);
            if (record != null && record.Found)
            {
                lines.Add("数据库名称：" + record.Name);
                if (!string.IsNullOrWhiteSpace(record.ApprovalDept)) lines.Add("发布部门：" + record.ApprovalDept);
                if (!string.IsNullOrWhiteSpace(record.ImplementDate)) lines.Add("实施日期：" + record.ImplementDate);
            }
            else lines.Add("数据库暂未收录该标准");
            if (item.NameCandidate != null && item.NameCandidate.Found)
            {
                lines.Add("名称反查：标准名称匹配到《" + item.NameCandidate.Name + "》（" + item.NameCandidate.Code + "）");
                lines.Add("提示：报告中的标准号疑似写错，请核对编号");
            }
            if (!string.IsNullOrWhiteSpace(item.ReplacementText)) lines.Add("建议采用：" + item.ReplacementText);
            _detail.Text = string.Join(Environment.NewLine, lines.ToArray());
            _locateButton.Enabled = true;
            _replaceButton.Enabled = !string.IsNullOrWhiteSpace(item.ReplacementText);
        }

        /// <summary>
        /// Locate returns false when the mention is no longer in the document, and the user is then
        /// told to inspect again. Errors from the document are shown instead of being thrown.
        /// </summary>
        private void LocateSelected()
        {
            InspectionResult item = SelectedResult();
            if (item == null) return;
            try
            {
                if (!_document.Locate(item.Mention))
                {
                    MessageBox.Show(this, "未找到该条标准，文档可能已发生变化，请重新核查。", "鲁班标准",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(this, SafeMessage(error), "定位失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Reads the license state again and sets the status line. The activation panel is hidden
        /// only for an activated perpetual plan. Remaining days round up and stop at 0, so 29.2
        /// days left shows 30. An activated license with no expiry shows permanent activation.
        /// </summary>
        private void RefreshLicenseStatus()
        {
            LicenseDetail detail = _license.Refresh();
            if (detail.Activated)
            {
                // Permanent licenses do not need a visible activation-code field; keep
                // only the status and website actions on the license page.
                _activationPanel.Visible = detail.Plan != "perpetual";
                if (detail.ExpiresAt.HasValue)
                {
                    int remaining = Math.Max(0,
                        (int)Math.Ceiling((detail.ExpiresAt.Value - DateTime.Now).TotalDays));
                    SetLicenseMessage("已激活：" + detail.PlanLabel + "，剩余 " + remaining
                        + " 天，有效期至 " + detail.ExpiresAt.Value.ToString("yyyy-MM-dd"));
                }
                else
                {
                    SetLicenseMessage("授权状态：永久激活");
                }
            }
            else
            {
                _activationPanel.Visible = true;
                SetLicenseMessage("未激活，剩余试用 " + _license.TrialRemaining + " 次");
            }
        }

        /// <summary>
        /// Sets text and colour only. The status height is recomputed on the next
        /// ApplyResponsiveLayout, so a long message wraps only after a layout pass.
        /// </summary>
        private void SetLicenseMessage(string message, bool error = false)
        {
            _licenseStatus.Text = message;
            _licenseStatus.ForeColor = error ? Color.Firebrick : Color.FromArgb(6, 118, 71);
        }

        /// <summary>
        /// Maps timeout and certificate failures to specific messages. Every other status becomes a
        /// generic cannot-connect message.
        /// </summary>
        private static string NetworkMessage(WebException error)
        {
            if (error.Status == WebExceptionStatus.Timeout) return "请求超时，请稍后重试";
            if (error.Status == WebExceptionStatus.TrustFailure) return "HTTPS 证书验证失败";
            return "无法连接鲁班标准服务器";
        }

        /// <summary>
        /// A null error or a blank message becomes a generic "not completed" text, and longer
        /// messages are cut to 180 characters so dialogs and status lines stay short.
        /// </summary>
        private static string SafeMessage(Exception error)
        {
            string message = error == null ? string.Empty : error.Message;
            return string.IsNullOrWhiteSpace(message) ? "操作未完成" : message.Length <= 180 ? message : message.Substring(0, 180);
        }
    }
}
