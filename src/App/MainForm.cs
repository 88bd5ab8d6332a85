/*
 * Builds the main window: a coloured header, a wrapping bar of buttons that replaces the hidden
 * tab strip, and seven tab pages, three of which host panels that share one DocumentSearcher, one
 * LicenseStore and one SessionClient. The constructor creates the clients first, then the pages,
 * then the header and tab bar, then a hidden footer with a progress bar. Last, it wires the
 * resize, shown, activation and close events and an 80 ms polling timer. EnterCompactMode turns
 * the form into a borderless child control with pixel fonts and resets the cached layout. The
 * check tab holds both a card panel and an owner-drawn list, which starts hidden; list row heights
 * are measured and cached per width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    internal sealed partial class MainForm : Form
    {
        const string AppVersion = "6.1.0"; const int DefaultRowHeight = 40;
        /// <summary>
        /// FontScale multiplies every point-to-pixel conversion. MinimumFontSize is the pixel floor
        /// for those conversions, and ButtonFontSize is the fixed pixel size that
        /// ConvertFontsToPixels gives every button.
        /// </summary>
        const float FontScale = 1f;
        const float MinimumFontSize = 12f;
        const float ButtonFontSize = 12f;
        readonly DocumentSearcher searcher;
        /// <summary>
        /// One LicenseStore instance is shared by serviceClient, sessionClient and the separate
        /// FenlenixApiClient created for the law view, so all of them see the same license state.
        /// </summary>
        readonly LicenseStore access = new LicenseStore();
        readonly FenlenixApiClient serviceClient;
        readonly SessionClient sessionClient;
        readonly ItemStore library = new ItemStore();
        readonly TabControl tabs = new TabControl();
        readonly Panel tabBar = new Panel(); readonly List<SelectableButton> tabButtons = new List<SelectableButton>(); readonly Button CheckButton = new Button();
        /// <summary>
        /// heightCache holds measured list row heights that are valid only for the width in
        /// cachedWidth. Setting cachedWidth to 0 forces the next measurement to clear the cache,
        /// because a real list width is never 0.
        /// </summary>
        readonly Label StatusLabel = new Label(), SummaryLabel = new Label(); readonly FlowLayoutPanel FilterPanel = new FlowLayoutPanel(), cardPanel = new FlowLayoutPanel(); readonly ClickableListBox itemList = new ClickableListBox(); readonly Timer selectionTimer = new Timer(); readonly Dictionary<string,int> heightCache = new Dictionary<string, int>(); int cachedWidth;
        readonly TextBox detailBox = new TextBox();
        readonly Button LocateButton = new Button(), CopySuggestionButton = new Button(), CancelRequestsButton = new Button(), CheckUpdateButton = new Button(), LookupOnlineButton = new Button(); readonly TextBox librarySearchBox = new TextBox(); readonly Label LibrarySummaryLabel = new Label(); readonly ClickableListBox libraryList = new ClickableListBox(); List<CacheItem> entries = new List<CacheItem>();
        readonly TextBox installIdBox = new TextBox(), notesBox = new TextBox(); readonly Label LicenseStatusLabel = new Label(); readonly Panel contactPanel = new Panel(), accessPanel = new Panel(), footerPanel = new Panel(); 
        readonly ProgressBar progressBar = new ProgressBar(); readonly Label progressLabel = new Label();
        /// <summary>
        /// activeFilter starts as the same text used as the tag of the first filter button in
        /// BuildCheckTab.
        /// </summary>
        Panel headerPanel; Label TitleLabel, SubtitleLabel, AboutTitleLabel, AboutTextLabel, ContactLabel; Button CopyContactButton; string activeFilter = Localization.StringDecoder.GetString205(); RecordsPanel lawView; LookupPanel substanceView; SearchPanel hazardView;
        TabPage CheckTab, LibraryTab, LicenseTab, lawTab, lawListTab, substanceTab, hazardTab;
        /// <summary>
        /// A currentScale of 0 or less means ApplyDpiScale has not yet applied any scale.
        /// </summary>
        List<ImportStatus> results = new List<ImportStatus>(); ImportStatus selectedEntry; DateTime? serverDate; bool isCompact; float currentScale; int renderGeneration, lastLibraryWidth; bool libraryHeightsMeasured, isBusy; int lastClickIndex = -1; DateTime lastClickTime = DateTime.MinValue; int lastOpenedIndex = -1; bool isChecking;
        internal MainForm(object application)
        {
            // The clients must exist before BuildTabPages, which hands searcher, access and
            // sessionClient to the panels it creates. sessionClient wraps serviceClient, which
            // itself wraps access.
            searcher = new DocumentSearcher(application); serviceClient = new FenlenixApiClient(access); sessionClient = new SessionClient(access, serviceClient);
            Text = Localization.StringDecoder.GetString558(); StartPosition = FormStartPosition.CenterScreen; MinimumSize = new Size(900, 700); Size = new Size(1200, 850);
            // BuildTabPages must run before BuildTabBar, because AddTabButton stores the TabPage
            // fields as button tags. If the order were swapped, every tag would be null and
            // RefreshTabButtons could never mark the selected page.
            Font = new Font(Localization.StringDecoder.GetString36(), 9f); AutoScaleMode = AutoScaleMode.Dpi; BackColor = Color.FromArgb(246, 248, 251); BuildTabPages(); Controls.Add(tabs); BuildHeader(); BuildTabBar();
            // The tab control, header, tab bar and footer all use DockStyle.None, so docking never
            // sets their bounds and each must be positioned explicitly.
            footerPanel.Dock = DockStyle.None; footerPanel.Height = 26; footerPanel.BackColor = Color.FromArgb(240,244,250); footerPanel.Padding = new Padding(8,4,8,4);
            progressLabel.Dock = DockStyle.None; progressLabel.TextAlign = ContentAlignment.MiddleLeft; progressLabel.ForeColor = Color.FromArgb(45,65,95); progressLabel.AutoEllipsis = true;
            progressBar.Dock = DockStyle.None; progressBar.Width = 140; progressBar.Style = ProgressBarStyle.Blocks; progressBar.Minimum = 0; progressBar.Maximum = 100;
            // The footer starts hidden and is brought to the front so that, once shown, it draws
            // over the tab control instead of under it.
            footerPanel.Controls.Add(progressLabel); footerPanel.Controls.Add(progressBar); footerPanel.Visible = false; Controls.Add(footerPanel); footerPanel.BringToFront();
            // Handlers run in subscription order, so on every resize OnResizeLayout runs before
            // OnResizeRescale.
            Resize += OnResizeLayout; Shown += OnShownLayout; RefreshStatus(); Resize += OnResizeRescale; tabs.SelectedIndexChanged += OnSelectedTabChanged;
            // The timer starts here, so it ticks every 80 ms for as long as the message loop runs.
            // The three Shown handlers fire in order: layout, then sync, then the version check.
            selectionTimer.Interval = 80; selectionTimer.Tick += OnSelectionPollTick; selectionTimer.Start(); FormClosed += OnFormClosed;
            Activated += OnFormActivated; Shown += OnShownSyncAsync; Shown += OnShownCheckVersion;
        }
        /// <summary>
        /// Setting TopLevel to false is what lets the form be added to another control's Controls.
        /// AutoScaleMode is switched off before the fonts are converted, so automatic scaling does
        /// not resize the new pixel fonts again.
        /// </summary>
        internal void EnterCompactMode()
        {
            isCompact = true;
            TopLevel = false;
            FormBorderStyle = FormBorderStyle.None;
            Dock = DockStyle.Fill;
            ShowInTaskbar = false;
            WindowState = FormWindowState.Normal;
            MinimumSize = Size.Empty;
            MaximumSize = Size.Empty;
            Size = new Size(360, 720);
            AutoScaleMode = AutoScaleMode.None;
            ConvertFontsToPixels(this);
            ApplyDpiScale();
            // ApplyDpiScale can return early without touching the cache, so the cache is cleared
            // here unconditionally to force every row to be remeasured with the new fonts.
            heightCache.Clear();
            cachedWidth = 0;
            ApplyResponsiveLayout();
        }

        static void ConvertFontsToPixels(Control control)
        {
            if (control is Button)
            {
                // Buttons always get a fixed pixel font of ButtonFontSize, whatever their current
                // unit. That keeps button text the same size in the narrow docked pane.
                control.Font = new Font(control.Font.FontFamily, ButtonFontSize, control.Font.Style, GraphicsUnit.Pixel);
            }
            else if (control.Font != null && control.Font.Unit != GraphicsUnit.Pixel)
            {
                Font font = control.Font;
                // Points become pixels at 96 DPI: 9pt gives 12px, and 12pt gives 16px. Nothing
                // falls below MinimumFontSize pixels. Fonts already in pixels are skipped, so a
                // second call does not shrink them again.
                float size = Math.Max(MinimumFontSize, font.SizeInPoints * 96f / 72f * FontScale);
                control.Font = new Font(font.FontFamily, size, font.Style, GraphicsUnit.Pixel);
            }
            // Recursion visits the whole control tree depth first, so every nested label, panel
            // and button is converted in one call from the form.
            foreach (Control child in control.Controls) { ConvertFontsToPixels(child); }
        }
        void ApplyDpiScale()
        {
            float scale = DpiHelper.GetScaleFactor(this);
            if (scale <= 0)
            {
                return;
            }
            // On the first call, previous is 1, so the ratio equals the scale itself. Fonts are
            // converted on that first call even when the ratio is 1, but bounds are scaled only
            // when the ratio differs from 1 by 2 percent or more. Going from 1.0 to 1.5 scales
            // bounds by 1.5. Going from 1.0 to 1.01 returns early and changes nothing.
            bool firstCall = currentScale <= 0;
            float previous = firstCall ? 1f : currentScale;
            float ratio = scale / previous;
            bool changed = Math.Abs(ratio - 1f) >= 0.02f;
            if (!firstCall && !changed)
            {
                return;
            }
            DpiHelper.ConvertFontsToPoints(this);
            if (changed) { DpiHelper.ScaleControlBounds(this, ratio); }
            currentScale = scale;
            heightCache.Clear();
            cachedWidth = 0;
        }
        /// <summary>
        /// Scaling runs as soon as the window handle exists. A later call at the same scale returns
        /// early without converting anything.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ApplyDpiScale(); }
        int ScaleValue(int value) { return DpiHelper.ScaleValue(this, value); }
        /// <summary>
        /// Outside compact mode this returns a plain point font. In compact mode, 9pt regular
        /// becomes 12 pixels and 9pt bold becomes 12.8 pixels, and nothing falls below
        /// MinimumFontSize. The caller owns the returned font and must dispose it, as
        /// MeasureItemHeight does with using.
        /// </summary>
        Font CreateScaledFont(float size, FontStyle style) { if (!isCompact) { return new Font(Font.FontFamily, size, style, GraphicsUnit.Point); } float pixels = Math.Max(MinimumFontSize, size * 96f / 72f * FontScale + (style == FontStyle.Bold ? .8f : 0f)); return DpiHelper.CreateScaledFont(Font.FontFamily, pixels, style); }
        void BuildHeader()
        {
            // When this is called from the constructor, isCompact is still false, so the title
            // uses the 20-point size. The subtitle is anchored on both sides and ellipsized, so it
            // follows the header's width.
            headerPanel = new Panel {Dock=DockStyle.None, Height=92, BackColor=Color.FromArgb(27, 105, 194)}; headerPanel.Paint += PaintHeader; TitleLabel = new Label {Text=Localization.StringDecoder.GetString558(), AutoSize = true, Left = 20, Top = 15, Font = new Font(Font.FontFamily, isCompact ? 14f : 20f, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.Transparent}; headerPanel.Controls.Add(TitleLabel); SubtitleLabel = new Label {Text=Localization.StringDecoder.GetString567(), AutoSize = false, Left = 21, Top = 55, Height = 25, ForeColor = Color.FromArgb(226, 239,255), BackColor = Color.Transparent, AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right}; headerPanel.Controls.Add(SubtitleLabel); Controls.Add(headerPanel);
        }

        void BuildTabBar()
        {
            tabBar.Dock = DockStyle.None; tabBar.Height = 48; tabBar.BackColor = Color.White; tabBar.Paint += PaintTabBar;
            // The buttons are added in the same order as the pages in BuildTabPages, and each
            // button's Tag is the page it selects.
            AddTabButton(Localization.StringDecoder.GetString568(),CheckTab);AddTabButton(Localization.StringDecoder.GetString388(),lawTab);AddTabButton(Localization.StringDecoder.GetString569(),substanceTab);AddTabButton(Localization.StringDecoder.GetString570(),hazardTab);AddTabButton(Localization.StringDecoder.GetString571(),LibraryTab);AddTabButton(Localization.StringDecoder.GetString572(),lawListTab);AddTabButton(Localization.StringDecoder.GetString573(),LicenseTab);
            Controls.Add(tabBar);tabBar.BringToFront();RefreshTabButtons();
        }
        /// <summary>
        /// Each button gets its own TabSelectHandler, which keeps the form and the button together
        /// for the click callback. The caption font is a fixed 18 pixels, whatever the form's font
        /// is.
        /// </summary>
        void AddTabButton(string text,TabPage page){TabSelectHandler handler=new TabSelectHandler();handler.Owner=this;handler.Button=new SelectableButton{Text=text,Tag=page,Font=new Font(Localization.StringDecoder.GetString36(),18f,FontStyle.Regular,GraphicsUnit.Pixel)};handler.Button.Click+=handler.SelectOwnerTab;tabButtons.Add(handler.Button);tabBar.Controls.Add(handler.Button);}
        /// <summary>
        /// Tags are compared by reference to the selected page. Because every button holds a
        /// distinct page, at most one button is marked selected.
        /// </summary>
        void RefreshTabButtons(){foreach(SelectableButton button in tabButtons){button.SetSelected(ReferenceEquals(button.Tag,tabs.SelectedTab));}}
        void LayoutTabButtons()
        {
            if (tabButtons.Count == 0) { return; }
            int left = 0, totalWidth = 0; int[] widths = new int[tabButtons.Count];
            // Measures each caption in a bold copy of its font, so a button keeps its width when
            // SetSelected switches it to the selected look. The temporary font is disposed right
            // away; the summed width in totalWidth is not read afterwards.
            for (int i = 0; i < widths.Length; i++) { SelectableButton button = tabButtons[i]; using (Font boldFont = new Font(button.Font, FontStyle.Bold)) { widths[i] = TextRenderer.MeasureText(button.Text, boldFont).Width; } totalWidth += widths[i]; }
            // A button moves to a new 48-pixel row only when it would overflow and is not already
            // first in its row, so an over-wide button sits alone in its row. With a client width
            // of 300 and padded widths of 112, 132 and 122, the first two share row 0 (ending at
            // 244) and the third starts at top 48.
            int top = 0; for (int i = 0; i < widths.Length; i++) { int width = widths[i] + 12; if (left > 0 && left + width > tabBar.ClientSize.Width) { left = 0; top += 48; } tabButtons[i].SetBounds(left, top, width, 48); left += width; }
        }
        /// <summary>
        /// Computes the bar height for a given width using the same wrap rule as LayoutTabButtons,
        /// but with DPI-scaled padding and row height. Starting at one row height means an empty
        /// button list still yields one row. A narrower width can only add rows.
        /// </summary>
        int CalculateTabBarHeight(int width){int rowHeight=MeasureTabButtonHeight(),left=0,height=rowHeight;foreach(SelectableButton button in tabButtons){using(Font boldFont=new Font(button.Font,FontStyle.Bold)){int buttonWidth=TextRenderer.MeasureText(button.Text,boldFont).Width+ScaleValue(12);if(left>0&&left+buttonWidth>width){left=0;height+=rowHeight;}left+=buttonWidth;}}return height;}
        /// <summary>
        /// The row height is the larger of 48 scaled pixels and the sample text's height plus 12
        /// scaled pixels. It is measured in the first button's font, or in the form's font when
        /// there are no buttons.
        /// </summary>
        int MeasureTabButtonHeight(){Font font=tabButtons.Count>0?tabButtons[0].Font:Font;return Math.Max(ScaleValue(48),TextRenderer.MeasureText(Localization.StringDecoder.GetString574(),font).Height+ScaleValue(12));}
        void BuildTabPages()
        {
            // A fixed 0x1 item size hides the built-in tab strip. Pages are switched only through
            // the buttons on tabBar.
            tabs.Dock = DockStyle.None; tabs.Appearance = TabAppearance.FlatButtons; tabs.SizeMode = TabSizeMode.Fixed; tabs.ItemSize = new Size(0, 1);
            // The check page's padding is smaller than the library and license pages' 18, and the
            // embedded panel pages use 8.
            CheckTab = new TabPage(Localization.StringDecoder.GetString568()) { BackColor = BackColor, Padding = new Padding(12) };
            LibraryTab = new TabPage(Localization.StringDecoder.GetString571()) { BackColor = BackColor, Padding = new Padding(18) };
            LicenseTab = new TabPage(Localization.StringDecoder.GetString573()) { BackColor = BackColor, Padding = new Padding(18) };
            lawTab = new TabPage(Localization.StringDecoder.GetString388()) { BackColor = BackColor, Padding = new Padding(8) };
            // The law view gets its own FenlenixApiClient, but over the shared LicenseStore. Its
            // Loaded event is routed to the form's access check.
            lawView = new RecordsPanel(searcher, new FenlenixApiClient(access));
            lawView.Loaded += OnCheckAccess;
            lawTab.Controls.Add(lawView);
            lawListTab = new TabPage(Localization.StringDecoder.GetString572()) { BackColor = BackColor, Padding = new Padding(8) };
            // The list tab shows a page produced by the same RecordsPanel, so the law tab and the
            // law list tab share one panel's state.
            lawListTab.Controls.Add(lawView.BuildListPage());
            substanceTab = new TabPage(Localization.StringDecoder.GetString569()) { BackColor = BackColor, Padding = new Padding(8) };
            // The substance and hazard panels each get a new ApiClient, but both are built over
            // the shared sessionClient.
            substanceView = new LookupPanel(new ApiClient(sessionClient), sessionClient);
            substanceTab.Controls.Add(substanceView);
            hazardTab = new TabPage(Localization.StringDecoder.GetString570()) { BackColor = BackColor, Padding = new Padding(8), AutoScroll = true };
            hazardView = new SearchPanel(searcher, sessionClient, new ApiClient(sessionClient));
            hazardTab.Controls.Add(hazardView);
            CheckTab.AutoScroll = LibraryTab.AutoScroll = LicenseTab.AutoScroll = true;
            tabs.TabPages.AddRange(new[] { CheckTab, lawTab, substanceTab, hazardTab, LibraryTab, lawListTab, LicenseTab });
            // Tab contents are built after the pages are added, so each Build method fills a page
            // that is already part of the tab control.
            BuildCheckTab(CheckTab); BuildLibraryTab(LibraryTab); BuildLicenseTab(LicenseTab);
        }
        internal void ShowLawTab(){if(lawTab!=null){tabs.SelectedTab=lawTab;}}
        /// <summary>
        /// Unlike ShowLawTab, the substance and hazard tabs switch only when EnsureTabAccess
        /// returns true; otherwise the current tab stays selected.
        /// </summary>
        internal void ShowSubstanceTab(){if(substanceTab!=null&&EnsureTabAccess(substanceTab)){tabs.SelectedTab=substanceTab;}}
        internal void ShowHazardTab(){if(hazardTab!=null&&EnsureTabAccess(hazardTab)){tabs.SelectedTab=hazardTab;}}
        void BuildCheckTab(TabPage page)
        {
            // One ContextMenuOpeningHandler is shared by all the filter buttons and by the list's
            // context menu, so they act on a single host.
            ContextMenuOpeningHandler menuHandler = new ContextMenuOpeningHandler { Host = this };
            Panel toolbar = new Panel { Dock = DockStyle.Top, Height = 148, Padding = new Padding(0, 4, 0, 4) };
            // The online lookup button starts disabled, and the CheckButton is the only one given
            // the primary style flag.
            StyleButton(CheckButton, Localization.StringDecoder.GetString575(), true); CheckButton.Click += OnCheckClickedAsync; StyleButton(LookupOnlineButton, Localization.StringDecoder.GetString576(), false); LookupOnlineButton.Enabled = false; LookupOnlineButton.Click += OnLookupOnlineClickedAsync;
            StyleButton(CancelRequestsButton, Localization.StringDecoder.GetString48(), false); CancelRequestsButton.Click += OnCancelRequestsClicked; StyleButton(CheckUpdateButton, Localization.StringDecoder.GetString577(), false); CheckUpdateButton.Click += OnCheckUpdateClickedAsync; StatusLabel.Text = Localization.StringDecoder.GetString578(); StatusLabel.AutoEllipsis = true; StatusLabel.ForeColor = Color.DimGray;
            SummaryLabel.Text = Localization.StringDecoder.GetString579(); SummaryLabel.AutoEllipsis = false; SummaryLabel.ForeColor = Color.FromArgb(65, 90, 120);
            FilterPanel.FlowDirection = FlowDirection.LeftToRight; FilterPanel.WrapContents = false;
            // Each filter text is stored in its button's Tag. The first one matches the initial
            // activeFilter.
            foreach (string filter in new[] { Localization.StringDecoder.GetString205(), Localization.StringDecoder.GetString312(), Localization.StringDecoder.GetString17(), Localization.StringDecoder.GetString6(), Localization.StringDecoder.GetString62(), Localization.StringDecoder.GetString580() })
            {
                ButtonTagHandler handler = new ButtonTagHandler { Owner = menuHandler };
                handler.Button = new Button { Tag = filter, AutoSize = true, Height = 27, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(43, 68, 98), Margin = new Padding(0, 0, 6, 0), UseVisualStyleBackColor = false };
                handler.Button.FlatAppearance.BorderColor = Color.FromArgb(158, 183, 213); handler.Button.FlatAppearance.MouseOverBackColor = Color.FromArgb(241, 247, 255);
                handler.Button.Click += handler.OnButtonTagClicked;
                FilterPanel.Controls.Add(handler.Button);
            }
            toolbar.Controls.AddRange(new Control[] { CheckButton, LookupOnlineButton, CancelRequestsButton, CheckUpdateButton, StatusLabel, SummaryLabel, FilterPanel });
            // Cards flow top to bottom without wrapping, so each card takes its own row and the
            // panel scrolls only vertically.
            cardPanel.Dock = DockStyle.Fill; cardPanel.FlowDirection = FlowDirection.TopDown; cardPanel.WrapContents = false; cardPanel.AutoScroll = true; cardPanel.Padding = new Padding(2, 4, 2, 8); cardPanel.BackColor = BackColor; cardPanel.Resize += OnCardPanelResize;
            // OwnerDrawVariable makes the list raise MeasureItem for each row, so rows can have
            // different heights. IntegralHeight is off so the docked list fills its height exactly
            // instead of snapping to whole rows.
            itemList.Dock = DockStyle.Fill; itemList.DrawMode = DrawMode.OwnerDrawVariable; itemList.BorderStyle = BorderStyle.None; itemList.IntegralHeight = false; itemList.HorizontalScrollbar = false; itemList.BackColor = BackColor;
            itemList.MeasureItem += OnMeasureItem; itemList.DrawItem += OnDrawItem; itemList.AddItemClickedHandler(OpenItemAt); itemList.MouseDown += OnItemListMouseDown; itemList.SelectedIndexChanged += OnItemListSelectedIndexChanged; itemList.KeyDown += HandleReturnKey;itemList.Resize+=OnItemListResize;
            menuHandler.Menu=new ContextMenuStrip();menuHandler.Menu.Opening+=menuHandler.OnContextMenuOpening;itemList.ContextMenuStrip=menuHandler.Menu;
            itemList.Visible = false;
            // The toolbar is laid out for at least 260 pixels, because the page's client
            // width may still be small or zero at this point.
            page.Controls.Add(cardPanel); page.Controls.Add(itemList); page.Controls.Add(toolbar); LayoutToolbar(toolbar, Math.Max(260, page.ClientSize.Width - 24));RenderResults();
        }
        /// <summary>
        /// The available width subtracts padding, a vertical scrollbar's width and 4 more, so cards
        /// never force a horizontal scrollbar once the vertical one appears. A 600-pixel client
        /// with 4 pixels of padding and a 17-pixel scrollbar gives cards 575 pixels, and no card is
        /// narrower than 180.
        /// </summary>
        void ResizeItemCards(){if(cardPanel==null){return;}int available=cardPanel.ClientSize.Width-cardPanel.Padding.Horizontal-SystemInformation.VerticalScrollBarWidth-4;int width=Math.Max(180,available);cardPanel.HorizontalScroll.Enabled=false;cardPanel.HorizontalScroll.Visible=false;foreach(Control control in cardPanel.Controls){var card=control as Panel;if(card!=null){FitCardToWidth(card,width);}}cardPanel.PerformLayout();}
        /// <summary>
        /// Labels get a maximum width so they wrap, and the table's height is taken from its
        /// preferred size at that width. The card is then the table's height plus vertical padding
        /// plus 2. A card without a TableLayoutPanel only gets its width set.
        /// </summary>
        static void FitCardToWidth(Panel card,int width){card.Width=width;int innerWidth=Math.Max(140,width-card.Padding.Horizontal-2);TableLayoutPanel table=card.Controls.OfType<TableLayoutPanel>().FirstOrDefault();if(table==null){return;}table.Width=innerWidth;foreach(Label label in table.Controls.OfType<Label>()){label.MaximumSize=new Size(innerWidth,0);}table.PerformLayout();table.Height=table.GetPreferredSize(new Size(innerWidth,0)).Height;card.Height=table.Height+card.Padding.Vertical+2;}
        int MeasureItemHeight(ImportStatus item,int width)
        {
            // A null item gets a fixed scaled height and is never cached. A change of width drops
            // every cached height, because wrapping depends on width. The cache key joins title,
            // state, subtitle and suggestion, so items with the same four texts share one
            // entry.
            if(item==null){return ScaleValue(64);}if(cachedWidth!=width){cachedWidth=width;heightCache.Clear();}string key=item.Metadata.MatchText+Localization.StringDecoder.GetString581()+GetItemState(item)+Localization.StringDecoder.GetString581()+BuildItemSubtitle(item)+Localization.StringDecoder.GetString581()+item.SuggestedReplacement();
            // A cache hit returns before any font is created or any text is measured.
            int height;if(heightCache.TryGetValue(key,out height)){return height;}
            // NoPrefix keeps an ampersand as literal text, and WordBreak lets the text wrap within
            // the width given to MeasureText.
            TextFormatFlags flags=TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak|TextFormatFlags.NoPadding;
            // The state badge is the bold width of the state text plus 18, capped at 200. The
            // title then wraps in what is left, minus 10 more, but never narrower than 80. At
            // width=400 with a 60-pixel state, the badge is 78 and the title wraps at 312.
            using(Font bold=CreateScaledFont(9f,FontStyle.Bold))using(Font regular=CreateScaledFont(9f,FontStyle.Regular)){int badge=Math.Min(200,TextRenderer.MeasureText(GetItemState(item),bold,Size.Empty,TextFormatFlags.NoPadding).Width+18);
                // The title wraps in the width left beside the badge, but the body is measured
                // against the full width.
                int titleWidth=Math.Max(80,width-badge-10);int titleHeight=TextRenderer.MeasureText(item.Metadata.MatchText,bold,new Size(titleWidth,0),flags).Height;string body=ItemText(item);int bodyHeight=TextRenderer.MeasureText(body,regular,new Size(width,0),flags).Height;
                // The suggestion line adds its own height plus 4 only when the suggestion is not
                // blank. The total is title plus body plus that line plus 30 scaled pixels, raised
                // to at least 76 scaled pixels.
                int suggestionHeight=string.IsNullOrWhiteSpace(item.SuggestedReplacement())?0:TextRenderer.MeasureText(Localization.StringDecoder.GetString582()+item.SuggestedReplacement(),regular,new Size(width,0),flags).Height+4;int total=Math.Max(ScaleValue(76),titleHeight+bodyHeight+suggestionHeight+ScaleValue(30));heightCache[key]=total;return total;
            }
        }

        /// <summary>
        /// Its result is part of MeasureItemHeight's cache key, so changing these texts changes
        /// which rows share a cached height.
        /// </summary>
        string BuildItemSubtitle(ImportStatus item)
        {
            // The checks run in a fixed order and the first match wins. Superseded or other-variant
            // items with a secondary record come before an alias prefix, then the secondary record's
            // flag, then the primary record. A primary record with a blank Name falls back to a
            // default text.
            if(item.IsSuperseded&&item.SecondaryRecord!=null){return Localization.StringDecoder.GetString583()+item.SecondaryRecord.Code+Localization.StringDecoder.GetString110();}if(item.IsOtherVariant&&item.SecondaryRecord!=null){return Localization.StringDecoder.GetString584()+item.Metadata.Code+Localization.StringDecoder.GetString585()+item.SecondaryRecord.Code+Localization.StringDecoder.GetString110();} if(item.HasAliasPrefix&&item.Metadata!=null){return Localization.StringDecoder.GetString586()+item.Metadata.Code+Localization.StringDecoder.GetString110();}if(item.SecondaryRecord!=null&&item.SecondaryRecord.IsValid){return Localization.StringDecoder.GetString587()+item.SecondaryRecord.Code;}if(item.PrimaryRecord!=null&&item.PrimaryRecord.IsValid){return string.IsNullOrWhiteSpace(item.PrimaryRecord.Name)?Localization.StringDecoder.GetString588():item.PrimaryRecord.Name;}if(item.PrimaryRecord!=null&&!string.IsNullOrWhiteSpace(item.PrimaryRecord.LatestCode)){return Localization.StringDecoder.GetString589()+item.PrimaryRecord.LatestCode+(string.IsNullOrWhiteSpace(item.PrimaryRecord.LatestName)?string.Empty:Localization.StringDecoder.GetString109()+item.PrimaryRecord.LatestName+Localization.StringDecoder.GetString110());}return Localization.StringDecoder.GetString590();
        }
    }
}
