/*
 * Finds Chinese standard codes such as GB/T numbers in free text and reduces them to one canonical
 * form, so a document's citations can be compared with other codes. Extract runs one compiled
 * pattern over the text and looks back up to 120 characters for a 《title》 just before each hit. It
 * returns one StandardMention per hit, with its position and repeat count. IsFutureVariant and
 * IsOlderVariant pass both codes through Canonical, then compare series, number, year and edition.
 * A small modal dialog separately asks the user for a code and an optional name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Fenlenix.OfficeNative
{
    /// <summary>
    /// Modal form that asks for a standard code and an optional name; it is created only through
    /// TryGet.
    /// </summary>
    internal sealed class LibraryEntryDialog : Form
    {
        private readonly TextBox _code = new TextBox();
        private readonly TextBox _name = new TextBox();
        private LibraryEntryDialog()
        {
            Text = "添加本地标准";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(430, 190);
            Font = new Font("Microsoft YaHei UI", 9F);
            Controls.Add(new Label { Text = "标准编号", Left = 18, Top = 18, AutoSize = true });
            _code.SetBounds(18, 42, 390, 28);
            Controls.Add(_code);
            Controls.Add(new Label { Text = "标准名称（可选）", Left = 18, Top = 82, AutoSize = true });
            _name.SetBounds(18, 106, 390, 28);
            Controls.Add(_name);
            var ok = new Button { Text = "添加", Left = 246, Top = 146, Width = 76, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Left = 332, Top = 146, Width = 76, DialogResult = DialogResult.Cancel };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }
        /// <summary>
        /// Shows the dialog over owner and disposes it afterwards. Cancelling, or leaving the code
        /// blank or whitespace, returns false with both outputs empty; otherwise both values come
        /// back trimmed, and the name may be empty.
        /// </summary>
        internal static bool TryGet(IWin32Window owner, out string code, out string name)
        {
            using (var dialog = new LibraryEntryDialog())
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK || String.IsNullOrWhiteSpace(dialog._code.Text))
                {
                    code = String.Empty;
                    name = String.Empty;
                    return false;
                }
                code = dialog._code.Text.Trim();
                name = dialog._name.Text.Trim();
                return true;
            }
        }
    }

    internal static class StandardParser
    {
        /// <summary>
        /// Pattern must stay declared below this array, because static field initialisers run in
        /// textual order and BuildPattern reads it.
        /// </summary>
        private static readonly string[] Prefixes = new string[]
        {
            "GB/Z","GB/T","GBZ/T","GBZ","GB","GBJ","AQ/T","AQ","YJ/T","YJ",
            "XF/T","XF","HG/T","HG","SH/T","SH","SY/T","SY","DL/T","DL",
            "NB/SH","NB/T","NB","MT/T","MT","JB/T","JB","GA/T","GA","QC/T","QC",
            "Q/B","QJ","JGJ/T","JGJ","CJJ/T","CJJ","CECS","JG/T","CJ/T","WS/T",
            "YY/T","YY","HJ/T","HJ","JTG/T","JTG","DBJ","TD/T","YD/T","NY/T","NY",
            "QB/T","QB","SN/T","YS/T","LY/T","FZ/T","SJ/T","YB/T","JT/T",
            "JC/T","CB/T","CB","SB/T","TB/T","SC/T","EJ/T","QX/T","MH/T","YC/T",
            "DZ/T","SL/T","SL","HB","JR/T","GH/T","GY/T","LS/T","CY/T","RB/T",
            "MZ/T","JC","JJG","JJF"
        };

        private static readonly Regex Pattern = BuildPattern();
        /// <summary>
        /// Captures a 《…》 title of 2 to 100 characters at the very end of the searched text,
        /// allowing trailing whitespace, \x07 characters and one opening parenthesis, so it fits
        /// text that ends right where a code begins.
        /// </summary>
        private static readonly Regex NamePattern = new Regex(
            @"《([^《》\r\n]{2,100})》[\s\x07]*[（(]?[\s\x07]*$",
            RegexOptions.Compiled);
        /// <summary>
        /// Finds a year edition such as "（2018年版" or ",2018年版" inside a captured title.
        /// </summary>
        private static readonly Regex EditionPattern = new Regex(
            @"(?:[（(]|[,，])\s*(?<edition>\d{4})\s*年版[）)]?",
            RegexOptions.Compiled);
        private static Regex BuildPattern()
        {
            var alternatives = new List<string>();
            // Sorting longest first makes the alternation try longer prefixes such as "GB/T"
            // before "GB"; the sort reorders the shared array in place.
            Array.Sort(Prefixes, (a, b) => b.Length.CompareTo(a.Length));
            // Spaced lets whitespace follow each character, so "G B / T" matches as well.
            foreach (string prefix in Prefixes) alternatives.Add(Spaced(prefix));
            // Besides the listed prefixes, this accepts TSG forms and DB codes with a 2 to 4 digit
            // region number, with or without "/T", as in "DB11/T".
            string prefixAlternation =
                @"(?:T\s*S\s*G\s*(?:Z\s*F\s*|D\s*|R\s*|G\s*)?|D\s*B\s*\d{2,4}\s*/\s*T\s*|D\s*B\s*\d{2}\s*|" +
                String.Join("|", alternatives.ToArray()) + @")";
            // Accepts a bare year "2014", or a year plus edition, "2014（2018年版）" or "2014，2018年版".
            string suffix =
                @"\d{4}(?:(?:\s*[（(]\s*|\s*[,，]\s*)\d{4}\s*年版\s*[）)]?)?";
            // The number may have one decimal part ("50016" or "3.5"), and the dash may be any of
            // several hyphen characters, so "GB/T 50016—2014" matches.
            string pattern =
                prefixAlternation + @"\d+(?:\s*\.\s*\d+)?\s*[-—–－﹣]\s*" + suffix;
            return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }
        private static string Spaced(string value)
        {
            var builder = new StringBuilder();
            foreach (char ch in value)
            {
                builder.Append(Regex.Escape(ch.ToString()));
                builder.Append(@"\s*");
            }
            return builder.ToString();
        }
        /// <summary>
        /// Removes all whitespace, maps dash variants to '-' and full-width parentheses to ASCII,
        /// upper-cases, then rewrites a trailing comma edition into parentheses. For example, "gb/t
        /// 50016—2014，2018年版" becomes "GB/T50016-2014(2018年版)". Null gives an empty string.
        /// </summary>
        internal static string Canonical(string value)
        {
            if (value == null) return String.Empty;
            string normalized = Regex.Replace(value, @"\s+", String.Empty)
                            .Replace('—', '-').Replace('–', '-').Replace('－', '-').Replace('﹣', '-')
                            .Replace('（', '(').Replace('）', ')')
                            .ToUpperInvariant();
            return Regex.Replace(normalized, @"[,，](\d{4})年版$", "($1年版)");
        }
        /// <summary>
        /// Splits a canonical code into its parts; the lazy series stops at the first digits that
        /// let the rest match, so "GB/T50016-2014" yields "GB/T", "50016" and "2014".
        /// </summary>
        private static readonly Regex ReferencePattern = new Regex(
            @"^(?<series>.+?)(?<number>\d+(?:\.\d+)?)-(?<year>\d{4})" +
            @"(?:(?:[（(]|[,，])\s*(?<edition>\d{4})年版[）)]?)?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// True when both codes parse, share series and number, and the requested year is later;
        /// editions are ignored. For example, GB/T50016-2024 against GB/T50016-2014 gives true, and
        /// any code that fails to parse gives false.
        /// </summary>
        internal static bool IsFutureVariant(string requestedCode, string matchedCode)
        {
            var req = ReferencePattern.Match(Canonical(requestedCode));
            var mat = ReferencePattern.Match(Canonical(matchedCode));
            if (!req.Success || !mat.Success) return false;
            string reqKey = req.Groups["series"].Value + req.Groups["number"].Value;
            string matKey = mat.Groups["series"].Value + mat.Groups["number"].Value;
            if (!String.Equals(reqKey, matKey, StringComparison.OrdinalIgnoreCase))
                return false;
            return Int32.Parse(req.Groups["year"].Value)
                 > Int32.Parse(mat.Groups["year"].Value);
        }
        // True when the catalog's latest edition is newer than the document's
        // citation, including older restart editions in the same publication
        // year (e.g. cited 2021年版, catalog's current record is 2024年版).
        internal static bool IsOlderVariant(string requestedCode, string matchedCode)
        {
            var req = ReferencePattern.Match(Canonical(requestedCode));
            var mat = ReferencePattern.Match(Canonical(matchedCode));
            if (!req.Success || !mat.Success) return false;
            string reqKey = req.Groups["series"].Value + req.Groups["number"].Value;
            string matKey = mat.Groups["series"].Value + mat.Groups["number"].Value;
            if (!String.Equals(reqKey, matKey, StringComparison.OrdinalIgnoreCase))
                return false;
            int reqYear = Int32.Parse(req.Groups["year"].Value);
            int matYear = Int32.Parse(mat.Groups["year"].Value);
            if (matYear > reqYear) return true;
            // A missing edition counts as 0. For requested "…-2014(2018年版)" and matched
            // "…-2014(2024年版)", 2024 > max(2014, 2018), so the result is true; a matched code
            // without an edition gives 0 and false.
            int reqEdition = req.Groups["edition"].Success
                ? Int32.Parse(req.Groups["edition"].Value) : 0;
            int matEdition = mat.Groups["edition"].Success
                ? Int32.Parse(mat.Groups["edition"].Value) : 0;
            return matYear == reqYear && matEdition > Math.Max(reqYear, reqEdition);
        }
        internal static List<StandardMention> Extract(string text)
        {
            var output = new List<StandardMention>();
            // Keyed by the exact matched text, ignoring case, so Occurrence is 0 on the first
            // appearance and counts up for each repeat; spellings spaced differently are counted
            // separately.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            string value = text ?? String.Empty;
            foreach (Match match in Pattern.Matches(value))
            {
                string raw = match.Value;
                int seen = counts.ContainsKey(raw) ? counts[raw] : 0;
                counts[raw] = seen + 1;
                // Takes up to 120 characters ending just before the match: at index 50 it is
                // characters 0–49, and at index 200 it is characters 80–199.
                string snippet = value.Substring(Math.Max(0, match.Index - 120), Math.Min(120, match.Index));
                var nameMatch = NamePattern.Match(snippet);
                int edition = 0;
                // The edition is searched only inside the title; with no title, the empty string
                // never matches.
                var editionMatch = EditionPattern.Match(nameMatch.Success ? nameMatch.Groups[1].Value : String.Empty);
                if (editionMatch.Success) edition = Int32.Parse(editionMatch.Groups["edition"].Value);
                string code = Canonical(match.Value);
                // A title edition is added only when the code has none of its own; if the code
                // does not fit ReferencePattern, the group is unsuccessful and the edition is
                // added as well.
                if (edition > 0 && !ReferencePattern.Match(code).Groups["edition"].Success)
                    code = Canonical(code + "(" + edition + "年版)");
                output.Add(new StandardMention
                {
                    Raw = match.Value,
                    Code = code,
                    Name = nameMatch.Success ? nameMatch.Groups[1].Value.Trim() : String.Empty,
                    Start = match.Index,
                    Length = match.Length,
                    Occurrence = seen
                });
            }
            return output;
        }
        /// <summary>
        /// Removes "dddd年版" editions first, then book-title marks, parentheses, whitespace, middle
        /// dots, commas and full stops; null gives an empty string.
        /// </summary>
        internal static string CleanName(string value)
        {
            string withoutEdition = Regex.Replace(value ?? String.Empty, @"\d{4}年版", String.Empty);
            return Regex.Replace(withoutEdition, @"[《》()（）\s·,，。]", String.Empty).Trim();
        }
    }
}
