using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Localization;

namespace App
{
    internal sealed partial class MainForm : Form
    {
        // Captions of the buttons that ApplyResponsiveLayout finds again by their text.
        private const string ReloadEntriesText = "刷新";
        private const string AddEntryText = "添加";
        private const string DeleteEntryText = "删除";
        private const string SyncEntriesText = "在线同步";
        private const string CleanupEntriesText = "清理在线数据";
        private const string ExportEntriesText = "导出备份";
        private const string ImportEntriesText = "导入备份";
        private const string CopyInstallIdText = "复制机器码";
        private const string ActivateText = "验签并激活";
        private const string WebsiteText = "打开官网";
        private const string WebsiteAddress = "https://standards.example/download";
        private const string ContactId = "vendor_contact";
        private const string CopySuggestionText = "复制建议内容";
        private const string LibraryHint = "搜索标准号或名称";
        private const string BackupFilter = "JSON 备份 (*.json)|*.json";

        private void OnResizeLayout(object sender, EventArgs e)
        {
            this.ApplyResponsiveLayout();
        }

        private void OnShownLayout(object sender, EventArgs e)
        {
            this.ApplyResponsiveLayout();
        }

        /// <summary>
        /// Runs after the layout handler, so a window moved to a screen with another DPI is
        /// rescaled; ApplyDpiScale ignores changes under 2%.
        /// </summary>
        private void OnResizeRescale(object sender, EventArgs e)
        {
            this.ApplyDpiScale();
        }

        /// <summary>
        /// EnsureTabAccess switches a refused page to the licence page itself. That raises this
        /// handler once more, for a page that is always allowed, so it does not loop.
        /// </summary>
        private void OnSelectedTabChanged(object sender, EventArgs e)
        {
            // A page reached any other way than the tab buttons is checked here as well; a refused
            // page has already been swapped for the licence page.
            if (!this.EnsureTabAccess(this.tabs.SelectedTab))
            {
                return;
            }

            // Layout runs now and once more after the queued messages, when sizes changed by the
            // tab switch have settled. BeginInvoke needs a window handle, hence the check.
            this.ApplyResponsiveLayout();
            if (this.IsHandleCreated)
            {
                this.BeginInvoke(new MethodInvoker(this.ApplyResponsiveLayout));
            }

            this.RefreshTabButtons();
        }

