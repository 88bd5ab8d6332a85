/*
 * Hosts a WinForms panel where the user types a brief and Resolver turns it into a report of
 * pages. The user then gives each page a decision or an override and builds a package text, which
 * can be copied to the clipboard or inserted through the DocumentSearcher host. Every change to
 * the brief text increments _revision, and a report counts as current only while
 * _lastBuildRevision matches it. SetDecision, WithholdUndecided, BuildPackage and EditEntry refuse
 * to act on a stale report. Decisions (_decisions) and overrides (_choices) are keyed by page Body
 * and kept until they are removed, the brief is reparsed or the panel is reset. After each change
 * RefreshAll rebuilds the summary, filter buttons and cards from _lastBuild, and LayoutUi stacks
 * the controls top to bottom using measured text heights.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Localization;

namespace App
{
internal sealed class SearchPanel : UserControl
{
  private const int BasePadding = 12;
  /// <summary>
  /// Smallest font size, in pixels, that ScaleFontForControlMinimum lets through; 11.25 px equals
  /// 8.4375 pt at 96 pixels per inch (11.25 × 72 / 96).
  /// </summary>
  private const float MinimumFontPixels = 11.25F;
  /// <summary>
  /// Panel palette, also returned by the colour properties at the end of the class.
  /// </summary>
  private static readonly Color SurfaceBackground = Color.FromArgb(244, 248, 253);
  private static readonly Color CardBackground = Color.White;
  private static readonly Color TextColor = Color.FromArgb(24, 49, 78);
  private static readonly Color MutedTextColor = Color.FromArgb(86, 110, 139);
  private static readonly Color BorderColor = Color.FromArgb(205, 219, 236);
  private static readonly Color PrimaryColor = Color.FromArgb(21, 101, 204);
  private static readonly Color ActiveBackground = Color.FromArgb(234, 243, 255);
  private static readonly Color WarningColor = Color.FromArgb(155, 91, 0);
  private static readonly Color WarningBackground = Color.FromArgb(255, 246, 229);
  private static readonly Color SuccessColor = Color.FromArgb(6, 118, 71);
  private static readonly Color DangerBackground = Color.FromArgb(253, 240, 240);
  private static readonly Color DangerColor = Color.FromArgb(176, 42, 55);
  /// <summary>
  /// Text loaded by the sample button: six parts joined with the same separator that AppendTemplate
  /// inserts before a new entry.
  /// </summary>
  private static readonly string SampleBrief = string.Join(StringDecoder.GetString32(), new string[] {
    StringDecoder.GetString267(),
    StringDecoder.GetString268(),
    StringDecoder.GetString269(),
    StringDecoder.GetString270(),
    StringDecoder.GetString271(),
    StringDecoder.GetString272()
  });

  /// <summary>
  /// Target of WritePackage's InsertText call; when it is null, writing stops with an error status.
  /// </summary>
  private readonly DocumentSearcher _host;
  /// <summary>
  /// Null when HazardCatalog.LoadShared threw. ReparseBrief then only reports an error, and
  /// _initError holds the exception text.
  /// </summary>
  private readonly HazardCatalog _catalog;
  /// <summary>
  /// Session and client are only passed on to RecordEditorForm and exposed by properties; the
  /// single-argument constructor leaves both null.
  /// </summary>
  private readonly SessionClient _session;
  private readonly ApiClient _client;
  private readonly Label _catalogLabel = new Label();
  private readonly Label _briefTitleLabel = new Label();
  private readonly Label _briefCountsLabel = new Label();
  private readonly TextBox _briefBox = new TextBox();
  private readonly FlowLayoutPanel _addMenuPanel = new FlowLayoutPanel();
  private readonly Button _parseButton = new Button();
  /// <summary>
  /// Created in BuildUi through CreateActionButton rather than by a field initializer.
  /// </summary>
  private Button _sampleButton;
  private readonly Label _statusLabel = new Label();
  private readonly Label _summaryLabel = new Label();
  private readonly Label _countsSummaryLabel = new Label();
  private readonly Panel _coverageBar = new Panel();
  private readonly FlowLayoutPanel _filterPanel = new FlowLayoutPanel();
  private readonly FlowLayoutPanel _listPanel = new FlowLayoutPanel();
  private readonly Label _staleLabel = new Label();
  private readonly Button _withholdButton = new Button();
  private readonly Label _previewTitleLabel = new Label();
  private readonly TextBox _previewBox = new TextBox();
  private readonly Button _buildPackageButton = new Button();
  private readonly Button _copyPreviewButton = new Button();
  private readonly Button _writePackageButton = new Button();
  /// <summary>
  /// Buttons registered by StyleActionButton or CreateActionButton, whose fonts ApplyCurrentStyle
  /// resets; filter buttons are not in this list.
  /// </summary>
  private readonly List<Button> _actionButtons = new List<Button>();
  /// <summary>
  /// Section add buttons only; UpdateButtonSizes fits them to their captions.
  /// </summary>
  private readonly List<Button> _menuButtons = new List<Button>();
  /// <summary>
  /// Decision per page, keyed by PageRecord.Body with ordinal comparison. An empty value counts as
  /// no decision in EntryStateOf and HasDecision. Keys whose value equals StringDecoder.GetString30
  /// are sent to the resolver as forced ids.
  /// </summary>
  private readonly Dictionary<string, string> _decisions = new Dictionary<string, string>(StringComparer.Ordinal);
  /// <summary>
  /// Override config per key, set by SetOverride and passed to Resolver.BuildReportWithOverrides; a
  /// card is flagged as overridden when its page Body is a key here.
  /// </summary>
  private readonly Dictionary<string, SiteConfig> _choices = new Dictionary<string, SiteConfig>(StringComparer.Ordinal);
  private string _initError = string.Empty;
  /// <summary>
  /// Report from the last parse or build; null before the first parse and after ResetAll.
  /// </summary>
  private Catalog _lastBuild;
  /// <summary>
  /// Value of _revision when _lastBuild was produced; IsStale compares the two. ResetAll sets it
  /// back to -1.
  /// </summary>
  private int _lastBuildRevision = -1;
  /// <summary>
  /// Incremented on every TextChanged of the brief box, including text set by code such as the
  /// sample button and AppendTemplate.
  /// </summary>
  private int _revision;
  /// <summary>
  /// Guards LayoutUi against nested passes and tells UpdateCardWidths to wait until layout ends.
  /// </summary>
  private bool _layoutInProgress;
  /// <summary>
  /// Package text from the last successful BuildPackage. Empty means there is none, which makes
  /// copy and write build first.
  /// </summary>
  private string _previewSource = string.Empty;
  /// <summary>
  /// Card filter. The GetString205 value shows all pages and the GetString223 value shows pages in
  /// that state; any other value is a category code matched by PageVisible.
  /// </summary>
  private string _filter = StringDecoder.GetString205();
  /// <summary>
  /// Bold fonts made by ApplyCurrentStyle; HeadingFont and TitleFont fall back to Font while these
  /// are null.
  /// </summary>
  private Font _headingFont;
  private Font _titleFont;

  /// <summary>
  /// Builds the panel without a session or API client, so the editor later receives null for both.
  /// </summary>
  internal SearchPanel(DocumentSearcher host) : this(host, null, null)
  {
  }

  internal SearchPanel(DocumentSearcher host, SessionClient session, ApiClient client)
  {
    _host = host;
    _session = session;
    _client = client;
    Dock = DockStyle.Fill;
    BackColor = SurfaceBackground;
    // Assigning Font raises OnFontChanged, so ApplyCurrentStyle already runs here while the button
    // lists are still empty.
    Font = new Font(StringDecoder.GetString36(), 9F);

    // A catalog load failure is not rethrown. The panel still builds, _catalogLabel gets the
    // no-catalog text, and HasCatalog and InitError expose the failure.
    try
    {
      _catalog = HazardCatalog.LoadShared();
    }
    catch (Exception ex)
    {
      _catalog = null;
      _initError = ex.ToString();
    }

    BuildUi();
    // Runs after BuildUi so the buttons and labels created there get their derived fonts and
    // sizes.
    ApplyCurrentStyle();
  }

  internal bool HasCatalog { get { return _catalog != null; } }

  internal string InitError { get { return _initError; } }

  /// <summary>
  /// Layout offsets and sizes are passed through this DPI helper before use.
  /// </summary>
  private int Scale(int value) { return DpiHelper.ScaleValue(this, value); }

  /// <summary>
  /// Configures the fixed controls, wires their events and adds them to Controls. Their positions
  /// come from LayoutUi, not from the order in which they are added.
  /// </summary>
  private void BuildUi()
  {
    _catalogLabel.AutoSize = false;
    _catalogLabel.ForeColor = PrimaryColor;
    _catalogLabel.BackColor = ActiveBackground;
    _catalogLabel.Text = _catalog != null ? StringDecoder.GetString207() : StringDecoder.GetString206();

    _briefTitleLabel.AutoSize = false;
    _briefTitleLabel.ForeColor = TextColor;
    _briefTitleLabel.Text = StringDecoder.GetString208();

    _briefCountsLabel.AutoSize = false;
    _briefCountsLabel.ForeColor = MutedTextColor;

    _briefBox.Multiline = true;
    _briefBox.ScrollBars = ScrollBars.Vertical;
    _briefBox.BorderStyle = BorderStyle.FixedSingle;
    _briefBox.AcceptsReturn = true;
    // Every edit goes through BriefChanged, which makes an existing report stale.
    _briefBox.TextChanged += delegate(object sender, EventArgs e) { BriefChanged(); };

    _addMenuPanel.AutoSize = true;
    _addMenuPanel.WrapContents = true;
    _addMenuPanel.FlowDirection = FlowDirection.LeftToRight;
    _addMenuPanel.BackColor = SurfaceBackground;
    _addMenuPanel.Margin = new Padding(0);
    // One add button per Resolver section; the local copy gives each click handler its own
    // section.
    foreach (string section in Resolver.sectionNames)
    {
      string currentSection = section;
      Button button = CreateActionButton(Resolver.GetSectionLabel(currentSection) + StringDecoder.GetString209());
      button.Click += delegate(object sender, EventArgs e) { AppendTemplate(currentSection); };
      _menuButtons.Add(button);
      _addMenuPanel.Controls.Add(button);
    }
    _sampleButton = CreateActionButton(StringDecoder.GetString210());
    _sampleButton.Click += delegate(object sender, EventArgs e) {
      // Assigning the text raises TextChanged, so loading the sample makes any current report
      // stale, just as typing does.
      _briefBox.Text = SampleBrief;
      SetInfoStatus(StringDecoder.GetString266());
    };
    _addMenuPanel.Controls.Add(_sampleButton);
    Button resetButton = CreateActionButton(StringDecoder.GetString211());
    resetButton.Click += delegate(object sender, EventArgs e) { ResetAll(); };
    _addMenuPanel.Controls.Add(resetButton);

    StyleActionButton(_parseButton, StringDecoder.GetString212(), true);
    _parseButton.Click += delegate(object sender, EventArgs e) { ReparseBrief(); };

    _statusLabel.AutoSize = false;
    _statusLabel.ForeColor = MutedTextColor;
    _statusLabel.Text = StringDecoder.GetString213();

    _summaryLabel.AutoSize = false;
    _summaryLabel.ForeColor = TextColor;

    _countsSummaryLabel.AutoSize = false;
    _countsSummaryLabel.ForeColor = MutedTextColor;

    _coverageBar.BackColor = CardBackground;
    // The bar has no child controls; DrawCoverage paints it from the current counts on each Paint.
    _coverageBar.Paint += delegate(object sender, PaintEventArgs e) { DrawCoverage(e.Graphics); };

    _filterPanel.AutoSize = true;
    _filterPanel.WrapContents = true;
    _filterPanel.BackColor = SurfaceBackground;
    _filterPanel.Margin = new Padding(0);

    _listPanel.AutoScroll = true;
    _listPanel.FlowDirection = FlowDirection.TopDown;
    _listPanel.WrapContents = false;
    _listPanel.BackColor = SurfaceBackground;
    _listPanel.Padding = new Padding(0);
    _listPanel.Margin = new Padding(0);
    // Cards follow the list width whenever the list panel resizes, except while LayoutUi is
    // running.
    _listPanel.Resize += delegate(object sender, EventArgs e) { UpdateCardWidths(); };

    _staleLabel.AutoSize = false;
    _staleLabel.ForeColor = WarningColor;
    _staleLabel.BackColor = WarningBackground;
    _staleLabel.Text = StringDecoder.GetString214();
    // LayoutUi shows this label only when a report exists but the brief has changed since it was
    // built.
    _staleLabel.Visible = false;

    StyleActionButton(_withholdButton, StringDecoder.GetString215(), false);
    _withholdButton.Click += delegate(object sender, EventArgs e) { WithholdUndecided(); };

    _previewTitleLabel.AutoSize = false;
    _previewTitleLabel.ForeColor = TextColor;
    _previewTitleLabel.Text = StringDecoder.GetString216();

    _previewBox.Multiline = true;
    _previewBox.ReadOnly = true;
    _previewBox.ScrollBars = ScrollBars.Vertical;
    _previewBox.BorderStyle = BorderStyle.FixedSingle;
    _previewBox.BackColor = CardBackground;
    _previewBox.WordWrap = true;

    // The three package buttons share one row; copy and write build the package themselves when no
    // preview exists.
    StyleActionButton(_buildPackageButton, StringDecoder.GetString217(), true);
    _buildPackageButton.Click += delegate(object sender, EventArgs e) { BuildPackage(); };
    StyleActionButton(_copyPreviewButton, StringDecoder.GetString218(), false);
    _copyPreviewButton.Click += delegate(object sender, EventArgs e) { CopyPreviewPackage(); };
    StyleActionButton(_writePackageButton, StringDecoder.GetString219(), false);
    _writePackageButton.Click += delegate(object sender, EventArgs e) { WritePackage(); };

    Controls.Add(_catalogLabel);
    Controls.Add(_briefTitleLabel);
    Controls.Add(_briefCountsLabel);
    Controls.Add(_briefBox);
    Controls.Add(_addMenuPanel);
    Controls.Add(_parseButton);
    Controls.Add(_statusLabel);
    Controls.Add(_countsSummaryLabel);
    Controls.Add(_coverageBar);
    Controls.Add(_summaryLabel);
    Controls.Add(_filterPanel);
    Controls.Add(_listPanel);
    Controls.Add(_staleLabel);
    Controls.Add(_withholdButton);
    Controls.Add(_previewTitleLabel);
    Controls.Add(_previewBox);
    Controls.Add(_buildPackageButton);
    Controls.Add(_copyPreviewButton);
    Controls.Add(_writePackageButton);

    // Every resize of the panel lays out all controls again; the LayoutUi call below runs before
    // the panel has its final size.
    Resize += delegate(object sender, EventArgs e) { LayoutUi(); };
    UpdateButtonSizes();
    LayoutUi();
  }

  /// <summary>
  /// Styles an existing button as primary (filled accent) or secondary (white with a border) and
  /// registers it for font updates. Its size is left to LayoutUi.
  /// </summary>
  private void StyleActionButton(Button button, string text, bool primary)
  {
    button.Text = text;
    button.FlatStyle = FlatStyle.Flat;
    button.UseVisualStyleBackColor = false;
    button.Cursor = Cursors.Hand;
    button.AutoSize = false;
    if (primary)
    {
      button.BackColor = PrimaryColor;
      button.ForeColor = Color.White;
      button.FlatAppearance.BorderColor = PrimaryColor;
      button.FlatAppearance.MouseOverBackColor = Color.FromArgb(13, 83, 180);
    }
    else
    {
      button.BackColor = CardBackground;
      button.ForeColor = TextColor;
      button.FlatAppearance.BorderColor = Color.FromArgb(158, 183, 213);
      button.FlatAppearance.MouseOverBackColor = ActiveBackground;
    }
    button.FlatAppearance.BorderSize = 1;
    _actionButtons.Add(button);
  }

  /// <summary>
  /// Creates a secondary-style button for the wrapping add menu. The right and bottom margins space
  /// the buttons inside the flow panel, and UpdateButtonSizes sets the size.
  /// </summary>
  private Button CreateActionButton(string text)
  {
    Button button = new Button();
    button.Text = text;
    button.FlatStyle = FlatStyle.Flat;
    button.UseVisualStyleBackColor = false;
    button.BackColor = CardBackground;
    button.ForeColor = TextColor;
    button.FlatAppearance.BorderColor = Color.FromArgb(180, 200, 224);
    button.FlatAppearance.BorderSize = 1;
    button.FlatAppearance.MouseOverBackColor = ActiveBackground;
    button.Cursor = Cursors.Hand;
    button.AutoSize = false;
    button.Margin = new Padding(0, 0, Scale(4), Scale(4));
    _actionButtons.Add(button);
    return button;
  }

  /// <summary>
  /// Derives every font from the panel Font through a size factor, so one Font change rescales
  /// headings, labels, buttons and preview together. It then re-themes existing cards and resizes
  /// buttons. Each call creates new Font objects.
  /// </summary>
  private void ApplyCurrentStyle()
  {
    Font currentFont = Font;
    if (currentFont == null)
    {
      return;
    }

    // Cached for cards, which read them through HeadingFont and TitleFont.
    _headingFont = FontWithSize(currentFont, 1.11F, FontStyle.Bold);
    _titleFont = FontWithSize(currentFont, 1F, FontStyle.Bold);
    _briefTitleLabel.Font = FontWithSize(currentFont, 1.11F, FontStyle.Bold);
    _previewTitleLabel.Font = FontWithSize(currentFont, 1.11F, FontStyle.Bold);
    _summaryLabel.Font = FontWithSize(currentFont, 0.95F, FontStyle.Regular);
    _briefCountsLabel.Font = FontWithSize(currentFont, 0.9F, FontStyle.Regular);
    _countsSummaryLabel.Font = FontWithSize(currentFont, 0.9F, FontStyle.Regular);
    _staleLabel.Font = FontWithSize(currentFont, 0.9F, FontStyle.Regular);
    _catalogLabel.Font = FontWithSize(currentFont, 0.9F, FontStyle.Regular);
    // The preview uses its own font family at 95% of the base size, still held to the minimum
    // readable size.
    _previewBox.Font = new Font(StringDecoder.GetString220(), ScaleFontForControlMinimum(currentFont, currentFont.Size * 0.95F), FontStyle.Regular, currentFont.Unit);
    foreach (Button button in _actionButtons)
    {
      button.Font = FontWithSize(currentFont, 0.9F, FontStyle.Regular);
    }

    // Cards built earlier pick up the new fonts and colours through ApplyTheme.
    foreach (Control card in _listPanel.Controls)
    {
      RecordCard itemCard = card as RecordCard;
      if (itemCard != null) { itemCard.ApplyTheme(); }
    }
    UpdateButtonSizes();
  }

  /// <summary>
  /// Multiplies the size by factor, never below 1 unit, then raises it to the readable minimum.
  /// Example: a 9 pt base with factor 0.9 gives 8.1 pt, which ScaleFontForControlMinimum raises to
  /// 8.4375 pt.
  /// </summary>
  private static Font FontWithSize(Font source, float factor, FontStyle style)
  {
    float scaled = ScaleFontForControlMinimum(source, Math.Max(1F, source.Size * factor));
    return new Font(source.FontFamily, scaled, style, source.Unit);
  }

  /// <summary>
  /// Raises sizes below 11.25 px to exactly that size. Point sizes are converted at 96 px per inch:
  /// 8.1 pt × 96 / 72 = 10.8 px is below the limit, so 8.4375 pt is returned, while 9.99 pt (13.32
  /// px) passes unchanged. Sizes in any other unit are returned as given.
  /// </summary>
  private static float ScaleFontForControlMinimum(Font source, float scaledSize)
  {
    if (source.Unit == GraphicsUnit.Point)
    {
      if (scaledSize * 96F / 72F < MinimumFontPixels)
      {
        return 8.4375F;
      }
    }
    else if (source.Unit == GraphicsUnit.Pixel && scaledSize < MinimumFontPixels)
    {
      return MinimumFontPixels;
    }
    return scaledSize;
  }

  /// <summary>
  /// Add-menu buttons get one shared height, which is one text line plus Scale(8) and at least
  /// Scale(22). Each button's width is its caption width plus Scale(16).
  /// </summary>
  private void UpdateButtonSizes()
  {
    int height = Math.Max(Scale(22), MeasureTextHeight(StringDecoder.GetString8(), Font, 400) + Scale(8));
    foreach (Button button in _menuButtons)
    {
      SizeButton(button, height);
    }
    foreach (Control control in _addMenuPanel.Controls)
    {
      if (control is Button)
      {
        SizeButton((Button)control, height);
      }
    }
    UpdateCardWidths();
  }

  private void SizeButton(Button button, int height)
  {
    button.Height = height;
    button.Width = TextRenderer.MeasureText(button.Text, button.Font).Width + Scale(16);
  }

  /// <summary>
  /// Keeps all derived fonts and button sizes in step with the panel Font.
  /// </summary>
  protected override void OnFontChanged(EventArgs e)
  {
    base.OnFontChanged(e);
    ApplyCurrentStyle();
  }

  /// <summary>
  /// Height of the full-width action buttons: one text line in the parse button font plus
  /// Scale(14), and at least Scale(28).
  /// </summary>
  private int MeasureButtonHeight()
  {
    return Math.Max(Scale(28), MeasureTextHeight(StringDecoder.GetString8(), _parseButton.Font, 400) + Scale(14));
  }

  /// <summary>
  /// Places controls top to bottom at a left margin of Scale(12), moving y past each control plus a
  /// gap. Result-only controls collapse to zero height when there is no current report. The
  /// remaining height is split between the card list and the preview.
  /// </summary>
  private void LayoutUi()
  {
    // SetBounds and AutoScrollMinSize can raise Resize on this panel, which leads back here; the
    // flag stops that nested pass.
    if (_layoutInProgress)
    {
      return;
    }

    _layoutInProgress = true;
    try
    {
      // Width is floored at Scale(240) and inner width at Scale(160), so controls stay usable in a
      // very narrow panel. With Scale(n) equal to n, a 500 px client gives innerWidth 476.
      int width = Math.Max(Scale(240), ClientSize.Width);
      int innerWidth = Math.Max(Scale(160), width - Scale(12) * 2);
      int y = Scale(12);
      int actionHeight = MeasureButtonHeight();
      int gap = Scale(6);

      _catalogLabel.SetBounds(Scale(12), y, innerWidth, MeasureTextHeight(_catalogLabel.Text, _catalogLabel.Font, innerWidth) + Scale(10));
      y = _catalogLabel.Bottom + Scale(6);

      int inset = Scale(8);
      // Title and count share one row, with the title in the left half and the count starting near
      // the middle; the row ends at whichever label is taller.
      _briefTitleLabel.SetBounds(Scale(12) + inset, y + inset, innerWidth / 2, MeasureTextHeight(StringDecoder.GetString8(), _briefTitleLabel.Font, 400) + Scale(2));
      _briefCountsLabel.SetBounds(Scale(12) + innerWidth / 2 - inset, y + inset + Scale(2), innerWidth / 2 - inset * 2, MeasureTextHeight(StringDecoder.GetString8(), _briefCountsLabel.Font, 400) + Scale(2));
      int headerBottom = Math.Max(_briefTitleLabel.Bottom, _briefCountsLabel.Bottom);

      // The brief box is five text lines tall plus padding, and at least Scale(76).
      int briefHeight = Math.Max(Scale(76), MeasureTextHeight(StringDecoder.GetString8(), _briefBox.Font, 400) * 5 + Scale(10));
      _briefBox.SetBounds(Scale(12) + inset, headerBottom + Scale(6), innerWidth - inset * 2, briefHeight);

      // Height comes from the flow panel's PreferredSize, which grows when its buttons wrap onto
      // more rows.
      _addMenuPanel.SetBounds(Scale(12) + inset, _briefBox.Bottom + Scale(6), innerWidth - inset * 2, _addMenuPanel.PreferredSize.Height);
      int addMenuBottom = _addMenuPanel.Bottom + inset;
      y = addMenuBottom + Scale(6);
      _parseButton.SetBounds(Scale(12), y, innerWidth, actionHeight);
      y = _parseButton.Bottom + Scale(6);

      _statusLabel.SetBounds(Scale(12), y, innerWidth, MeasureTextHeight(_statusLabel.Text, _statusLabel.Font, innerWidth) + Scale(4));
      y = _statusLabel.Bottom + Scale(2);

      _summaryLabel.SetBounds(Scale(12), y, innerWidth, MeasureTextHeight(_summaryLabel.Text, _summaryLabel.Font, innerWidth) + Scale(4));
      y = _summaryLabel.Bottom + Scale(4);

      // Counts, coverage bar and filters describe the report, so they are shown only while it
      // matches the brief.
      bool hasResult = _lastBuild != null && !IsStale();
      _countsSummaryLabel.Visible = hasResult;
      _coverageBar.Visible = hasResult;
      _filterPanel.Visible = hasResult;
      if (hasResult)
      {
        _countsSummaryLabel.SetBounds(Scale(12), y, innerWidth, MeasureTextHeight(_countsSummaryLabel.Text, _countsSummaryLabel.Font, innerWidth) + Scale(2));
        y = _countsSummaryLabel.Bottom + Scale(2);

        _coverageBar.SetBounds(Scale(12), y, innerWidth, Scale(6));
        y = _coverageBar.Bottom + Scale(6);

        _filterPanel.SetBounds(Scale(12), y, innerWidth, _filterPanel.PreferredSize.Height);
        y = _filterPanel.Bottom + Scale(4);
      }
      else
      {
        _countsSummaryLabel.SetBounds(Scale(12), y, innerWidth, 0);
        _coverageBar.SetBounds(Scale(12), y, innerWidth, 0);
        _filterPanel.SetBounds(Scale(12), y, innerWidth, 0);
      }

      // A report that exists but no longer matches the brief gets the warning label instead.
      _staleLabel.Visible = _lastBuild != null && IsStale();
      if (_staleLabel.Visible)
      {
        _staleLabel.SetBounds(Scale(12), y, innerWidth, MeasureTextHeight(_staleLabel.Text, _staleLabel.Font, innerWidth) + Scale(10));
        y = _staleLabel.Bottom + Scale(6);
      }

      int lineHeight = Math.Max(Scale(14), MeasureTextHeight(StringDecoder.GetString8(), _previewBox.Font, 400));
      int previewLabelHeight = MeasureTextHeight(_previewTitleLabel.Text, _previewTitleLabel.Font, innerWidth) + Scale(4);
      int minPreviewHeight = Math.Max(Scale(80), lineHeight * 5 + Scale(10));
      // The list must hold two cards measured from the first page (or an empty card when there are
      // no pages) plus a gap.
      int minListHeight = RecordCard.MeasureHeight(_lastBuild == null || _lastBuild.Pages.Count == 0 ? null : _lastBuild.Pages[0], Scale(9), innerWidth, this) * 2 + Scale(6);
      int preferredListHeight = Math.Max(minListHeight, Scale(300));
      int preferredPreviewHeight = Math.Max(minPreviewHeight, lineHeight * 8 + Scale(10));
      // Height needed below the list: gap, withhold button, gap, preview title, two gaps, the
      // package button row and the bottom margin. The preview box itself is taken from
      // availableForLists.
      int reservedHeight = Scale(6) + actionHeight + Scale(8) + previewLabelHeight + Scale(4) + Scale(6) + actionHeight + Scale(12);
      int availableForLists = ClientSize.Height - y - reservedHeight;
      int listHeight;
      int previewHeight;
      // Example with Scale(n) equal to n and lineHeight 15: minimum preview 85, preferred preview
      // 130, preferred list at least 300. With 500 available, the preview gets 130 and the list
      // 370. With 300 available and a 180 minimum list, the list gets max(180, 150) = 180 and the
      // preview max(85, 120) = 120.
      if (availableForLists >= preferredListHeight + preferredPreviewHeight)
      {
        previewHeight = preferredPreviewHeight;
        listHeight = availableForLists - preferredPreviewHeight;
      }
      else
      {
        listHeight = Math.Max(minListHeight, (int)(availableForLists * 0.5));
        previewHeight = Math.Max(minPreviewHeight, availableForLists - listHeight);
      }
      listHeight = Math.Max(listHeight, minListHeight);

      _listPanel.SetBounds(Scale(12), y, innerWidth, listHeight);
      y = _listPanel.Bottom + Scale(6);
      _withholdButton.SetBounds(Scale(12), y, innerWidth, actionHeight);
      y = _withholdButton.Bottom + Scale(8);
      _previewTitleLabel.SetBounds(Scale(12), y, innerWidth, previewLabelHeight);
      y = _previewTitleLabel.Bottom + Scale(4);
      _previewBox.SetBounds(Scale(12), y, innerWidth, previewHeight);
      y = _previewBox.Bottom + Scale(6);

      // Three equal buttons with two gaps between them; innerWidth 476 and gap 6 give (476 − 12) /
      // 3 = 154 each, and never less than Scale(60).
      int buttonWidth = Math.Max(Scale(60), (innerWidth - gap * 2) / 3);
      _buildPackageButton.SetBounds(Scale(12), y, buttonWidth, actionHeight);
      _copyPreviewButton.SetBounds(_buildPackageButton.Right + gap, y, buttonWidth, actionHeight);
      _writePackageButton.SetBounds(_copyPreviewButton.Right + gap, y, buttonWidth, actionHeight);

      // The total content height lets the panel scroll when the stack is taller than the client
      // area, for example when both areas fell back to their minimums.
      AutoScrollMinSize = new Size(0, _writePackageButton.Bottom + Scale(12));
    }
    finally
    {
      _layoutInProgress = false;
    }
    // Card widths are applied after the flag is cleared, once the list panel has its final width.
    UpdateCardWidths();
  }

  /// <summary>
  /// Height of text wrapped at width (at least 40 px) with unlimited height; NoPrefix keeps
  /// ampersands literal. Without a font it returns Scale(18).
  /// </summary>
  private int MeasureTextHeight(string text, Font font, int width)
  {
    if (font == null)
    {
      return Scale(18);
    }

    int wrapWidth = Math.Max(40, width);
    return TextRenderer.MeasureText(text ?? string.Empty, font, new Size(wrapWidth, Int32.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
  }

  /// <summary>
  /// Each status change lays out again, because the status label's height follows its wrapped text.
  /// </summary>
  private void SetStatus(string message, Color color)
  {
    _statusLabel.Text = message ?? string.Empty;
    _statusLabel.ForeColor = color;
    LayoutUi();
  }

  private void SetInfoStatus(string message)
  {
    SetStatus(message, MutedTextColor);
  }

  /// <summary>
  /// A report is stale once the brief has changed after it was built; with no report nothing is
  /// stale.
  /// </summary>
  private bool IsStale()
  {
    return _lastBuild != null && _lastBuildRevision != _revision;
  }

  /// <summary>
  /// Clearing the preview means copy and write have to call BuildPackage, which refuses while the
  /// report is stale.
  /// </summary>
  private void BriefChanged()
  {
    _revision += 1;
    UpdateBriefCounts();
    if (_lastBuild != null && IsStale())
    {
      _previewSource = string.Empty;
      _previewBox.Text = string.Empty;
    }
    LayoutUi();
  }

  private void UpdateBriefCounts()
  {
    string text = _briefBox.Text ?? string.Empty;
    // Counts non-blank pieces after splitting on the GetString32 and GetString33 separators. The
    // entry count comes separately from Resolver.ParseEntries, so the two numbers can differ.
    string[] lines = text.Split(new string[] { StringDecoder.GetString32(), StringDecoder.GetString33() }, StringSplitOptions.None);
    int lineCount = 0;
    foreach (string line in lines)
    {
      if (line.Trim().Length != 0)
      {
        lineCount++;
      }
    }
    int entryCount = Resolver.ParseEntries(_briefBox.Text).Count;
    _briefCountsLabel.Text = lineCount + StringDecoder.GetString221() + entryCount + StringDecoder.GetString222();
  }

  /// <summary>
  /// Appends the section label plus the same suffix shown on the add buttons. A separator is added
  /// first only when the text is non-empty and does not already end in either separator. The caret
  /// then moves to the end.
  /// </summary>
  private void AppendTemplate(string section)
  {
    string template = Resolver.GetSectionLabel(section);
    string current = _briefBox.Text ?? string.Empty;
    if (current.Length != 0 && !current.EndsWith(StringDecoder.GetString32()) && !current.EndsWith(StringDecoder.GetString33()))
    {
      current += StringDecoder.GetString32();
    }
    current = current + template + StringDecoder.GetString209();
    _briefBox.Text = current;
    _briefBox.SelectionStart = _briefBox.TextLength;
    _briefBox.Focus();
  }

  /// <summary>
  /// A stored non-empty decision wins. Otherwise a page whose source fails Resolver.IsMet gets the
  /// GetString31 state, and the rest get the GetString223 state that CountUndecided, BuildPackage
  /// and WithholdUndecided look for.
  /// </summary>
  private string EntryStateOf(PageRecord page)
  {
    string stored;
    if (_decisions.TryGetValue(page.Body, out stored) && !String.IsNullOrEmpty(stored))
    {
      return stored;
    }
    if (!Resolver.IsMet(page.Source))
    {
      return StringDecoder.GetString31();
    }
    return StringDecoder.GetString223();
  }

  /// <summary>
  /// Empty keys and empty stored values both count as no decision.
  /// </summary>
  internal bool HasDecision(string key)
  {
    if (String.IsNullOrEmpty(key))
    {
      return false;
    }
    string value;
    return _decisions.TryGetValue(key, out value) && !String.IsNullOrEmpty(value);
  }

  /// <summary>
  /// Starts over from the trimmed brief: earlier decisions, overrides, filter and preview are
  /// dropped. The new report is tagged with the current revision, so it is not stale.
  /// </summary>
  private void ReparseBrief()
  {
    if (_catalog == null)
    {
      SetStatus(StringDecoder.GetString206(), Color.Firebrick);
      return;
    }
    string brief = (_briefBox.Text ?? string.Empty).Trim();
    if (brief.Length == 0)
    {
      SetInfoStatus(StringDecoder.GetString224());
      return;
    }
    _decisions.Clear();
    _choices.Clear();
    // The third argument is null here; later rebuilds go through BuildReportWithOverrides with
    // forced ids and overrides instead.
    _lastBuild = Resolver.BuildReport(_catalog, brief, null);
    _lastBuildRevision = _revision;
    _filter = StringDecoder.GetString205();
    _previewSource = string.Empty;
    _previewBox.Text = string.Empty;
    RefreshAll();
    if (_lastBuild.Pages.Count == 0)
    {
      SetStatus(StringDecoder.GetString225(), WarningColor);
      return;
    }
    // The status gives the page count and, when any pages are still in the undecided state, how
    // many.
    int undecidedCount = CountUndecided();
    string message;
    if (undecidedCount != 0)
    {
      message = StringDecoder.GetString226() + _lastBuild.Pages.Count + StringDecoder.GetString227() + undecidedCount + StringDecoder.GetString228();
    }
    else
    {
      message = StringDecoder.GetString226() + _lastBuild.Pages.Count + StringDecoder.GetString229();
    }
    SetInfoStatus(message);
  }

  /// <summary>
  /// Layout runs last so it measures the new label texts and filter rows.
  /// </summary>
  private void RefreshAll()
  {
    UpdateBriefCounts();
    RefreshSummary();
    RebuildFilterButtons();
    ReconcileCards();
    RefreshCountsSummary();
    LayoutUi();
  }

  private void RefreshSummary()
  {
    _summaryLabel.Text = _lastBuild == null ? string.Empty : Resolver.SummarizeReport(_lastBuild);
  }

  /// <summary>
  /// Counts pages whose computed state is the undecided one; returns 0 without a report.
  /// </summary>
  private int CountUndecided()
  {
    if (_lastBuild == null)
    {
      return 0;
    }
    int count = 0;
    foreach (PageRecord page in _lastBuild.Pages)
    {
      if (EntryStateOf(page) == StringDecoder.GetString223())
      {
        count++;
      }
    }
    return count;
  }

  /// <summary>
  /// decided = total − undecided, floored at 0. The label turns success-coloured when nothing is
  /// undecided, and Invalidate repaints the coverage bar from the same counts.
  /// </summary>
  private void RefreshCountsSummary()
  {
    if (_lastBuild == null)
    {
      _countsSummaryLabel.Text = String.Empty;
      _coverageBar.Invalidate();
      return;
    }
    int total = _lastBuild.Pages.Count;
    int undecided = CountUndecided();
    int decided = Math.Max(0, total - undecided);
    _countsSummaryLabel.Text = StringDecoder.GetString230() + decided + StringDecoder.GetString231() + total + StringDecoder.GetString222()
      + (undecided == 0 ? StringDecoder.GetString232() : StringDecoder.GetString134() + undecided + StringDecoder.GetString222());
    _countsSummaryLabel.ForeColor = undecided == 0 ? SuccessColor : MutedTextColor;
    _coverageBar.Invalidate();
  }

  /// <summary>
  /// Example: 3 of 8 pages decided on a 400 px bar fills round(400 × 3 / 8) = 150 px. The fill uses
  /// the success colour only when every page is decided. With no report or no pages, only the
  /// background is drawn.
  /// </summary>
  private void DrawCoverage(Graphics graphics)
  {
    int total = _lastBuild == null ? 0 : _lastBuild.Pages.Count;
    int decided = Math.Max(0, total - CountUndecided());
    Rectangle rect = new Rectangle(0, 0, Math.Max(1, _coverageBar.Width), Math.Max(1, _coverageBar.Height));
    using (SolidBrush bg = new SolidBrush(Color.FromArgb(224, 233, 244)))
    {
      graphics.FillRectangle(bg, rect);
    }
    if (total <= 0)
    {
      return;
    }
    int decidedWidth = (int)Math.Round(rect.Width * ((double)decided / (double)total));
    if (decidedWidth <= 0)
    {
      return;
    }
    using (SolidBrush fg = new SolidBrush(decided >= total ? SuccessColor : PrimaryColor))
    {
      graphics.FillRectangle(fg, new Rectangle(0, 0, decidedWidth, rect.Height));
    }
  }

  /// <summary>
  /// Offers one filter for all pages with the total, one per Resolver.categoryNames entry with that
  /// category's finding count in the report index (0 when absent), and one for the undecided state
  /// with its count. The button matching _filter is highlighted.
  /// </summary>
  private void RebuildFilterButtons()
  {
    _filterPanel.SuspendLayout();
    try
    {
      // Filter buttons are recreated on every refresh so their counts and active highlight match
      // the current report and filter. The previous buttons and their fonts are disposed, which
      // also removes them from the panel, before new ones are added.
      while (_filterPanel.Controls.Count > 0)
      {
        Control old = _filterPanel.Controls[0];
        Font oldFont = old.Font;
        old.Dispose();
        oldFont.Dispose();
      }
      if (_lastBuild == null)
      {
        return;
      }
      List<KeyValuePair<string, string>> filters = new List<KeyValuePair<string, string>>();
      filters.Add(new KeyValuePair<string, string>(StringDecoder.GetString205(), StringDecoder.GetString233() + _lastBuild.Pages.Count));
      foreach (string category in Resolver.categoryNames)
      {
        int count = 0;
        List<ArticleInfo> findings;
        if (_lastBuild.Index.TryGetValue(category, out findings))
        {
          count = findings.Count;
        }
        filters.Add(new KeyValuePair<string, string>(category, Resolver.GetCategoryLabel(category) + StringDecoder.GetString234() + count));
      }
      filters.Add(new KeyValuePair<string, string>(StringDecoder.GetString223(), StringDecoder.GetString235() + CountUndecided()));

      foreach (KeyValuePair<string, string> filter in filters)
      {
        string currentFilter = filter.Key;
        Button button = new Button();
        button.Text = filter.Value;
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderSize = 1;
        button.AutoSize = false;
        bool active = _filter == currentFilter;
        button.BackColor = active ? ActiveBackground : CardBackground;
        button.ForeColor = active ? PrimaryColor : MutedTextColor;
        button.FlatAppearance.BorderColor = active ? PrimaryColor : BorderColor;
        button.Cursor = Cursors.Hand;
        button.Margin = new Padding(0, 0, Scale(4), Scale(4));
        button.Font = FontWithSize(Font, 0.9F, FontStyle.Regular);
        button.Height = Math.Max(Scale(22), MeasureTextHeight(StringDecoder.GetString8(), button.Font, 400) + Scale(8));
        button.Width = TextRenderer.MeasureText(button.Text, button.Font).Width + Scale(16);
        // Changing the filter rebuilds only buttons, cards and layout; decisions and the report
        // are left as they are.
        button.Click += delegate(object sender, EventArgs e) {
          _filter = currentFilter;
          RebuildFilterButtons();
          ReconcileCards();
          LayoutUi();
        };
        _filterPanel.Controls.Add(button);
      }
    }
    finally
    {
      _filterPanel.ResumeLayout();
    }
  }

  /// <summary>
  /// Each visible page gets a card with its computed state, the author records whose Suffix equals
  /// its Body, and flags for an existing override and a stored decision.
  /// </summary>
  private void ReconcileCards()
  {
    _listPanel.SuspendLayout();
    try
    {
      // All cards are rebuilt from the report on each refresh, so a card never holds state the
      // panel does not also keep. Disposing the old ones also removes them from the list.
      while (_listPanel.Controls.Count > 0)
      {
        _listPanel.Controls[0].Dispose();
      }

      if (_lastBuild == null)
      {
        return;
      }

      int cardWidth = CardWidthForPanel();
      Dictionary<string, List<NameRecord>> matchesByName = IndexMatches();
      foreach (PageRecord page in _lastBuild.Pages)
      {
        string baseState = EntryStateOf(page);
        if (PageVisible(page, baseState))
        {
          List<NameRecord> matches;
          matchesByName.TryGetValue(page.Body ?? string.Empty, out matches);
          RecordCard card = new RecordCard(this, page, baseState, matches, _choices.ContainsKey(page.Body ?? string.Empty), HasDecision(page.Body));
          card.SetWidth(cardWidth);
          _listPanel.Controls.Add(card);
        }
      }

      // A placeholder label stops the list from looking blank when the filter hides every page.
      if (_listPanel.Controls.Count == 0)
      {
        Label empty = new Label();
        empty.AutoSize = false;
        empty.ForeColor = MutedTextColor;
        empty.Text = StringDecoder.GetString236();
        empty.SetBounds(0, Scale(6), cardWidth, MeasureTextHeight(empty.Text, Font, cardWidth) + Scale(8));
        _listPanel.Controls.Add(empty);
      }
    }
    finally
    {
      _listPanel.ResumeLayout();
    }
  }

  /// <summary>
  /// Leaves Scale(20) of the list's client width unused, with a floor of Scale(200).
  /// </summary>
  private int CardWidthForPanel()
  {
    return Math.Max(Scale(200), _listPanel.ClientSize.Width - Scale(20));
  }

  private void UpdateCardWidths()
  {
    // Card widths are skipped while LayoutUi runs, because the list panel's client width is still
    // changing there. LayoutUi applies the final width when it ends.
    if (_layoutInProgress)
    {
      return;
    }
    int width = CardWidthForPanel();
    foreach (Control card in _listPanel.Controls)
    {
      RecordCard itemCard = card as RecordCard;
      if (itemCard != null)
      {
        itemCard.SetWidth(width);
      }
    }
  }

  /// <summary>
  /// After the two fixed filters, the filter is treated as a category code. A page matches through
  /// its own lines, through lines of the members of its group, or, only when the page is enabled,
  /// through an index finding whose Thumbnail equals the page Body.
  /// </summary>
  private bool PageVisible(PageRecord page, string baseState)
  {
    if (_filter == StringDecoder.GetString205())
    {
      return true;
    }
    if (_filter == StringDecoder.GetString223())
    {
      return baseState == StringDecoder.GetString223();
    }
    foreach (HazardEntry entry in page.Lines)
    {
      if (entry.Code == _filter)
      {
        return true;
      }
    }
    if (page.Group != null)
    {
      foreach (PageRecord member in page.Group.Entries)
      {
        foreach (HazardEntry entry in member.Lines)
        {
          if (entry.Code == _filter)
          {
            return true;
          }
        }
      }
    }
    List<ArticleInfo> findings;
    if (page.IsEnabled && _lastBuild != null && _lastBuild.Index.TryGetValue(_filter, out findings))
    {
      foreach (ArticleInfo finding in findings)
      {
        if (finding.Thumbnail == page.Body)
        {
          return true;
        }
      }
    }
    return false;
  }

  /// <summary>
  /// Groups the report's Authors by Suffix (null treated as empty) with ordinal comparison, so
  /// ReconcileCards finds the records for a page Body in one lookup.
  /// </summary>
  private Dictionary<string, List<NameRecord>> IndexMatches()
  {
    Dictionary<string, List<NameRecord>> byName = new Dictionary<string, List<NameRecord>>(StringComparer.Ordinal);
    if (_lastBuild == null)
    {
      return byName;
    }
    foreach (NameRecord match in _lastBuild.Authors)
    {
      string name = match.Suffix ?? string.Empty;
      List<NameRecord> list;
      if (!byName.TryGetValue(name, out list))
      {
        list = new List<NameRecord>();
        byName[name] = list;
      }
      list.Add(match);
    }
    return byName;
  }

  /// <summary>
  /// An empty value removes the decision, so the page falls back to its computed state. The call is
  /// rejected while the report is stale, so decisions are only stored against the current report.
  /// Only the forced value is reported in the warning colour.
  /// </summary>
  internal void SetDecision(PageRecord page, string value)
  {
    if (page == null || _lastBuild == null)
    {
      return;
    }
    if (IsStale())
    {
      SetStatus(StringDecoder.GetString237(), WarningColor);
      return;
    }
    if (String.IsNullOrEmpty(value))
    {
      _decisions.Remove(page.Body);
    }
    else
    {
      _decisions[page.Body] = value;
    }
    DropPreview();
    RefreshAll();
    string prefix = value == StringDecoder.GetString30() ? StringDecoder.GetString240() : value == StringDecoder.GetString31() ? StringDecoder.GetString239() : StringDecoder.GetString238();
    SetStatus(String.IsNullOrEmpty(value) ? StringDecoder.GetString238() + page.Id : prefix + page.Id, value == StringDecoder.GetString30() ? WarningColor : MutedTextColor);
  }

  /// <summary>
  /// A null config removes the override. Unlike SetDecision, this rebuilds the report at once with
  /// the overrides and forced ids, keeping existing decisions.
  /// </summary>
  internal void SetOverride(string key, SiteConfig config)
  {
    if (String.IsNullOrEmpty(key))
    {
      return;
    }
    if (config == null)
    {
      _choices.Remove(key);
    }
    else
    {
      _choices[key] = config;
    }
    RecomputeAfterChanges();
    DropPreview();
    RefreshAll();
    SetStatus(config == null ? StringDecoder.GetString242() : StringDecoder.GetString241(), config == null ? MutedTextColor : SuccessColor);
  }

  /// <summary>
  /// Does nothing before the first parse. Otherwise rebuilds from the current brief text, forced
  /// ids and overrides, and marks the result current.
  /// </summary>
  private void RecomputeAfterChanges()
  {
    if (_lastBuild == null)
    {
      return;
    }
    ApplyBuild(Resolver.BuildReportWithOverrides(_catalog, _briefBox.Text, CollectForcedIds(), _choices), false);
  }

  /// <summary>
  /// Keys (page bodies) whose decision equals the GetString30 value.
  /// </summary>
  private List<string> CollectForcedIds()
  {
    List<string> ids = new List<string>();
    foreach (KeyValuePair<string, string> pair in _decisions)
    {
      if (pair.Value == StringDecoder.GetString30())
      {
        ids.Add(pair.Key);
      }
    }
    return ids;
  }

  /// <summary>
  /// The only call in this class passes false, so decisions and overrides are kept.
  /// </summary>
  private void ApplyBuild(Catalog build, bool resetDecisions)
  {
    _lastBuild = build;
    _lastBuildRevision = _revision;
    if (resetDecisions)
    {
      _decisions.Clear();
      _choices.Clear();
    }
    RefreshAll();
  }

  /// <summary>
  /// Gives every page in the undecided state the GetString31 value, the same state EntryStateOf
  /// gives unmet pages, so BuildPackage no longer finds undecided pages. When no page is affected,
  /// a separate message is shown.
  /// </summary>
  private void WithholdUndecided()
  {
    if (_lastBuild == null)
    {
      SetStatus(StringDecoder.GetString243(), WarningColor);
      return;
    }
    if (IsStale())
    {
      SetStatus(StringDecoder.GetString244(), WarningColor);
      return;
    }
    int count = 0;
    foreach (PageRecord page in _lastBuild.Pages)
    {
      if (EntryStateOf(page) == StringDecoder.GetString223())
      {
        _decisions[page.Body] = StringDecoder.GetString31();
        count++;
      }
    }
    DropPreview();
    RefreshAll();
    SetStatus(count == 0 ? StringDecoder.GetString247() : StringDecoder.GetString245() + count + StringDecoder.GetString246(), SuccessColor);
  }

  /// <summary>
  /// Any decision or override change makes a built package outdated; clearing it makes copy and
  /// write rebuild.
  /// </summary>
  private void DropPreview()
  {
    if (_previewSource.Length == 0)
    {
      return;
    }
    _previewSource = string.Empty;
    _previewBox.Text = string.Empty;
  }

  /// <summary>
  /// Needs a current report with no undecided pages; otherwise the status lists the undecided page
  /// ids. A fresh build with forced ids and overrides replaces _lastBuild, and its Path becomes the
  /// preview text that copy and write use.
  /// </summary>
  private void BuildPackage()
  {
    if (_lastBuild == null)
    {
      SetStatus(StringDecoder.GetString243(), WarningColor);
      return;
    }
    if (IsStale())
    {
      SetStatus(StringDecoder.GetString248(), WarningColor);
      return;
    }
    List<string> undecided = new List<string>();
    foreach (PageRecord page in _lastBuild.Pages)
    {
      if (EntryStateOf(page) == StringDecoder.GetString223())
      {
        undecided.Add(page.Id);
      }
    }
    if (undecided.Count != 0)
    {
      SetStatus(StringDecoder.GetString249() + undecided.Count + StringDecoder.GetString250() + string.Join(StringDecoder.GetString19(), undecided.ToArray()) + StringDecoder.GetString251(), WarningColor);
      return;
    }
    List<string> forced = CollectForcedIds();
    Catalog build = Resolver.BuildReportWithOverrides(_catalog, _briefBox.Text, forced, _choices);
    _lastBuild = build;
    _lastBuildRevision = _revision;
    _previewSource = build.Path;
    _previewBox.Text = _previewSource;
    int forcedCount = forced.Count;
    string message = StringDecoder.GetString252() + build.Groups.Count + StringDecoder.GetString253()
      + (forcedCount != 0 ? StringDecoder.GetString255() + forcedCount + StringDecoder.GetString256() : StringDecoder.GetString254())
      + (_choices.Count != 0 ? StringDecoder.GetString93() + _choices.Count + StringDecoder.GetString257() : StringDecoder.GetString254());
    SetStatus(message, SuccessColor);
  }

  /// <summary>
  /// Builds first when there is no preview; if BuildPackage refused, the preview is still empty and
  /// nothing is copied. A clipboard failure becomes an error status instead of an exception.
  /// </summary>
  private void CopyPreviewPackage()
  {
    if (_previewSource.Length == 0)
    {
      BuildPackage();
    }
    if (_previewSource.Length == 0)
    {
      return;
    }
    try
    {
      Clipboard.SetText(_previewSource);
      SetStatus(StringDecoder.GetString258(), SuccessColor);
    }
    catch
    {
      SetStatus(StringDecoder.GetString259(), Color.Firebrick);
    }
  }

  /// <summary>
  /// Inserts a fixed prefix followed by the package through the host. A false return from
  /// InsertText is reported as an error.
  /// </summary>
  private void WritePackage()
  {
    if (_previewSource.Length == 0)
    {
      BuildPackage();
    }
    if (_previewSource.Length == 0)
    {
      return;
    }
    if (_host == null)
    {
      SetStatus(StringDecoder.GetString260(), Color.Firebrick);
      return;
    }
    if (!_host.InsertText(StringDecoder.GetString261() + _previewSource))
    {
      SetStatus(StringDecoder.GetString262(), Color.Firebrick);
      return;
    }
    SetStatus(StringDecoder.GetString263(), SuccessColor);
  }

  /// <summary>
  /// The report is cleared before the brief box, so the TextChanged raised by clearing finds no
  /// report to mark stale.
  /// </summary>
  private void ResetAll()
  {
    _lastBuild = null;
    _lastBuildRevision = -1;
    _decisions.Clear();
    _choices.Clear();
    _previewSource = string.Empty;
    _briefBox.Clear();
    _previewBox.Clear();
    _summaryLabel.Text = string.Empty;
    _countsSummaryLabel.Text = string.Empty;
    _filter = StringDecoder.GetString205();
    RefreshAll();
    SetInfoStatus(StringDecoder.GetString264());
  }

  /// <summary>
  /// The editor gets this panel, the card's record (null when there is no card), the catalog and
  /// the optional session and client.
  /// </summary>
  internal RecordEditorForm CreateEditor(RecordCard card)
  {
    return new RecordEditorForm(this, card == null ? null : card.GetRecord(), _catalog, _session, _client);
  }

  /// <summary>
  /// Modal edit, refused while stale. Only an OK result applies the editor's key and config through
  /// SetOverride, where a null config removes the override; the form is disposed after it closes.
  /// </summary>
  internal void EditEntry(RecordCard card)
  {
    if (card == null)
    {
      return;
    }
    if (IsStale())
    {
      SetStatus(StringDecoder.GetString265(), WarningColor);
      return;
    }
    using (RecordEditorForm editor = CreateEditor(card))
    {
      if (editor.ShowDialog(this) == DialogResult.OK)
      {
        SetOverride(editor.GetKey(), editor.GetConfig());
      }
    }
  }

  /// <summary>
  /// Returns null for an empty key or a key without an override.
  /// </summary>
  internal SiteConfig FindOverride(string key)
  {
    SiteConfig config;
    if (String.IsNullOrEmpty(key) || !_choices.TryGetValue(key, out config))
    {
      return null;
    }
    return config;
  }

  /// <summary>
  /// Live view of the override dictionary rather than a copy.
  /// </summary>
  internal ICollection<SiteConfig> OverrideValues { get { return _choices.Values; } }

  internal Color Background { get { return SurfaceBackground; } }

  internal Color Surface { get { return CardBackground; } }

  /// <summary>
  /// Hides Control.Text: through a SearchPanel reference, Text yields the text colour, while
  /// Control-typed references still reach the control's own text.
  /// </summary>
  internal new Color Text { get { return TextColor; } }

  internal Color MutedText { get { return MutedTextColor; } }

  internal Color Border { get { return BorderColor; } }

  internal Color Accent { get { return PrimaryColor; } }

  internal Color Hover { get { return ActiveBackground; } }

  internal Color Warning { get { return WarningColor; } }

  internal Color Success { get { return SuccessColor; } }

  internal Color Error { get { return DangerColor; } }

  internal Color ErrorFill { get { return DangerBackground; } }

  /// <summary>
  /// Falls back to the panel Font until ApplyCurrentStyle has created the heading font.
  /// </summary>
  internal Font HeadingFont { get { return _headingFont ?? Font; } }

  internal Font TitleFont { get { return _titleFont ?? Font; } }

  internal Font BodyFont { get { return Font; } }

  internal int ScaleValue(int value)
  {
    return Scale(value);
  }

  /// <summary>
  /// Null before the first parse and after a reset; may be stale while the brief is being edited.
  /// </summary>
  internal Catalog CurrentResult { get { return _lastBuild; } }

  internal HazardCatalog Catalog { get { return _catalog; } }

  internal SessionClient Session { get { return _session; } }

  internal ApiClient Client { get { return _client; } }
}
}
