/*
 * A Windows Forms control that puts two views on one surface: a search page (query box, search
 * button, status label and an owner-drawn result list) and a detail page (a toolbar above a
 * scrolling area of card panels). A search can first refresh a session through SessionClient. It
 * then calls ApiClient.SearchAsync and fills the results list and the ListBox rows in the same
 * order. Opening a row loads a detail dictionary into currentDetail and rebuilds the detail page
 * from it. The copy buttons turn either that dictionary or a fetched, cached resolvedDetail into
 * HTML and plain text through ConfigBuilder and put both on the clipboard. One isBusy flag guards
 * every async operation, SetBusy mirrors it onto the buttons and cursor, and every pixel size
 * passes through Scale.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Localization;

namespace App {
internal sealed class LookupPanel : UserControl {
  private static readonly Color PageBackColor = Color.FromArgb(244, 248, 253);
  private static readonly Color CardBackColor = Color.White;
  private static readonly Color TextColor = Color.FromArgb(24, 49, 78);
  private static readonly Color MutedTextColor = Color.FromArgb(86, 110, 139);
  private static readonly Color ItemBorderColor = Color.FromArgb(205, 219, 236);
  private static readonly Color AccentColor = Color.FromArgb(21, 101, 204);
  private static readonly Color SelectedBackColor = Color.FromArgb(234, 243, 255);
  private static readonly Color WarningColor = Color.FromArgb(155, 91, 0);
  private static readonly Color DisabledBackColor = Color.FromArgb(238, 242, 247);
  private static readonly Color DisabledBorderColor = Color.FromArgb(213, 221, 231);
  /// <summary>
  /// Margin in unscaled units; every use passes it through Scale first.
  /// </summary>
  private const Int32 PageMargin = 12;

  private readonly ApiClient apiClient;
  private readonly TextBox queryTextBox = new TextBox();
  private readonly Button searchButton = new Button();
  private readonly Label statusLabel = new Label();
  private readonly ListBox resultList = new ListBox();
  private readonly Panel detailPage = new Panel();
  private readonly Panel detailToolbar = new Panel();
  private readonly Button backButton = new Button();
  private readonly Button descriptionButton = new Button();
  private readonly Button copyTextButton = new Button();
  private readonly Button copyRichButton = new Button();
  private readonly Label detailTitleLabel = new Label();
  private readonly Label detailNoticeLabel = new Label();
  private readonly Panel detailContent = new Panel();
  /// <summary>
  /// Kept in step with resultList.Items: row i of the ListBox is drawn and opened from results[i],
  /// so both are cleared and refilled together.
  /// </summary>
  private readonly List<Dictionary<String, Object>> results = new List<Dictionary<String, Object>>();
  private readonly SessionClient sessionClient;

  /// <summary>
  /// Dictionary returned by LookupAsync for the open detail, null until the first successful
  /// lookup; going back to the search page does not clear it.
  /// </summary>
  private Dictionary<String, Object> currentDetail;
  /// <summary>
  /// Cache of FetchAsync output. It is reused only while its StringDecoder.LE() value matches
  /// currentDetail's, and it is dropped on every new lookup and on return to the search page.
  /// </summary>
  private Dictionary<String, Object> resolvedDetail;
  private Font itemTitleFont;
  private Font sectionTitleFont;
  /// <summary>
  /// Set by UpdateListMetrics and read by DrawResultItem to place the title, subtitle and badge
  /// inside one fixed-height row.
  /// </summary>
  private Int32 itemPadding;
  private Int32 itemTitleHeight;
  private Int32 itemSubtitleHeight;
  /// <summary>
  /// Set for the duration of each async operation; the search, open and resolved-copy paths return
  /// at once while it is true.
  /// </summary>
  private Boolean isBusy;
  private Boolean isShowingDetail;
  /// <summary>
  /// detailContent client width at the last render; RefreshDetailLayout rebuilds the cards only
  /// when the width differs from this.
  /// </summary>
  private Int32 renderedWidth = -1;

  /// <summary>
  /// With no SessionClient, PerformSearchAsync skips the session refresh and goes straight to the
  /// API search.
  /// </summary>
  internal LookupPanel(ApiClient client): this(client, null) { }

  internal LookupPanel(ApiClient client, SessionClient session) {
    // Only the ApiClient is required; a null session is accepted.
    if (client == null) throw new ArgumentNullException(StringDecoder.Fk());
    apiClient = client;
    sessionClient = session;

    Dock = DockStyle.Fill;
    BackColor = PageBackColor;
    Font = new Font(StringDecoder.GetString36(), 9f);
    InitializeControls();
    // Runs after InitializeControls so the buttons and labels created there get the scaled fonts
    // and the list row height is measured from them.
    ApplyResponsiveFonts();
  }

  /// <summary>
  /// Builds the control tree once: event wiring, styling, and nesting of the detail controls under
  /// detailPage, which starts hidden.
  /// </summary>
  private void InitializeControls() {
    queryTextBox.BorderStyle = BorderStyle.FixedSingle;
    queryTextBox.TextChanged += OnQueryChanged;

    ConfigureButton(searchButton, StringDecoder.jG(), true);
    searchButton.Click += OnSearchClick;
    ConfigureButton(backButton, StringDecoder.jg(), false);
    backButton.Click += OnBackClick;
    ConfigureButton(descriptionButton, StringDecoder.jH(), true);
    descriptionButton.Click += OnDescriptionClick;
    ConfigureButton(copyTextButton, StringDecoder.jh(), false);
    copyTextButton.Click += OnCopyTextClick;
    ConfigureButton(copyRichButton, StringDecoder.jI(), false);
    copyRichButton.Click += OnCopyRichClick;

    statusLabel.AutoSize = false;
    statusLabel.ForeColor = MutedTextColor;
    statusLabel.Text = StringDecoder.ji();

    resultList.BorderStyle = BorderStyle.None;
    resultList.BackColor = PageBackColor;
    resultList.IntegralHeight = false;
    resultList.DrawMode = DrawMode.OwnerDrawFixed;
    // Starting value only; UpdateListMetrics replaces it with a measured height. OwnerDrawFixed
    // gives every row this single height.
    resultList.ItemHeight = 62;
    resultList.DrawItem += OnListDrawItem;
    resultList.DoubleClick += OnListDoubleClick;
    resultList.KeyDown += OnListKeyDown;

    detailTitleLabel.AutoSize = false;
    detailTitleLabel.ForeColor = TextColor;
    detailNoticeLabel.AutoSize = false;
    detailNoticeLabel.ForeColor = WarningColor;

    detailToolbar.BackColor = PageBackColor;
    detailToolbar.Controls.AddRange(new Control[] { backButton, descriptionButton, copyTextButton, copyRichButton, detailTitleLabel, detailNoticeLabel });

    detailContent.BackColor = PageBackColor;
    detailContent.AutoScroll = true;
    detailContent.Resize += OnDetailResize;

    detailPage.BackColor = PageBackColor;
    detailPage.Visible = false;
    // Neither panel is docked; LayoutDetailToolbar sets both bounds by hand, placing the content
    // directly below the toolbar.
    detailPage.Controls.Add(detailContent);
    detailPage.Controls.Add(detailToolbar);

    // Controls added earlier sit higher in the z-order, so detailPage covers the search controls
    // when it is shown at full size.
    Controls.Add(detailPage);
    Controls.Add(resultList);
    Controls.Add(statusLabel);
    Controls.Add(queryTextBox);
    Controls.Add(searchButton);

    Resize += OnUserControlResize;
    LayoutSearchPage();
  }

  /// <summary>
  /// Primary buttons get the accent fill with white text; the rest get a white fill with an
  /// outlined border.
  /// </summary>
  private void ConfigureButton(Button button, String text, Boolean primary) {
    button.Text = text;
    button.FlatStyle = FlatStyle.Flat;
    button.UseVisualStyleBackColor = false;
    button.Cursor = Cursors.Hand;
    if (primary) {
      button.BackColor = AccentColor;
      button.ForeColor = Color.White;
      button.FlatAppearance.BorderColor = AccentColor;
      button.FlatAppearance.MouseOverBackColor = Color.FromArgb(13, 83, 180);
    } else {
      button.BackColor = CardBackColor;
      button.ForeColor = TextColor;
      button.FlatAppearance.BorderColor = Color.FromArgb(158, 183, 213);
      button.FlatAppearance.MouseOverBackColor = SelectedBackColor;
    }
    button.FlatAppearance.BorderSize = 1;
  }

  /// <summary>
  /// The colors are swapped by hand so the disabled state differs visibly from the primary style.
  /// The enabled branch restores exactly what ConfigureButton sets for a primary button.
  /// </summary>
  private void SetDescriptionButtonEnabled(Boolean enabled) {
    descriptionButton.Enabled = enabled;
    descriptionButton.Cursor = enabled ? Cursors.Hand : Cursors.Default;
    descriptionButton.BackColor = enabled ? AccentColor : DisabledBackColor;
    descriptionButton.ForeColor = enabled ? Color.White : MutedTextColor;
    descriptionButton.FlatAppearance.BorderColor = enabled ? AccentColor : DisabledBorderColor;
    descriptionButton.FlatAppearance.MouseOverBackColor = enabled ? Color.FromArgb(13, 83, 180) : DisabledBackColor;
  }

  /// <summary>
  /// True only when a detail is open and its StringDecoder.jJ() entry reads as true; this gates the
  /// description button and hides the notice label.
  /// </summary>
  private Boolean IsLocalResolvedDetail() {
    return currentDetail != null && GetBoolValue(currentDetail, StringDecoder.jJ());
  }

  private Int32 Scale(Int32 size) {
    return DpiHelper.ScaleValue(this, size);
  }

  /// <summary>
  /// Every font is derived from the control's own Font by a fixed factor. With a 9pt base, item and
  /// section titles become 9.99pt bold, the detail title 11.97pt bold and the buttons 8.55pt.
  /// </summary>
  private void ApplyResponsiveFonts() {
    Font baseFont = Font;
    if (baseFont == null) return;

    itemTitleFont = CreateScaledFont(baseFont, 1.11f, FontStyle.Bold);
    sectionTitleFont = CreateScaledFont(baseFont, 1.11f, FontStyle.Bold);
    if (queryTextBox != null) {
      queryTextBox.Font = CreateScaledFont(baseFont, 1.00f, FontStyle.Regular);
    }
    if (detailTitleLabel != null) {
      detailTitleLabel.Font = CreateScaledFont(baseFont, 1.33f, FontStyle.Bold);
    }
    Button[] buttons = new Button[] { searchButton, backButton, descriptionButton, copyTextButton, copyRichButton };
    foreach (Button button in buttons) {
      if (button != null) {
        button.Font = CreateScaledFont(baseFont, 0.95f, FontStyle.Regular);
      }
    }
    UpdateListMetrics();
  }

  private static Font CreateScaledFont(Font baseFont, Single scale, FontStyle style) {
    // Floors the size at 1 so a tiny base font times a factor below 1 never gives a zero or
    // negative size.
    Single size = Math.Max(1f, baseFont.Size * scale);
    return new Font(baseFont.FontFamily, size, style, baseFont.Unit);
  }

  /// <summary>
  /// Row height is top padding plus measured title height plus measured subtitle height plus bottom
  /// padding, each line getting Scale(2) extra. For example, padding 8 with line heights 17 and 15
  /// gives 8 + 8 + 19 + 17 = 52.
  /// </summary>
  private void UpdateListMetrics() {
    itemPadding = Scale(8);
    itemTitleHeight = MeasureTextHeight(StringDecoder.GetString8(), itemTitleFont ?? Font, 400) + Scale(2);
    itemSubtitleHeight = MeasureTextHeight(StringDecoder.GetString8(), Font, 400) + Scale(2);
    resultList.ItemHeight = itemPadding + itemPadding + itemTitleHeight + itemSubtitleHeight;
  }

  protected override void OnFontChanged(EventArgs e) {
    base.OnFontChanged(e);
    ApplyResponsiveFonts();
  }

  private void LayoutSearchPage() {
    // Floors keep a minimum layout when the control is very narrow, even if that means clipping.
    Int32 pageWidth = Math.Max(Scale(220), ClientSize.Width);
    Int32 contentWidth = Math.Max(Scale(160), pageWidth - Scale(PageMargin) * 2);
    Int32 searchHeight = Math.Max(Scale(34), queryTextBox.PreferredHeight);

    // The button is pinned to the right edge of the content area and the box takes the rest minus
    // 96, which leaves an 8-pixel gap before the 88-pixel button. At width 500 with scale 1,
    // content is 476, the button sits at x 400 and the box ends at 392.
    searchButton.SetBounds(Scale(PageMargin) + contentWidth - Scale(88), Scale(PageMargin), Scale(88), searchHeight);
    queryTextBox.SetBounds(Scale(PageMargin), Scale(PageMargin), Math.Max(Scale(90), contentWidth - Scale(96)), searchHeight);

    Int32 y = queryTextBox.Bottom + Scale(8);
    // Height is measured from the current text, so a long wrapped error message pushes the list
    // down.
    statusLabel.SetBounds(Scale(PageMargin), y, contentWidth, MeasureTextHeight(statusLabel.Text, statusLabel.Font, contentWidth) + Scale(4));
    y = statusLabel.Bottom + Scale(6);

    // The list fills whatever height remains, but never less than Scale(60).
    Int32 listHeight = Math.Max(Scale(60), ClientSize.Height - y - Scale(PageMargin));
    resultList.SetBounds(Scale(PageMargin), y, contentWidth, listHeight);

    // detailPage is sized even while hidden, and its toolbar is laid out here too, so a resize on
    // either page keeps both current.
    detailPage.SetBounds(0, 0, pageWidth, ClientSize.Height);
    LayoutDetailToolbar();
  }

  /// <summary>
  /// Lays buttons out left to right with 8-pixel gaps. Each width is the larger of a minimum and
  /// the measured text plus padding. It also refreshes the description button state and the notice
  /// label, so it must run whenever currentDetail or isBusy changes the detail view.
  /// </summary>
  private void LayoutDetailToolbar() {
    Int32 pageWidth = Math.Max(Scale(220), detailPage.ClientSize.Width);
    Int32 contentWidth = Math.Max(Scale(160), pageWidth - Scale(PageMargin) * 2);
    Int32 y = Scale(PageMargin);
    // Row height comes from the back button's text height plus Scale(12), floored at Scale(34).
    Int32 height = Math.Max(Scale(34), TextRenderer.MeasureText(backButton.Text, backButton.Font, Size.Empty, TextFormatFlags.NoPadding).Height + Scale(12));

    Int32 buttonWidth = Math.Max(Scale(84), MeasureString(backButton.Text, backButton.Font) + Scale(24));
    backButton.SetBounds(Scale(PageMargin), y, buttonWidth, height);

    Boolean localDetail = IsLocalResolvedDetail();
    SetDescriptionButtonEnabled(localDetail && !isBusy);

    Int32 nextX = backButton.Right + Scale(8);
    Int32 descWidth = Math.Max(Scale(130), MeasureString(descriptionButton.Text, descriptionButton.Font) + Scale(24));
    descriptionButton.SetBounds(nextX, y, descWidth, height);
    nextX = descriptionButton.Right + Scale(8);

    Int32 copyTextWidth = Math.Max(Scale(112), MeasureString(copyTextButton.Text, copyTextButton.Font) + Scale(22));
    copyTextButton.SetBounds(nextX, y, copyTextWidth, height);
    nextX = copyTextButton.Right + Scale(8);

    Int32 copyRichWidth = Math.Max(Scale(100), MeasureString(copyRichButton.Text, copyRichButton.Font) + Scale(22));
    copyRichButton.SetBounds(nextX, y, copyRichWidth, height);

    y = backButton.Bottom + Scale(8);
    detailTitleLabel.SetBounds(Scale(PageMargin), y, contentWidth, Math.Max(Scale(26), detailTitleLabel.PreferredHeight));
    y = detailTitleLabel.Bottom + Scale(2);
    // The notice shows only for details that are not local. Its text is one of two messages,
    // picked by the StringDecoder.jj() flag; when hidden, it takes no vertical space.
    detailNoticeLabel.Visible = !localDetail;
    if (!localDetail && currentDetail != null) {
      detailNoticeLabel.Text = GetBoolValue(currentDetail, StringDecoder.jj()) ? StringDecoder.jk() : StringDecoder.jK();
      detailNoticeLabel.SetBounds(Scale(PageMargin), y, contentWidth, MeasureTextHeight(detailNoticeLabel.Text, detailNoticeLabel.Font, contentWidth) + Scale(4));
      y = detailNoticeLabel.Bottom;
    }
    // The toolbar ends 6 pixels below its last label, and the content area takes the remaining
    // height, at least Scale(40).
    detailToolbar.SetBounds(0, 0, pageWidth, y + Scale(6));
    detailContent.SetBounds(0, detailToolbar.Bottom, pageWidth, Math.Max(Scale(40), detailPage.ClientSize.Height - detailToolbar.Bottom));
  }

  private async Task PerformSearchAsync() {
    // Stops a second search from starting while any operation is in progress.
    if (isBusy) return;
    String query = queryTextBox.Text == null ? String.Empty : queryTextBox.Text.Trim();
    // An empty or all-space query never reaches the server; the status asks for input and focus
    // returns to the box.
    if (query.Length == 0) {
      statusLabel.Text = StringDecoder.ma();
      queryTextBox.Focus();
      return;
    }

    // Switching back first drops the cached resolvedDetail, so a later copy fetches again.
    if (isShowingDetail) ResetToSearchPage();
    isBusy = true;
    SetBusy(true);
    try {
      // The session step runs only when a SessionClient was supplied. A false result or an
      // exception ends the search early, but the finally block still clears the busy state.
      if (sessionClient != null) {
        statusLabel.Text = StringDecoder.mB();
        try {
          Boolean serverStarted = await sessionClient.RefreshSessionAsync(StringDecoder.LC(), query);
          if (!serverStarted) {
            statusLabel.Text = StringDecoder.mb();
            return;
          }
        } catch (Exception ex) {
          statusLabel.Text = StringDecoder.mC() + ex.Message;
          return;
        }
      }
      statusLabel.Text = StringDecoder.mc();
      try {
        // Only the first page of results is requested.
        Dictionary<String, Object> data = await apiClient.SearchAsync(query, 1);
        results.Clear();
        foreach (Dictionary<String, Object> item in GetObjectList(data, StringDecoder.Ld())) results.Add(item);
        resultList.Items.Clear();
        // Each row's ListBox text is its StringDecoder.GetString301() value. DrawResultItem paints
        // from results, so the row count is what matters here.
        foreach (Dictionary<String, Object> item in results) resultList.Items.Add(GetStringValue(item, StringDecoder.GetString301()));
        // The total hit count comes from GetDoubleValue and is 0 when missing or unparsable. The
        // status shows the total and the number listed, or a no-results message that includes the
        // query.
        Int32 totalHits = (Int32)GetDoubleValue(data, StringDecoder.mD());
        statusLabel.Text = results.Count > 0
          ? StringDecoder.me() + totalHits.ToString(CultureInfo.InvariantCulture) + StringDecoder.mF() + results.Count.ToString(CultureInfo.InvariantCulture) + StringDecoder.mf()
          : StringDecoder.md() + query + StringDecoder.mE();
      } catch (Exception ex) {
        // On failure both lists are emptied together so rows and results stay aligned.
        results.Clear();
        resultList.Items.Clear();
        statusLabel.Text = StringDecoder.mG() + ex.Message;
      }
    } finally {
      isBusy = false;
      SetBusy(false);
    }
  }

  private async Task OpenSelectedDetailAsync() {
    Int32 index = resultList.SelectedIndex;
    // The index is checked against results, not against the ListBox, since those dictionaries
    // supply the lookup value.
    if (index < 0 || index >= results.Count || isBusy) return;
    String url = GetStringValue(results[index], StringDecoder.LE());
    // A result without a value under StringDecoder.LE() cannot be opened and is ignored silently.
    if (url.Length == 0) return;
    await LoadDetailAsync(url);
  }

  private async Task LoadDetailAsync(String url) {
    isBusy = true;
    SetBusy(true);
    statusLabel.Text = StringDecoder.mg();
    try {
      // currentDetail is replaced only when the lookup succeeds; on an exception the previous
      // detail and the current view stay as they were.
      currentDetail = await apiClient.LookupAsync(url);
      resolvedDetail = null;
      ShowDetailPage();
      statusLabel.Text = String.Empty;
    } catch (Exception ex) {
      statusLabel.Text = StringDecoder.mH() + ex.Message;
    } finally {
      isBusy = false;
      SetBusy(false);
    }
  }

  private async Task CopyResolvedAsync() {
    // Only local resolved details can be copied this way, matching the enabled state of the
    // description button.
    if (currentDetail == null || !IsLocalResolvedDetail() || isBusy) return;
    isBusy = true;
    SetBusy(true);
    statusLabel.Text = StringDecoder.mh();
    try {
      String url = GetStringValue(currentDetail, StringDecoder.LE());
      // The fetched data is cached per StringDecoder.LE() value, so repeated copies of the same
      // detail make one request.
      if (resolvedDetail == null || GetStringValue(resolvedDetail, StringDecoder.LE()) != url) {
        resolvedDetail = await apiClient.FetchAsync(url);
      }
      String html = ConfigBuilder.RenderHtml(resolvedDetail);
      String text = ConfigBuilder.RenderText(resolvedDetail);
      // If the text rendering is empty, the clipboard is left untouched.
      if (text.Length == 0) {
        statusLabel.Text = StringDecoder.mI();
        return;
      }
      var data = new DataObject();
      // The Html clipboard format expects a header ahead of the markup, so what is stored is
      // ConfigBuilder.WrapWithLengthHeader's result. Unicode text goes alongside it for targets
      // that do not accept HTML.
      data.SetData(DataFormats.Html, ConfigBuilder.WrapWithLengthHeader(html));
      data.SetData(DataFormats.UnicodeText, text);
      // Passing true keeps the data on the clipboard after the application exits.
      Clipboard.SetDataObject(data, true);
      // The status reports how many entries CountMethods counted in the resolved data.
      statusLabel.Text = StringDecoder.mi() + CountMethods(resolvedDetail).ToString(CultureInfo.InvariantCulture) + StringDecoder.mJ();
    } catch (Exception ex) {
      statusLabel.Text = StringDecoder.jt() + ex.Message;
    } finally {
      isBusy = false;
      SetBusy(false);
    }
  }

  private void SetBusy(Boolean busy) {
    searchButton.Enabled = !busy;
    // The description button needs both a local detail and an idle state, so it is recomputed here
    // rather than set from busy alone.
    SetDescriptionButtonEnabled(IsLocalResolvedDetail() && !busy);
    copyTextButton.Enabled = !busy;
    copyRichButton.Enabled = !busy;
    Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
  }

  /// <summary>
  /// Returns to the search view but keeps results and currentDetail; only the resolved cache is
  /// cleared.
  /// </summary>
  private void ResetToSearchPage() {
    isShowingDetail = false;
    resolvedDetail = null;
    queryTextBox.Visible = true;
    searchButton.Visible = true;
    statusLabel.Visible = true;
    resultList.Visible = true;
    detailPage.Visible = false;
    LayoutSearchPage();
  }

  private void ShowDetailPage() {
    if (currentDetail == null) return;
    isShowingDetail = true;
    queryTextBox.Visible = false;
    searchButton.Visible = false;
    resultList.Visible = false;
    detailPage.Visible = true;
    // The title falls back to the same StringDecoder.GetString301() value the result list shows
    // when StringDecoder.jL() is empty.
    detailTitleLabel.Text = GetStringValue(currentDetail, StringDecoder.jL());
    if (detailTitleLabel.Text.Length == 0) detailTitleLabel.Text = GetStringValue(currentDetail, StringDecoder.GetString301());
    renderedWidth = -1;
    // The toolbar must be laid out first because it sets detailContent's bounds, and the cards are
    // sized from that width.
    LayoutDetailToolbar();
    RenderDetailContent();
  }

  private void RefreshDetailLayout() {
    if (!isShowingDetail) return;
    // Cards depend only on width, so height-only resizes are left to AutoScroll without a rebuild.
    if (detailContent.ClientSize.Width == renderedWidth) {
      return;
    }
    RenderDetailContent();
  }

  /// <summary>
  /// Rebuilds every card from currentDetail, stacking them with a running y. The order is messages,
  /// topics, each non-empty group, then execution types.
  /// </summary>
  private void RenderDetailContent() {
    if (currentDetail == null) return;
    // Layout is suspended while the old controls are disposed, which removes them, and new ones
    // added, so the panel does not lay out again after every control.
    detailContent.SuspendLayout();
    while (detailContent.Controls.Count > 0) detailContent.Controls[0].Dispose();

    // Scrollbar width is always subtracted so cards are not covered once the scrollbar appears. A
    // 600-pixel client with margin 12 and a 17-pixel scrollbar gives 600 − 24 − 17 = 559.
    Int32 contentWidth = Math.Max(Scale(200), detailContent.ClientSize.Width - Scale(PageMargin) * 2 - SystemInformation.VerticalScrollBarWidth);
    renderedWidth = detailContent.ClientSize.Width;
    Int32 y = Scale(10);
    y = AddMessage(contentWidth, y);

    String topics = GetStringValue(currentDetail, StringDecoder.jl());
    if (topics.Length > 0) {
      List<KeyValuePair<String, String>> topicItems = new List<KeyValuePair<String, String>>();
      // Each delimited topic becomes its own item, all sharing the same key.
      foreach (String topic in SplitDelimited(topics)) {
        topicItems.Add(new KeyValuePair<String, String>(StringDecoder.GetString254(), topic));
      }
      y = AddSection(StringDecoder.jM(), topicItems, contentWidth, y);
    }

    foreach (Dictionary<String, Object> group in GetObjectList(currentDetail, StringDecoder.jm())) {
      List<KeyValuePair<String, String>> items = new List<KeyValuePair<String, String>>();
      foreach (Dictionary<String, Object> item in GetObjectList(group, StringDecoder.jN())) {
        items.Add(new KeyValuePair<String, String>(GetStringValue(item, StringDecoder.jn()), GetStringValue(item, StringDecoder.eQ())));
      }
      // Groups with no usable items add no card at all.
      if (items.Count == 0) continue;
      y = AddSection(GetStringValue(group, StringDecoder.jO()), items, contentWidth, y);
    }

    List<String> executionTypes = new List<String>();
    foreach (Object value in GetObjectArray(currentDetail, StringDecoder.jo())) {
      if (value != null) executionTypes.Add(Convert.ToString(value));
    }
    if (executionTypes.Count > 0) {
      // A positive StringDecoder.jP() count wins for the title. Otherwise the number of listed
      // entries is shown, so a missing count with three entries gives 3.
      Int32 count = (Int32)GetDoubleValue(currentDetail, StringDecoder.jP());
      String title = StringDecoder.jp() + (count > 0 ? count : executionTypes.Count).ToString(CultureInfo.InvariantCulture) + StringDecoder.GetString136();
      List<KeyValuePair<String, String>> items = new List<KeyValuePair<String, String>>();
      foreach (String value in executionTypes) items.Add(new KeyValuePair<String, String>(StringDecoder.GetString254(), StringDecoder.jQ() + value));
      y = AddSection(title, items, contentWidth, y);
    }

    detailContent.ResumeLayout();
  }

  /// <summary>
  /// Joins the non-null message entries, each passed through TranslateHint, into one red label. It
  /// returns y below that label, or y unchanged when there are none.
  /// </summary>
  private Int32 AddMessage(Int32 contentWidth, Int32 y) {
    List<String> messages = new List<String>();
    foreach (Object value in GetObjectArray(currentDetail, StringDecoder.jq())) {
      if (value != null) messages.Add(Convert.ToString(value));
    }
    if (messages.Count == 0) return y;

    StringBuilder builder = new StringBuilder();
    foreach (String message in messages) {
      if (builder.Length > 0) builder.Append(StringDecoder.jR());
      builder.Append(TranslateHint(message));
    }

    Label label = new Label();
    label.AutoSize = false;
    label.Font = Font;
    label.ForeColor = Color.FromArgb(164, 24, 12);
    label.Text = builder.ToString();
    label.SetBounds(Scale(PageMargin), y, contentWidth, MeasureTextHeight(label.Text, label.Font, contentWidth) + Scale(4));
    detailContent.Controls.Add(label);
    return label.Bottom + Scale(8);
  }

  /// <summary>
  /// Builds one bordered card with an optional title and then, for each item, an optional key line
  /// and a value line. It returns the y where the next card starts, 9 pixels below this one.
  /// </summary>
  private Int32 AddSection(String title, List<KeyValuePair<String, String>> items, Int32 contentWidth, Int32 y) {
    Panel card = new Panel();
    card.BackColor = CardBackColor;
    card.BorderStyle = BorderStyle.FixedSingle;

    Int32 innerX = Scale(11);
    // The inner width leaves an 11-pixel inset on each side plus 4 pixels for the border, with a
    // floor of Scale(80).
    Int32 innerWidth = Math.Max(Scale(80), contentWidth - innerX * 2 - Scale(4));
    Int32 innerY = Scale(10);
    if (!String.IsNullOrEmpty(title)) {
      Label titleLabel = new Label();
      titleLabel.AutoSize = false;
      titleLabel.ForeColor = TextColor;
      titleLabel.Font = sectionTitleFont;
      titleLabel.Text = title;
      titleLabel.SetBounds(innerX, innerY, innerWidth, MeasureTextHeight(titleLabel.Text, titleLabel.Font, innerWidth) + Scale(2));
      card.Controls.Add(titleLabel);
      innerY = titleLabel.Bottom + Scale(6);
    }

    foreach (KeyValuePair<String, String> item in items) {
      if (!String.IsNullOrEmpty(item.Key)) {
        Label keyLabel = new Label();
        keyLabel.AutoSize = false;
        keyLabel.Font = Font;
        keyLabel.ForeColor = AccentColor;
        keyLabel.Text = item.Key;
        keyLabel.SetBounds(innerX, innerY, innerWidth, MeasureTextHeight(keyLabel.Text, keyLabel.Font, innerWidth) + Scale(2));
        card.Controls.Add(keyLabel);
        innerY = keyLabel.Bottom + Scale(1);
      }
      Label valueLabel = new Label();
      valueLabel.AutoSize = false;
      valueLabel.Font = Font;
      valueLabel.ForeColor = TextColor;
      // Split pieces are joined again with the StringDecoder.GetString32() separator, so a
      // delimited value shows as one normalised line.
      valueLabel.Text = String.Join(StringDecoder.GetString32(), SplitDelimited(item.Value).ToArray());
      valueLabel.SetBounds(innerX, innerY, innerWidth, MeasureTextHeight(valueLabel.Text, valueLabel.Font, innerWidth) + Scale(2));
      card.Controls.Add(valueLabel);
      innerY = valueLabel.Bottom + Scale(6);
    }

    // Card height is set only after all labels are placed, from the final inner y plus bottom
    // padding.
    card.SetBounds(Scale(PageMargin), y, contentWidth, innerY + Scale(10));
    detailContent.Controls.Add(card);
    return card.Bottom + Scale(9);
  }

  /// <summary>
  /// Counts StringDecoder.FG() entries whose StringDecoder.hP() value differs from
  /// StringDecoder.jr(); non-dictionary entries are already dropped by GetObjectList.
  /// </summary>
  private static Int32 CountMethods(Dictionary<String, Object> value) {
    Int32 count = 0;
    foreach (Dictionary<String, Object> method in GetObjectList(value, StringDecoder.FG())) {
      if (GetStringValue(method, StringDecoder.hP()) != StringDecoder.jr()) count++;
    }
    return count;
  }

  /// <summary>
  /// Copies straight from currentDetail with no fetch. The richText flag is passed to ConfigBuilder
  /// and selects the success message.
  /// </summary>
  private void CopyBasicInfo(Boolean richText) {
    if (currentDetail == null) return;
    try {
      String html = ConfigBuilder.RenderSectioned(currentDetail, richText);
      String text = ConfigBuilder.RenderFlat(currentDetail, richText);
      if (text.Length == 0) {
        statusLabel.Text = StringDecoder.jS();
        return;
      }
      var data = new DataObject();
      data.SetData(DataFormats.Html, ConfigBuilder.WrapWithLengthHeader(html));
      data.SetData(DataFormats.UnicodeText, text);
      Clipboard.SetDataObject(data, true);
      statusLabel.Text = richText ? StringDecoder.jT() : StringDecoder.js();
    } catch (Exception ex) {
      statusLabel.Text = StringDecoder.jt() + ex.Message;
    }
  }

  private void DrawResultItem(DrawItemEventArgs e) {
    // Index can be -1 or beyond results when the list draws without a matching item, so nothing is
    // painted then.
    if (e.Index < 0 || e.Index >= results.Count) return;
    Dictionary<String, Object> item = results[e.Index];
    Boolean selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
    Rectangle bounds = e.Bounds;
    using (var backgroundBrush = new SolidBrush(selected ? SelectedBackColor : CardBackColor)) {
      e.Graphics.FillRectangle(backgroundBrush, bounds);
    }
    using (Pen borderPen = new Pen(selected ? Color.FromArgb(107, 164, 232) : ItemBorderColor)) {
      // One pixel is subtracted from width and height so the right and bottom edges of the border
      // fall inside the row.
      e.Graphics.DrawRectangle(borderPen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
    }

    String title = GetStringValue(item, StringDecoder.GetString301());
    if (title.Length == 0) title = GetStringValue(item, StringDecoder.jL());
    String description = GetStringValue(item, StringDecoder.jU());
    String appearCount = GetStringValue(item, StringDecoder.ju());
    String tags = GetStringValue(item, StringDecoder.jV());
    StringBuilder subtitle = new StringBuilder();
    if (description.Length > 0) subtitle.Append(StringDecoder.GetString14() + description);
    if (appearCount.Length > 0) {
      if (subtitle.Length > 0) subtitle.Append(StringDecoder.jR());
      subtitle.Append(StringDecoder.jv() + appearCount);
    }
    if (tags.Length > 0) {
      if (subtitle.Length > 0) subtitle.Append(StringDecoder.jR());
      subtitle.Append(tags);
    }

    // The badge takes the StringDecoder.jW() flag first, then StringDecoder.jj(), then a default.
    // The color below follows the same order.
    String badge = GetBoolValue(item, StringDecoder.jW()) ? StringDecoder.jx() : GetBoolValue(item, StringDecoder.jj()) ? StringDecoder.jX() : StringDecoder.jw();
    Color badgeColor = GetBoolValue(item, StringDecoder.jW()) ? Color.FromArgb(8, 116, 67) : GetBoolValue(item, StringDecoder.jj()) ? WarningColor : MutedTextColor;
    Size badgeSize = TextRenderer.MeasureText(badge, Font);
    Int32 badgeWidth = badgeSize.Width + Scale(16);

    // The title width reserves the badge width on the right, so a long title is cut with an
    // ellipsis before reaching the badge.
    Rectangle titleRect = new Rectangle(bounds.X + Scale(11), bounds.Y + itemPadding, Math.Max(Scale(60), bounds.Width - badgeWidth - Scale(22)), itemTitleHeight);
    TextRenderer.DrawText(e.Graphics, title, itemTitleFont, titleRect, TextColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

    Rectangle subtitleRect = new Rectangle(bounds.X + Scale(11), titleRect.Bottom, Math.Max(Scale(60), bounds.Width - Scale(22)), itemSubtitleHeight);
    TextRenderer.DrawText(e.Graphics, subtitle.ToString(), Font, subtitleRect, MutedTextColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

    // The badge is pinned to the top right of the row, one line high, and centered in its box.
    Rectangle badgeRect = new Rectangle(bounds.Right - badgeWidth - Scale(9), bounds.Y + itemPadding + Scale(1), badgeWidth, itemSubtitleHeight);
    TextRenderer.DrawText(e.Graphics, badge, Font, badgeRect, badgeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
  }

  private Int32 MeasureTextHeight(String text, Font font, Int32 width) {
    if (String.IsNullOrEmpty(text)) return 0;
    // Width is floored at 20 so word wrapping has room; NoPrefix keeps '&' literal. Empty text
    // measures 0 so absent labels take no height.
    return TextRenderer.MeasureText(text, font, new Size(Math.Max(20, width), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
  }

  private Int32 MeasureString(String text, Font font) {
    if (String.IsNullOrEmpty(text)) return 0;
    return TextRenderer.MeasureText(text, font, new Size(0, 0), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Width;
  }

  /// <summary>
  /// Matching is case-insensitive through an invariant upper-case key. Unmatched text is returned
  /// in its original case, and null becomes empty.
  /// </summary>
  private static String TranslateHint(String text) {
    String key = (text ?? String.Empty).ToUpperInvariant();
    if (key == StringDecoder.jY()) return StringDecoder.Kc();
    if (key == StringDecoder.jy()) return StringDecoder.KD();
    if (key == StringDecoder.jZ()) return StringDecoder.Kd();
    if (key == StringDecoder.jz()) return StringDecoder.KE();
    if (key == StringDecoder.KA()) return StringDecoder.Ke();
    if (key == StringDecoder.Ka()) return StringDecoder.KF();
    if (key == StringDecoder.KB()) return StringDecoder.Kf();
    if (key == StringDecoder.Kb()) return StringDecoder.KG();
    if (key == StringDecoder.KC()) return StringDecoder.Kg();
    return text ?? String.Empty;
  }

  internal static String GetStringValue(Dictionary<String, Object> value, String key) {
    // Missing keys and null values both give an empty string, so callers test Length rather than
    // null; other values are converted and trimmed.
    if (value == null || !value.ContainsKey(key) || value[key] == null) return String.Empty;
    return Convert.ToString(value[key]).Trim();
  }

  private static Boolean GetBoolValue(Dictionary<String, Object> value, String key) {
    if (value == null || !value.ContainsKey(key) || value[key] == null) return false;
    // Real booleans are used as is. Other values are compared as text, against one value exactly
    // and another case-insensitively.
    if (value[key] is Boolean) return (Boolean)value[key];
    String text = Convert.ToString(value[key]);
    return text == StringDecoder.KH() || String.Equals(text, StringDecoder.Kh(), StringComparison.OrdinalIgnoreCase);
  }

  private static Double GetDoubleValue(Dictionary<String, Object> value, String key) {
    if (value == null || !value.ContainsKey(key) || value[key] == null) return 0;
    Double number;
    // Parsing is culture-invariant with NumberStyles.Any, so "1,234" reads as 1234; anything
    // unparsable gives 0.
    return Double.TryParse(Convert.ToString(value[key]), NumberStyles.Any, CultureInfo.InvariantCulture, out number) ? number : 0;
  }

  private static Object[] GetObjectArray(Dictionary<String, Object> value, String key) {
    if (value == null || !value.ContainsKey(key) || value[key] == null) return new Object[0];
    // Only an Object[] counts; any other value type under the key yields an empty array.
    Object[] array = value[key] as Object[];
    return array ?? new Object[0];
  }

  internal static List<Dictionary<String, Object>> GetObjectList(Dictionary<String, Object> value, String key) {
    List<Dictionary<String, Object>> result = new List<Dictionary<String, Object>>();
    foreach (Object item in GetObjectArray(value, key)) {
      // Elements that are not string-keyed dictionaries are skipped rather than failing.
      Dictionary<String, Object> dictionary = item as Dictionary<String, Object>;
      if (dictionary != null) result.Add(dictionary);
    }
    return result;
  }

  internal static List<String> SplitDelimited(String value) {
    List<String> result = new List<String>();
    if (String.IsNullOrEmpty(value)) return result;
    // Pieces are trimmed and empty ones dropped, so parts " a ", "" and "b" give ["a", "b"].
    foreach (String part in Regex.Split(value, StringDecoder.KI())) {
      String trimmed = part.Trim();
      if (trimmed.Length > 0) result.Add(trimmed);
    }
    return result;
  }

  private void OnQueryChanged(Object sender, EventArgs e) {
    // Typing into the box while a detail is shown returns to the search view.
    if (!isShowingDetail) return;
    ResetToSearchPage();
  }

  private async void OnSearchClick(Object sender, EventArgs e) { await PerformSearchAsync(); }
  private void OnBackClick(Object sender, EventArgs e) { ResetToSearchPage(); }
  private async void OnDescriptionClick(Object sender, EventArgs e) { await CopyResolvedAsync(); }
  private async void OnListDoubleClick(Object sender, EventArgs e) { await OpenSelectedDetailAsync(); }
  private void OnCopyRichClick(Object sender, EventArgs e) { CopyBasicInfo(true); }
  private void OnCopyTextClick(Object sender, EventArgs e) { CopyBasicInfo(false); }
  private void OnListDrawItem(Object sender, DrawItemEventArgs e) { DrawResultItem(e); }
  /// <summary>
  /// Enter opens the selected row, and marking the key handled keeps the list from processing it
  /// further.
  /// </summary>
  private async void OnListKeyDown(Object sender, KeyEventArgs e) {
    if (e.KeyCode == Keys.Return) {
      e.Handled = true;
      await OpenSelectedDetailAsync();
    }
  }
  private void OnDetailResize(Object sender, EventArgs e) { RefreshDetailLayout(); }
  /// <summary>
  /// A resize of the whole control relayouts the search page, and that in turn resizes detailPage
  /// and its toolbar.
  /// </summary>
  private void OnUserControlResize(Object sender, EventArgs e) { LayoutSearchPage(); }
}
}
