/*
 * Indexes 12-column string rows by their first two columns, both raw and normalized, and resolves
 * names found in free text against that index. FindCitations scans text for name matches, gathers
 * the bracketed text after each one with ExtractParentheticals, filters with IsCitationName and
 * IsReferenceOnly, and passes name and detail to Resolve. Resolve gets candidate rows from
 * FindCandidates, and BuildResult picks one row and classifies it by comparing the years found in
 * the detail with the row's column 8. BuildIndex must run before any lookup, and records and
 * lookup hold the same row arrays. BuildDisplayText and ToRecord convert between QueryOptions and
 * row form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace App
{
    internal sealed class CitationIndex
    {
        /// <summary>
        /// Every accepted row, in input order. FindCandidates scans this list when no key lookup
        /// hits, so this order decides which row comes first.
        /// </summary>
        private readonly List<string[]> records = new List<string[]>();
        /// <summary>
        /// Each key maps to the rows that produced it. Keys compare by exact characters, so only
        /// the Normalize step can make differing spellings meet.
        /// </summary>
        private readonly Dictionary<string, List<string[]>> lookup = new Dictionary<string, List<string[]>>(StringComparer.Ordinal);

        public CitationIndex()
        {
        }

        /// <summary>
        /// Replaces any previous contents, and a null sequence leaves the index empty. Rows that
        /// are null or shorter than 12 columns are dropped, because other methods read columns up
        /// to index 11.
        /// </summary>
        internal void BuildIndex(IEnumerable<string[]> rows)
        {
            records.Clear();
            lookup.Clear();
            if (rows == null) return;
            foreach (string[] row in rows)
            {
                if (row == null || row.Length < 12) continue;
                records.Add(row);
                // Four candidate keys are built per row. The HashSet dedupes them, so a row whose
                // raw and normalized names are equal is added to that bucket only once rather than
                // up to four times.
                string[] keys = new string[]{row[0],row[1],Normalize(row[0]),Normalize(row[1])};
                foreach (string key in new HashSet<string>(keys))
                {
                    // Null or empty keys, such as a blank column 1, are not indexed.
                    if (string.IsNullOrEmpty(key)) continue;
                    List<string[]> bucket;
                    if (!lookup.TryGetValue(key, out bucket)) { bucket = new List<string[]>(); lookup[key] = bucket; }
                    bucket.Add(row);
                }
            }
        }
        /// <summary>
        /// Tries three lookups in order: the normalized name as a key, then the raw name as a key,
        /// then a linear scan of all records. A key hit returns the index's own bucket list, so
        /// callers must not modify it.
        /// </summary>
        private List<string[]> FindCandidates(string name)
        {
            string normalized = Normalize(name);
            List<string[]> found;
            if (lookup.TryGetValue(normalized, out found)) return found;
            if (lookup.TryGetValue(name ?? Localization.StringDecoder.GetString254(), out found)) return found;
            List<string[]> result = new List<string[]>();
            // The scan tests whether column 0 contains the normalized name, and whether column 1
            // and the normalized name contain each other in either direction. Matches keep
            // insertion order.
            foreach (string[] record in records)
                if (record[0].Contains(normalized) || (!string.IsNullOrEmpty(record[1]) && record[1].Contains(normalized)) || (!string.IsNullOrEmpty(record[1]) && normalized.Contains(record[1]))) result.Add(record);
            return result;
        }
        /// <summary>
        /// Applies the four strip patterns in a fixed order, each replacing its matches with the
        /// same decoded string, then trims. Later patterns see the output of earlier ones. Index
        /// keys and lookup keys match only because both go through this same method.
        /// </summary>
        internal static string Normalize(string text)
        {
            text = text ?? Localization.StringDecoder.GetString254();
            text = StripPattern1.Replace(text, Localization.StringDecoder.GetString254()); text = StripPattern2.Replace(text, Localization.StringDecoder.GetString254()); text = StripPattern3.Replace(text, Localization.StringDecoder.GetString254()); text = StripPattern4.Replace(text, Localization.StringDecoder.GetString254());
            return text.Trim();
        }
        /// <summary>
        /// Compiled once per type and shared by all instances.
        /// </summary>
        private static readonly Regex NamePattern1 = new Regex(Localization.StringDecoder.GetString380());
        private static readonly Regex NamePattern2 = new Regex(Localization.StringDecoder.GetString381());
        private static readonly Regex ExcludedNamePattern = new Regex(Localization.StringDecoder.GetString382());
        private static readonly Regex YearPattern = new Regex(Localization.StringDecoder.GetString383());
        /// <summary>
        /// A name counts as a citation when either positive pattern matches and the exclusion
        /// pattern does not.
        /// </summary>
        private static bool IsCitationName(string name)
        {
            return (NamePattern1.IsMatch(name) || NamePattern2.IsMatch(name)) && !ExcludedNamePattern.IsMatch(name);
        }
        /// <summary>
        /// Builds the effective text from column 6 when the three-group pattern matches. Groups 2
        /// and 3 go through int.Parse, which drops leading zeros, so "05" is rendered as 5.
        /// Otherwise column 8 plus a suffix is used, and when neither applies the brackets are
        /// omitted.
        /// </summary>
        private string DescribeRecord(string[] record)
        {
            string effective = Localization.StringDecoder.GetString254();
            Match match = Regex.Match(record[6] ?? Localization.StringDecoder.GetString254(), Localization.StringDecoder.GetString327());
            if (match.Success) effective = match.Groups[1].Value + Localization.StringDecoder.GetString328() + int.Parse(match.Groups[2].Value) + Localization.StringDecoder.GetString322() + int.Parse(match.Groups[3].Value) + Localization.StringDecoder.GetString324();
            else if (!string.IsNullOrEmpty(record[8])) effective = record[8] + Localization.StringDecoder.GetString328();
            return Localization.StringDecoder.GetString329() + record[0] + Localization.StringDecoder.GetString330() + (effective.Length > 0 ? (Localization.StringDecoder.GetString109() + effective + Localization.StringDecoder.GetString110()) : Localization.StringDecoder.GetString254());
        }
        internal QueryOptions Resolve(string name, string detail) { return this.BuildResult(name, detail, this.FindCandidates(name)); }
        /// <summary>
        /// A null or empty candidate list falls back to the index. Any other list is used as given,
        /// bypassing the index.
        /// </summary>
        internal QueryOptions ResolveFrom(string name, string detail, List<string[]> candidates)
        {
            if (candidates == null || candidates.Count <= 0) return this.Resolve(name, detail);
            return this.BuildResult(name, detail, candidates);
        }
        internal QueryOptions BuildResult(string name, string detail, List<string[]> candidates)
        {
            // With no candidates, the result has no Row. Display code then falls back
            // to Id and Label.
            if (candidates == null || candidates.Count == 0) return new QueryOptions { Id=name,Label=detail,Kind=Localization.StringDecoder.GetString331(),Detail=Localization.StringDecoder.GetString332(),PlainText=FormatPlain(name,detail) };
            // Rows whose column 9 equals this status value are preferred, and the first such row
            // is chosen. If none exists, the first candidate overall is chosen.
            List<string[]> current = new List<string[]>();
            foreach (string[] record in candidates) if (record[9] == Localization.StringDecoder.GetString312()) current.Add(record);
            string[] chosen = current.Count > 0 ? current[0] : candidates[0];
            // TryParse leaves 0 when column 8 is missing or not numeric, so any cited year then
            // counts as at or after the revision.
            int revisionYear = 0; int.TryParse(chosen[8] ?? Localization.StringDecoder.GetString284(), out revisionYear);
            string description = this.DescribeRecord(chosen);
            // Rows with either of these status values return at once, before any year logic and
            // without PlainText. ToRecord rows always land here.
            if (chosen[9] == Localization.StringDecoder.GetString6() || chosen[9] == Localization.StringDecoder.GetString119()) return new QueryOptions { Id=name,Label=detail,Kind=Localization.StringDecoder.GetString119(),Detail=Localization.StringDecoder.GetString333(),Row=chosen };
            // Applies only when no candidate has the preferred status.
            if (current.Count == 0 && chosen[9] == Localization.StringDecoder.GetString334()) return new QueryOptions { Id=name,Label=detail,Kind=Localization.StringDecoder.GetString334(),Detail=Localization.StringDecoder.GetString335(),Row=chosen,PlainText=FormatPlain(name,detail) };
            // With no detail there are no years to compare, so the kind follows from the row
            // statuses alone.
            if (string.IsNullOrEmpty(detail))
            {
                if (current.Count > 0) return new QueryOptions { Id=name,Label=detail,Kind=Localization.StringDecoder.GetString312(),Detail=Localization.StringDecoder.GetString336()+description,Row=chosen,PlainText=FormatPlain(name,detail) };
                // The status is tested on each candidate, but the result's Row is still the chosen
                // row, not the candidate that matched.
                foreach (string[] candidate in candidates) if (candidate[9] == Localization.StringDecoder.GetString334()) return new QueryOptions { Id=name,Label=detail,Kind=Localization.StringDecoder.GetString334(),Detail=Localization.StringDecoder.GetString335(),Row=chosen,PlainText=FormatPlain(name,detail) };
                return new QueryOptions { Id=name,Label=detail,Kind=Localization.StringDecoder.GetString337(),Detail=Localization.StringDecoder.GetString338()+description,Row=chosen,PlainText=FormatPlain(name,detail) };
            }
            // citedYear ends as the largest year found in the detail. hasYear records whether any
            // year was seen at all.
            int citedYear = 0; bool hasYear = false;
            foreach (Match yearMatch in YearPattern.Matches(detail))
            {
                int year = int.Parse(yearMatch.Value); if (year > citedYear) citedYear = year; hasYear = true;
            }
            // Through ref, this can raise citedYear and set hasYear from the amendment tables. It
            // returns how many amendment numbers it could not map to a year.
            int unknownCount = this.CountAmendments(detail, ref citedYear, ref hasYear);
            if (hasYear)
            {
                // Example: with a revision year of 2015 and detail years 2010 and 2018, citedYear
                // is 2018, which is at least 2015, so this branch returns. With only 2010, the
                // result depends on unknownCount.
                if (citedYear >= revisionYear) { return new QueryOptions { Id=name,Label=detail,Kind=Localization.StringDecoder.GetString312(),Detail=Localization.StringDecoder.GetString339()+description,Row=chosen,PlainText=FormatPlain(name,detail) }; }
                // The citation is older than the revision and some amendments are unmapped, so
                // both years and the unknown count go into Detail.
                if (unknownCount > 0) return new QueryOptions { Id=name,Label=detail,Kind=Localization.StringDecoder.GetString119(),Detail=Localization.StringDecoder.GetString340()+citedYear+Localization.StringDecoder.GetString341()+revisionYear+Localization.StringDecoder.GetString342()+unknownCount+Localization.StringDecoder.GetString343()+description,Row=chosen,PlainText=FormatPlain(name,detail) };
                return new QueryOptions { Id=name,Label=detail,Kind=Localization.StringDecoder.GetString337(),Detail=Localization.StringDecoder.GetString344()+citedYear+Localization.StringDecoder.GetString345()+description,Row=chosen,PlainText=FormatPlain(name,detail) };
            }
            else
            {
                // No year could be found, but unmapped amendment numbers were present.
                if (unknownCount > 0) return new QueryOptions { Id=name,Label=detail,Kind=Localization.StringDecoder.GetString119(),Detail=Localization.StringDecoder.GetString346()+description,Row=chosen,PlainText=FormatPlain(name,detail) };
                return new QueryOptions { Id=name,Label=detail,Kind=Localization.StringDecoder.GetString312(),Detail=Localization.StringDecoder.GetString336()+description,Row=chosen,PlainText=FormatPlain(name,detail) };
            }
        }
        /// <summary>
        /// Uses the same framing strings as DescribeRecord, with the raw detail placed in the
        /// brackets when it is present.
        /// </summary>
        private static string FormatPlain(string name, string detail)
        {
            return Localization.StringDecoder.GetString329() + name + Localization.StringDecoder.GetString330() + (string.IsNullOrEmpty(detail) ? Localization.StringDecoder.GetString254() : (Localization.StringDecoder.GetString109() + detail + Localization.StringDecoder.GetString110()));
        }
        /// <summary>
        /// Each table maps the integer captured by its matching pattern in CountAmendments to a
        /// year, which can raise the cited year.
        /// </summary>
        private static readonly Dictionary<int, int> AmendmentYears1 = new Dictionary<int, int> { {4,2013},{6,2008},{13,2014},{24,2018},{28,1994},{29,2019},{48,2016},{52,2011},{60,2001},{65,2007},{69,2007},{70,2002},{73,2012},{81,2021},{88,2021} };
        private static readonly Dictionary<int, int> AmendmentYears2 = new Dictionary<int, int> { {239,1998},{253,1998},{279,2000},{293,2000},{344,2002},{352,2002},{373,2003},{375,2003},{393,2003},{397,2004},{406,2004},{445,2005},{449,2005},{466,2006},{493,2007},{549,2009},{583,2010},{586,2010},{588,2011},{591,2011},{645,2013},{653,2014},{666,2016},{682,2017},{687,2017},{703,2018},{708,2019},{714,2019} };
        private static readonly Dictionary<int, int> AmendmentYears3 = new Dictionary<int, int> { {3,2006},{16,2008},{40,2011},{44,2012},{55,2012},{63,2013},{79,2015},{80,2015},{88,2016} };
        private static readonly Dictionary<int, int> AmendmentYears4 = new Dictionary<int, int> { {2,2019} };
        private static readonly Dictionary<int, int> AmendmentYears5 = new Dictionary<int, int> { {6,1990},{61,2001} };
        private static readonly Dictionary<int, int> AmendmentYears6 = new Dictionary<int, int> { {51,2020} };
        /// <summary>
        /// Runs six pattern and table pairs over the same text. Each pair can only raise
        /// latestYear, and the unknown counts from all pairs are added together.
        /// </summary>
        private int CountAmendments(string text, ref int latestYear, ref bool found)
        {
            int unknown = 0;
            unknown += this.CountUnmatched(text, new Regex(Localization.StringDecoder.GetString347()), AmendmentYears1, ref latestYear, ref found);
            unknown += this.CountUnmatched(text, new Regex(Localization.StringDecoder.GetString348()), AmendmentYears2, ref latestYear, ref found);
            Regex pattern = new Regex(Localization.StringDecoder.GetString349());
            unknown += this.CountUnmatched(text, pattern, AmendmentYears3, ref latestYear, ref found);
            // The third pattern is used twice. CountUnmatched checks the pattern's own group 1,
            // and this loop looks for a follow-up number after each match in the same table. A
            // single match can therefore add up to two unknowns.
            foreach (Match match in pattern.Matches(text))
            {
                // rest runs to the end of the text. Unless the follow pattern is anchored, its
                // match can come from well past this match.
                string rest = text.Substring(match.Index + match.Length);
                Match follow = Regex.Match(rest, Localization.StringDecoder.GetString350()); if (!follow.Success) continue;
                // A follow-up group that fails to parse counts as unknown here, whereas
                // CountUnmatched skips such matches.
                int number; int year; if (int.TryParse(follow.Groups[1].Value, out number) && AmendmentYears3.TryGetValue(number, out year)) { latestYear = Math.Max(latestYear, year); found = true; }
                else unknown++;
            }
            unknown += this.CountUnmatched(text, new Regex(Localization.StringDecoder.GetString351()), AmendmentYears4, ref latestYear, ref found);
            unknown += this.CountUnmatched(text, new Regex(Localization.StringDecoder.GetString352()), AmendmentYears5, ref latestYear, ref found);
            unknown += this.CountUnmatched(text, new Regex(Localization.StringDecoder.GetString353()), AmendmentYears6, ref latestYear, ref found);
            return unknown;
        }
        /// <summary>
        /// A match whose group 1 does not parse as an int is ignored entirely. A parsed number
        /// found in the table raises latestYear when larger and sets found. Any other parsed number
        /// adds one to the returned count.
        /// </summary>
        private int CountUnmatched(string text, Regex pattern, Dictionary<int, int> table, ref int latestYear, ref bool found)
        {
            int unknown = 0;
            foreach (Match match in pattern.Matches(text))
            {
                int number;
                if (!int.TryParse(match.Groups[1].Value, out number)) continue;
                int year;
                if (table.TryGetValue(number, out year)) { if (year > latestYear) latestYear = year; found = true; }
                else unknown++;
            }
            return unknown;
        }
        /// <summary>
        /// Returns one result per match that passes both filters, in text order, with each result's
        /// position filled in.
        /// </summary>
        internal List<QueryOptions> FindCitations(string text)
        {
            List<QueryOptions> results = new List<QueryOptions>();
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            Regex pattern = new Regex(Localization.StringDecoder.GetString354());
            foreach (Match match in pattern.Matches(text ?? Localization.StringDecoder.GetString254()))
            {
                string name = match.Groups[1].Value;
                // Counting happens before filtering, so Occurrence also counts earlier identical
                // matches that were filtered out. Three equal matches get 0, 1 and 2.
                int occurrence; counts.TryGetValue(match.Value, out occurrence); counts[match.Value] = occurrence + 1;
                // The detail is taken only from the text after this match's end.
                string rest = (text ?? Localization.StringDecoder.GetString254()).Substring(match.Index + match.Length);
                string detail = ExtractParentheticals(rest);
                if (IsCitationName(name) && !IsReferenceOnly(detail))
                {
                    QueryOptions result = this.Resolve(name, detail);
                    // Occurrence counts earlier identical matches, so with MatchLength a
                    // caller can locate the exact instance in the text.
                    result.MatchText = match.Value; result.Position = match.Index; result.MatchLength = match.Length; result.Occurrence = occurrence;
                    results.Add(result);
                }
            }
            return results;
        }
        /// <summary>
        /// Collects consecutive bracket groups, in ASCII or full-width form and mixable, that
        /// follow the start of text. Before each group, the length of the skip pattern's first
        /// match is added to pos. "(a)(b)" yields "a" and "b". "(a(b))" yields "a(b)", because only
        /// a return to depth zero closes a group.
        /// </summary>
        internal static string ExtractParentheticals(string text)
        {
            List<string> parts = new List<string>(); int pos = 0;
            // These caps limit the work done on long input.
            while (pos < text.Length && pos < 2000)
            {
                int start = pos + Regex.Match(text.Substring(pos), Localization.StringDecoder.GetString355()).Length;
                if (start >= text.Length || (text[start] != '(' && text[start] != '（')) break;
                int depth = 0; int end = start;
                for (; end < text.Length && end - start < 1000; end++)
                {
                    // '《' ends the scan while depth is above zero, and the check below then
                    // discards the group.
                    char ch = text[end]; if (ch == '《') break;
                    if (ch == '(' || ch == '（') depth++;
                    if (ch == ')' || ch == '）') { depth--; if (depth == 0) break; }
                }
                // An unbalanced group, or one with no closing bracket before the end or the
                // 1000-character cap, stops collection and keeps only the earlier groups.
                if (depth != 0 || end >= text.Length) break;
                // Keeps the inner text without the outer brackets and moves past the closing
                // bracket.
                parts.Add(text.Substring(start + 1, end - start - 1)); pos = end + 1;
            }
            return string.Join(Localization.StringDecoder.GetString356(), parts.ToArray());
        }
        /// <summary>
        /// The title comes from column 0, or from Id when there is no row. For full rows, the note
        /// comes from column 11.
        /// </summary>
        internal static string BuildDisplayText(QueryOptions option)
        {
            string[] record = option.Row;
            List<string> parts = new List<string>();
            string title = (record != null && record.Length > 0 && !string.IsNullOrEmpty(record[0])) ? record[0] : option.Id; title = (title ?? Localization.StringDecoder.GetString254()).Trim();
            string note = (record != null && record.Length >= 12) ? (record[11] ?? Localization.StringDecoder.GetString254()).Trim() : Localization.StringDecoder.GetString254();
            // When the note passes both checks, its first and last characters are dropped.
            if (Regex.IsMatch(note, Localization.StringDecoder.GetString357()) && Regex.IsMatch(note, Localization.StringDecoder.GetString358())) note = note.Substring(1, note.Length - 2).Trim();
            // A note that passes these two checks is rewritten and returned with the title alone,
            // ignoring the other columns.
            if (Regex.IsMatch(note, Localization.StringDecoder.GetString359()) && Regex.IsMatch(note, Localization.StringDecoder.GetString360()))
            {
                note = Regex.Replace(note, Localization.StringDecoder.GetString361(), Localization.StringDecoder.GetString234()); note = Regex.Replace(note, Localization.StringDecoder.GetString362(), Localization.StringDecoder.GetString363());
                return Localization.StringDecoder.GetString329() + title + Localization.StringDecoder.GetString364() + note + Localization.StringDecoder.GetString110();
            }
            // Otherwise the bracketed parts come from columns 10, 6, 8 and 7, in that order.
            if (record != null && record.Length >= 12)
            {
                if (!string.IsNullOrEmpty(record[10])) parts.Add(record[10]);
                if (!string.IsNullOrEmpty(record[6])) parts.Add(record[6] + Localization.StringDecoder.GetString365());
                // Column 8 is skipped when column 6 already begins with the same text, so it is
                // not shown twice.
                if (!string.IsNullOrEmpty(record[8]) && !(record[6] ?? Localization.StringDecoder.GetString254()).StartsWith(record[8])) parts.Add(record[8] + Localization.StringDecoder.GetString366());
                if (!string.IsNullOrEmpty(record[7])) parts.Add(Localization.StringDecoder.GetString367() + record[7] + Localization.StringDecoder.GetString368());
            }
            else if (!string.IsNullOrEmpty(option.Label)) parts.Add(option.Label);
            return Localization.StringDecoder.GetString329() + title + Localization.StringDecoder.GetString330() + (parts.Count > 0 ? (Localization.StringDecoder.GetString109() + string.Join(Localization.StringDecoder.GetString93(), parts.ToArray()) + Localization.StringDecoder.GetString110()) : Localization.StringDecoder.GetString254());
        }
        /// <summary>
        /// Turns a QueryOptions into a 12-column row that BuildIndex will accept. Id fills columns
        /// 0 and 1, and the label becomes column 11. Column 9 gets the status that makes
        /// BuildResult return early.
        /// </summary>
        internal static string[] ToRecord(QueryOptions option)
        {
            string detail = option.Label ?? Localization.StringDecoder.GetString254();
            string[] record = new string[]{option.Id,option.Id,Localization.StringDecoder.GetString172(),Localization.StringDecoder.GetString254(),Localization.StringDecoder.GetString254(),Localization.StringDecoder.GetString254(),Localization.StringDecoder.GetString254(),Localization.StringDecoder.GetString254(),Localization.StringDecoder.GetString254(),Localization.StringDecoder.GetString6(),Localization.StringDecoder.GetString254(),detail};
            // Only the last number match is kept, in column 10.
            MatchCollection numbers = Regex.Matches(detail, Localization.StringDecoder.GetString369()); if (numbers.Count > 0) record[10] = numbers[numbers.Count - 1].Value;
            if (detail.Contains(Localization.StringDecoder.GetString370())) { record[2] = Localization.StringDecoder.GetString371(); record[3] = Localization.StringDecoder.GetString372(); }
            foreach (Match match in Regex.Matches(detail, Localization.StringDecoder.GetString373()))
            {
                // Groups 2 and 3 are left-padded to two digits, so "3" becomes "03".
                string date = match.Groups[1].Value + Localization.StringDecoder.GetString323() + match.Groups[2].Value.PadLeft(2, '0') + Localization.StringDecoder.GetString323() + match.Groups[3].Value.PadLeft(2, '0');
                string kind = match.Groups[4].Value;
                // Group 4 selects the target: column 6 or 7 gets the full date, and column 8 gets
                // only group 1. A later match of the same kind overwrites an earlier one.
                if (kind == Localization.StringDecoder.GetString365() || kind == Localization.StringDecoder.GetString374()) record[6] = date;
                if (kind == Localization.StringDecoder.GetString375() || kind == Localization.StringDecoder.GetString376()) record[7] = date;
                if (kind == Localization.StringDecoder.GetString377() || kind == Localization.StringDecoder.GetString378()) record[8] = match.Groups[1].Value;
            }
            return record;
        }
        private static readonly Regex StripPattern1 = new Regex(Localization.StringDecoder.GetString384());
        private static readonly Regex StripPattern2 = new Regex(Localization.StringDecoder.GetString385());
        private static readonly Regex StripPattern3 = new Regex(Localization.StringDecoder.GetString386());
        private static readonly Regex StripPattern4 = new Regex(Localization.StringDecoder.GetString387());
        /// <summary>
        /// An empty detail is never reference-only, so names without brackets still resolve. The
        /// detail is trimmed before matching.
        /// </summary>
        private static bool IsReferenceOnly(string detail)
        {
            if (string.IsNullOrEmpty(detail)) return false;
            return Regex.IsMatch(detail.Trim(), Localization.StringDecoder.GetString379());
        }
    }
}
