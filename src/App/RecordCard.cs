/*
 * Renders one record as a self-painted card. The card shows flowed text runs, badges and notice
 * boxes above a wrapping row of action buttons, and each button click is forwarded to the owning
 * panel. Sections are rebuilt from the record on every relayout and on every paint. LayoutSections
 * both measures (with no placement list) and produces the placements that OnPaint draws, so the
 * height Relayout sets matches the drawing. Fonts come from the owner in ApplyTheme, and Relayout
 * does nothing until SetWidth supplies a positive width. The static MeasureHeight estimates a
 * card's height without creating a card.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Localization;

namespace App
{
    /// <summary>
    /// Every use of the owner panel is guarded, and colors fall back to fixed values when it is
    /// null. With no owner, Relayout never sizes the card and OnPaint draws only the frame and the
    /// stripe.
    /// </summary>
    internal sealed class RecordCard : UserControl
    {
        /// <summary>
        /// WarningFill backs both the warning-kind status badges and the non-error notice boxes.
        /// NeutralFill is the status badge fill for any kind not matched in KindFill.
        /// </summary>
        private static readonly Color WarningFill = Color.FromArgb(255, 246, 229);
        private static readonly Color NeutralFill = Color.FromArgb(230, 235, 242);

        /// <summary>
        /// May be null. Every click handler checks it before forwarding, so buttons on an ownerless
        /// card do nothing.
        /// </summary>
        private readonly SearchPanel owner;
        private readonly PageRecord record;
        /// <summary>
        /// A null list is replaced with an empty one, so BuildSections can iterate it without a
        /// check.
        /// </summary>
        private readonly List<NameRecord> notices;
        private readonly bool allowDelete;
        private readonly bool canClear;
        private readonly bool isSpecial;
        /// <summary>
        /// Compared against two decision values in StripeColor to pick the left stripe color. A
        /// null state becomes the empty string, which matches neither value and gives the accent
        /// stripe.
        /// </summary>
        private string decision;
        /// <summary>
        /// The base spacing step. Padding, gaps, corner radii, badge padding and the stripe width
        /// are all derived from it. For example, with unit 9 the button gap is max(3, 3) = 3, the
        /// card corner radius is max(4, 4) = 4 and the stripe is max(2, 3) = 3 pixels wide.
        /// </summary>
        private readonly int unit;
        /// <summary>
        /// Stays zero until SetWidth runs, which makes Relayout return early. After that it is at
        /// least unit * 10.
        /// </summary>
        private int cardWidth;
        /// <summary>
        /// The height of the stacked text sections alone, excluding the top padding, the button gap
        /// and the buttons. It is written by Relayout.
        /// </summary>
        private int contentHeight;

        /// <summary>
        /// Set by MouseEnter and MouseLeave. It switches the frame border to the accent color in
        /// OnPaint.
        /// </summary>
        private bool hovered;
        private Font bodyFont;
        private Font buttonFont;
        private Font headingFont;
        private Font titleFont;

        /// <summary>
        /// All five buttons are created once and stay children of the card. LayoutButtons decides
        /// on each relayout which of them are visible and where they sit.
        /// </summary>
        private readonly Button primaryButton = new Button();
        private readonly Button secondaryButton = new Button();
        private readonly Button clearButton = new Button();
        private readonly Button editButton = new Button();
        private readonly Button deleteButton = new Button();

        /// <summary>
        /// One inline piece of a section row. A badge is drawn as a rounded filled box with its
        /// text centered. Gap is the horizontal space placed before the run, but only when it is
        /// not the first run in its row.
        /// </summary>
        internal sealed class TextRun
        {
            internal string Text = string.Empty;
            internal Font font;
            internal Color textColor = Color.Black;
            internal bool isBadge;
            internal Color backColor = Color.White;
            internal Color borderColor = Color.Gray;
            internal int gap;
        }

        /// <summary>
        /// Either a list of runs flowed inline (isNotice false) or a single notice box whose
        /// noticeText is wrapped inside padded, colored borders. Spacing is added above the section
        /// in LayoutSections.
        /// </summary>
        internal sealed class Section
        {
            internal readonly List<TextRun> runs = new List<TextRun>();
            internal int spacing;
            internal bool isNotice;
            internal string noticeText = string.Empty;
            internal Font noticeFont;
            internal Color fillColor = Color.White;
            internal Color lineColor = Color.Gray;
            internal Color labelColor = Color.Black;
        }

        /// <summary>
        /// One positioned thing to draw. Positions are relative to the content origin, and
        /// DrawPlacement shifts them by unit on both axes. The isBox, run.isBadge and lines fields
        /// decide which of the four drawing cases applies.
        /// </summary>
        private sealed class Placement
        {
            internal TextRun run;
            internal bool isBox;
            internal int indentX;
            internal int top;
            internal int boxWidth;
            internal int boxHeight;
            internal Color fillColor = Color.Empty;
            internal Color borderColor = Color.Empty;
            internal Color textColor = Color.Empty;
            internal Font font;
            internal List<string> lines;
            internal int lineHeight;
            internal int paddingX;
            internal int paddingY;
        }

        /// <summary>
        /// Stores the arguments, styles and wires the five buttons, adds them as children and
        /// applies the owner's fonts. No size is set here, so SetWidth must follow before the card
        /// shows any layout.
        /// </summary>
        internal RecordCard(SearchPanel panel, PageRecord pageRecord, string state, List<NameRecord> names, bool showDelete, bool showClear)
        {
            owner = panel;
            record = pageRecord;
            notices = names == null ? new List<NameRecord>() : names;
            decision = state ?? string.Empty;
            allowDelete = showDelete;
            canClear = showClear;
            // A record is special only when delete is not offered and its Source matches one of
            // two values. This decides the primary button fill, the edit button fill and the button
            // order.
            isSpecial = ComputeIsSpecial(record, showDelete);
            // When a panel is given, the scaled value is clamped to at least 4 so that derived
            // gaps and radii stay positive. Without a panel the step is fixed at 9.
            unit = panel == null ? 9 : Math.Max(4, panel.ScaleValue(9));

            // With UserPaint and AllPaintingInWmPaint, OnPaint draws everything including the
            // background, and double buffering avoids flicker from that full redraw. ResizeRedraw
            // repaints the card whenever its size changes.
            SetStyle(ControlStyles.UserPaint
                     | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            BackColor = panel == null ? Color.White : panel.Background;
            // The bottom margin separates stacked cards. With unit 9 it is max(4, 4) = 4 pixels.
            Margin = new Padding(0, 0, 0, Math.Max(4, unit / 2));

            StyleButton(primaryButton, StringDecoder.GetString1(), !isSpecial, false);
            primaryButton.Click += delegate
            {
                if (owner != null)
                {
                    // The primary and secondary buttons send two different decision values, and
                    // the clear button sends null. StripeColor compares the same two values.
                    owner.SetDecision(record, StringDecoder.GetString31());
                }
            };

            StyleButton(secondaryButton, StringDecoder.GetString2(), false, true);
            secondaryButton.Click += delegate
            {
                if (owner != null)
                {
                    owner.SetDecision(record, StringDecoder.GetString30());
                }
            };

            StyleButton(clearButton, StringDecoder.GetString3(), false, false);
            clearButton.Click += delegate
            {
                if (owner != null)
                {
                    owner.SetDecision(record, null);
                }
            };

            StyleButton(editButton, StringDecoder.GetString4(), isSpecial, false);
            editButton.Click += delegate
            {
                if (owner != null)
                {
                    owner.EditEntry(this);
                }
            };

            StyleButton(deleteButton, StringDecoder.GetString5(), false, false);
            deleteButton.Click += delegate
            {
                if (owner != null)
                {
                    // Delete passes the record's Body, or null when there is no record, together
                    // with a null override.
                    owner.SetOverride(record == null ? null : record.Body, null);
                }
            };

            // The buttons must be children before LayoutButtons sets their bounds and visibility.
            Controls.AddRange(new Control[] { primaryButton, secondaryButton, clearButton, editButton, deleteButton });

            // The hover flag only changes the border color, so a repaint is enough and no relayout
            // is needed.
            MouseEnter += delegate
            {
                hovered = true;
                Invalidate();
            };
            MouseLeave += delegate
            {
                hovered = false;
                Invalidate();
            };
            // A double-click anywhere on the card behaves like the edit button.
            DoubleClick += delegate
            {
                if (owner != null)
                {
                    owner.EditEntry(this);
                }
            };

            // The Relayout inside ApplyTheme does nothing yet, because cardWidth is still zero at
            // this point.
            ApplyTheme();
        }

        internal PageRecord GetRecord()
        {
            return record;
        }

        internal string GetDecision()
        {
            return decision;
        }

        /// <summary>
        /// Returns the value from the last Relayout, or 0 if the card has not been laid out with a
        /// width yet.
        /// </summary>
        internal int GetContentHeight()
        {
            return contentHeight;
        }

        internal Button GetPrimaryButton()
        {
            return primaryButton;
        }

        internal Button GetSecondaryButton()
        {
            return secondaryButton;
        }

        internal Button GetEditButton()
        {
            return editButton;
        }

        internal Button GetDeleteButton()
        {
            return deleteButton;
        }

        internal bool IsSpecial()
        {
            return isSpecial;
        }

        /// <summary>
        /// A null record is never special. Because showDelete must be false, a special card never
        /// shows the delete button.
        /// </summary>
        private static bool ComputeIsSpecial(PageRecord source, bool showDelete)
        {
            return source != null && !showDelete && (source.Source == StringDecoder.GetString6() || source.Source == StringDecoder.GetString7());
        }

        //
        // Шрифты, высота кнопки и размер текста берутся из единого правила
        // интерфейса, чтобы карточка не жила собственным размером.
        //
        internal void ApplyTheme()
        {
            if (owner == null)
            {
                return;
            }
            // Buttons and body text share the owner's body font. The heading font is used for the
            // code run, and the title font for the id run.
            buttonFont = owner.BodyFont;
            bodyFont = owner.BodyFont;
            headingFont = owner.HeadingFont;
            titleFont = owner.TitleFont;
            foreach (Button button in AllButtons())
            {
                button.Font = buttonFont;
                // ButtonHeight reads primaryButton's font. Since primaryButton is first in
                // AllButtons, its font is already updated on the first iteration, and every button
                // gets the same height.
                button.Height = ButtonHeight();
            }
            // Relayout re-measures text and buttons with the new fonts. It is skipped while no
            // width has been set.
            Relayout();
        }

        private Button[] AllButtons()
        {
            return new Button[] { primaryButton, secondaryButton, clearButton, editButton, deleteButton };
        }

        /// <summary>
        /// A filled button takes the accent color, or the error color when useError is set, as its
        /// background with white text. An outlined button uses the surface background with the
        /// colored text and a border-colored outline. Colors are set only here, so ApplyTheme
        /// changes only fonts and heights.
        /// </summary>
        private void StyleButton(Button button, string text, bool filled, bool useError)
        {
            Color color = owner == null ? Color.SteelBlue : (useError ? owner.Error : owner.Accent);
            button.Text = text;
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.AutoSize = false;
            button.Cursor = Cursors.Hand;
            button.Margin = new Padding(0);
            button.TabStop = false;
            if (filled)
            {
                button.BackColor = color;
                button.ForeColor = Color.White;
                button.FlatAppearance.BorderColor = color;
            }
            else
            {
                button.BackColor = owner == null ? Color.White : owner.Surface;
                button.ForeColor = color;
                button.FlatAppearance.BorderColor = owner == null ? Color.Gray : owner.Border;
            }

            button.FlatAppearance.BorderSize = 1;
            // Filled and outlined buttons share one hover background.
            button.FlatAppearance.MouseOverBackColor = owner == null ? Color.WhiteSmoke : owner.Hover;
        }

        /// <summary>
        /// Estimates a card's height without creating a card. It builds sections with no notices
        /// and no mode badge, and counts one button row measured with panel.Font. For example, with
        /// scale 9 and width 300, the text width is max(72, 282) = 282 and the result is 9 +
        /// textHeight + 3 + buttonHeight + 9. With no panel it returns step * 14, so a scale of 2
        /// gives step 4 and a height of 56.
        /// </summary>
        internal static int MeasureHeight(PageRecord source, int scale, int width, SearchPanel panel)
        {
            int step = Math.Max(4, scale);
            if (panel == null)
            {
                return step * 14;
            }

            List<Section> sections = BuildSections(source, null, false, step, panel);
            int textWidth = Math.Max(step * 8, width - step * 2);
            int textHeight = LayoutSections(sections, step, textWidth, 0, null);
            int gap = Math.Max(3, step / 3);
            int buttonHeight = ButtonHeightFor(panel.Font, step);
            return step + textHeight + gap + buttonHeight + step;
        }

        /// <summary>
        /// The width is clamped to at least unit * 10, so with unit 9 a request of 50 becomes 90.
        /// Every call triggers a full relayout.
        /// </summary>
        internal void SetWidth(int width)
        {
            cardWidth = Math.Max(unit * 10, width);
            Relayout();
        }

        /// <summary>
        /// Subtracts unit padding on each side, with a floor of unit * 8. With unit 9, a 300-pixel
        /// card gives max(72, 282) = 282.
        /// </summary>
        private int ContentWidth()
        {
            return Math.Max(unit * 8, cardWidth - unit * 2);
        }

        /// <summary>
        /// The order matters: text is measured first, because the buttons start below it. With unit
        /// 9, contentHeight 60 and gap 3, buttonsTop is 9 + 60 + 3 = 72. One 27-pixel button row
        /// then gives a height of 72 + 27 + 9 = 108.
        /// </summary>
        private void Relayout()
        {
            if (owner == null || cardWidth <= 0)
            {
                return;
            }

            List<Section> sections = BuildSections(record, notices, allowDelete, unit, owner);
            int width = ContentWidth();
            contentHeight = LayoutSections(sections, unit, width, 0, null);
            int buttonsTop = unit + contentHeight + ButtonGap();
            int height = buttonsTop + ButtonsHeight() + unit;

            // Setting the size and all button bounds inside one suspended block defers child
            // layout until ResumeLayout. The finally block makes sure layout resumes even if a
            // step throws.
            SuspendLayout();
            try
            {
                Width = cardWidth;
                Height = height;
                LayoutButtons(width, buttonsTop);
            }
            finally
            {
                ResumeLayout(true);
            }
            // OnPaint rebuilds the placements from the same sections rather than reusing the ones
            // measured here.
            Invalidate();
        }

        private int ButtonGap()
        {
            return Math.Max(3, unit / 3);
        }

        private int ButtonHeight()
        {
            return ButtonHeightFor(primaryButton.Font, unit);
        }

        /// <summary>
        /// For example, with scale 9 and a measured sample height of 15, the result is max(27, 15 +
        /// 4) = 27. A null font falls back to max(scale * 3, 20).
        /// </summary>
        private static int ButtonHeightFor(Font font, int scale)
        {
            if (font == null)
            {
                return Math.Max(scale * 3, 20);
            }

            Size size = Measure(StringDecoder.GetString8(), font);
            return Math.Max(scale * 3, size.Height + Math.Max(4, scale / 2));
        }

        /// <summary>
        /// The order here is the visual order of the flowed buttons. Special records put the edit
        /// button first and never show it a second time at the end.
        /// </summary>
        private List<Button> VisibleButtons()
        {
            List<Button> buttons = new List<Button>();
            if (isSpecial)
            {
                buttons.Add(editButton);
                buttons.Add(primaryButton);
                buttons.Add(secondaryButton);
            }
            else
            {
                buttons.Add(primaryButton);
                buttons.Add(secondaryButton);
            }
            // Clear and delete appear only when their constructor flags allow them.
            if (canClear)
            {
                buttons.Add(clearButton);
            }
            if (!isSpecial)
            {
                buttons.Add(editButton);
            }
            if (allowDelete)
            {
                buttons.Add(deleteButton);
            }
            return buttons;
        }

        /// <summary>
        /// Each width is the text width plus unit padding on both sides plus 2 pixels for the
        /// one-pixel border on each side. For example, 40-pixel text with unit 9 gives 60. The list
        /// is index-aligned with VisibleButtons.
        /// </summary>
        private List<int> ButtonWidths()
        {
            List<int> widths = new List<int>();
            foreach (Button button in VisibleButtons())
            {
                widths.Add(TextWidth(button.Text, button.Font) + unit * 2 + 2);
            }
            return widths;
        }

        /// <summary>
        /// Runs the same flow as LayoutButtons, with the same widths, gap and ContentWidth, but
        /// without collecting positions. This keeps the card height Relayout computes consistent
        /// with where the buttons are actually placed.
        /// </summary>
        private int ButtonsHeight()
        {
            List<Button> buttons = VisibleButtons();
            List<int> widths = ButtonWidths();
            List<int> heights = new List<int>();
            foreach (Button button in buttons)
            {
                heights.Add(ButtonHeight());
            }

            return FlowCells(widths, heights, ContentWidth(), ButtonGap(), null);
        }

        /// <summary>
        /// Every button is hidden first and then only the visible ones are shown. A button dropped
        /// from the visible list by a flag therefore never stays on screen from an earlier layout.
        /// </summary>
        private void LayoutButtons(int width, int top)
        {
            int gap = ButtonGap();
            int height = ButtonHeight();
            List<Button> buttons = VisibleButtons();
            List<int> widths = ButtonWidths();
            List<int> heights = new List<int>();
            foreach (Button button in buttons)
            {
                heights.Add(height);
            }

            List<Point> positions = new List<Point>();
            FlowCells(widths, heights, width, gap, positions);
            foreach (Button button in AllButtons())
            {
                button.Visible = false;
            }

            for (int index = 0; index < buttons.Count; index++)
            {
                buttons[index].Visible = true;
                // Flow positions are relative to the content area, so x is shifted by the left
                // padding. The top value already includes the padding and the text height.
                buttons[index].SetBounds(unit + positions[index].X, top + positions[index].Y, widths[index], height);
            }
        }

        /// <summary>
        /// Places cells left to right and starts a new row when the next cell plus the gap would
        /// pass maxWidth. The first cell of a row is always placed, even when it is wider than
        /// maxWidth. For example, with widths 60, 60, 60, maxWidth 150 and gap 3, the cells go at x
        /// = 0 and x = 63, and the third cell wraps to y = rowHeight + 3. An empty list returns 0,
        /// and missing heights count as 0.
        /// </summary>
        private static int FlowCells(List<int> widths, List<int> heights, int maxWidth, int gap, List<Point> positions)
        {
            int x = 0;
            int y = 0;
            int rowHeight = 0;
            for (int index = 0; index < widths.Count; index++)
            {
                int cellWidth = widths[index];
                int cellHeight = index < heights.Count ? heights[index] : 0;
                if (x > 0 && x + gap + cellWidth > maxWidth)
                {
                    y = y + rowHeight + gap;
                    x = 0;
                    rowHeight = 0;
                }

                if (x > 0)
                {
                    x = x + gap;
                }

                if (positions != null)
                {
                    positions.Add(new Point(x, y));
                }

                x = x + cellWidth;
                rowHeight = Math.Max(rowHeight, cellHeight);
            }

            return y + rowHeight;
        }

        /// <summary>
        /// Builds sections in a fixed order: the header row, the description lines, then the
        /// optional label, group, header warning and notices. A null source yields a single muted
        /// message. The panel is dereferenced immediately, so callers check it first.
        /// </summary>
        private static List<Section> BuildSections(PageRecord source, List<NameRecord> names, bool showMode, int scale, SearchPanel panel)
        {
            List<Section> sections = new List<Section>();

            Font font = panel.Font;
            Font heading = panel.HeadingFont;
            Font title = panel.TitleFont;
            // With scale 9 the spacing is max(3, 3) = 3, used above each section and before most
            // runs.
            int spacing = Math.Max(3, scale / 3);

            if (source == null)
            {
                sections.Add(MakeSection(StringDecoder.GetString9(), font, panel.MutedText, 0));
                return sections;
            }

            Section first = new Section();
            first.runs.Add(MakeBadge(source.Name, font, panel.Hover, panel.Accent, 0));
            first.runs.Add(MakeRun(source.Id, title, panel.Text, spacing));
            // The code is shown only when it is present and differs from the id, so the same value
            // never appears twice in the header row.
            bool hasCode = !string.IsNullOrEmpty(source.Code) && source.Code != source.Id;
            if (hasCode)
            {
                first.runs.Add(MakeRun(StringDecoder.GetString10(), font, panel.MutedText, Math.Max(4, scale / 2)));
                first.runs.Add(MakeRun(source.Code, heading, panel.Accent, spacing));
            }

            // Double spacing sets the status badge apart from the identifier runs. Its fill and
            // text colors both come from the same Source value.
            first.runs.Add(MakeBadge(Resolver.GetStatusText(source.Source), font, KindFill(source.Source, panel), KindText(source.Source, panel), spacing * 2));
            // Relayout and OnPaint pass allowDelete as showMode, so the mode badge appears only on
            // cards that offer delete. The Footer value picks which of two labels it shows.
            if (showMode)
            {
                string mode = source.Footer == StringDecoder.GetString11() ? StringDecoder.GetString13() : StringDecoder.GetString12();
                first.runs.Add(MakeBadge(mode, font, panel.Hover, panel.Accent, spacing));
            }
            sections.Add(first);

            sections.Add(MakeSection(DescribeLines(source), font, panel.MutedText, spacing));

            if (!string.IsNullOrEmpty(source.Label))
            {
                sections.Add(MakeSection(StringDecoder.GetString14() + source.Label, font, panel.MutedText, spacing));
            }

            string group = DescribeGroup(source);
            if (group.Length > 0)
            {
                sections.Add(MakeSection(group, font, panel.MutedText, spacing));
            }

            if (!string.IsNullOrEmpty(source.Header))
            {
                sections.Add(MakeSection(StringDecoder.GetString15() + source.Header, font, panel.Warning, spacing));
            }

            // Entries that are null or have an empty Prefix are skipped. A Title matching either
            // of two values selects the panel's error colors, and every other title gets warning
            // colors on the fixed WarningFill.
            if (names != null)
            {
                foreach (NameRecord name in names)
                {
                    if (name == null || string.IsNullOrEmpty(name.Prefix))
                    {
                        continue;
                    }

                    Section notice = new Section();
                    notice.isNotice = true;
                    notice.noticeText = name.Prefix;
                    notice.noticeFont = font;
                    notice.spacing = spacing;
                    bool isError = name.Title == StringDecoder.GetString16() || name.Title == StringDecoder.GetString17();
                    notice.fillColor = isError ? panel.ErrorFill : WarningFill;
                    notice.lineColor = isError ? panel.Error : panel.Warning;
                    notice.labelColor = isError ? panel.Error : panel.Warning;
                    sections.Add(notice);
                }
            }

            return sections;
        }

        /// <summary>
        /// Joins each line's name, plus its local note when one is present, with a separator, and
        /// skips unnamed lines. When nothing remains, the text falls back to one of three messages
        /// chosen by Source.
        /// </summary>
        private static string DescribeLines(PageRecord source)
        {
            List<string> parts = new List<string>();
            foreach (HazardEntry line in source.Lines)
            {
                if (line == null || string.IsNullOrEmpty(line.Name))
                {
                    continue;
                }
                parts.Add(string.IsNullOrEmpty(line.LocalNote) ? line.Name : line.Name + StringDecoder.GetString18() + line.LocalNote);
            }

            if (parts.Count > 0)
            {
                return string.Join(StringDecoder.GetString19(), parts.ToArray());
            }

            if (source.Source == StringDecoder.GetString6())
            {
                return StringDecoder.GetString20();
            }

            if (source.Source == StringDecoder.GetString7())
            {
                return StringDecoder.GetString21();
            }

            return StringDecoder.GetString22();
        }

        /// <summary>
        /// Each entry is labelled by its Code alone when the Id is empty or equal to the Code, and
        /// by Id, separator and Code otherwise. Entries with no lines get an extra suffix. With no
        /// usable entries the text falls back to the group's Notes, then to empty, which
        /// BuildSections skips.
        /// </summary>
        private static string DescribeGroup(PageRecord source)
        {
            if (source.Group == null)
            {
                return string.Empty;
            }

            List<string> parts = new List<string>();
            foreach (PageRecord entry in source.Group.Entries)
            {
                if (entry == null)
                {
                    continue;
                }

                string label = string.IsNullOrEmpty(entry.Id) || entry.Id == entry.Code
                           ? entry.Code
                           : entry.Id + StringDecoder.GetString10() + entry.Code;
                parts.Add(entry.Lines.Count == 0 ? label + StringDecoder.GetString23() : label);
            }

            if (parts.Count > 0)
            {
                return StringDecoder.GetString24() + string.Join(StringDecoder.GetString19(), parts.ToArray());
            }

            if (source.Group.Notes != null)
            {
                return source.Group.Notes;
            }

            return string.Empty;
        }

        /// <summary>
        /// KindFill and KindText test the kinds in the same order, so a badge's fill and text
        /// always belong to the same category. The two Source values that make a record special
        /// land in the warning and error categories.
        /// </summary>
        private static Color KindFill(string kind, SearchPanel panel)
        {
            if (kind == StringDecoder.GetString25() || kind == StringDecoder.GetString26())
            {
                return panel.Hover;
            }
            if (kind == StringDecoder.GetString27() || kind == StringDecoder.GetString7())
            {
                return WarningFill;
            }
            if (kind == StringDecoder.GetString6())
            {
                return panel.ErrorFill;
            }
            return NeutralFill;
        }

        private static Color KindText(string kind, SearchPanel panel)
        {
            if (kind == StringDecoder.GetString25() || kind == StringDecoder.GetString26())
            {
                return panel.Accent;
            }
            if (kind == StringDecoder.GetString27() || kind == StringDecoder.GetString7())
            {
                return panel.Warning;
            }
            if (kind == StringDecoder.GetString6())
            {
                return panel.Error;
            }
            return panel.MutedText;
        }

        /// <summary>
        /// Clean turns null text into an empty string, so a run's Text is never null when it is
        /// measured or drawn.
        /// </summary>
        private static TextRun MakeRun(string text, Font font, Color color, int gap)
        {
            TextRun run = new TextRun();
            run.Text = Clean(text);
            run.font = font;
            run.textColor = color;
            run.gap = gap;
            return run;
        }

        /// <summary>
        /// The badge text color is set equal to its border color, so the label and the outline
        /// always match.
        /// </summary>
        private static TextRun MakeBadge(string text, Font font, Color backColor, Color borderColor, int gap)
        {
            TextRun run = new TextRun();
            run.Text = Clean(text);
            run.font = font;
            run.isBadge = true;
            run.backColor = backColor;
            run.borderColor = borderColor;
            run.gap = gap;
            run.textColor = borderColor;
            return run;
        }

        /// <summary>
        /// The single run has gap 0, so the section's spacing is the only space above it.
        /// </summary>
        private static Section MakeSection(string text, Font font, Color color, int spacing)
        {
            Section section = new Section();
            section.spacing = spacing;
            section.runs.Add(MakeRun(text, font, color, 0));
            return section;
        }

        /// <summary>
        /// Null becomes empty. Otherwise every occurrence of one fixed substring is replaced by
        /// another before the text is measured.
        /// </summary>
        private static string Clean(string text)
        {
            return text == null ? string.Empty : text.Replace(StringDecoder.GetString28(), StringDecoder.GetString29());
        }

        /// <summary>
        /// Stacks the sections from top to bottom and returns the height used, measured from start.
        /// Each section's spacing is added above it, not counted as its own height. The
        /// same routine serves both measuring (placements null) and painting, so the height
        /// computed in Relayout matches what OnPaint draws.
        /// </summary>
        private static int LayoutSections(List<Section> sections, int scale, int width, int start, List<Placement> placements)
        {
            int top = start;
            foreach (Section section in sections)
            {
                top = top + section.spacing;
                if (section.isNotice)
                {
                    // With scale 9 both paddings are max(3, 4) = 4. The text width has a floor of
                    // scale * 4, so very narrow cards still wrap into a positive width.
                    int padX = Math.Max(3, scale / 2);
                    int padY = Math.Max(3, scale / 2);
                    int textWidth = Math.Max(scale * 4, width - padX * 2);
                    List<string> lines = WrapText(section.noticeText, section.noticeFont, textWidth);
                    int lineHeight = LineHeight(section.noticeFont);

                    Placement box = new Placement();
                    box.isBox = true;
                    box.indentX = 0;
                    box.top = top;
                    box.boxWidth = width;
                    // For example, two wrapped lines of height 15 with padY 4 give a box height of
                    // 2 * 15 + 8 = 38. That full height advances top.
                    box.boxHeight = lines.Count * lineHeight + padY * 2;
                    box.lines = lines;
                    box.lineHeight = lineHeight;
                    box.fillColor = section.fillColor;
                    box.borderColor = section.lineColor;
                    box.textColor = section.labelColor;
                    box.font = section.noticeFont;
                    box.paddingX = padX;
                    box.paddingY = padY;
                    if (placements != null)
                    {
                        placements.Add(box);
                    }

                    top = top + box.boxHeight;
                }
                else
                {
                    top = LayoutSection(section, scale, width, top, placements);
                }
            }

            // The height is returned relative to start, which both callers pass as 0.
            return top - start;
        }

        /// <summary>
        /// Lays out a section's runs in rows and returns the new top. A row starts whenever its
        /// first run is a badge or fits the width, and it greedily takes further runs until one
        /// would overflow. A plain run too wide even alone is instead wrapped across the full width
        /// by itself.
        /// </summary>
        private static int LayoutSection(Section section, int scale, int width, int start, List<Placement> placements)
        {
            int top = start;
            int index = 0;
            while (index < section.runs.Count)
            {
                TextRun first = section.runs[index];
                // Badges never take the wrapping branch. A badge wider than the width still gets a
                // row of its own, because a row's first run is always accepted.
                if (first.isBadge || TextWidth(first.Text, first.font) + 1 <= width)
                {
                    int used = 0;
                    int rowHeight = 0;
                    List<TextRun> row = new List<TextRun>();
                    List<int> offsets = new List<int>();
                    for (; index < section.runs.Count; index++)
                    {
                        TextRun run = section.runs[index];
                        int runWidth = run.isBadge ? BadgeWidth(run, scale) : TextWidth(run.Text, run.font) + 1;
                        int gap = used > 0 ? run.gap : 0;
                        // The used > 0 test means the first run is taken even if it overflows, so
                        // each pass consumes at least one run and the loop advances.
                        if (used > 0 && used + gap + runWidth > width)
                        {
                            break;
                        }

                        row.Add(run);
                        offsets.Add(used + gap);
                        used = used + gap + runWidth;
                        int runHeight = run.isBadge ? BadgeHeight(run, scale) : LineHeight(run.font);
                        rowHeight = Math.Max(rowHeight, runHeight);
                    }

                    if (row.Count == 0)
                    {
                        break;
                    }

                    for (int position = 0; position < row.Count; position++)
                    {
                        TextRun run = row[position];
                        int runHeight = run.isBadge ? BadgeHeight(run, scale) : LineHeight(run.font);
                        Placement placement = new Placement();
                        placement.run = run;
                        placement.indentX = offsets[position];
                        // Runs shorter than the row are centered vertically. For example, a
                        // 15-pixel text run beside a 19-pixel badge sits at top + 2.
                        placement.top = top + (rowHeight - runHeight) / 2;
                        placement.boxWidth = run.isBadge ? BadgeWidth(run, scale) : TextWidth(run.Text, run.font) + 1;
                        placement.boxHeight = runHeight;
                        placement.textColor = run.textColor;
                        placement.font = run.font;
                        if (placements != null)
                        {
                            placements.Add(placement);
                        }
                    }

                    top = top + rowHeight;
                }
                else
                {
                    // Only this one run is consumed. Any following runs start a fresh row below
                    // its wrapped lines.
                    Placement placement = new Placement();
                    placement.run = first;
                    placement.indentX = 0;
                    placement.top = top;
                    placement.boxWidth = width;
                    placement.lines = WrapText(first.Text, first.font, width);
                    placement.lineHeight = LineHeight(first.font);
                    placement.boxHeight = placement.lines.Count * placement.lineHeight;
                    placement.textColor = first.textColor;
                    placement.font = first.font;
                    if (placements != null)
                    {
                        placements.Add(placement);
                    }

                    top = top + placement.boxHeight;
                    index++;
                }
            }

            return top;
        }

        /// <summary>
        /// Clears to the parent's background so the area outside the rounded corners blends in. It
        /// then fills and outlines the card, paints the decision stripe, and finally recomputes the
        /// same placements Relayout measured and draws each one.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Parent == null ? BackColor : Parent.BackColor);

            // One pixel is taken off each dimension so the one-pixel pen stroke stays inside the
            // client area.
            Rectangle bounds = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            using (GraphicsPath path = RoundedRect(bounds, Math.Max(4, unit / 2)))
            {
                using (SolidBrush brush = new SolidBrush(owner == null ? Color.White : owner.Surface))
                {
                    graphics.FillPath(brush, path);
                }
                Color border = hovered
                            ? (owner == null ? Color.SteelBlue : owner.Accent)
                            : (owner == null ? Color.Gainsboro : owner.Border);
                using (Pen pen = new Pen(border))
                {
                    graphics.DrawPath(pen, path);
                }
            }

            // With unit 9 the stripe is max(2, 3) = 3 pixels wide, running down the left edge
            // inside the one-pixel border.
            int stripeWidth = Math.Max(2, unit / 3);
            using (SolidBrush stripe = new SolidBrush(StripeColor()))
            {
                graphics.FillRectangle(stripe, new Rectangle(1, 1, stripeWidth, Math.Max(1, Height - 3)));
            }

            if (owner == null)
            {
                return;
            }

            List<Section> sections = BuildSections(record, notices, allowDelete, unit, owner);
            List<Placement> placements = new List<Placement>();
            LayoutSections(sections, unit, ContentWidth(), 0, placements);
            foreach (Placement placement in placements)
            {
                DrawPlacement(graphics, placement);
            }
        }

        /// <summary>
        /// Every placement is shifted by unit to account for the card padding. The cases are tried
        /// in order: notice box, badge, wrapped lines, then a single plain run.
        /// </summary>
        private void DrawPlacement(Graphics graphics, Placement placement)
        {
            int left = unit + placement.indentX;
            int top = unit + placement.top;

            if (placement.isBox)
            {
                Rectangle bounds = new Rectangle(left, top, placement.boxWidth, placement.boxHeight);
                using (GraphicsPath path = RoundedRect(bounds, Math.Max(3, unit / 2)))
                {
                    using (SolidBrush brush = new SolidBrush(placement.fillColor))
                    {
                        graphics.FillPath(brush, path);
                    }
                    using (Pen pen = new Pen(placement.borderColor))
                    {
                        graphics.DrawPath(pen, path);
                    }
                }

                for (int line = 0; line < placement.lines.Count; line++)
                {
                    string text = placement.lines[line];
                    // Notice text is inset by the box's padding, and each further line moves down
                    // by lineHeight.
                    int textLeft = left + placement.paddingX;
                    int textTop = top + placement.paddingY + line * placement.lineHeight;
                    TextRenderer.DrawText(
                                          graphics,
                                          text,
                                          placement.font,
                                          new Point(textLeft, textTop),
                                          placement.textColor,
                                          TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                }
                return;
            }

            if (placement.run != null && placement.run.isBadge)
            {
                Rectangle bounds = new Rectangle(left, top, placement.boxWidth, placement.boxHeight);
                using (GraphicsPath path = RoundedRect(bounds, Math.Max(3, unit / 2)))
                {
                    using (SolidBrush brush = new SolidBrush(placement.run.backColor))
                    {
                        graphics.FillPath(brush, path);
                    }
                    using (Pen pen = new Pen(placement.run.borderColor))
                    {
                        graphics.DrawPath(pen, path);
                    }
                }
                // Badge text is centered both ways within the same bounds as the rounded box drawn
                // above it.
                TextRenderer.DrawText(
                                      graphics,
                                      placement.run.Text,
                                      placement.font,
                                      bounds,
                                      placement.textColor,
                                      TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                return;
            }

            if (placement.lines != null)
            {
                for (int line = 0; line < placement.lines.Count; line++)
                {
                    TextRenderer.DrawText(
                                          graphics,
                                          placement.lines[line],
                                          placement.font,
                                          new Point(left, top + line * placement.lineHeight),
                                          placement.textColor,
                                          TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                }
                return;
            }

            TextRenderer.DrawText(
                                  graphics,
                                  placement.run == null ? string.Empty : placement.run.Text,
                                  placement.font,
                                  new Point(left, top),
                                  placement.textColor,
                                  TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// The secondary decision gives the error color. The primary decision gives the success
        /// color only when the card can be cleared. Every other case, including an empty decision,
        /// gives the accent color.
        /// </summary>
        private Color StripeColor()
        {
            if (owner == null)
            {
                return Color.SteelBlue;
            }

            if (decision == StringDecoder.GetString30())
            {
                return owner.Error;
            }

            if (decision == StringDecoder.GetString31() && canClear)
            {
                return owner.Success;
            }

            return owner.Accent;
        }

        private static GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            // Bounds no larger than the diameter get a plain rectangle instead. For example,
            // radius 4 gives diameter 8, and an 8-pixel-high box is drawn with square corners.
            int diameter = Math.Max(2, radius * 2);
            if (bounds.Width <= diameter || bounds.Height <= diameter)
            {
                path.AddRectangle(bounds);
                return path;
            }

            // The four quarter arcs run clockwise from the top-left corner. CloseFigure joins the
            // last arc back to the first.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Measures on a single line with no padding inside a very large box, so the text never
        /// wraps while it is measured. A null font gives width 0 and height 16.
        /// </summary>
        private static Size Measure(string text, Font font)
        {
            if (font == null)
            {
                return new Size(0, 16);
            }

            return TextRenderer.MeasureText(
                text == null ? string.Empty : text,
                font,
                new Size(10000, 10000),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        private static int TextWidth(string text, Font font)
        {
            return Measure(text, font).Width;
        }

        private static int LineHeight(Font font)
        {
            // The line height comes from a fixed sample string rather than the actual text, so all
            // lines in one font are equally tall. It is at least 1.
            return Math.Max(1, Measure(StringDecoder.GetString8(), font).Height);
        }

        private static int BadgeWidth(TextRun run, int scale)
        {
            // Adds horizontal padding of max(8, scale) plus 2 pixels for the border. With scale 9,
            // 30-pixel text gives 30 + 9 + 2 = 41.
            return TextWidth(run.Text, run.font) + Math.Max(8, scale) + 2;
        }

        private static int BadgeHeight(TextRun run, int scale)
        {
            // For example, with scale 9 and a 15-pixel line, the height is max(11, 15 + 4) = 19.
            return Math.Max(Math.Max(8, scale) + 2, LineHeight(run.font) + Math.Max(4, scale / 2));
        }

        /// <summary>
        /// Splits text into paragraphs at line breaks, then breaks each paragraph that is too wide
        /// into character chunks rather than at word boundaries. An empty paragraph yields an empty
        /// line, and the result always has at least one line.
        /// </summary>
        private static List<string> WrapText(string text, Font font, int maxWidth)
        {
            List<string> lines = new List<string>();
            if (text == null)
            {
                text = string.Empty;
            }

            if (font == null || maxWidth <= 0)
            {
                lines.Add(text);
                return lines;
            }

            // Once the first replacement is applied, any carriage return left is turned into a
            // line feed, so both kinds of break split paragraphs.
            string[] paragraphs = text.Replace(StringDecoder.GetString32(), StringDecoder.GetString33()).Replace('\r', '\n').Split('\n');
            for (int index = 0; index < paragraphs.Length; index++)
            {
                string paragraph = paragraphs[index];
                if (paragraph.Length == 0)
                {
                    lines.Add(string.Empty);
                    continue;
                }

                // Paragraphs that fit whole are added as they are and skip the per-chunk search.
                if (TextWidth(paragraph, font) <= maxWidth)
                {
                    lines.Add(paragraph);
                    continue;
                }

                int offset = 0;
                while (offset < paragraph.Length)
                {
                    int length = FitLength(paragraph, offset, font, maxWidth);
                    // Forcing at least one character keeps the offset advancing, so the loop
                    // always ends.
                    if (length <= 0)
                    {
                        length = 1;
                    }

                    lines.Add(paragraph.Substring(offset, length));
                    offset = offset + length;
                }
            }

            if (lines.Count == 0)
            {
                lines.Add(string.Empty);
            }

            return lines;
        }

        //
        // Наибольшее число знаков, способное вместиться в maxWidth пикселей — двоичным
        // поиском, без замера каждого отдельного символа. Суррогатная пара при этом
        // не расстаётся.
        //
        private static int FitLength(string text, int offset, Font font, int maxWidth)
        {
            int remaining = text.Length - offset;
            if (remaining <= 0)
            {
                return 0;
            }

            // A single remaining character is returned without being measured, even if it is wider
            // than maxWidth.
            if (remaining == 1)
            {
                return 1;
            }

            int low = 1;
            int high = remaining;
            // Because best starts at 1, at least one character is always returned. For example,
            // with 10 characters of which 6 fit, the middles tried are 5 (fits), 8 (too wide), 6
            // (fits) and 7 (too wide), giving 6.
            int best = 1;
            while (low <= high)
            {
                int middle = (low + high) / 2;
                int end = offset + middle;
                // When the cut would fall inside a surrogate pair, the whole pair is measured, and
                // if that does not fit, the cut inside it is passed over too. If every shorter
                // length is rejected, best stays 1, and the caller may then cut the pair after its
                // first half.
                bool insidePair = end < text.Length && char.IsHighSurrogate(text[end - 1]) && char.IsLowSurrogate(text[end]);
                if (insidePair)
                {
                    middle++;
                }

                if (TextWidth(text.Substring(offset, middle), font) <= maxWidth)
                {
                    best = middle;
                    low = middle + 1;
                }
                else
                {
                    // After a pair was measured, middle had been raised past the pair, so
                    // subtracting 2 drops both that length and the cut inside the pair.
                    high = insidePair ? middle - 2 : middle - 1;
                }
            }

            return best;
        }
    }
}