        /// <summary>
        /// Opens the entry the selection moved to by keyboard. A click opens its row itself and
        /// records it in lastOpenedIndex, so the poll skips it, and nothing is opened while a mouse
        /// button is still down.
        /// </summary>
        private void OnSelectionPollTick(object sender, EventArgs e)
        {
            int index = this.itemList.SelectedIndex;
            // A left click opens its row through lastOpenedIndex, so only a selection moved some
            // other way is opened here.
            if (index >= 0 && index != this.lastOpenedIndex && Control.MouseButtons == MouseButtons.None)
            {
                this.OpenItemAt(index);
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // The timer is stopped before disposal, so no tick runs against a closed form.
            this.selectionTimer.Stop();
            this.selectionTimer.Dispose();
        }

        private void OnFormActivated(object sender, EventArgs e)
        {
            this.OnCheckAccess(sender, e);
        }

        /// <summary>
        /// The page on show is checked again, so a trial that ran out while it was open sends the
        /// window to the licence page.
        /// </summary>
        private void OnCheckAccess(object sender, EventArgs e)
        {
            if (this.EnsureTabAccess(this.tabs.SelectedTab))
            {
                this.RefreshStatus();
            }
        }

        private async void OnShownSyncAsync(object sender, EventArgs e)
        {
            await this.CheckServerDateAsync();
            await this.SyncDailyAsync();
        }

        private void OnShownCheckVersion(object sender, EventArgs e)
        {
            this.CheckVersionAndRefreshStatus();
        }

        private void PaintHeader(object sender, PaintEventArgs e)
        {
            Rectangle area = this.headerPanel.ClientRectangle;
            if (area.Width <= 0 || area.Height <= 0)
            {
                return;
            }

            using (LinearGradientBrush brush = new LinearGradientBrush(area, this.headerPanel.BackColor, Color.FromArgb(23, 105, 210), LinearGradientMode.Horizontal))
            {
                e.Graphics.FillRectangle(brush, area);
            }
        }

        private void PaintTabBar(object sender, PaintEventArgs e)
        {
            using (Pen pen = new Pen(Color.FromArgb(222, 228, 236)))
            {
                // Height − 1 is the last pixel row that lies inside the bar.
                e.Graphics.DrawLine(pen, 0, this.tabBar.Height - 1, this.tabBar.Width, this.tabBar.Height - 1);
            }
        }

        /// <summary>
        /// Header on top, the tab-button bar under it, the pages below; the progress footer lies
        /// over the bottom of the pages while it is shown.
        /// </summary>
        private void LayoutFrame()
        {
            if (this.headerPanel == null)
            {
                return;
            }

            int width = this.ClientSize.Width;
            this.headerPanel.SetBounds(0, 0, width, this.headerPanel.Height);
            // The tab bar's height depends on the width, so it is set before its buttons are laid
            // out and before the pages are placed under it.
            this.tabBar.SetBounds(0, this.headerPanel.Bottom, width, this.CalculateTabBarHeight(width));
            this.LayoutTabButtons();
            // Max(0) keeps the page height from going negative when the window is shorter than the
            // header and tab bar together.
            this.tabs.SetBounds(0, this.tabBar.Bottom, width, Math.Max(0, this.ClientSize.Height - this.tabBar.Bottom));
            this.footerPanel.SetBounds(0, this.ClientSize.Height - this.footerPanel.Height, width, this.footerPanel.Height);
            Rectangle inner = this.footerPanel.DisplayRectangle;
            this.progressBar.SetBounds(inner.Right - this.progressBar.Width, inner.Top, this.progressBar.Width, inner.Height);
            // The label takes what is left of the progress bar, less an 8 px gap, and never goes
            // below 0.
            this.progressLabel.SetBounds(inner.Left, inner.Top, Math.Max(0, this.progressBar.Left - inner.Left - 8), inner.Height);
        }

        /// <summary>
        /// The library, the law list and the licence page stay open; every other page needs
        /// the licence or a running trial. The first call starts the trial.
        /// </summary>
        private bool EnsureTabAccess(TabPage page)
        {
            if (page == this.LibraryTab || page == this.lawListTab || page == this.LicenseTab)
            {
                return true;
            }

            SyncOptions state = this.GetAccessState();
            // IsRequired true means the page may be opened.
            if (state.IsRequired)
            {
                return true;
            }

            // Changing SelectedTab raises OnSelectedTabChanged for the licence page.
            this.tabs.SelectedTab = this.LicenseTab;
            this.ShowStatus(this.DescribeAccess(state), true);
            return false;
        }

        private SyncOptions GetAccessState()
        {
            // The trial state is updated before activation is evaluated, on every check.
            this.access.CheckTrialStatus();
            return this.access.EvaluateActivation(StringDecoder.eS());
        }

        /// <summary>
        /// Headline, detail, the refusal and the trial notes, leaving out the empty ones.
        /// </summary>
        private string DescribeAccess(SyncOptions state)
        {
            // Empty parts are dropped, so no separator is doubled.
            return string.Join(StringDecoder.GetString234(), new[] { state.Prefix, state.Suffix, state.Separator, this.access.DescribeFeatures(state) }.Where(v => !string.IsNullOrEmpty(v)).ToArray());
        }

        private void RefreshStatus()
        {
            TimedRecord record = this.access.LoadLicense();
            if (!record.IsEnabled)
            {
                this.accessPanel.Visible = true;
                SyncOptions state = this.GetAccessState();
                this.ShowStatus(this.DescribeAccess(state), !state.IsRequired);
                return;
            }

            // Only the plan without an expiry hides the key entry.
            this.accessPanel.Visible = record.Reason != StringDecoder.ez();
            // A plan without an expiry date is reported as permanent.
            if (record.ExpiresAt.HasValue)
            {
                // Days are rounded up and never go below 0. For example, 2.1 days left shows 3,
                // and a past expiry shows 0.
                int remaining = Math.Max(0, (int)Math.Ceiling((record.ExpiresAt.Value - DateTime.Now).TotalDays));
                this.ShowStatus("已激活：" + record.Message + "，剩余 " + remaining + " 天，有效期至 " + record.ExpiresAt.Value.ToString(StringDecoder.GetString325()), false);
            }
            else
            {
                this.ShowStatus("授权状态：永久激活", false);
            }
        }

        private void ShowStatus(string text, bool error)
        {
            this.LicenseStatusLabel.Text = text;
            this.LicenseStatusLabel.ForeColor = error ? Color.Firebrick : Color.FromArgb(6, 118, 71);
        }

        private static void StyleButton(Button button, string text, bool primary)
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

        private async void OnCheckClickedAsync(object sender, EventArgs e)
        {
            if (this.EnsureTabAccess(this.CheckTab))
            {
                await this.CheckDocumentAsync();
            }
        }

        /// <summary>
        /// Asks the service again for the codes still unresolved, once each; entries that get a
        /// record keep their other flags.
        /// </summary>
        private async void OnLookupOnlineClickedAsync(object sender, EventArgs e)
        {
            // Each unresolved code is asked once, ignoring case.
            List<string> missing = this.results.Where(this.IsUnresolved).Select(item => item.Metadata.Code).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (missing.Count == 0)
            {
                this.LookupOnlineButton.Enabled = false;
                this.StatusLabel.Text = "没有需要在线核查的标准";
                return;
            }

            try
            {
                this.LookupOnlineButton.Enabled = false;
                this.StatusLabel.Text = "正在在线核查未收录标准…";
                Dictionary<string, ImportRecord> records = await this.serviceClient.LookupStandardsAsync(missing);
                foreach (ImportStatus item in this.results)
                {
                    ImportRecord record;
                    // Every entry with that code takes the record. Entries whose code is absent
                    // from the reply keep their previous record.
                    if (records.TryGetValue(item.Metadata.Code, out record))
                    {
                        item.PrimaryRecord = record;
                    }
                }

                // The name lookup then covers entries still unresolved, before the list is
                // redrawn.
                await this.LoadItemsAsync(this.results);
                this.RenderResults();
                this.StatusLabel.Text = "在线核查完成";
            }
            catch (Exception ex)
            {
                this.StatusLabel.Text = "在线核查失败：" + DescribeError(ex);
            }
            finally
            {
                // This runs after a failure as well. The button stays usable only while unresolved
                // entries remain.
                this.LookupOnlineButton.Enabled = this.results.Any(this.IsUnresolved);
            }
        }

        private void OnCancelRequestsClicked(object sender, EventArgs e)
        {
            this.serviceClient.CancelAll();
            this.StatusLabel.Text = "已取消联网请求";
            this.StatusLabel.ForeColor = Color.DarkOrange;
        }

        private async void OnCheckUpdateClickedAsync(object sender, EventArgs e)
        {
            try
            {
                this.CheckUpdateButton.Enabled = false;
                ClientInfo info = await this.serviceClient.CheckClientVersionAsync();
                // Only a strictly higher version counts as an update. An equal version reports
                // that the app is up to date.
                if (CompareVersions(info.Version, AppVersion) > 0)
                {
                    Clipboard.SetText(info.DownloadUrl);
                    MessageBox.Show(this, "发现新版本 V" + info.Version + "。\r\n" + (info.Notes ?? string.Empty) + "\r\n\r\n下载地址已复制，请在浏览器中打开。", StringDecoder.GetString558(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                {
                    MessageBox.Show(this, "暂无更新，当前已是最新版 V" + AppVersion + "。", StringDecoder.GetString558(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "检查更新失败：" + DescribeError(ex), StringDecoder.GetString558(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            finally
            {
                this.CheckUpdateButton.Enabled = true;
            }
        }

        private void OnCardPanelResize(object sender, EventArgs e)
        {
            this.ResizeItemCards();
        }

        private int GetItemWidth()
        {
            // The width is the list's client width less a scaled 24 px, but at least 160.
            return Math.Max(160, this.itemList.ClientSize.Width - this.ScaleValue(24));
        }

        private void OnMeasureItem(object sender, MeasureItemEventArgs e)
        {
            // An index outside the list can be reported while the list is rebuilt.
            e.ItemHeight = e.Index < 0 || e.Index >= this.itemList.Items.Count ? DefaultRowHeight : this.MeasureItemHeight(this.itemList.Items[e.Index] as ImportStatus, this.GetItemWidth());
        }

        private Color GetStateColor(ImportStatus item, string state)
        {
            // Unresolved entries are amber, GetString315 is green, and every other state is red.
            return this.IsUnresolved(item) ? Color.FromArgb(154, 103, 0) : state == StringDecoder.GetString315() ? Color.FromArgb(6, 118, 71) : Color.FromArgb(180, 35, 24);
        }

        /// <summary>
        /// Mirrors MeasureItemHeight: the state badge with the title beside it, the body under the
        /// title at full width, then the suggestion line.
        /// </summary>
        private void OnDrawItem(object sender, DrawItemEventArgs e)
        {
            ImportStatus item = e.Index >= 0 && e.Index < this.itemList.Items.Count ? this.itemList.Items[e.Index] as ImportStatus : null;
            if (item == null)
            {
                return;
            }

            string state = this.GetItemState(item);
            bool selected = (e.State & DrawItemState.Selected) != 0;
            Color tone = this.GetStateColor(item, state);
            // The card is inset 2 px at the top and left and 3 px at the bottom and right (width −
            // 5), so its border stays inside the row. Math.Max(1) keeps the rectangle non-empty.
            Rectangle card = new Rectangle(e.Bounds.Left + 2, e.Bounds.Top + 2, Math.Max(1, e.Bounds.Width - 5), Math.Max(1, e.Bounds.Height - 5));
            using (SolidBrush back = new SolidBrush(this.itemList.BackColor))
            using (SolidBrush fill = new SolidBrush(selected ? Color.FromArgb(226, 239, 255) : Color.White))
            using (Pen border = new Pen(Color.FromArgb(210, 222, 236)))
            {
                e.Graphics.FillRectangle(back, e.Bounds);
                e.Graphics.FillRectangle(fill, card);
                e.Graphics.DrawRectangle(border, card);
            }

            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            int width = this.GetItemWidth();
            int left = e.Bounds.Left + this.ScaleValue(12);
            int top = e.Bounds.Top + this.ScaleValue(10);
            using (Font bold = this.CreateScaledFont(9f, FontStyle.Bold))
            using (Font regular = this.CreateScaledFont(9f, FontStyle.Regular))
            {
                // The badge is the state text's width plus 18 px, capped at 200.
                int badge = Math.Min(200, TextRenderer.MeasureText(state, bold, Size.Empty, TextFormatFlags.NoPadding).Width + 18);
                Rectangle badgeArea = new Rectangle(left, top, badge, bold.Height + 4);
                TextRenderer.DrawText(e.Graphics, state, bold, badgeArea, tone, TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                using (Pen pen = new Pen(tone))
                {
                    e.Graphics.DrawRectangle(pen, badgeArea);
                }

                // The title gets the width left beside the badge and a 10 px gap, but at least 80.
                int titleWidth = Math.Max(80, width - badge - 10);
                int titleHeight = TextRenderer.MeasureText(item.Metadata.MatchText, bold, new Size(titleWidth, 0), flags).Height;
                TextRenderer.DrawText(e.Graphics, item.Metadata.MatchText, bold, new Rectangle(left + badge + 10, top, titleWidth, titleHeight), Color.FromArgb(29, 52, 82), flags);
                string body = this.ItemText(item);
                int bodyTop = top + titleHeight + this.ScaleValue(6);
                int bodyHeight = TextRenderer.MeasureText(body, regular, new Size(width, 0), flags).Height;
                TextRenderer.DrawText(e.Graphics, body, regular, new Rectangle(left, bodyTop, width, bodyHeight), Color.FromArgb(52, 64, 84), flags);
                if (!string.IsNullOrWhiteSpace(item.SuggestedReplacement()))
                {
                    // The suggestion line fills the rest of the row down to its bottom edge, at
                    // least 1 px high.
                    TextRenderer.DrawText(e.Graphics, StringDecoder.GetString582() + item.SuggestedReplacement(), regular, new Rectangle(left, bodyTop + bodyHeight + 4, width, Math.Max(1, e.Bounds.Bottom - bodyTop - bodyHeight - 4)), Color.FromArgb(138, 75, 0), flags);
                }
            }
        }

        private void OpenItemAt(int index)
        {
            if (index < 0 || index >= this.itemList.Items.Count)
            {
                return;
            }

            // Recording the index keeps the selection poll from opening the same row again.
            this.lastOpenedIndex = index;
            this.selectedEntry = this.itemList.Items[index] as ImportStatus;
            this.LocateEntry(this.selectedEntry);
        }

        private void LocateEntry(ImportStatus item)
        {
            if (item == null)
            {
                return;
            }

            try
            {
                if (!this.searcher.HighlightMatch(item.Metadata))
                {
                    MessageBox.Show(this, "未找到该条标准，文档可能已发生变化，请重新核查。", StringDecoder.GetString558(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, DescribeError(ex), "定位失败", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void CopySuggestion(ImportStatus item)
        {
            Clipboard.SetText(item.SuggestedReplacement());
            this.StatusLabel.Text = "建议内容已复制，请在文档中人工替换";
            this.StatusLabel.ForeColor = Color.SeaGreen;
        }

        /// <summary>
        /// A right click selects the row under the pointer, so the context menu acts on it.
        /// </summary>
        private void OnItemListMouseDown(object sender, MouseEventArgs e)
        {
            int index = this.itemList.IndexFromPoint(e.Location);
            // Only the right button changes the selection here. Left clicks reach the row through
            // ClickableListBox.
            if (e.Button == MouseButtons.Right && index >= 0)
            {
                this.itemList.SelectedIndex = index;
            }
        }

        private void OnItemListSelectedIndexChanged(object sender, EventArgs e)
        {
            this.selectedEntry = this.itemList.SelectedItem as ImportStatus;
            this.ShowEntryDetail();
        }

        private void ShowEntryDetail()
        {
            ImportStatus item = this.selectedEntry;
            if (item == null)
            {
                this.detailBox.Clear();
                this.LocateButton.Enabled = this.CopySuggestionButton.Enabled = false;
                return;
            }

            this.detailBox.Text = string.Join(Environment.NewLine, new[] { "文档原文：" + item.Metadata.MatchText, "识别编号：" + item.Metadata.Code, "状态：" + this.GetItemState(item), this.ItemText(item), "建议采用：" + item.SuggestedReplacement() });
            this.LocateButton.Enabled = true;
            this.CopySuggestionButton.Enabled = !string.IsNullOrWhiteSpace(item.SuggestedReplacement());
        }

        private void HandleReturnKey(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                this.OpenItemAt(this.itemList.SelectedIndex);
                e.Handled = true;
            }
        }

        private void OnItemListResize(object sender, EventArgs e)
        {
            this.RefreshItemHeights();
        }

        private void RefreshItemHeights()
        {
            if (this.itemList.IsHandleCreated)
            {
                for (int index = 0; index < this.itemList.Items.Count; index++)
                {
                    // Heights are recomputed for the current width, since wrapping changes when
                    // the list is resized.
                    this.itemList.SetItemHeight(index, this.MeasureItemHeight(this.itemList.Items[index] as ImportStatus, this.GetItemWidth()));
                }
            }

            this.itemList.Invalidate();
        }

        /// <summary>
        /// Queued by RenderResults: heights again once a scrollbar may have narrowed the list,
        /// then the cards of the current filter in batches.
        /// </summary>
        private void ReloadResults()
        {
            this.RefreshItemHeights();
            this.AddItemsBatch(this.results.Where(this.ShouldShowItem).ToList(), 0, this.renderGeneration);
        }

        private Panel BuildItemCard(ImportStatus item)
        {
            string state = this.GetItemState(item);
            // The card width leaves room for the padding, a vertical scrollbar and 4 px, and never
            // falls below 180.
            int cardWidth = Math.Max(180, this.cardPanel.ClientSize.Width - this.cardPanel.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4);
            Panel card = new Panel { Width = cardWidth, Height = 80, Margin = new Padding(0, 0, 0, 8), Padding = new Padding(10), BackColor = this.IsUnresolved(item) ? Color.FromArgb(255, 251, 235) : GetCardColor(state), BorderStyle = BorderStyle.FixedSingle, Tag = item, Cursor = Cursors.Hand };
            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, Margin = new Padding(0), Padding = new Padding(0) };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Label title = new Label { Text = item.Metadata.MatchText + "  ·  " + state, AutoSize = true, Font = this.CreateScaledFont(9f, FontStyle.Bold), ForeColor = this.GetStateColor(item, state), Margin = new Padding(0, 0, 0, 5) };
            // The label's font is created for this card alone, so it is disposed together with the
            // label.
            title.Disposed += delegate { title.Font.Dispose(); };
            body.Controls.Add(title);
            body.Controls.Add(new Label { Text = this.ItemText(item), AutoSize = true, ForeColor = Color.FromArgb(52, 64, 84), Margin = new Padding(0, 0, 0, 2) });
            if (!string.IsNullOrWhiteSpace(item.SuggestedReplacement()))
            {
                body.Controls.Add(new Label { Text = StringDecoder.GetString582() + item.SuggestedReplacement(), AutoSize = true, ForeColor = Color.FromArgb(138, 75, 0), Margin = new Padding(0, 4, 0, 4) });
                Button copy = new Button { Text = CopySuggestionText, AutoSize = true, FlatStyle = FlatStyle.Flat };
                // Each card's handlers capture that card's own entry.
                copy.Click += delegate { this.CopySuggestion(item); };
                body.Controls.Add(copy);
            }

            card.Controls.Add(body);
            FitCardToWidth(card, cardWidth);
            // Any part of the card but the copy button selects it and finds the citation.
            EventHandler click = delegate { this.HighlightCard(card); this.LocateEntry(item); };
            // The copy button is left out, so a click on it copies without locating the citation.
            foreach (Control part in body.Controls.Cast<Control>().Where(control => !(control is Button)).Concat(new Control[] { card, body }))
            {
                part.Click += click;
            }

            return card;
        }

        private static Color GetCardColor(string state)
        {
            // GetString315 cards are white, and all others are pale red.
            return state == StringDecoder.GetString315() ? Color.White : Color.FromArgb(255, 246, 246);
        }

        private void HighlightCard(Panel card)
        {
            this.selectedEntry = card.Tag as ImportStatus;
            foreach (Panel panel in this.cardPanel.Controls.OfType<Panel>())
            {
                ImportStatus item = panel.Tag as ImportStatus;
                panel.BackColor = panel == card ? Color.FromArgb(226, 239, 255) : item == null ? Color.White : GetCardColor(this.GetItemState(item));
            }

            this.ShowEntryDetail();
        }

        /// <summary>
        /// The flags come first, in the order the filters count them; only an entry with a valid
        /// record reaches its dated status, which is GetString315 while in force.
        /// </summary>
        private string GetItemState(ImportStatus item)
        {
            // The order sets priority: superseded, then variant or alias, then found under another
            // code, then name mismatch, then no record, and only then the dated status.
            if (item.IsSuperseded)
            {
                return StringDecoder.GetString628();
            }

            if (item.IsOtherVariant || item.HasAliasPrefix)
            {
                return StringDecoder.GetString403();
            }

            if (item.SecondaryRecord != null && item.SecondaryRecord.IsValid)
            {
                // A valid record found by the cited name suggests that the cited code itself is
                // wrong.
                return "标准号疑似错误";
            }

            if (item.IsNameMismatch)
            {
                return "名称不符";
            }

            if (item.PrimaryRecord == null || !item.PrimaryRecord.IsValid)
            {
                return StringDecoder.GetString397();
            }

            return DateFormatting.DescribeStatus(item.PrimaryRecord.Status, item.PrimaryRecord.ImplementDate, this.serverDate);
        }

        private string ItemText(ImportStatus item)
        {
            return this.BuildItemSubtitle(item);
        }

        /// <summary>
        /// Each filter tag shows the entries of the bucket RenderResults counts for it.
        /// </summary>
        private bool ShouldShowItem(ImportStatus item)
        {
            if (this.activeFilter == StringDecoder.GetString205())
            {
                return this.IsNotSuperseded(item);
            }

            if (this.activeFilter == StringDecoder.GetString62())
            {
                return this.HasSuggestion(item);
            }

            // A record that failed with a message is counted as a problem, not as missing.
            bool hasError = item.PrimaryRecord != null && !item.PrimaryRecord.IsSuccess && !string.IsNullOrWhiteSpace(item.PrimaryRecord.Message);
            // The bucket order must stay in step with GetItemState. An entry goes to GetString6
            // only when it has neither a successful cited record nor any record found by name. A
            // dated entry lands in GetString312 only while GetItemState calls it GetString315, and
            // otherwise in GetString17.
            string bucket = item.IsSuperseded ? StringDecoder.GetString580()
                : item.IsOtherVariant || item.HasAliasPrefix || item.IsNameMismatch || hasError ? StringDecoder.GetString17()
                : (item.PrimaryRecord == null || !item.PrimaryRecord.IsSuccess) && item.SecondaryRecord == null ? StringDecoder.GetString6()
                : this.GetItemState(item) == StringDecoder.GetString315() ? StringDecoder.GetString312() : StringDecoder.GetString17();
            return bucket == this.activeFilter;
        }

        /// <summary>
        /// Entries that come with a suggested replacement.
        /// </summary>
        private bool HasSuggestion(ImportStatus item)
        {
            return !string.IsNullOrWhiteSpace(item.SuggestedReplacement());
        }

        /// <summary>
        /// Citations superseded by a later one have their own filter and stay out of "all", so
        /// "all" is the sum of the current, problem and missing counts.
        /// </summary>
        private bool IsNotSuperseded(ImportStatus item)
        {
            return !item.IsSuperseded;
        }

        private bool HasMetadata(ImportStatus item)
        {
            return item.Metadata != null;
        }

        private bool IsUnresolved(ImportStatus item)
        {
            // Any record found by name counts as resolved. LoadItemsAsync only ever stores valid
            // ones.
            return (item.PrimaryRecord == null || !item.PrimaryRecord.IsValid) && item.SecondaryRecord == null;
        }

        private static bool IsTopDockPanel(Panel panel)
        {
            return panel.Dock == DockStyle.Top;
        }

        private static bool IsToolbarPanel(Panel panel)
        {
            return IsTopDockPanel(panel);
        }

        private static int GetControlBottom(Control control)
        {
            return control.Bottom;
        }

        private static void ApplyRoundedCorners(Control control, int radius)
        {
            // The corner diameter is twice the radius, limited to the shorter side and at least 2.
            // For example, 100×30 with radius 8 gives 16, and with radius 20 gives 30.
            int width = control.Width, height = control.Height, size = Math.Max(2, Math.Min(Math.Min(width, height), radius * 2));
            if (width <= 0 || height <= 0)
            {
                return;
            }

            using (GraphicsPath outline = new GraphicsPath())
            {
                outline.AddArc(0, 0, size, size, 180f, 90f);
                outline.AddArc(width - size, 0, size, size, 270f, 90f);
                outline.AddArc(width - size, height - size, size, size, 0f, 90f);
                outline.AddArc(0, height - size, size, size, 90f, 90f);
                outline.CloseFigure();
                // The previous region is disposed only after the new one is in place.
                Region previous = control.Region;
                control.Region = new Region(outline);
                previous?.Dispose();
            }
        }

        private static string GetCaption(BookMetadata metadata)
        {
            return metadata.MatchText;
        }

        /// <summary>
        /// Looks unresolved entries up by their cited name in batches of 20, matched by position;
        /// a failure keeps what earlier batches found.
        /// </summary>
        private async Task LoadItemsAsync(List<ImportStatus> items)
        {
            List<ImportStatus> candidates = items.Where(item => item.Metadata != null && this.IsUnresolved(item) && !string.IsNullOrWhiteSpace(item.Metadata.Name)).ToList();
            try
            {
                // Batches of 20. For example, 45 candidates are sent as 20, 20 and 5.
                for (int offset = 0; offset < candidates.Count; offset += 20)
                {
                    List<ImportStatus> batch = candidates.Skip(offset).Take(20).ToList();
                    List<ImportRecord> records = await this.serviceClient.LookupNamesAsync(batch.Select(item => item.Metadata));
                    // Records are matched to the batch by position. If fewer records come back,
                    // the remaining entries stay unresolved.
                    for (int index = 0; index < batch.Count && index < records.Count; index++)
                    {
                        if (records[index] != null && records[index].IsValid)
                        {
                            batch[index].SecondaryRecord = records[index];
                        }
                    }
                }
            }
            catch
            {
                // 名称查询仅用于辅助定位错误编号，失败时保留原有编号核查结果。
            }
        }

        private static string DescribeWebError(WebException error)
        {
            if (error.Status == WebExceptionStatus.Timeout)
            {
                return "请求超时，请稍后重试";
            }

            // Every status other than a timeout or a certificate failure is reported as a failed
            // connection.
            return error.Status == WebExceptionStatus.TrustFailure ? "HTTPS 证书验证失败" : "无法连接标准服务器";
        }

        private static string DescribeError(Exception error)
        {
            string message = error == null ? string.Empty : error.Message;
            // Messages are cut to 180 characters. An empty message gets a generic text instead.
            return string.IsNullOrWhiteSpace(message) ? "操作未完成" : message.Length <= 180 ? message : message.Substring(0, 180);
        }

        /// <summary>
        /// A check imports what the service returned into the library, so its list is redrawn.
        /// </summary>
        private void RefreshLibraryList()
        {
            this.ReloadEntries();
        }

        private void BuildLibraryTab(TabPage tab)
        {
            this.LibrarySummaryLabel.Text = LibraryHint;
            this.librarySearchBox.TextChanged += delegate { this.ReloadEntries(); };
            this.libraryList.HorizontalScrollbar = false;
            this.libraryList.IntegralHeight = false;
            this.libraryList.DrawMode = DrawMode.OwnerDrawVariable;
            this.libraryList.MeasureItem += this.OnMeasureEntry;
            this.libraryList.DrawItem += this.OnDrawEntry;
            tab.Controls.AddRange(new Control[]
            {
                this.LibrarySummaryLabel, this.librarySearchBox,
                CreateButton(ReloadEntriesText, delegate { this.library.Reload(); this.ReloadEntries(); }),
                CreateButton(AddEntryText, this.OnAddEntryClicked),
                CreateButton(DeleteEntryText, this.OnDeleteEntryClicked),
                CreateButton(SyncEntriesText, async delegate { await this.SyncLibraryAsync(); }),
                CreateButton(CleanupEntriesText, this.OnCleanupClicked),
                this.libraryList,
                CreateButton(ExportEntriesText, this.OnExportClicked),
                CreateButton(ImportEntriesText, this.OnImportClicked)
            });
            this.ReloadEntries();
        }

        private static Button CreateButton(string text, EventHandler click)
        {
            Button button = new Button { Text = text, Height = 32 };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Rebuilt from the store on every call, so the list rows and entries line up by index;
        /// the placeholder row has no entry behind it.
        /// </summary>
        private void ReloadEntries()
        {
            this.libraryList.BeginUpdate();
            this.libraryList.Items.Clear();
            this.entries = this.library.Search(this.librarySearchBox.Text);
            this.LibrarySummaryLabel.Text = LibraryHint + " · 本地库共 " + this.library.GetAllItems().Count + " 条，当前显示 " + this.entries.Count + " 条";
            foreach (CacheItem row in this.entries)
            {
                string text = row.Code + "  ·  " + DateFormatting.DescribeStatus(row.Status, row.ImplementDate, this.serverDate) + Environment.NewLine + (string.IsNullOrWhiteSpace(row.Name) ? "未填写名称" : row.Name);
                this.libraryList.Items.Add(string.IsNullOrWhiteSpace(row.LatestCode) ? text : text + "  →  " + row.LatestCode);
            }

            // The placeholder row has no entry behind it. Handlers that index entries must check
            // index < entries.Count.
            if (this.libraryList.Items.Count == 0)
            {
                this.libraryList.Items.Add("本地库暂无匹配标准");
            }

            this.libraryList.EndUpdate();
            if (this.libraryList.IsHandleCreated)
            {
                for (int index = 0; index < this.libraryList.Items.Count; index++)
                {
                    // Heights are set again after EndUpdate because an owner-drawn variable list
                    // measures a row only when it is added, at the width it had then.
                    this.libraryList.SetItemHeight(index, this.MeasureEntryHeight(Convert.ToString(this.libraryList.Items[index])));
                }

                this.libraryHeightsMeasured = true;
            }

            this.libraryList.Invalidate();
        }

        private void OnMeasureEntry(object sender, MeasureItemEventArgs e)
        {
            // Indexes outside the list get the same 48 px minimum that MeasureEntryHeight uses.
            e.ItemHeight = e.Index < 0 || e.Index >= this.libraryList.Items.Count ? 48 : this.MeasureEntryHeight(Convert.ToString(this.libraryList.Items[e.Index]));
        }

        /// <summary>
        /// Must mirror OnDrawEntry: the first line bold at top plus 5, the rest 4 below it, 12 in
        /// all for the margins.
        /// </summary>
        private int MeasureEntryHeight(string value)
        {
            int width = Math.Max(160, this.libraryList.ClientSize.Width - 12);
            string[] lines = value.Split(new[] { Environment.NewLine }, 2, StringSplitOptions.None);
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            using (Font title = this.CreateScaledFont(9f, FontStyle.Bold))
            using (Font detail = this.CreateScaledFont(9f, FontStyle.Regular))
            {
                // A missing or blank second line adds nothing, not even the 4 px gap.
                int body = lines.Length < 2 || string.IsNullOrWhiteSpace(lines[1]) ? 0 : TextRenderer.MeasureText(lines[1], detail, new Size(width, 0), flags).Height + 4;
                // The height is the bold first line, plus the second line and 4, plus 12 for
                // margins, never under 48. For example, 16 + (32 + 4) + 12 = 64. A lone 16 px line
                // gives 28, which is raised to 48.
                return Math.Max(48, TextRenderer.MeasureText(lines[0], title, new Size(width, 0), flags).Height + body + 12);
            }
        }

        private void OnDrawEntry(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= this.libraryList.Items.Count)
            {
                return;
            }

            e.DrawBackground();
            string[] lines = Convert.ToString(this.libraryList.Items[e.Index]).Split(new[] { Environment.NewLine }, 2, StringSplitOptions.None);
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            int width = Math.Max(40, e.Bounds.Width - 12);
            using (Font title = this.CreateScaledFont(9f, FontStyle.Bold))
            using (Font detail = this.CreateScaledFont(9f, FontStyle.Regular))
            {
                Rectangle titleArea = new Rectangle(e.Bounds.Left + 6, e.Bounds.Top + 5, width, TextRenderer.MeasureText(lines[0], title, new Size(width, 0), flags).Height);
                TextRenderer.DrawText(e.Graphics, lines[0], title, titleArea, Color.FromArgb(29, 52, 82), flags);
                if (lines.Length > 1)
                {
                    // The detail text area is at least 18 px high.
                    TextRenderer.DrawText(e.Graphics, lines[1], detail, new Rectangle(e.Bounds.Left + 6, titleArea.Bottom + 4, width, Math.Max(18, e.Bounds.Bottom - titleArea.Bottom - 8)), Color.FromArgb(42, 55, 75), flags);
                }
            }

            e.DrawFocusRectangle();
        }

        private void OnAddEntryClicked(object sender, EventArgs e)
        {
            string code, name;
            if (Fenlenix.OfficeNative.LibraryEntryDialog.TryGet(this, out code, out name))
            {
                this.RunLibraryAction(delegate { this.AddEntry(code, name); }, null, "添加失败");
            }
        }

        /// <summary>
        /// The store refuses an empty code with an exception, so the list is left as it was.
        /// </summary>
        private void AddEntry(string code, string name)
        {
            this.library.Upsert(new CacheItem { Code = code, Name = name, Status = StringDecoder.GetString312(), FromServer = false });
            this.ReloadEntries();
        }

        private void OnDeleteEntryClicked(object sender, EventArgs e)
        {
            int index = this.libraryList.SelectedIndex;
            // The bound on entries keeps the placeholder row from being deleted. The user confirms
            // before anything is removed.
            if (index >= 0 && index < this.entries.Count && MessageBox.Show(this, "删除本地标准 “" + this.entries[index].Code + "”？", StringDecoder.GetString558(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                this.RunLibraryAction(delegate { this.RemoveEntry(this.entries[index]); }, null, "删除失败");
            }
        }

        private void RemoveEntry(CacheItem row)
        {
            this.library.Remove(row.Code);
            this.ReloadEntries();
        }

        private void OnCleanupClicked(object sender, EventArgs e)
        {
            int removed = this.library.CleanupServerRows();
            this.ReloadEntries();
            MessageBox.Show(this, "已清理 " + removed + " 条在线导入记录。", StringDecoder.GetString558(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        private void OnExportClicked(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = BackupFilter, FileName = "Office本地库_" + DateTime.Now.ToString(StringDecoder.GetString325()) + ".json" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.RunLibraryAction(delegate { this.library.Export(dialog.FileName); }, "本地库备份已导出。", "导出失败");
                }
            }
        }

        private void OnImportClicked(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = BackupFilter })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.RunLibraryAction(delegate { this.ImportEntries(dialog.FileName); }, "本地库备份已导入。", "导入失败");
                }
            }
        }

        /// <summary>
        /// A backup replaces the whole library.
        /// </summary>
        private void ImportEntries(string path)
        {
            this.library.Import(path);
            this.ReloadEntries();
        }

        /// <summary>
        /// Runs one change of the library behind a dialog and reports it; a failure is shown under
        /// its own caption.
        /// </summary>
        private void RunLibraryAction(Action change, string done, string failed)
        {
            try
            {
                change();
                if (done != null)
                {
                    MessageBox.Show(this, done, StringDecoder.GetString558(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, DescribeError(ex), failed, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private static string ReadQueryText(CacheItem row)
        {
            return row.Code;
        }

        private static string GetEntryCode(CacheItem row)
        {
            return row.Code;
        }

        private void BuildLicenseTab(TabPage tab)
        {
            this.AboutTitleLabel = new Label { Text = "关于" + StringDecoder.GetString558(), AutoSize = true, Font = new Font(this.Font.FontFamily, 15f, FontStyle.Bold), ForeColor = Color.FromArgb(24, 79, 145) };
            this.AboutTextLabel = new Label
            {
                Text = "打开需要核查的 Word 报告，点击“开始核查当前文档”。" + "单击结果行可定位原文；有替代建议时使用“复制建议内容”后人工修改。"
                    + "\r\n\r\n授权价格：月卡 20 元（30 天），年卡 168 元（365 天），永久卡 388 元（永久有效）。"
                    + "公司集体采购可进行商谈。Office 与 WPS 使用同一机器码授权，激活码会自动识别授权类型。",
                ForeColor = Color.DimGray
            };
            this.ContactLabel = new Label { Text = "请添加微信 " + ContactId + " 联系授权", ForeColor = Color.FromArgb(24, 79, 145), Font = new Font(this.Font.FontFamily, 10f, FontStyle.Bold) };
            this.CopyContactButton = CreateButton("复制微信号", delegate
            {
                Clipboard.SetText(ContactId);
                MessageBox.Show(this, "微信号 " + ContactId + " 已复制。", StringDecoder.GetString558(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            });
            this.CopyContactButton.FlatStyle = FlatStyle.Flat;
            this.contactPanel.Controls.AddRange(new Control[] { this.ContactLabel, this.CopyContactButton });

            this.installIdBox.SetBounds(20, 24, 300, 30);
            this.installIdBox.ReadOnly = true;
            this.installIdBox.Text = this.access.InstallId;
            this.notesBox.SetBounds(20, 96, 650, 82);
            this.notesBox.Multiline = true;
            this.notesBox.ScrollBars = ScrollBars.Vertical;
            // An activation code is limited to 2048 characters.
            this.notesBox.MaxLength = 2048;
            Button activate = CreateButton(ActivateText, this.OnActivateClicked);
            StyleButton(activate, ActivateText, true);
            this.accessPanel.Controls.AddRange(new Control[]
            {
                new Label { Text = "机器码", Left = 20, Top = 0, AutoSize = true }, this.installIdBox,
                CreateButton(CopyInstallIdText, delegate { Clipboard.SetText(this.installIdBox.Text); this.ShowStatus("机器码已复制", false); }),
                new Label { Text = "激活码", Left = 20, Top = 72, AutoSize = true }, this.notesBox, activate
            });

            // If the browser cannot be started, the address goes to the clipboard instead.
            Button website = CreateButton(WebsiteText, delegate
            {
                try
                {
                    Process.Start(WebsiteAddress);
                }
                catch
                {
                    Clipboard.SetText(WebsiteAddress);
                    MessageBox.Show("网址已复制，请在浏览器打开。", StringDecoder.GetString558());
                }
            });
            tab.Controls.AddRange(new Control[] { this.AboutTitleLabel, this.AboutTextLabel, this.contactPanel, this.LicenseStatusLabel, this.accessPanel, website });
        }

        private static IEnumerable<Button> GetPanelButtons(Panel panel)
        {
            return panel.Controls.OfType<Button>();
        }

        private static bool IsReloadButton(Button button)
        {
            return button.Text == ReloadEntriesText;
        }

        private static bool IsAddButton(Button button)
        {
            return button.Text == AddEntryText;
        }

        private static bool IsDeleteButton(Button button)
        {
            return button.Text == DeleteEntryText;
        }

        private static bool IsSyncButton(Button button)
        {
            return button.Text == SyncEntriesText;
        }

        private static bool IsCleanupButton(Button button)
        {
            return button.Text == CleanupEntriesText;
        }

        private static bool IsExportButton(Button button)
        {
            return button.Text == ExportEntriesText;
        }

        private static bool IsImportButton(Button button)
        {
            return button.Text == ImportEntriesText;
        }

        private static bool IsCopyInstallIdButton(Button button)
        {
            return button.Text == CopyInstallIdText;
        }

        private static bool IsActivateButton(Button button)
        {
            return button.Text == ActivateText;
        }

        private static bool IsWebsiteButton(Button button)
        {
            return button.Text == WebsiteText;
        }

        private sealed class TabSelectHandler
        {
            internal MainForm Owner;
            internal SelectableButton Button;

            internal void SelectOwnerTab(object sender, EventArgs e)
            {
                TabPage page = this.Button.Tag as TabPage;
                // Only a page the licence allows is selected. A refused page has already sent the
                // window to the licence page.
                if (page != null && this.Owner.EnsureTabAccess(page))
                {
                    this.Owner.tabs.SelectedTab = page;
                }
            }
        }

        private sealed class ContextMenuOpeningHandler
        {
            internal MainForm Host;
            internal ContextMenuStrip Menu;

            /// <summary>
            /// Offers locating the selected entry and, when it has one, copying its suggestion; with
            /// nothing selected the menu stays closed.
            /// </summary>
            internal void OnContextMenuOpening(object sender, CancelEventArgs e)
            {
                ImportStatus item = this.Host.itemList.SelectedItem as ImportStatus;
                // The menu is rebuilt on each opening, so it always acts on the current selection.
                this.Menu.Items.Clear();
                e.Cancel = item == null;
                if (item == null)
                {
                    return;
                }

                this.Menu.Items.Add("定位原文", null, delegate { this.Host.LocateEntry(item); });
                if (!string.IsNullOrWhiteSpace(item.SuggestedReplacement()))
                {
                    this.Menu.Items.Add(CopySuggestionText, null, delegate { this.Host.CopySuggestion(item); });
                }
            }
        }

        private sealed class ButtonTagHandler
        {
            internal ContextMenuOpeningHandler Owner;
            internal Button Button;

            internal void OnButtonTagClicked(object sender, EventArgs e)
            {
                // The button's Tag holds the filter value that ShouldShowItem compares.
                this.Owner.Host.activeFilter = Convert.ToString(this.Button.Tag);
                this.Owner.Host.RenderResults();
            }
        }
    }

    internal sealed class ImportStatus
    {
        public BookMetadata Metadata = null;
        public ImportRecord PrimaryRecord = null;
        public ImportRecord SecondaryRecord = null;
        public bool IsNameMismatch = false;
        public bool IsOtherVariant = false;
        public bool IsSuperseded = false;
        public bool HasAliasPrefix = false;

        /// <summary>
        /// The suggested replacement: the newer code of the record found by name, or else of the
        /// cited one. Without a newer code, a record found by name or under another name suggests
        /// its own code and name.
        /// </summary>
        public string SuggestedReplacement()
        {
            // A valid record found by name takes precedence over the cited one.
            ImportRecord target = this.SecondaryRecord != null && this.SecondaryRecord.IsValid ? this.SecondaryRecord : this.PrimaryRecord;
            if (target == null)
            {
                return string.Empty;
            }

            // With no newer code, a record found by name, or a cited record under another name,
            // suggests its own code. For example, Code "B-2", Name "X" and no LatestCode give
            // 《X》（B-2）.
            bool own = string.IsNullOrWhiteSpace(target.LatestCode) && (target == this.SecondaryRecord || this.IsNameMismatch);
            string code = own ? target.Code : target.LatestCode;
            string name = own ? target.Name : target.LatestName;
            if (string.IsNullOrWhiteSpace(code))
            {
                return string.Empty;
            }

            return string.IsNullOrWhiteSpace(name) ? code : "《" + name + "》（" + code + "）";
        }
    }

    internal sealed class SelectableButton : Button
    {
        internal SelectableButton()
        {
            this.FlatStyle = FlatStyle.Flat;
            this.FlatAppearance.BorderSize = 0;
            this.UseVisualStyleBackColor = false;
            this.BackColor = Color.White;
        }

        /// <summary>
        /// The selected button is bold, in the accent colours.
        /// </summary>
        internal void SetSelected(bool selected)
        {
            // The new font keeps the current family and size.
            this.Font = new Font(this.Font, selected ? FontStyle.Bold : FontStyle.Regular);
            this.ForeColor = selected ? Color.FromArgb(21, 101, 204) : Color.FromArgb(43, 68, 98);
            this.BackColor = selected ? Color.FromArgb(220, 235, 255) : Color.White;
        }
    }

    /// <summary>
    /// An owner-drawn list that reports a left click on a row, and whose row heights can be set
    /// again after the rows were added.
    /// </summary>
    internal sealed class ClickableListBox : ListBox
    {
        private Action<int> itemClicked;

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr index, IntPtr height);

        internal void AddItemClickedHandler(Action<int> handler)
        {
            this.itemClicked += handler;
        }

        /// <summary>
        /// LB_SETITEMHEIGHT (416); skipped until the handle exists.
        /// </summary>
        internal void SetItemHeight(int index, int height)
        {
            if (this.IsHandleCreated)
            {
                // The row index goes in wParam and the height in lParam.
                SendMessage(this.Handle, 416, new IntPtr(index), new IntPtr(height));
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // The base handler runs first, so MouseClick subscribers see the click before
            // itemClicked.
            base.OnMouseClick(e);
            int index = this.IndexFromPoint(e.Location);
            // IndexFromPoint gives −1 below the last row, so clicks on empty space are ignored.
            if (e.Button == MouseButtons.Left && index >= 0 && this.itemClicked != null)
            {
                this.itemClicked(index);
            }
        }
    }
}
