/*
 * Sizes and places the main form's controls from the current client size, and rebuilds the check
 * results each time the result set or the filter changes. ApplyResponsiveLayout works from one
 * content width and goes down each tab in turn: the header, the check toolbar, the library tab,
 * the about section and the licence tab. Most controls take their top from the Bottom of the
 * control above, so the order of steps matters. RenderResults counts the results into buckets,
 * relabels the filter buttons, refills the item list and lays the toolbar out again, and
 * AddItemsBatch adds cards in chunks guarded by the shared renderGeneration counter. ShowProgress
 * drives the footer progress bar, and CompareVersions with ParseVersion order dotted version
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Localization;

namespace App
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Works from one contentWidth and sets bounds from top to bottom. Each section reads the
        /// Bottom of the section above it, so moving a block changes every position below it. It
        /// ends with LayoutFrame.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            // Client width less 28, never below 260. For example, an 800-wide client gives 772,
            // and a 250-wide client still gives 260, so the content is then wider than the client
            // area.
            int contentWidth = Math.Max(260, ClientSize.Width - 28);
            if (headerPanel != null && TitleLabel != null && SubtitleLabel != null)
            {
                // The title width follows the client width less ScaleValue(36), with
                // ScaleValue(180) as its floor.
                int headerTextWidth = Math.Max(ScaleValue(180), ClientSize.Width - ScaleValue(36));
                int titleHeight = TitleLabel.PreferredHeight;
                TitleLabel.SetBounds(ScaleValue(20), ScaleValue(13), headerTextWidth, titleHeight);

                // Uses the larger of the one-line preferred height and the height of the text
                // wrapped at headerTextWidth plus 2, so a subtitle that wraps gets all of its
                // lines. NoPrefix makes an ampersand draw as itself and not as a mnemonic.
                int subtitleHeight = Math.Max(SubtitleLabel.PreferredHeight, TextRenderer.MeasureText(
                    SubtitleLabel.Text,
                    SubtitleLabel.Font,
                    new Size(headerTextWidth, 0),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + ScaleValue(2));
                // The top comes from TitleLabel.Bottom, so the title must be placed first. The
                // subtitle is one unit further right and eight units narrower than the title.
                SubtitleLabel.SetBounds(
                    ScaleValue(21),
                    TitleLabel.Bottom + ScaleValue(3),
                    Math.Max(ScaleValue(180), ClientSize.Width - ScaleValue(44)),
                    subtitleHeight);
                // The header grows or shrinks with the subtitle, so a wrapped subtitle pushes the
                // header taller.
                headerPanel.Height = SubtitleLabel.Bottom + ScaleValue(10);
            }
            // The toolbar is the first panel on the check tab that matches IsTopDockPanel. If none
            // matches, the toolbar, status, summary and filter layout is skipped.
            Panel toolbar = CheckTab.Controls.OfType<Panel>().FirstOrDefault(IsTopDockPanel);
            if (toolbar != null)
            {
                LayoutToolbar(toolbar, contentWidth);
            }
            // Only the widths are set here. LayoutToolbar sets the tops and heights of the status
            // and summary labels.
            if (StatusLabel != null) StatusLabel.Width = contentWidth;
            if (SummaryLabel != null) SummaryLabel.Width = contentWidth;
            if (detailBox != null) detailBox.Width = contentWidth;
            if (cardPanel != null) cardPanel.Width = contentWidth;
            // Runs after cardPanel has its new width, so the cards size against the current width.
            ResizeItemCards();

            // The library summary is measured wrapped at contentWidth, and 4 is added for its
            // height.
            Size summarySize = TextRenderer.MeasureText(LibrarySummaryLabel.Text, LibrarySummaryLabel.Font, new Size(contentWidth, 0), TextFormatFlags.WordBreak);
            int summaryHeight = summarySize.Height + ScaleValue(4);
            LibrarySummaryLabel.SetBounds(0, ScaleValue(4), contentWidth, summaryHeight);
            // The search box sits 4 below the summary and is at least ScaleValue(28) tall.
            librarySearchBox.SetBounds(0, LibrarySummaryLabel.Bottom + ScaleValue(4), contentWidth, Math.Max(ScaleValue(28), librarySearchBox.PreferredHeight));
            Button reloadButton = LibraryTab.Controls.OfType<Button>().FirstOrDefault(IsReloadButton);
            Button addButton = LibraryTab.Controls.OfType<Button>().FirstOrDefault(IsAddButton);
            Button deleteButton = LibraryTab.Controls.OfType<Button>().FirstOrDefault(IsDeleteButton);
            Button syncButton = LibraryTab.Controls.OfType<Button>().FirstOrDefault(IsSyncButton);
            Button cleanupButton = LibraryTab.Controls.OfType<Button>().FirstOrDefault(IsCleanupButton);
            // The export and import buttons are optional, and each one is laid out only when it is
            // found.
            Button exportButton = LibraryTab.Controls.OfType<Button>().FirstOrDefault(IsExportButton);
            Button importButton = LibraryTab.Controls.OfType<Button>().FirstOrDefault(IsImportButton);
            // Runs only when all five action buttons are found by their text. If any is missing,
            // the library list and the lower buttons keep their old bounds.
            if (reloadButton != null && addButton != null && deleteButton != null && syncButton != null && cleanupButton != null)
            {
                int rowHeight = MeasureButtonHeight(reloadButton);
                int rowY = librarySearchBox.Bottom + ScaleValue(8);
                int x = 0;
                Button[] actionButtons = { reloadButton, addButton, deleteButton, syncButton, cleanupButton };
                foreach (Button b in actionButtons)
                {
                    // Width is the text width plus 24, at least ScaleValue(58) and at most
                    // contentWidth. For example, text 100 wide gives 124 before scaling.
                    int w = Math.Min(contentWidth, Math.Max(ScaleValue(58), TextRenderer.MeasureText(b.Text, b.Font).Width + ScaleValue(24)));
                    // Wraps only when x > 0, so a button wider than the row still takes the start
                    // of a row and never leaves an empty row behind.
                    if (x > 0 && x + w > contentWidth)
                    {
                        x = 0;
                        rowY += rowHeight + ScaleValue(6);
                    }

                    b.SetBounds(x, rowY, w, rowHeight);
                    x += w + ScaleValue(6);
                }

                // The list fills the height that is left, keeping 82 for the export and import
                // row, and is never shorter than 150. For example, a client height of 600 and a
                // listTop of 140 give a height of 378.
                int listTop = rowY + rowHeight + ScaleValue(8);
                int listHeight = Math.Max(ScaleValue(150), ClientSize.Height - listTop - ScaleValue(82));
                libraryList.SetBounds(0, listTop, contentWidth, listHeight);

                // A missing button counts as width 0, so import then starts at ScaleValue(8).
                int exportWidth = exportButton == null ? 0 : Math.Max(ScaleValue(88), TextRenderer.MeasureText(exportButton.Text, exportButton.Font).Width + ScaleValue(24));
                int importWidth = importButton == null ? 0 : Math.Max(ScaleValue(88), TextRenderer.MeasureText(importButton.Text, importButton.Font).Width + ScaleValue(24));
                if (exportButton != null)
                    exportButton.SetBounds(0, listTop + listHeight + ScaleValue(10), Math.Min(exportWidth, contentWidth), rowHeight);
                if (importButton != null)
                    importButton.SetBounds(Math.Min(contentWidth, exportWidth + ScaleValue(8)), listTop + listHeight + ScaleValue(10), Math.Min(importWidth, Math.Max(0, contentWidth - exportWidth - ScaleValue(8))), rowHeight);

                // The width the entries are measured against is the list's client width less 12,
                // never below 160. It is compared with lastLibraryWidth below.
                int libraryWidth = Math.Max(ScaleValue(160), libraryList.ClientSize.Width - ScaleValue(12));
                // ReloadEntries is costly, so it runs only when the usable width changes, or in
                // compact mode once the handle exists and the rows have not been measured on it yet.
                if (lastLibraryWidth != libraryWidth || (isCompact && libraryList.IsHandleCreated && !libraryHeightsMeasured))
                {
                    lastLibraryWidth = libraryWidth;
                    ReloadEntries();
                }
            }

            // The about block is laid out only when AboutTextLabel exists. The title, the contact
            // label and the copy button are each optional inside it.
            if (AboutTextLabel != null)
            {
                int aboutTitleHeight = AboutTitleLabel == null ? 0 : AboutTitleLabel.PreferredHeight;
                if (AboutTitleLabel != null)
                {
                    AboutTitleLabel.SetBounds(0, ScaleValue(12), contentWidth, aboutTitleHeight);
                }

                // Gives the label the same maximum width that the measurement below uses, so its
                // own wrapping agrees with the height given to it.
                AboutTextLabel.MaximumSize = new Size(contentWidth, 0);
                Size aboutTextSize = TextRenderer.MeasureText(
                    AboutTextLabel.Text,
                    AboutTextLabel.Font,
                    new Size(contentWidth, 0),
                    TextFormatFlags.WordBreak);
                int aboutTextHeight = aboutTextSize.Height + ScaleValue(6);
                int aboutTextTop = AboutTitleLabel == null ? ScaleValue(12) : AboutTitleLabel.Bottom + ScaleValue(8);
                AboutTextLabel.SetBounds(0, aboutTextTop, contentWidth, aboutTextHeight);

                int rowTop = AboutTextLabel.Bottom + ScaleValue(8);
                // This rowHeight is the height of the wrapped contact text plus 2, or 0 with no
                // contact label. It is not the library button height.
                int rowHeight = ContactLabel == null
                    ? 0
                    : TextRenderer.MeasureText(
                        ContactLabel.Text,
                        ContactLabel.Font,
                        new Size(contentWidth, 0),
                        TextFormatFlags.WordBreak).Height + ScaleValue(2);
                if (ContactLabel != null)
                {
                    // Positioned at 0,0 inside contactPanel, so it sits in panel coordinates;
                    // contactPanel itself is placed at rowTop.
                    ContactLabel.SetBounds(0, 0, contentWidth, rowHeight);
                }
                if (CopyContactButton != null)
                {
                    // The copy button is at least ScaleValue(130) wide and at most contentWidth.
                    // Its height comes from the same measurement plus 12, never below 36.
                    int copyWidth = Math.Min(
                        contentWidth,
                        Math.Max(
                            ScaleValue(130),
                            TextRenderer.MeasureText(
                                CopyContactButton.Text,
                                CopyContactButton.Font,
                                Size.Empty,
                                TextFormatFlags.NoPadding).Width + ScaleValue(24)));
                    int copyHeight = Math.Max(
                        ScaleValue(36),
                        TextRenderer.MeasureText(
                            CopyContactButton.Text,
                            CopyContactButton.Font,
                            Size.Empty,
                            TextFormatFlags.NoPadding).Height + ScaleValue(12));
                    // Placed 5 below the contact text inside contactPanel.
                    CopyContactButton.SetBounds(0, rowHeight + ScaleValue(5), copyWidth, copyHeight);
                }
                // The panel's height depends on CopyContactButton.Bottom, so the button must be laid
                // out before this line.
                contactPanel.SetBounds(0, rowTop, contentWidth, (CopyContactButton == null ? rowHeight : CopyContactButton.Bottom) + ScaleValue(2));

                // The licence status height is the wrapped text plus 6, and SetBounds below
                // applies a floor of 30.
                int statusHeight = TextRenderer.MeasureText(
                    LicenseStatusLabel.Text,
                    LicenseStatusLabel.Font,
                    new Size(contentWidth, 0),
                    TextFormatFlags.WordBreak).Height + ScaleValue(6);
                LicenseStatusLabel.SetBounds(0, contactPanel.Bottom + ScaleValue(8), contentWidth, Math.Max(ScaleValue(30), statusHeight));
            }

            // Looks through the buttons of every panel on the licence tab, using GetPanelButtons,
            // and takes the first one that matches IsCopyInstallIdButton.
            Button copyIdButton = LicenseTab.Controls.OfType<Panel>().SelectMany(GetPanelButtons).FirstOrDefault(IsCopyInstallIdButton);
            if (copyIdButton != null)
            {
                Size copyIdSize = TextRenderer.MeasureText(copyIdButton.Text, copyIdButton.Font, Size.Empty, TextFormatFlags.NoPadding);
                int copyIdWidth = Math.Min(contentWidth, Math.Max(ScaleValue(104), copyIdSize.Width + ScaleValue(24)));
                int copyIdHeight = Math.Max(ScaleValue(36), copyIdSize.Height + ScaleValue(12));
                // Right-aligned in the row; installIdBox then shrinks to end 8 px left of this button.
                copyIdButton.SetBounds(Math.Max(0, contentWidth - copyIdWidth), ScaleValue(22), copyIdWidth, copyIdHeight);
                // The width runs from the box's own Left to 8 before the button, never below 100.
                // The box's Left is not changed.
                installIdBox.Width = Math.Max(ScaleValue(100), copyIdButton.Left - installIdBox.Left - ScaleValue(8));
            }
            else
            {
                // With no copy button the box takes contentWidth less 116, never below 120.
                installIdBox.Width = Math.Max(ScaleValue(120), contentWidth - ScaleValue(116));
            }

            // Starts under the licence status label, or at a fixed 148 when that label is null,
            // plus a gap of 8.
            int accessTop = (LicenseStatusLabel != null ? LicenseStatusLabel.Bottom : ScaleValue(148)) + ScaleValue(8);
            // Starts at a fixed height of 235. If an activate button is found, that height is
            // replaced from the button's Bottom.
            accessPanel.SetBounds(0, accessTop, contentWidth, ScaleValue(235));
            notesBox.Width = Math.Max(ScaleValue(180), contentWidth - ScaleValue(40));
            LicenseStatusLabel.Width = contentWidth;

            Button activateButton = accessPanel.Controls.OfType<Button>().FirstOrDefault(IsActivateButton);
            if (activateButton != null)
            {
                Size activateSize = TextRenderer.MeasureText(activateButton.Text, activateButton.Font, Size.Empty, TextFormatFlags.NoPadding);
                int activateWidth = Math.Min(contentWidth, Math.Max(ScaleValue(130), activateSize.Width + ScaleValue(28)));
                int activateHeight = Math.Max(ScaleValue(40), activateSize.Height + ScaleValue(14));
                // The activate button sits at a fixed offset inside accessPanel, 20 across and 188
                // down. It is at least 130 by 40, and its width is capped at contentWidth.
                activateButton.SetBounds(ScaleValue(20), ScaleValue(188), activateWidth, activateHeight);
                accessPanel.Height = activateButton.Bottom + ScaleValue(10);
            }

            Button websiteButton = LicenseTab.Controls.OfType<Button>().FirstOrDefault(IsWebsiteButton);
            if (websiteButton != null)
            {
                Size websiteSize = TextRenderer.MeasureText(websiteButton.Text, websiteButton.Font, Size.Empty, TextFormatFlags.NoPadding);
                // The website button is at least 160 by 40, sized from its text plus padding, with
                // its width capped at contentWidth.
                int websiteWidth = Math.Min(contentWidth, Math.Max(ScaleValue(160), websiteSize.Width + ScaleValue(28)));
                int websiteHeight = Math.Max(ScaleValue(40), websiteSize.Height + ScaleValue(14));
                // Goes below accessPanel only when that panel is visible; otherwise it goes under
                // the licence status.
                int websiteTop = accessPanel.Visible ? accessPanel.Bottom + ScaleValue(10) : LicenseStatusLabel.Bottom + ScaleValue(10);
                websiteButton.SetBounds(0, websiteTop, websiteWidth, websiteHeight);
            }
            // Sets the scroll extent to the lowest control on the licence tab, so the tab scrolls
            // when the window is shorter than its content.
            LicenseTab.AutoScrollMinSize = new Size(contentWidth, websiteButton == null ? accessPanel.Bottom + ScaleValue(10) : websiteButton.Bottom + ScaleValue(12));
            // Runs after all tab content has its final bounds.
            LayoutFrame();
        }

        /// <summary>
        /// The row height comes from measuring one fixed string in the button's font, or in the
        /// form's font when the button is null, plus 12, with 32 as the floor. It does not depend
        /// on the button's own text, so every button in a row shares one height.
        /// </summary>
        private int MeasureButtonHeight(Button button)
        {
            Font font = button == null ? Font : button.Font;
            return Math.Max(ScaleValue(32), TextRenderer.MeasureText(StringDecoder.GetString595(), font).Height + ScaleValue(12));
        }

        /// <summary>
        /// Flows the four toolbar buttons into rows within contentWidth, stacks the status label,
        /// the summary label and the filter panel below them, and then sets the panel's height to
        /// hold all of them. Both the main layout and RenderResults call it, each with its own
        /// width.
        /// </summary>
        private void LayoutToolbar(Panel panel, int contentWidth)
        {
            int x = 0;
            int y = ScaleValue(4);
            int rowHeight = ScaleValue(36);
            Button[] buttons = { CheckButton, LookupOnlineButton, CancelRequestsButton, CheckUpdateButton };
            foreach (Button b in buttons)
            {
                Size textSize = TextRenderer.MeasureText(b.Text, b.Font, Size.Empty, TextFormatFlags.NoPadding);
                // The check button gets a wider minimum, 104 against 74, and no button is wider
                // than contentWidth.
                int w = Math.Min(contentWidth, Math.Max(b == CheckButton ? ScaleValue(104) : ScaleValue(74), textSize.Width + ScaleValue(24)));
                // Height is the text height plus 14, at least ScaleValue(36).
                int h = Math.Max(ScaleValue(36), textSize.Height + ScaleValue(14));
                // Same wrap rule as the library buttons. When a row wraps, its height starts again
                // at 36 and then grows to the tallest button placed in that row.
                if (x > 0 && x + w > contentWidth)
                {
                    x = 0;
                    y += rowHeight + ScaleValue(6);
                    rowHeight = ScaleValue(36);
                }

                b.SetBounds(x, y, w, h);
                ApplyRoundedCorners(b, ScaleValue(8));
                rowHeight = Math.Max(rowHeight, h);
                x += w + ScaleValue(6);
            }

            // The status label goes 8 below the last row of buttons, using that row's tallest
            // height.
            int textY = y + rowHeight + ScaleValue(8);
            Size statusSize = TextRenderer.MeasureText(StatusLabel.Text, StatusLabel.Font, new Size(contentWidth, 0), TextFormatFlags.WordBreak);
            int statusHeight = Math.Max(ScaleValue(32), statusSize.Height + ScaleValue(6));
            StatusLabel.SetBounds(0, textY, contentWidth, statusHeight);
            Size summarySize = TextRenderer.MeasureText(SummaryLabel.Text, SummaryLabel.Font, new Size(contentWidth, 0), TextFormatFlags.WordBreak);
            int summaryHeight = Math.Max(ScaleValue(26), summarySize.Height + ScaleValue(4));
            SummaryLabel.SetBounds(0, StatusLabel.Bottom + ScaleValue(2), contentWidth, summaryHeight);

            int filterY = SummaryLabel.Bottom + ScaleValue(4);
            // Turns on wrapping and gives the panel a temporary height of 200, so the flow layout
            // has room to wrap before the real height is measured.
            FilterPanel.WrapContents = true;
            FilterPanel.SetBounds(0, filterY, contentWidth, ScaleValue(200));
            foreach (Button b in FilterPanel.Controls.OfType<Button>())
            {
                Size s = TextRenderer.MeasureText(b.Text, b.Font);
                // With AutoSize off, the size set here stays. Left and Top are passed back as they
                // are, because the panel's flow layout places the buttons.
                b.AutoSize = false;
                b.SetBounds(b.Left, b.Top, Math.Max(ScaleValue(58), s.Width + ScaleValue(18)), Math.Max(ScaleValue(34), s.Height + ScaleValue(12)));
                ApplyRoundedCorners(b, ScaleValue(8));
            }
            // Forces the wrap to happen now, so each button's Bottom is current before the height
            // below is read.
            FilterPanel.PerformLayout();

            // The lowest bottom among the filter controls, or 0 when the panel is empty. An empty
            // panel then gets the 38 floor.
            int rowBottom = FilterPanel.Controls.Count > 0
                ? FilterPanel.Controls.OfType<Control>().Max(GetControlBottom)
                : 0;

            int filterHeight = Math.Max(ScaleValue(38), rowBottom + ScaleValue(8));
            FilterPanel.Height = filterHeight;
            // The toolbar panel ends 10 below the filter panel.
            panel.Height = FilterPanel.Bottom + ScaleValue(10);
        }

        /// <summary>
        /// A negative percent shows a moving marquee. A value from 0 to 99 shows a filled bar. A
        /// value of 100 or more hides the footer and sets the bar back to 0. For example, 150 is
        /// clamped to 100 and then hidden, and -1 shows the marquee. It does nothing if the footer
        /// or the bar does not exist yet.
        /// </summary>
        private void ShowProgress(int percent, string text)
        {
            if (footerPanel == null || progressBar == null)
            {
                return;
            }

            // A call from another thread is posted back to the UI thread with the same arguments,
            // and this call returns at once.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ShowProgress(percent, text)));
                return;
            }

            // The frame is laid out again before the footer's visibility changes.
            LayoutFrame();
            if (percent < 0)
            {
                progressBar.Style = ProgressBarStyle.Marquee;
                progressBar.MarqueeAnimationSpeed = 30;
                progressLabel.Text = string.IsNullOrWhiteSpace(text) ? string.Empty : text;
                footerPanel.Visible = true;
                footerPanel.BringToFront();
                return;
            }

            progressBar.Style = ProgressBarStyle.Blocks;
            progressBar.MarqueeAnimationSpeed = 0;
            // Clamps the value into the bar's 0 to 100 range before it is assigned.
            progressBar.Value = Math.Max(0, Math.Min(100, percent));
            progressLabel.Text = string.IsNullOrWhiteSpace(text) ? string.Empty : text;
            if (percent >= 100)
            {
                footerPanel.Visible = false;
                progressBar.Value = 0;
            }
            else
            {
                footerPanel.Visible = true;
                footerPanel.BringToFront();
            }
            footerPanel.Invalidate();
        }

        private static int CompareVersions(string a, string b)
        {
            int[] va = ParseVersion(a);
            int[] vb = ParseVersion(b);
            for (int i = 0; i < 3; i++)
            {
                if (va[i] != vb[i])
                {
                    return va[i].CompareTo(vb[i]);
                }
            }
            bool aPrerelease = va.Length > 3 && va[3] > 0;
            bool bPrerelease = vb.Length > 3 && vb[3] > 0;
            if (aPrerelease != bPrerelease)
            {
                return aPrerelease ? -1 : 1;
            }
            // When neither side has a fourth part above 0, any later parts are not compared, so
            // "1.2.3.0.5" equals "1.2.3".
            if (!aPrerelease)
            {
                return 0;
            }
            int maxLength = Math.Max(va.Length, vb.Length);
            for (int i = 3; i < maxLength; i++)
            {
                int ai = i < va.Length ? va[i] : 0;
                int bi = i < vb.Length ? vb[i] : 0;
                if (ai != bi)
                {
                    return ai.CompareTo(bi);
                }
            }
            return 0;
        }

        private static int[] ParseVersion(string version)
        {
            string[] parts = (version ?? string.Empty).Trim().Split('.');
            int[] numbers = new int[Math.Max(3, parts.Length)];
            int value;
            for (int i = 0; i < parts.Length; i++)
            {
                numbers[i] = (int.TryParse(parts[i], out value) ? value : 0);
            }
            return numbers;
        }

        /// <summary>
        /// Empties the card panel, counts the results into buckets, relabels and recolours the
        /// filter buttons, writes the summary, refills itemList with the filtered entries and lays
        /// the toolbar out again, because the button texts may have changed length. It then queues
        /// ReloadResults.
        /// </summary>
        private void RenderResults()
        {
            // Bumping the generation makes any AddItemsBatch call queued with the old value stop
            // at its first check instead of adding stale cards. Disposing the old cards also
            // removes them.
            renderGeneration = renderGeneration + 1;
            cardPanel.SuspendLayout();
            while (cardPanel.Controls.Count > 0)
            {
                cardPanel.Controls[0].Dispose();
            }
            int okCount = 0;
            int problemCount = 0;
            int missingCount = 0;
            int supersededCount = 0;
            foreach (ImportStatus item in results)
            {
                if (item.IsSuperseded)
                {
                    supersededCount++;
                    continue;
                }
                // Counts as an error only when a primary record exists, failed and carries a
                // non-blank message. A failed record with no message falls through to the missing
                // and state checks.
                bool hasError = item.PrimaryRecord != null && !item.PrimaryRecord.IsSuccess && !string.IsNullOrWhiteSpace(item.PrimaryRecord.Message);
                // Each entry lands in exactly one bucket, checked in this order: superseded, problem,
                // missing, then ok or problem by state. The order matters because an entry can
                // match more than one test.
                if (item.IsOtherVariant || item.HasAliasPrefix || item.IsNameMismatch || hasError)
                {
                    problemCount++;
                    continue;
                }
                // Missing means there is no successful primary record and no secondary record.
                if ((item.PrimaryRecord == null || !item.PrimaryRecord.IsSuccess) && item.SecondaryRecord == null)
                {
                    missingCount++;
                    continue;
                }
                // Only one exact state string counts as ok. Every other state adds to the problem
                // bucket.
                if (GetItemState(item) == StringDecoder.GetString315())
                    okCount++;
                else
                    problemCount++;
            }
            foreach (Control c in FilterPanel.Controls)
            {
                Button b = c as Button;
                if (b != null)
                {
                    // Convert.ToString turns a null Tag into an empty string, so a button with no
                    // tag gets the fallback count and label.
                    string tag = Convert.ToString(b.Tag);
                    int count;
                    // A tag matching no known filter gets the suggestion count and the last
                    // label. The "all" filter counts entries that are not superseded, not
                    // results.Count.
                    if (tag != StringDecoder.GetString205())
                    {
                        count = ((tag == StringDecoder.GetString312())
                            ? okCount
                            : (tag == StringDecoder.GetString17()
                                ? problemCount
                                : (tag == StringDecoder.GetString6() ? missingCount : (tag == StringDecoder.GetString580() ? supersededCount : results.Count(HasSuggestion)))));
                    }
                    else
                    {
                        count = results.Count(IsNotSuperseded);
                    }
                    string label = ((tag == StringDecoder.GetString205()) ? StringDecoder.GetString401() : ((tag == StringDecoder.GetString312()) ? StringDecoder.GetString315() : ((tag == StringDecoder.GetString17()) ? StringDecoder.GetString403() : ((tag == StringDecoder.GetString6()) ? StringDecoder.GetString397() : ((tag == StringDecoder.GetString580()) ? StringDecoder.GetString628() : StringDecoder.GetString627())))));
                    // The button text is the label, a separator string and the count.
                    b.Text = label + StringDecoder.GetString234() + count;
                    // The button whose tag equals activeFilter is drawn in the highlighted
                    // colours, and every other button in the plain colours.
                    b.BackColor = ((tag == activeFilter) ? Color.FromArgb(220, 235, 255) : Color.White);
                    b.ForeColor = ((tag == activeFilter) ? Color.FromArgb(21, 101, 204) : Color.FromArgb(43, 68, 98));
                    b.FlatAppearance.BorderColor = ((tag == activeFilter) ? Color.FromArgb(92, 151, 225) : Color.FromArgb(158, 183, 213));
                }
            }
            List<ImportStatus> filtered = results.Where(ShouldShowItem).ToList();
            // Uses the same HasSuggestion count that the fallback filter button shows.
            int suggestionCount = results.Count(HasSuggestion);
            // The summary takes five values in order: the number of entries with metadata, then
            // ok, problem, missing and suggestions.
            SummaryLabel.Text = string.Format(StringDecoder.GetString629(), results.Count(HasMetadata), okCount, problemCount, missingCount, suggestionCount);
            // Rebuilding clears the selection and the detail box, and disables the locate and copy
            // buttons until something is selected again.
            selectedEntry = null;
            detailBox.Clear();
            LocateButton.Enabled = (CopySuggestionButton.Enabled = false);
            // Results are shown in itemList, and the emptied card panel is hidden.
            itemList.Visible = true;
            cardPanel.Visible = false;
            itemList.BeginUpdate();
            itemList.Items.Clear();
            foreach (ImportStatus item in filtered)
            {
                itemList.Items.Add(item);
            }
            itemList.EndUpdate();
            // Records the selection index as it stands right after the refill.
            lastOpenedIndex = itemList.SelectedIndex;
            RefreshItemHeights();
            // No layout pass happens here. ResizeItemCards below does the sizing.
            cardPanel.ResumeLayout(false);
            // Uses the check tab's own width, less 24, with the same 260 floor as the main
            // layout, so filter buttons wrap to the tab and not to the form.
            int checkTabWidth = Math.Max(260, CheckTab.ClientSize.Width - 24);
            Panel toolbar = CheckTab.Controls.OfType<Panel>().FirstOrDefault(IsToolbarPanel);
            if (toolbar != null)
            {
                LayoutToolbar(toolbar, checkTabWidth);
            }
            ResizeItemCards();
            // BeginInvoke needs a window handle, so ReloadResults is queued only once the handle
            // exists. It then runs after the current message has been handled.
            if (IsHandleCreated)
            {
                BeginInvoke(new MethodInvoker(ReloadResults));
            }
        }

        /// <summary>
        /// Adds up to 40 cards from index start, then queues the next batch through BeginInvoke so
        /// the UI thread can paint and handle input between batches. generation is the renderGeneration
        /// value the run began with; a newer rebuild makes older runs quit.
        /// </summary>
        private void AddItemsBatch(List<ImportStatus> all, int start, int generation)
        {
            if (generation != renderGeneration || IsDisposed || Disposing)
            {
                return;
            }

            // size is the exclusive end of this batch. For example, with 95 items the batches are
            // 0 to 39, 40 to 79 and 80 to 94.
            int size = Math.Min(all.Count, start + 40);
            cardPanel.SuspendLayout();
            for (int i = start; i < size; i++)
            {
                cardPanel.Controls.Add(BuildItemCard(all[i]));
            }
            cardPanel.ResumeLayout(true);
            // Only the first batch highlights a card, namely the first one in the panel.
            if (start == 0 && cardPanel.Controls.Count > 0)
            {
                HighlightCard((Panel)cardPanel.Controls[0]);
            }
            // The next batch is queued only while items remain and the handle exists. Otherwise
            // the remaining items are not added and the cards are sized now.
            if (size < all.Count && IsHandleCreated)
            {
                BeginInvoke(new MethodInvoker(delegate
                {
                    AddItemsBatch(all, size, generation);
                }));
            }
            else
            {
                ResizeItemCards();
            }
        }
    }
}
