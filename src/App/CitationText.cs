/*
 * Finds references to known documents in plain text, turns each into a normalized code, and
 * reports where each one sits as a character index and as a line and column. FindCitations drives
 * the scan: it runs CitationPattern over the text, passes each hit through Normalize and Parse to
 * build a key, can absorb an amendment or year written just after the hit, drops hits that are
 * part of a larger word, and counts repeats under several keys. AdvancePosition turns character
 * offsets into line and column, and can treat form feeds as line breaks using the flags that
 * ReadChangedPageBreaks reads from a zipped XML package. The comparison helpers (IsLaterYear,
 * IsLaterRevision, IsSupersededBy, IsSameNameDifferentVariant) all go through Parse, so they
 * accept the same loose spellings. All tables and regexes are static and are built once at type
 * initialization, in field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Localization;
using Microsoft.Win32;

namespace App
{
    /// <summary>
    /// Has no instance state; every member is static, and the lookup tables below are read-only
    /// after type initialization, so the methods can be called from anywhere without setup.
    /// </summary>
    internal static class CitationText
    {
        /// <summary>
        /// Document names that CitationPattern can recognize. BuildCitationPattern sorts this array
        /// in place by length, so after type initialization its order is longest first, not the
        /// order written here.
        /// </summary>
        private static readonly string[] KnownDocuments = new string[]
        {
            StringDecoder.GetString827(), StringDecoder.GetString828(), StringDecoder.GetString829(), StringDecoder.GetString830(),
            StringDecoder.GetString831(), StringDecoder.GetString832(), StringDecoder.GetString833(), StringDecoder.GetString834(),
            StringDecoder.GetString835(), StringDecoder.GetString836(), StringDecoder.GetString837(), StringDecoder.GetString838(),
            StringDecoder.GetString839(), StringDecoder.GetString840(), StringDecoder.GetString841(), StringDecoder.GetString842(),
            StringDecoder.GetString843(), StringDecoder.GetString844(), StringDecoder.GetString845(), StringDecoder.GetString846(),
            StringDecoder.GetString847(), StringDecoder.GetString848(), StringDecoder.GetString849(), StringDecoder.GetString850(),
            StringDecoder.GetString851(), StringDecoder.GetString852(), StringDecoder.GetString853(), StringDecoder.GetString854(),
            StringDecoder.GetString855(), StringDecoder.GetString856(), StringDecoder.GetString857(), StringDecoder.GetString858(),
            StringDecoder.GetString859(), StringDecoder.GetString860(), StringDecoder.GetString861(), StringDecoder.GetString862(),
            StringDecoder.GetString863(), StringDecoder.GetString864(), StringDecoder.GetString865(), StringDecoder.GetString866(),
            StringDecoder.GetString867(), StringDecoder.GetString868(), StringDecoder.GetString869(), StringDecoder.GetString870(),
            StringDecoder.GetString871(), StringDecoder.GetString872(), StringDecoder.GetString873(), StringDecoder.GetString874(),
            StringDecoder.GetString875(), StringDecoder.GetString876(), StringDecoder.GetString877(), StringDecoder.GetString878(),
            StringDecoder.GetString879(), StringDecoder.GetString880(), StringDecoder.GetString881(), StringDecoder.GetString882(),
            StringDecoder.GetString883(), StringDecoder.GetString884(), StringDecoder.GetString885(), StringDecoder.GetString886(),
            StringDecoder.GetString887(), StringDecoder.GetString888(), StringDecoder.GetString889(), StringDecoder.GetString890(),
            StringDecoder.GetString891(), StringDecoder.GetString892(), StringDecoder.GetString893(), StringDecoder.GetString894(),
            StringDecoder.GetString895(), StringDecoder.GetString896(), StringDecoder.GetString897(), StringDecoder.GetString898(),
            StringDecoder.GetString899(), StringDecoder.GetString900(), StringDecoder.GetString901(), StringDecoder.GetString902(),
            StringDecoder.GetString903(), StringDecoder.GetString904(), StringDecoder.GetString905(), StringDecoder.GetString906(),
            StringDecoder.GetString907(), StringDecoder.GetString908(), StringDecoder.GetString909(), StringDecoder.GetString910(),
            StringDecoder.GetString911(), StringDecoder.GetString912(), StringDecoder.GetString913(), StringDecoder.GetString914(),
            StringDecoder.GetString915(), StringDecoder.GetString916(), StringDecoder.GetString917(), StringDecoder.GetString918(),
            StringDecoder.GetString919(), StringDecoder.GetString920(), StringDecoder.GetString921(), StringDecoder.GetString922(),
            StringDecoder.GetString923(), StringDecoder.GetString924(), StringDecoder.GetString925(), StringDecoder.GetString926(),
            StringDecoder.GetString927(), StringDecoder.GetString928(), StringDecoder.GetString929(), StringDecoder.GetString930(),
            StringDecoder.GetString931(), StringDecoder.GetString932(), StringDecoder.GetString933(), StringDecoder.GetString934(),
            StringDecoder.GetString935(), StringDecoder.GetString936(), StringDecoder.GetString937(), StringDecoder.GetString938(),
            StringDecoder.GetString939(), StringDecoder.GetString940(), StringDecoder.GetString941(), StringDecoder.GetString942(),
            StringDecoder.GetString943(), StringDecoder.GetString944(), StringDecoder.GetString945(), StringDecoder.GetString946(),
            StringDecoder.GetString947(), StringDecoder.GetString948(), StringDecoder.GetString949(), StringDecoder.GetString950(),
            StringDecoder.GetString951(), StringDecoder.GetString952(), StringDecoder.GetString953(), StringDecoder.GetString954(),
            StringDecoder.GetString955(), StringDecoder.GetString956(), StringDecoder.GetString957(), StringDecoder.GetString958(),
            StringDecoder.GetString959(), StringDecoder.GetString960(), StringDecoder.GetString961()
        };

        /// <summary>
        /// Maps an alternative leading name to the canonical one that Normalize substitutes. Keys
        /// compare case-insensitively. Each key and each value is also an entry of KnownDocuments,
        /// so CitationPattern can match text that starts with either form. A duplicate key would
        /// make this initializer throw and fail type initialization.
        /// </summary>
        private static readonly Dictionary<string, string> PrefixAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {StringDecoder.GetString912(), StringDecoder.GetString828()}, {StringDecoder.GetString913(), StringDecoder.GetString833()},
            {StringDecoder.GetString914(), StringDecoder.GetString835()}, {StringDecoder.GetString915(), StringDecoder.GetString837()},
            {StringDecoder.GetString916(), StringDecoder.GetString839()}, {StringDecoder.GetString917(), StringDecoder.GetString841()},
            {StringDecoder.GetString918(), StringDecoder.GetString843()}, {StringDecoder.GetString919(), StringDecoder.GetString845()},
            {StringDecoder.GetString920(), StringDecoder.GetString848()}, {StringDecoder.GetString921(), StringDecoder.GetString850()},
            {StringDecoder.GetString922(), StringDecoder.GetString852()}, {StringDecoder.GetString923(), StringDecoder.GetString854()},
            {StringDecoder.GetString924(), StringDecoder.GetString856()}, {StringDecoder.GetString925(), StringDecoder.GetString860()},
            {StringDecoder.GetString926(), StringDecoder.GetString862()}, {StringDecoder.GetString927(), StringDecoder.GetString865()},
            {StringDecoder.GetString928(), StringDecoder.GetString866()}, {StringDecoder.GetString929(), StringDecoder.GetString867()},
            {StringDecoder.GetString930(), StringDecoder.GetString868()}, {StringDecoder.GetString931(), StringDecoder.GetString870()},
            {StringDecoder.GetString932(), StringDecoder.GetString872()}, {StringDecoder.GetString933(), StringDecoder.GetString875()},
            {StringDecoder.GetString934(), StringDecoder.GetString876()}, {StringDecoder.GetString935(), StringDecoder.GetString877()},
            {StringDecoder.GetString936(), StringDecoder.GetString879()}, {StringDecoder.GetString937(), StringDecoder.GetString881()},
            {StringDecoder.GetString938(), StringDecoder.GetString882()}, {StringDecoder.GetString939(), StringDecoder.GetString883()},
            {StringDecoder.GetString940(), StringDecoder.GetString884()}, {StringDecoder.GetString941(), StringDecoder.GetString885()},
            {StringDecoder.GetString942(), StringDecoder.GetString886()}, {StringDecoder.GetString943(), StringDecoder.GetString887()},
            {StringDecoder.GetString944(), StringDecoder.GetString888()}, {StringDecoder.GetString945(), StringDecoder.GetString889()},
            {StringDecoder.GetString946(), StringDecoder.GetString891()}, {StringDecoder.GetString947(), StringDecoder.GetString892()},
            {StringDecoder.GetString948(), StringDecoder.GetString893()}, {StringDecoder.GetString949(), StringDecoder.GetString894()},
            {StringDecoder.GetString950(), StringDecoder.GetString895()}, {StringDecoder.GetString951(), StringDecoder.GetString896()},
            {StringDecoder.GetString952(), StringDecoder.GetString897()}, {StringDecoder.GetString953(), StringDecoder.GetString898()},
            {StringDecoder.GetString954(), StringDecoder.GetString899()}, {StringDecoder.GetString955(), StringDecoder.GetString902()},
            {StringDecoder.GetString956(), StringDecoder.GetString903()}, {StringDecoder.GetString957(), StringDecoder.GetString904()},
            {StringDecoder.GetString958(), StringDecoder.GetString905()}, {StringDecoder.GetString959(), StringDecoder.GetString906()},
            {StringDecoder.GetString960(), StringDecoder.GetString907()}, {StringDecoder.GetString961(), StringDecoder.GetString908()}
        };

        /// <summary>
        /// Static fields initialize in textual order, so KnownDocuments and PrefixAliases are ready
        /// before this call. BuildCitationPattern must not use SortedPrefixes, which is still null
        /// at this point.
        /// </summary>
        private static readonly Regex CitationPattern = BuildCitationPattern();
        private static readonly Regex HeadingPattern = new Regex(StringDecoder.GetString962(), RegexOptions.Compiled);
        private static readonly Regex HeadingYearPattern = new Regex(StringDecoder.GetString963(), RegexOptions.Compiled);
        private static readonly Regex AmendmentPattern = new Regex(StringDecoder.GetString964(), RegexOptions.Compiled);
        private static readonly Regex ParsePattern = new Regex(StringDecoder.GetString965(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Built last because it reads PrefixAliases; Normalize and GetPrefix depend on it, so
        /// neither may run during the initializers above.
        /// </summary>
        private static readonly string[] SortedPrefixes = BuildSortedPrefixes();

        private static Regex BuildCitationPattern()
        {
            List<string> parts = new List<string>();
            string[] documents = KnownDocuments;
            // documents refers to the same array as KnownDocuments, so this sort reorders the
            // static field itself and the loop below sees the sorted order. The comparer puts
            // longer names first; names of equal length keep no guaranteed order.
            Array.Sort(documents, delegate(string left, string right)
            {
                return right.Length.CompareTo(left.Length);
            });
            // Longer names come first in the alternation because a .NET regex tries alternatives
            // from left to right and takes the first that fits; a short name that is the start of
            // a longer one would otherwise end the match early.
            foreach (string name in KnownDocuments)
            {
                parts.Add(ToFlexiblePattern(name));
            }
            string separator = StringDecoder.GetString766();
            string inner = StringDecoder.GetString767();
            // Joins the per-name patterns into one alternation and appends the fixed parts that
            // follow a name; the separator and inner fragments are reused in several places.
            string head = StringDecoder.GetString768() + string.Join(StringDecoder.GetString89(), parts.ToArray()) + StringDecoder.GetString769()
                + separator + StringDecoder.GetString770() + separator + StringDecoder.GetString771()
                + separator + StringDecoder.GetString772() + inner + separator + StringDecoder.GetString773()
                + separator + StringDecoder.GetString774() + separator + StringDecoder.GetString89()
                + separator + StringDecoder.GetString775() + separator + StringDecoder.GetString776()
                + separator + StringDecoder.GetString777() + separator + StringDecoder.GetString778()
                + separator + StringDecoder.GetString779();
            // Case-insensitive and compiled, so it is built once and reused for every scan.
            return new Regex(head, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }

        /// <summary>
        /// Escapes each character of the name separately so regex metacharacters in a name match
        /// literally, and appends the same fragment after every character, so the result is longer
        /// than the name by one fragment per character.
        /// </summary>
        private static string ToFlexiblePattern(string name)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char c in name)
            {
                builder.Append(Regex.Escape(c.ToString()));
                builder.Append(StringDecoder.GetString780());
            }
            return builder.ToString();
        }

        internal static string Normalize(string text)
        {
            // Null gives an empty string instead of throwing; Parse also relies on this.
            if (text == null)
            {
                return string.Empty;
            }
            // Folds look-alike characters onto ASCII before matching: full-width and ideographic
            // periods become '.', the many dash and hyphen forms (including the soft hyphen)
            // become '-', and full-width parentheses become ASCII ones. Upper-casing with the
            // invariant culture keeps the result the same on every machine.
            string output = Regex.Replace(text, StringDecoder.GetString781(), string.Empty)
                .Replace('．', '.').Replace('﹒', '.').Replace('。', '.')
                .Replace('—', '-').Replace('–', '-').Replace('－', '-').Replace('﹣', '-')
                .Replace('\u00AD', '-').Replace('‐', '-').Replace('‑', '-').Replace('‒', '-')
                .Replace('–', '-').Replace('—', '-').Replace('―', '-').Replace('−', '-')
                .Replace('（', '(').Replace('）', ')')
                .ToUpperInvariant();
            // These four replacements run in this order on the already folded, upper-case text, so
            // their patterns only need to handle ASCII punctuation and upper-case letters.
            output = Regex.Replace(output, StringDecoder.GetString782(), StringDecoder.GetString783());
            output = Regex.Replace(output, StringDecoder.GetString784(), StringDecoder.GetString783());
            output = Regex.Replace(output, StringDecoder.GetString785(), string.Empty);
            output = Regex.Replace(output, StringDecoder.GetString786(), StringDecoder.GetString783());
            // SortedPrefixes is longest first, so when one alias starts with another the longer
            // one wins. An alias is only replaced when a digit follows it; for example, an alias
            // followed by letters is left as written.
            foreach (string prefix in SortedPrefixes)
            {
                string canonical;
                if (output.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && output.Length > prefix.Length
                    && char.IsDigit(output[prefix.Length]) && PrefixAliases.TryGetValue(prefix, out canonical))
                {
                    output = canonical + output.Substring(prefix.Length);
                    // Only one alias is rewritten per call, so the canonical name put in front is
                    // never itself rewritten again.
                    break;
                }
            }
            return output;
        }

        /// <summary>
        /// Returns an empty string, not null, for text that does not parse, so callers can compare
        /// the result without a null check.
        /// </summary>
        internal static string GetTitle(string text)
        {
            ParsedCitation parsed = Parse(text);
            if (!parsed.IsValid)
            {
                return string.Empty;
            }
            return parsed.Title;
        }

        /// <summary>
        /// The key is the family with the parts removed by NormalizeFamily, so two spellings that
        /// differ only in those parts give the same key; unparseable text gives an empty string.
        /// </summary>
        internal static string GetKey(string text)
        {
            ParsedCitation parsed = Parse(text);
            if (!parsed.IsValid)
            {
                return string.Empty;
            }
            return NormalizeFamily(parsed.Family);
        }

        internal static string GetPrefix(string text)
        {
            // Null, empty or whitespace input returns null, unlike GetTitle and GetKey, which
            // return an empty string.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // Only the characters removed by this pattern and the case are adjusted; unlike
            // Normalize, no dash or period folding and no alias rewriting happen here, so the
            // alias as typed can still be seen.
            string normalized = Regex.Replace(text, StringDecoder.GetString787(), string.Empty).ToUpperInvariant();
            // Comparison here is ordinal and case-sensitive against the upper-cased input. The
            // returned value is the alias key itself, longest first, and only when a digit follows
            // it.
            foreach (string alias in SortedPrefixes)
            {
                if (normalized.StartsWith(alias, StringComparison.Ordinal) && normalized.Length > alias.Length
                    && char.IsDigit(normalized[alias.Length]))
                {
                    return alias;
                }
            }
            return null;
        }

        /// <summary>
        /// True only when both parse, the titles match ignoring case, and the families match after
        /// NormalizeFamily but differ before it; identical families or different titles give false.
        /// </summary>
        internal static bool IsSameNameDifferentVariant(string left, string right)
        {
            ParsedCitation first = Parse(left);
            ParsedCitation second = Parse(right);
            if (!first.IsValid || !second.IsValid)
            {
                return false;
            }
            if (!string.Equals(first.Title, second.Title, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string firstFamily = NormalizeFamily(first.Family);
            string secondFamily = NormalizeFamily(second.Family);
            if (!string.Equals(firstFamily, secondFamily, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Reached only when the normalized families are equal, so a true here means the raw
            // families differ only in the parts NormalizeFamily strips or in case.
            return !string.Equals(first.Family, second.Family, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null becomes an empty string. Both removals are plain substring replacements, done
        /// before upper-casing.
        /// </summary>
        private static string NormalizeFamily(string code)
        {
            return (code ?? string.Empty).Replace(StringDecoder.GetString788(), string.Empty)
                .Replace(StringDecoder.GetString789(), string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// Returns false if either side fails to parse.
        /// </summary>
        internal static bool IsSupersededBy(string earlier, string later)
        {
            ParsedCitation earlierRef = Parse(earlier);
            ParsedCitation laterRef = Parse(later);
            if (!earlierRef.IsValid || !laterRef.IsValid)
            {
                return false;
            }
            // A reference that already carries a year is never treated as superseded by this rule.
            if (earlierRef.HasYear)
            {
                return false;
            }
            // True only when the earlier family lacks the suffix that HasFamilySuffix looks for
            // and the later family has it.
            return !HasFamilySuffix(earlierRef.Family) && HasFamilySuffix(laterRef.Family);
        }

        private static bool HasFamilySuffix(string family)
        {
            // Trims first, so trailing spaces do not hide the suffix; the test ignores case.
            return (family ?? string.Empty).Trim().EndsWith(StringDecoder.GetString790(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides whether a regex hit is really part of a longer run of text and should be
        /// skipped. index and matchValue describe the hit inside text; key is the normalized code
        /// used to check for a year.
        /// </summary>
        private static bool IsEmbedded(string text, int index, string matchValue, string key)
        {
            // '\0' stands for the start or end of text, so a hit at either edge has no neighbor
            // that could make it embedded.
            char before = index > 0 ? text[index - 1] : '\0';
            int end = index + matchValue.Length;
            char after = end < text.Length ? text[end] : '\0';
            // Only ASCII letters count here; a neighboring digit, CJK character or punctuation
            // does not make the hit embedded.
            if (IsAsciiLetter(before) || IsAsciiLetter(after))
            {
                return true;
            }
            // A reference with no year that is directly followed by any dash form is checked
            // further, because the text after the dash might belong to it.
            if (!Parse(key).HasYear && IsDash(after))
            {
                // Needs the dash plus four more characters inside the text; otherwise following is
                // empty. If those four characters do not match the pattern, the hit is treated as
                // embedded and dropped.
                string following = end + 5 <= text.Length ? text.Substring(end + 1, 4) : string.Empty;
                if (!Regex.IsMatch(following, StringDecoder.GetString431())) return true;
            }
            return false;
        }

        /// <summary>
        /// Checks ranges directly rather than using char.IsLetter, so accented and non-Latin
        /// letters are not treated as letters here.
        /// </summary>
        private static bool IsAsciiLetter(char value)
        {
            return (value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z');
        }

        private static bool IsDash(char value)
        {
            // Recognizes the same dash forms that Normalize folds to '-', so the two stay
            // consistent for text before and after normalization.
            switch (value)
            {
                case '-':
                case '\u00AD':
                case '‐':
                case '‑':
                case '‒':
                case '–':
                case '—':
                case '―':
                case '−':
                case '﹣':
                case '－':
                    return true;
                default:
                    return false;
            }
        }

        private static string[] SplitTrailingYear(string value)
        {
            // Needs at least five characters so that at least one character is left before the
            // year. The last four must parse as an integer from 1970 to 2040; for example,
            // "ABC2019" splits into "ABC" and "2019", while "ABC1899" stays whole.
            if (!string.IsNullOrEmpty(value) && value.Length >= 5)
            {
                string yearText = value.Substring(value.Length - 4);
                int year;
                if (int.TryParse(yearText, out year) && year >= 1970 && year <= 2040)
                {
                    string family = value.Substring(0, value.Length - 4);
                    // The remainder must be non-empty and must not end with the excluded string;
                    // otherwise the digits are kept as part of the value.
                    if (family.Length > 0 && !family.EndsWith(StringDecoder.GetString791()))
                    {
                        return new string[] { family, yearText };
                    }
                }
            }
            // The second element is null when there is no year, and the first is never null.
            return new string[] { value ?? string.Empty, null };
        }

        /// <summary>
        /// Always returns a non-null object. IsValid stays false when the normalized text does not
        /// match ParsePattern, and the other fields then keep their defaults. Amendment defaults to 0,
        /// which callers use to mean no amendment.
        /// </summary>
        private static ParsedCitation Parse(string text)
        {
            ParsedCitation result = new ParsedCitation();
            // Works on the normalized form, so the comparison helpers accept the same variants as
            // Normalize, including alias prefixes.
            Match match = ParsePattern.Match(Normalize(text ?? string.Empty));
            if (!match.Success)
            {
                return result;
            }
            result.IsValid = true;
            result.Family = match.Groups[StringDecoder.GetString792()].Value;
            result.Title = match.Groups[StringDecoder.GetString793()].Value;
            // A year captured by the pattern is used as is; only when that group is absent is a
            // trailing year split off the title instead.
            if (match.Groups[StringDecoder.GetString794()].Success)
            {
                result.Year = int.Parse(match.Groups[StringDecoder.GetString794()].Value);
                result.HasYear = true;
            }
            else
            {
                // Removes the year from the title as well as recording it, so Title then holds the
                // title without those four digits.
                string[] split = SplitTrailingYear(result.Title);
                result.Title = split[0];
                if (split[1] != null)
                {
                    result.Year = int.Parse(split[1]);
                    result.HasYear = true;
                }
            }
            // Amendment stays 0 when the group did not take part in the match.
            if (match.Groups[StringDecoder.GetString795()].Success)
            {
                result.Amendment = int.Parse(match.Groups[StringDecoder.GetString795()].Value);
            }
            return result;
        }

        private static string[] BuildSortedPrefixes()
        {
            // Sorted by length, longest first, for the same reason as BuildCitationPattern: a
            // short alias must not win over a longer one that starts with it.
            List<string> list = new List<string>(PrefixAliases.Keys);
            list.Sort(delegate(string left, string right)
            {
                return right.Length.CompareTo(left.Length);
            });
            return list.ToArray();
        }

        /// <summary>
        /// True only when both parse, both carry a year, they name the same series, and current has
        /// the larger year; for example, 2020 against 2018 gives true, while equal years or a
        /// missing year give false.
        /// </summary>
        internal static bool IsLaterYear(string current, string existing)
        {
            ParsedCitation currentRef = Parse(current);
            ParsedCitation existingRef = Parse(existing);
            if (!currentRef.IsValid || !existingRef.IsValid)
            {
                return false;
            }
            // The series is family plus title, compared ignoring case, so references from
            // different series never compare by year.
            string currentSeries = currentRef.Family + currentRef.Title;
            string existingSeries = existingRef.Family + existingRef.Title;
            if (!string.Equals(currentSeries, existingSeries, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return currentRef.HasYear && existingRef.HasYear && currentRef.Year > existingRef.Year;
        }

        /// <summary>
        /// Returns false if either side fails to parse or the two belong to different series.
        /// </summary>
        internal static bool IsLaterRevision(string current, string existing)
        {
            ParsedCitation currentRef = Parse(current);
            ParsedCitation existingRef = Parse(existing);
            if (!currentRef.IsValid || !existingRef.IsValid)
            {
                return false;
            }
            string currentSeries = currentRef.Family + currentRef.Title;
            string existingSeries = existingRef.Family + existingRef.Title;
            if (!string.Equals(currentSeries, existingSeries, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // A current reference without a year never counts, whatever the existing one holds.
            if (!currentRef.HasYear)
            {
                return false;
            }
            int currentYear = currentRef.Year;
            // An existing reference with no year is treated as year 0 in the comparisons below.
            int existingYear = existingRef.HasYear ? existingRef.Year : 0;
            if (existingYear > currentYear)
            {
                return true;
            }
            int currentAmendment = currentRef.Amendment;
            int existingAmendment = existingRef.Amendment;
            return existingYear == currentYear && existingAmendment > Math.Max(currentYear, currentAmendment);
        }

        /// <summary>
        /// Scans text and returns one BookMetadata per accepted citation, in text order.
        /// changedPageBreaks is optional; when given, it must hold one flag per form feed in the
        /// text, in order, or it is ignored.
        /// </summary>
        internal static List<BookMetadata> FindCitations(string text, List<bool> changedPageBreaks = null)
        {
            List<BookMetadata> matches = new List<BookMetadata>();
            // These counters give each accepted hit a zero-based occurrence number under four
            // keys: the match text, the replacement text, the display text and the base code. All
            // ignore case.
            Dictionary<string, int> keyCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> replacementCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> displayTextCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> baseCodeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Null text is scanned as empty, so the result is an empty list rather than an
            // exception.
            string body = text ?? string.Empty;
            int position = 0;
            int line = 0;
            int column = 0;
            int lineStart = 0;
            List<int> lineLengths = new List<int>();
            int breakIndex = 0;
            int breakCount = 0;
            // Counts form feeds first so the flag list can be checked against the text before any
            // position is computed.
            if (changedPageBreaks != null)
            {
                foreach (char c in body)
                {
                    if (c == '\f')
                    {
                        breakCount++;
                    }
                }
                // On a count mismatch the list is dropped, and every form feed then counts as a
                // single column instead of a line break.
                if (breakCount != changedPageBreaks.Count)
                {
                    changedPageBreaks = null;
                }
            }
            // Each match's start and its absorbed tail are used below; the line and column state
            // is carried from match to match, so the matches must be handled in text order.
            foreach (Match match in CitationPattern.Matches(body))
            {
                // Moves the line and column counters up to the start of this match; they never
                // move backward, so position only grows.
                AdvancePosition(body, ref position, ref line, ref column, ref lineStart, lineLengths, match.Index,
                    changedPageBreaks, ref breakIndex);
                int matchLine = line;
                int matchColumn = column;
                string matchValue = match.Value;
                // Display text is taken from the raw hit before any year or amendment is absorbed
                // from the text that follows.
                string display = GetDisplayText(matchValue);
                string clean = Normalize(matchValue);
                ParsedCitation parsed = Parse(clean);
                if (parsed.IsValid && parsed.HasYear)
                {
                    // Rebuilds the key in a fixed order: family, title, separator, year and
                    // optional amendment. This makes spelling variants of the same reference
                    // produce the same Code.
                    clean = parsed.Family + parsed.Title + StringDecoder.GetString323() + parsed.Year;
                    if (parsed.Amendment > 0)
                    {
                        clean = clean + StringDecoder.GetString796() + parsed.Amendment + StringDecoder.GetString797();
                    }
                }
                // Looks at up to 48 characters after the hit for an amendment that is written
                // separately. If one is found, it is added to matchValue and clean is normalized
                // again from the raw text, which replaces the rebuilt key made above.
                if (Parse(clean).Amendment == 0 && match.Index + match.Length < body.Length)
                {
                    // The length is limited so the substring never runs past the end of body.
                    string trailing = body.Substring(match.Index + match.Length,
                        Math.Min(48, body.Length - match.Index - match.Length));
                    Match separateAmendment = AmendmentPattern.Match(trailing);
                    if (separateAmendment.Success)
                    {
                        matchValue += separateAmendment.Value;
                        clean = Normalize(matchValue);
                    }
                }
                // When the hit still has no year, up to 32 following characters are checked for a
                // separator and then a year, so a year written apart from the name can still be
                // attached.
                if (!Parse(clean).HasYear && match.Index + match.Length < body.Length)
                {
                    ParsedCitation parsedBeforeYear = Parse(clean);
                    string following = body.Substring(match.Index + match.Length,
                        Math.Min(32, body.Length - match.Index - match.Length));
                    // The year pattern runs on the text after the separator's length, so both must
                    // succeed for the year to be taken.
                    Match separator = Regex.Match(following, StringDecoder.GetString798());
                    Match yearOnly = separator.Success
                        ? Regex.Match(following.Substring(separator.Length), StringDecoder.GetString799())
                        : Match.Empty;
                    int separateYear;
                    // The same 1970 to 2040 range as SplitTrailingYear keeps the two ways of
                    // finding a year consistent.
                    if (yearOnly.Success && int.TryParse(yearOnly.Groups[1].Value, out separateYear)
                        && separateYear >= 1970 && separateYear <= 2040)
                    {
                        matchValue += separator.Value + yearOnly.Value;
                        // parsedBeforeYear is changed directly instead of being parsed again,
                        // because the text that now includes the year has not been normalized.
                        parsedBeforeYear.Year = separateYear;
                        parsedBeforeYear.HasYear = true;
                        string trailingAmendment = following.Substring(separator.Length + yearOnly.Length,
                            Math.Min(32, following.Length - separator.Length - yearOnly.Length));
                        Match separateAmendment = AmendmentPattern.Match(trailingAmendment);
                        if (separateAmendment.Success)
                        {
                            matchValue += separateAmendment.Value;
                            parsedBeforeYear.Amendment = int.Parse(separateAmendment.Groups[StringDecoder.GetString795()].Value);
                        }
                        // Rebuilds the key in the same fixed order as above, adding the amendment
                        // part only when one was found after the year.
                        clean = parsedBeforeYear.Family + parsedBeforeYear.Title + StringDecoder.GetString323() + separateYear
                            + (parsedBeforeYear.Amendment > 0 ? StringDecoder.GetString796() + parsedBeforeYear.Amendment + StringDecoder.GetString797() : string.Empty);
                    }
                }
                // Checked with the possibly extended matchValue, so a letter right after an
                // absorbed year or amendment also rejects the hit.
                if (!IsEmbedded(body, match.Index, matchValue, clean))
                {
                    // Occurrence counts are kept only for accepted hits, so skipped embedded hits
                    // do not shift the numbering.
                    string keyForCount = matchValue;
                    int keyCount = keyCounts.ContainsKey(keyForCount) ? keyCounts[keyForCount] : 0;
                    keyCounts[keyForCount] = keyCount + 1;
                    // Takes up to 120 characters just before the hit; near the start of the text
                    // the window is shorter, for example 30 characters for a hit at index 30.
                    string contextBefore = body.Substring(Math.Max(0, match.Index - 120), Math.Min(120, match.Index));
                    Match headingMatch = HeadingPattern.Match(contextBefore);
                    Match chapterHeadingMatch = Regex.Match(contextBefore, StringDecoder.GetString800());
                    int headingYear = 0;
                    // The heading year is looked for only in the first group of a successful
                    // heading match, and it is read from the same named group that holds
                    // amendments elsewhere.
                    Match yearMatch = HeadingYearPattern.Match(headingMatch.Success ? headingMatch.Groups[1].Value : string.Empty);
                    if (yearMatch.Success)
                    {
                        headingYear = int.Parse(yearMatch.Groups[StringDecoder.GetString795()].Value);
                    }
                    // A heading year is added as an amendment only when the code has none yet, and
                    // the result goes through Normalize again.
                    if (headingYear > 0 && Parse(clean).Amendment == 0)
                    {
                        clean = Normalize(clean + StringDecoder.GetString796() + headingYear + StringDecoder.GetString797());
                    }
                    // The base code strips the parts matched by this pattern from clean, so hits
                    // that differ only in those parts share a counter.
                    string baseCode = Regex.Replace(clean, StringDecoder.GetString801(), string.Empty, RegexOptions.IgnoreCase);
                    bool hasInvisibleChars = ContainsInvisibleChars(matchValue);
                    int displayTextOccurrence = 0;
                    int baseCodeOccurrence = 0;
                    // Matches containing control or invisible characters are left out of the
                    // display-text and base-code counts. Their ordinals stay 0.
                    if (!hasInvisibleChars)
                    {
                        displayTextOccurrence = displayTextCounts.ContainsKey(display) ? displayTextCounts[display] : 0;
                        displayTextCounts[display] = displayTextOccurrence + 1;
                        baseCodeOccurrence = baseCodeCounts.ContainsKey(baseCode) ? baseCodeCounts[baseCode] : 0;
                        baseCodeCounts[baseCode] = baseCodeOccurrence + 1;
                    }
                    // Text captured just before the hit by the second heading pattern becomes part
                    // of the replacement span, which then starts earlier than the match.
                    string leadingText = chapterHeadingMatch.Success ? chapterHeadingMatch.Groups[1].Value : string.Empty;
                    string replacementKey = leadingText + matchValue;
                    // A closing parenthesis right after the hit is included only when leading text
                    // was captured; without it the replacement key is just the match text.
                    if (!string.IsNullOrEmpty(leadingText) && match.Index + matchValue.Length < body.Length)
                    {
                        char after = body[match.Index + matchValue.Length];
                        if (after == '）' || after == ')')
                        {
                            replacementKey += after;
                        }
                    }
                    // Counted separately from keyCounts, because the same match text with
                    // different leading text gives a different replacement key.
                    int replacementOccurrence = replacementCounts.ContainsKey(replacementKey) ? replacementCounts[replacementKey] : 0;
                    replacementCounts[replacementKey] = replacementOccurrence + 1;
                    int startLine = matchLine;
                    // The replacement starts leadingText.Length characters before the match and
                    // may cross back onto earlier lines.
                    int startColumn = matchColumn - leadingText.Length;
                    // Walks back one line at a time using the recorded line lengths, which include
                    // line terminators. For example, column 2 with 5 leading characters gives -3;
                    // stepping back over a line of length 10 gives column 7 on the previous line.
                    while (startColumn < 0 && startLine > 0)
                    {
                        startLine--;
                        startColumn += lineLengths[startLine];
                    }
                    // Clamps to column 0 when the walk-back reaches the first line and is still
                    // negative.
                    if (startColumn < 0)
                    {
                        startColumn = 0;
                    }
                    BookMetadata item = new BookMetadata();
                    item.MatchText = matchValue;
                    item.Code = clean;
                    item.DisplayText = display;
                    item.DisplayTextOccurrence = displayTextOccurrence;
                    item.BaseCode = baseCode;
                    item.BaseCodeOccurrence = baseCodeOccurrence;
                    item.Name = headingMatch.Success ? headingMatch.Groups[1].Value.Trim() : string.Empty;
                    item.MatchIndex = match.Index;
                    item.MatchLength = matchValue.Length;
                    item.MatchOccurrence = keyCount;
                    item.ReplacementText = replacementKey;
                    // The replacement index is the match index minus the leading text, so
                    // ReplacementIndex plus ReplacementLength covers the leading text, the match
                    // and any absorbed parenthesis.
                    item.ReplacementIndex = match.Index - leadingText.Length;
                    item.ReplacementLength = replacementKey.Length;
                    item.ReplacementOccurrence = replacementOccurrence;
                    item.MatchLine = matchLine;
                    item.MatchColumn = matchColumn;
                    item.ReplacementLine = startLine;
                    item.ReplacementColumn = startColumn;
                    item.HasInvisibleChars = hasInvisibleChars;
                    // Taken from the raw match text, so it reports the alias as typed even though
                    // Code holds the canonical form.
                    item.AliasPrefix = GetPrefix(matchValue);
                    matches.Add(item);
                    // Moves past the whole extended match so that the next match's line and column
                    // start after any absorbed year or amendment.
                    AdvancePosition(body, ref position, ref line, ref column, ref lineStart, lineLengths,
                        match.Index + matchValue.Length, changedPageBreaks, ref breakIndex);
                }
            }
            return matches;
        }

        /// <summary>
        /// Moves position forward to end, updating line, column and the start of the current line,
        /// and appends the length of each finished line to lineLengths. Line lengths include the
        /// terminator characters; end beyond position is needed for any movement.
        /// </summary>
        private static void AdvancePosition(string text, ref int position, ref int line, ref int column,
            ref int lineStart, List<int> lineLengths, int end, List<bool> changedPageBreaks, ref int breakIndex)
        {
            while (position < end)
            {
                char c = text[position];
                // A '\r' ends a line; a '\a' straight after it is taken as part of the same
                // terminator, so the pair counts as one line break. For example, '\r' at 5 and
                // '\a' at 6 with lineStart 0 record length 7 and move to 7.
                if (c == '\r')
                {
                    int crLfEnd = position;
                    if (crLfEnd + 1 < text.Length && text[crLfEnd + 1] == '\a')
                    {
                        crLfEnd++;
                    }
                    lineLengths.Add(crLfEnd + 1 - lineStart);
                    position = crLfEnd + 1;
                    line++;
                    column = 0;
                    lineStart = position;
                    continue;
                }
                // A '\a' on its own also ends a line.
                if (c == '\a')
                {
                    lineLengths.Add(position + 1 - lineStart);
                    position = position + 1;
                    line++;
                    column = 0;
                    lineStart = position;
                    continue;
                }
                // Every form feed advances breakIndex, whether or not it counts as a break, so the
                // flags stay aligned with the form feeds in text order.
                if (c == '\f')
                {
                    // Without a flag list, or past its end, a form feed is not a line break.
                    bool changed = changedPageBreaks != null && breakIndex < changedPageBreaks.Count
                        && changedPageBreaks[breakIndex];
                    breakIndex++;
                    if (changed)
                    {
                        // A flagged form feed in the middle of a line first closes the text before
                        // it as its own line. For example, "ab" then a form feed records lengths 2
                        // and 1 and adds two lines.
                        if (column > 0)
                        {
                            lineLengths.Add(position - lineStart);
                            line++;
                            column = 0;
                            lineStart = position;
                        }
                        int lineBreakEnd = position;
                        // A '\r' directly after a flagged form feed is taken into the same line
                        // break, so the pair counts as one line.
                        if (lineBreakEnd + 1 < text.Length && text[lineBreakEnd + 1] == '\r')
                        {
                            lineBreakEnd++;
                            lineLengths.Add(lineBreakEnd + 1 - lineStart);
                            position = lineBreakEnd + 1;
                            line++;
                            column = 0;
                            lineStart = position;
                        }
                        else
                        {
                            lineLengths.Add(position + 1 - lineStart);
                            position = position + 1;
                            line++;
                            column = 0;
                            lineStart = position;
                        }
                        continue;
                    }
                    // An unflagged form feed counts as an ordinary character and takes one column.
                    position = position + 1;
                    column = column + 1;
                    continue;
                }
                position = position + 1;
                column = column + 1;
            }
        }

        /// <summary>
        /// Reads one flag per page break from a zipped XML package. The list is meant to line up
        /// with the form feeds that FindCitations counts. Returns null when the file cannot be
        /// found, has no such entry, or fails to read for any reason.
        /// </summary>
        internal static List<bool> ReadChangedPageBreaks(string path)
        {
            string copiedPath = null;
            try
            {
                // The path may be rewritten to a local file through the sync roots; a path that
                // cannot be resolved gives null.
                string resolved = ResolveLocalPath(path);
                if (string.IsNullOrWhiteSpace(resolved) || !File.Exists(resolved))
                {
                    return null;
                }
                List<bool> pageBreaks = new List<bool>();
                // A random file name in the temp folder keeps concurrent calls from using the same
                // copy.
                copiedPath = Path.Combine(Path.GetTempPath(), StringDecoder.GetString802()
                    + Guid.NewGuid().ToString(StringDecoder.GetString803()) + StringDecoder.GetString804());
                // The archive is read from the copy, not the given file; the finally block removes
                // the copy on every exit path.
                File.Copy(resolved, copiedPath, true);
                using (ZipArchive archive = ZipFile.OpenRead(copiedPath))
                {
                    // Only this one entry is read; a missing entry returns null, not an empty
                    // list.
                    ZipArchiveEntry entry = archive.GetEntry(StringDecoder.GetString805());
                    if (entry == null)
                    {
                        return null;
                    }
                    using (Stream stream = entry.Open())
                    using (XmlReader reader = XmlReader.Create(stream))
                    {
                        // These flags follow a small state machine over the XML stream: an outer
                        // element starts a new unit and resets the three per-unit values, and
                        // inner elements set the flags as they are reached.
                        bool inDocument = false;
                        bool inParagraph = false;
                        bool paragraphHasField = false;
                        bool paragraphUsesTextBody = false;
                        int paragraphBreaks = 0;
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                string local = reader.LocalName;
                                // Starting a unit resets the field flag, the text-body flag and
                                // the break count, but not inParagraph, which is cleared only by
                                // its own end element.
                                if (local == StringDecoder.GetString806())
                                {
                                    inDocument = true;
                                    paragraphHasField = false;
                                    paragraphUsesTextBody = false;
                                    paragraphBreaks = 0;
                                }
                                else if (local == StringDecoder.GetString807() && inDocument)
                                {
                                    inParagraph = true;
                                }
                                else if (local == StringDecoder.GetString808() && inDocument && inParagraph)
                                {
                                    paragraphHasField = true;
                                }
                                else if (local == StringDecoder.GetString809() && inDocument)
                                {
                                    // Reads the attribute in its namespace first and falls back to
                                    // the attribute without a namespace, so both forms of the
                                    // markup are accepted.
                                    string field = reader.GetAttribute(StringDecoder.GetString810(), StringDecoder.GetString811());
                                    if (string.IsNullOrEmpty(field))
                                    {
                                        field = reader.GetAttribute(StringDecoder.GetString810());
                                    }
                                    // Only the one attribute value counts as a break; any other
                                    // value marks the unit as having text-body content.
                                    if (field == StringDecoder.GetString812())
                                    {
                                        paragraphBreaks++;
                                    }
                                    else
                                    {
                                        paragraphUsesTextBody = true;
                                    }
                                }
                                else if (local == StringDecoder.GetString813() && inDocument)
                                {
                                    paragraphUsesTextBody = true;
                                }
                                else if (local == StringDecoder.GetString814() || local == StringDecoder.GetString815()
                                    || local == StringDecoder.GetString816() || local == StringDecoder.GetString817())
                                {
                                    if (inDocument)
                                    {
                                        paragraphUsesTextBody = true;
                                    }
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.EndElement)
                            {
                                string local = reader.LocalName;
                                if (local == StringDecoder.GetString807())
                                {
                                    inParagraph = false;
                                }
                                else if (local == StringDecoder.GetString806())
                                {
                                    // Each unit adds one flag per counted break, plus one more
                                    // when it contained the field element. Every flag of the unit
                                    // has the same value: true only when nothing marked it as
                                    // using a text body.
                                    bool changed = !paragraphUsesTextBody;
                                    for (int i = 0; i < paragraphBreaks; i++)
                                    {
                                        pageBreaks.Add(changed);
                                    }
                                    if (paragraphHasField)
                                    {
                                        pageBreaks.Add(changed);
                                    }
                                    inDocument = false;
                                }
                            }
                        }
                    }
                }
                return pageBreaks;
            }
            catch
            {
                // Any failure, such as a damaged archive or bad XML, returns null, so callers fall
                // back to ignoring page-break flags.
                return null;
            }
            finally
            {
                // Deletion is best effort; an error while deleting is swallowed so it cannot
                // replace the method's result.
                if (copiedPath != null)
                {
                    try
                    {
                        File.Delete(copiedPath);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Turns a path into a local file path. An existing file is returned as is, a path without
        /// one of the two recognized prefixes is returned unchanged even if it does not exist, and
        /// a prefixed path is searched for under the sync roots.
        /// </summary>
        private static string ResolveLocalPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            if (File.Exists(path))
            {
                return path;
            }
            // Paths without one of these prefixes are not searched for; the caller checks
            // File.Exists afterwards.
            if (!path.StartsWith(StringDecoder.GetString818(), StringComparison.OrdinalIgnoreCase)
                && !path.StartsWith(StringDecoder.GetString819(), StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }
            try
            {
                string relativePath = null;
                string fileName = null;
                Uri uri;
                // Paths that are not absolute URIs skip straight to the search, with no relative
                // path or file name, so they end with null.
                if (Uri.TryCreate(path, UriKind.Absolute, out uri))
                {
                    fileName = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
                    // Drops the first path segment and keeps the rest. For example, "/x/y/z" gives
                    // the segments x, y and z, and the relative path is y and z joined with the
                    // separator.
                    string[] parts = uri.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2)
                    {
                        string[] relativeParts = new string[parts.Length - 1];
                        for (int i = 1; i < parts.Length; i++)
                        {
                            relativeParts[i - 1] = Uri.UnescapeDataString(parts[i]);
                        }
                        relativePath = string.Join(StringDecoder.GetString789(), relativeParts);
                    }
                }
                // Sync roots are read from the registry; an empty list means nothing is found and
                // the method returns null.
                List<string> roots = GetSyncRoots();
                if (!string.IsNullOrWhiteSpace(relativePath))
                {
                    foreach (string root in roots)
                    {
                        string candidate = Path.Combine(root, relativePath);
                        if (File.Exists(candidate))
                        {
                            return candidate;
                        }
                    }
                }
                // If no root holds the relative path, each root is searched recursively for the
                // file name, and the first file found is returned.
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    foreach (string root in roots)
                    {
                        try
                        {
                            // A root that cannot be listed, for example for lack of access, is
                            // skipped so the remaining roots are still searched.
                            foreach (string candidate in Directory.GetFiles(root, fileName, SearchOption.AllDirectories))
                            {
                                return candidate;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            // Reached when the search finds nothing or an exception stops it.
            return null;
        }

        /// <summary>
        /// Collects folder paths from values stored under subkeys of one current-user registry key.
        /// Subkeys without the value are skipped. Any error stops the scan and returns the roots
        /// gathered so far.
        /// </summary>
        private static List<string> GetSyncRoots()
        {
            List<string> roots = new List<string>();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StringDecoder.GetString820()))
                {
                    if (key != null)
                    {
                        foreach (string name in key.GetSubKeyNames())
                        {
                            using (RegistryKey itemKey = key.OpenSubKey(name))
                            {
                                // A subkey that cannot be opened gives null rather than an
                                // exception; the value is converted with Convert.ToString,
                                // whatever type it is stored as.
                                object value = itemKey == null ? null : itemKey.GetValue(StringDecoder.GetString821());
                                if (value != null)
                                {
                                    roots.Add(Convert.ToString(value));
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return roots;
        }

        /// <summary>
        /// Null and empty strings count as having no invisible characters.
        /// </summary>
        private static bool ContainsInvisibleChars(string matchValue)
        {
            if (string.IsNullOrEmpty(matchValue))
            {
                return false;
            }
            foreach (char c in matchValue)
            {
                // Flags C0 control characters, DEL, the no-break space, the zero-width and
                // direction marks U+200B to U+200F, the embedding and override marks U+202A to
                // U+202E, the word joiner, the byte order mark, the object replacement character
                // and the replacement character.
                if (c < ' ' || c == '\u007F' || c == '\u00A0'
                    || (c >= '\u200B' && c <= '\u200F')
                    || (c >= '\u202A' && c <= '\u202E')
                    || c == '\u2060' || c == '\uFEFF' || c == '\uFFFC' || c == '\uFFFD')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Null becomes an empty string. Matched characters are converted first, then curly quotes
        /// become straight ones, then two patterns are removed, and the result is trimmed.
        /// </summary>
        internal static string CleanQuotes(string text)
        {
            string value = text ?? string.Empty;
            // Each match is handed to ToHalfWidth, which converts only the first character of the
            // match.
            value = Regex.Replace(value, StringDecoder.GetString822(), new MatchEvaluator(ToHalfWidth));
            // Runs after the conversion above, so curly quotes are straightened whether or not the
            // first pattern touched them.
            value = value.Replace('“', '"').Replace('”', '"').Replace('‘', '\'').Replace('’', '\'');
            value = Regex.Replace(value, StringDecoder.GetString823(), string.Empty);
            return Regex.Replace(value, StringDecoder.GetString824(), string.Empty).Trim();
        }

        /// <summary>
        /// Cuts a hit back to the part before an opening bracket or comma that comes before an
        /// anchor point, then removes a pattern and trims. Null returns an empty string, and other
        /// blank input is returned unchanged.
        /// </summary>
        private static string GetDisplayText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value ?? string.Empty;
            }
            // The anchor is the first occurrence of a fixed string; only when that is missing is a
            // regex match used instead.
            int anchor = value.IndexOf(StringDecoder.GetString366(), StringComparison.Ordinal);
            if (anchor < 0)
            {
                Match date = Regex.Match(value, StringDecoder.GetString825());
                if (date.Success)
                {
                    anchor = date.Index;
                }
            }
            // An anchor at index 0 cuts nothing, because no marker could stand before it.
            if (anchor > 0)
            {
                // LastIndexOf with a start index searches backward from the anchor, so markers
                // after the anchor are ignored. The latest of the full-width and ASCII
                // parentheses, both square bracket forms and the lenticular bracket is kept.
                int markerStart = Math.Max(value.LastIndexOf('（', anchor), value.LastIndexOf('(', anchor));
                markerStart = Math.Max(markerStart, value.LastIndexOf('[', anchor));
                markerStart = Math.Max(markerStart, value.LastIndexOf('［', anchor));
                markerStart = Math.Max(markerStart, value.LastIndexOf('【', anchor));
                // A comma of either width counts as a marker too, and the one closest to the
                // anchor wins against any bracket.
                int commaIndex = Math.Max(value.LastIndexOf('，', anchor), value.LastIndexOf(',', anchor));
                markerStart = Math.Max(markerStart, commaIndex);
                if (markerStart > 0)
                {
                    // A marker at index 0 is not cut, so the display text is never reduced to an
                    // empty string here. For example, "ABC(" with the anchor after it gives "ABC".
                    value = value.Substring(0, markerStart);
                }
            }
            // The final cleanup runs whether or not a cut was made.
            return Regex.Replace(value, StringDecoder.GetString826(), string.Empty).Trim();
        }

        private static string ToHalfWidth(Match match)
        {
            // Subtracting 65248 moves a character in U+FF01 to U+FF5E onto ASCII U+0021 to U+007E;
            // for example, U+FF21 becomes 'A'. Any other character in a match would be shifted to
            // an unrelated code point.
            return ((char)(match.Value[0] - 65248)).ToString();
        }

        /// <summary>
        /// Amendment is 0 when there is none. Year is meaningful only when
        /// HasYear is true.
        /// </summary>
        private sealed class ParsedCitation
        {
            /// <summary>
            /// Set only by Parse when ParsePattern matches the normalized text; the other fields
            /// have no meaning when this is false.
            /// </summary>
            public bool IsValid;
            /// <summary>
            /// Holds the family exactly as captured; NormalizeFamily is applied only when families
            /// are compared or returned as keys.
            /// </summary>
            public string Family;
            /// <summary>
            /// Holds the title without any trailing year, because Parse removes one when it finds
            /// it.
            /// </summary>
            public string Title;
            public int Year;
            public bool HasYear;
            /// <summary>
            /// Filled either from ParsePattern or by FindCitations from an amendment found after
            /// the hit.
            /// </summary>
            public int Amendment;
        }
    }
}
