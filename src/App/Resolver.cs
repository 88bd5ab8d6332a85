/*
 * Turns free-form user input into a hazard report by resolving each listed term against a
 * HazardCatalog. BuildReportWithOverrides drives the flow: ParseEntries splits the input into
 * sections and terms, ResolveQuery turns each new term into a PageRecord, and GroupFindings,
 * BuildGroups and FormatReportLines fold those records into per-category findings and text.
 * ResolveQuery tries, in order, a SiteConfig override, abbreviations, alternate codes, names,
 * titles, keywords and finally a unique extended code. Alternate codes give grouped records whose
 * linked codes are resolved again through ResolveName. The class keeps no mutable state; every
 * method reads its arguments and the static readonly tables at the end of the class.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Localization;

namespace App
{
    /// <summary>
    /// The status values it compares come from StringDecoder calls, not from the constants below.
    /// Those values must stay consistent between the resolvers that set PageRecord.Source and the
    /// readers that branch on it: IsMet, GroupFindings, BuildNotices and SummarizeReport.
    /// </summary>
    internal static class Resolver
    {
        internal const string HitLabel = "hit";
        internal const string ConditionalLabel = "conditional";
        internal const string MixtureLabel = "mixture";
        internal const string ManualLabel = "manual";
        internal const string NonHazardLabel = "nonhaz";
        internal const string UnknownStatus = "unknown";
        internal const string UnknownReason = "unknown";
        internal const string MetLabel = "met";
        internal const string NotMetLabel = "notmet";

        /// <summary>
        /// Maps each of the five Source values the resolvers assign (GetString25, 27, 26, 7 and 64)
        /// to a display text with ordinal equality, testing them in a fixed order. Any other value,
        /// including null, gets the GetString70 text.
        /// </summary>
        internal static string GetStatusText(string status)
        {
            if (status == StringDecoder.GetString25())
            {
                return StringDecoder.GetString65();
            }

            if (status == StringDecoder.GetString27())
            {
                return StringDecoder.GetString66();
            }

            if (status == StringDecoder.GetString26())
            {
                return StringDecoder.GetString67();
            }

            if (status == StringDecoder.GetString7())
            {
                return StringDecoder.GetString68();
            }

            if (status == StringDecoder.GetString64())
            {
                return StringDecoder.GetString69();
            }

            return StringDecoder.GetString70();
        }

        /// <summary>
        /// True for GetString6, the Source ResolveQuery gives a term nothing in the catalog
        /// matched, and for GetString7, the Source of flagged group records and some override
        /// records. BuildReportWithOverrides adds one to report.Version for each page that passes
        /// this test.
        /// </summary>
        internal static bool IsMet(string status)
        {
            return status == StringDecoder.GetString6() || status == StringDecoder.GetString7();
        }

        /// <summary>
        /// Null is looked up as the empty string. An unknown section id falls back to the label of
        /// GetString71, the section ParseEntries starts in. That key is present in sectionLabels,
        /// so the fallback lookup cannot miss.
        /// </summary>
        internal static string GetSectionLabel(string value)
        {
            string text;
            if (sectionLabels.TryGetValue(value ?? string.Empty, out text))
            {
                return text;
            }

            return sectionLabels[StringDecoder.GetString71()];
        }

        /// <summary>
        /// Returns string.Empty rather than null for unknown or null keys. BuildGroups depends on
        /// this when it compares the result with string.Empty to choose a fallback slug.
        /// </summary>
        internal static string GetCategoryLabel(string value)
        {
            string text;
            if (!categoryLabels.TryGetValue(value ?? string.Empty, out text))
            {
                return string.Empty;
            }

            return text;
        }

        /// <summary>
        /// Splits on the GetString72 pattern, trims each piece and drops pieces that are empty
        /// after trimming. Adjacent separators or trailing separators therefore add nothing, and
        /// null or empty input gives an empty list rather than null.
        /// </summary>
        internal static List<string> SplitTerms(string value)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrEmpty(value))
            {
                return list;
            }

            foreach (string part in Regex.Split(value, StringDecoder.GetString72()))
            {
                string term = part.Trim();
                if (term.Length != 0)
                {
                    list.Add(term);
                }
            }

            return list;
        }

        /// <summary>
        /// Decides whether a line opens a section. It returns (true, [sectionId, rest of line]) or
        /// (false, null), and callers read Value only when Key is true. Three patterns are tried in
        /// order, and group 1 of each must name a section alias. A pattern that matches but names
        /// an unknown alias does not end the search; the next pattern still gets a try.
        /// </summary>
        private static KeyValuePair<bool, string[]> ParsePrefix(string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return new KeyValuePair<bool, string[]>(false, null);
            }

            // Group 1 is the alias and group 2 the text after it, which becomes the terms for the
            // new section.
            Match match = Regex.Match(text, StringDecoder.GetString73());
            if (match.Success)
            {
                // The captured alias is normalized before the ordinal lookup, so it matches only
                // if sectionAliases holds the key in exactly the form NormalizeText produces.
                string key = HazardCatalog.NormalizeText(match.Groups[1].Value);
                string section;
                if (sectionAliases.TryGetValue(key, out section))
                {
                    return new KeyValuePair<bool, string[]>(true, new string[2]
                    {
                        section,
                        match.Groups[2].Value
                    });
                }
            }

            Match alternateMatch = Regex.Match(text, StringDecoder.GetString74());
            if (alternateMatch.Success)
            {
                string key = HazardCatalog.NormalizeText(alternateMatch.Groups[1].Value);
                string section;
                if (sectionAliases.TryGetValue(key, out section))
                {
                    return new KeyValuePair<bool, string[]>(true, new string[2]
                    {
                        section,
                        alternateMatch.Groups[2].Value
                    });
                }
            }

            // The last pattern captures only an alias, so a line that is just a section header
            // switches the section and yields no terms.
            Match barePrefixMatch = Regex.Match(text, StringDecoder.GetString75());
            if (barePrefixMatch.Success)
            {
                string key = HazardCatalog.NormalizeText(barePrefixMatch.Groups[1].Value);
                string section;
                if (sectionAliases.TryGetValue(key, out section))
                {
                    return new KeyValuePair<bool, string[]>(true, new string[2]
                    {
                        section,
                        string.Empty
                    });
                }
            }

            return new KeyValuePair<bool, string[]>(false, null);
        }

        /// <summary>
        /// The key is source, normalized value and attempt joined by the GetString76 separator. For
        /// example, the second occurrence of a term in section s gives s, sep, NormalizeText(term),
        /// sep, "1". This string becomes PageRecord.Body, and BuildReportWithOverrides matches it
        /// against existingCodes and the override dictionary.
        /// </summary>
        internal static string BuildKey(string source, string value, int attempt)
        {
            return string.Join(StringDecoder.GetString76(), new string[]
            {
                source ?? string.Empty,
                HazardCatalog.NormalizeText(value),
                attempt.ToString()
            });
        }

        /// <summary>
        /// Lines come from splitting on GetString77. Blank lines and lines matching GetString78 are
        /// skipped. The current section starts at GetString71 and stays in force on following lines
        /// until another prefix line changes it. The dictionary counts occurrences per section and
        /// normalized term across the whole input, so repeats get increasing attempt numbers.
        /// </summary>
        internal static List<PageRecord> ParseEntries(string symbols)
        {
            List<PageRecord> list = new List<PageRecord>();
            Dictionary<string, int> dictionary = new Dictionary<string, int>(StringComparer.Ordinal);
            string section = StringDecoder.GetString71();
            // A null input is read as empty and yields an empty list.
            string[] array = Regex.Split(symbols ?? string.Empty, StringDecoder.GetString77());
            foreach (string rawLine in array)
            {
                string line = rawLine.Trim();
                if (line.Length != 0 && !Regex.IsMatch(line, StringDecoder.GetString78()))
                {
                    KeyValuePair<bool, string[]> prefix = ParsePrefix(line);
                    if (prefix.Key)
                    {
                        // The section changes before the header line's own terms are added, so
                        // those terms belong to the new section and not the previous one.
                        section = prefix.Value[0];
                        List<string> terms = SplitTerms(prefix.Value[1]);
                        foreach (string term in terms)
                        {
                            AddEntry(list, dictionary, section, term);
                        }
                    }
                    else
                    {
                        // A line without a recognised prefix is read entirely as terms in whatever
                        // section is current.
                        List<string> terms = SplitTerms(line);
                        foreach (string term in terms)
                        {
                            AddEntry(list, dictionary, section, term);
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// The counting key matches the first two parts of BuildKey, so occurrences are counted per
        /// section and normalized term. For example, one term written twice in one section gives
        /// attempts 0 and 1, while the same term in two different sections gives attempt 0 in each.
        /// Id keeps the user's own spelling, and only the key uses the normalized form.
        /// </summary>
        private static void AddEntry(List<PageRecord> results, Dictionary<string, int> attemptMap, string source, string value)
        {
            string key = source + StringDecoder.GetString76() + HazardCatalog.NormalizeText(value);
            int attempt;
            // TryGetValue leaves attempt at 0 for an unseen key, which is the attempt number of the
            // first occurrence.
            attemptMap.TryGetValue(key, out attempt);
            // The count is raised after its old value is read, so Body carries the zero-based
            // attempt number of this occurrence.
            attemptMap[key] = attempt + 1;
            results.Add(new PageRecord
            {
                Body = BuildKey(source, value, attempt),
                Key = source,
                Name = GetSectionLabel(source),
                Id = value
            });
        }

        /// <summary>
        /// Returns a catalog code that is strictly longer than normalizedCode, starts with it, and
        /// has a tail matching both GetString79 and GetString80, but only if exactly one code
        /// qualifies. A second candidate makes the result null at once, so an ambiguous prefix
        /// resolves to nothing. The empty input is refused first, since every code starts with the
        /// empty string.
        /// </summary>
        private static string FindExtendedCode(HazardCatalog catalog, string normalizedCode)
        {
            if (string.IsNullOrEmpty(normalizedCode))
            {
                return null;
            }

            string extendedCode = null;
            foreach (string code in catalog.OrderedCodes())
            {
                if (code != normalizedCode && code.StartsWith(normalizedCode, StringComparison.Ordinal))
                {
                    string extension = code.Substring(normalizedCode.Length);
                    if (Regex.IsMatch(extension, StringDecoder.GetString79()) && Regex.IsMatch(extension, StringDecoder.GetString80()))
                    {
                        if (extendedCode != null)
                        {
                            return null;
                        }

                        extendedCode = code;
                    }
                }
            }

            return extendedCode;
        }

        /// <summary>
        /// Builds a record from a SiteConfig override instead of the catalog search. A blank Root
        /// returns null, which tells ResolveQuery to go on with the normal lookups. Root is looked
        /// up first as a name and then as a title. Code is the matched catalog code, or the raw
        /// Root when neither lookup finds one. IsEnabled is set to true here, and in this file only
        /// this method sets it, so only override records get the enabled notice in BuildNotices.
        /// </summary>
        private static PageRecord ResolveFromMeta(HazardCatalog catalog, string originalCode, SiteConfig meta)
        {
            string root = (meta.Root ?? string.Empty).Trim();
            if (root.Length == 0)
            {
                return null;
            }

            string normalizedRoot = HazardCatalog.NormalizeText(root);
            string matchedCode = catalog.FindCodeByName(normalizedRoot);
            if (string.IsNullOrEmpty(matchedCode))
            {
                // The title lookup runs when the name lookup gives null or an empty string.
                matchedCode = catalog.FindTitleByName(normalizedRoot);
            }

            // The result is forced to non-null so the later matchedCode.Length checks cannot
            // throw.
            if (matchedCode == null)
            {
                matchedCode = string.Empty;
            }

            // An unset DefaultPath becomes GetString6. The value ends up in Summary, which
            // BuildNotices compares with GetString59.
            string defaultPath = (string.IsNullOrEmpty(meta.DefaultPath) ? StringDecoder.GetString6() : meta.DefaultPath);
            string mode = (meta.Mode ?? string.Empty).Trim();
            PageRecord record = new PageRecord
            {
                Id = originalCode,
                Code = ((matchedCode.Length != 0) ? matchedCode : root),
                Kind = originalCode,
                Label = ((!string.IsNullOrEmpty(meta.Theme)) ? meta.Theme : ((matchedCode.Length != 0) ? catalog.GetName(matchedCode) : string.Empty)),
                Position = 0,
                Lines = new List<HazardEntry>(),
                Source = StringDecoder.GetString25(),
                IsEnabled = true,
                Footer = ((meta.DefaultLocale == StringDecoder.GetString11()) ? StringDecoder.GetString11() : StringDecoder.GetString62()),
                Caption = (string.IsNullOrEmpty(meta.Description) ? originalCode : meta.Description),
                Note = meta.Title ?? string.Empty,
                Summary = defaultPath
            };
            // Theme and the empty fallback are never null, so only GetName can leave Label null.
            // This reset keeps Label non-null.
            if (record.Label == null)
            {
                record.Label = string.Empty;
            }

            // Without a catalog match, Position stays 0 and Lines stays empty, so the record adds
            // no findings in GroupFindings.
            if (matchedCode.Length != 0)
            {
                record.Position = catalog.GetOrder(matchedCode);
                record.Lines = catalog.CollectEntriesByMask(record.Position, matchedCode);
            }

            // The branches below run in order and the first that applies sets Source. A
            // DefaultPath of GetString59 always gives the flagged status with mode as Header, even
            // when a mode is also set.
            if (defaultPath == StringDecoder.GetString59())
            {
                record.Source = StringDecoder.GetString7();
                record.Header = mode;
                return record;
            }

            // A non-empty mode gives the conditional status (GetString27) unless DefaultPath is
            // GetString58. GroupFindings and BuildNotices then show Header.
            if (mode.Length != 0 && defaultPath != StringDecoder.GetString58())
            {
                record.Source = StringDecoder.GetString27();
                record.Header = mode;
                return record;
            }

            // A Root the catalog did not recognise is marked with the flagged status and carries
            // no header text.
            if (matchedCode.Length == 0)
            {
                record.Source = StringDecoder.GetString7();
                record.Header = string.Empty;
                return record;
            }

            // A matched Root with no special path and no mode keeps the plain hit status
            // GetString25 set in the initializer.
            return record;
        }

        /// <summary>
        /// The lookup without overrides. AddLinkedRecords uses it to resolve each linked code, so
        /// linked codes go through the full ResolveQuery chain, group resolution included.
        /// </summary>
        internal static PageRecord ResolveName(HazardCatalog catalog, string originalCode)
        {
            return ResolveQuery(catalog, originalCode, null);
        }

        /// <summary>
        /// Returns null only when the trimmed input is empty. Otherwise it always returns a record,
        /// falling back to an unresolved one with Source GetString6. The normalized form is tried
        /// before the canonical alias form, and within each form the lookups run as abbreviation,
        /// alternate code, name, title, then keyword. The first hit wins, so reordering these
        /// checks changes which record a term gets.
        /// </summary>
        internal static PageRecord ResolveQuery(HazardCatalog catalog, string originalCode, SiteConfig meta)
        {
            string text = (originalCode ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return null;
            }

            // An override is used only when it names a Root. If ResolveFromMeta still returns
            // null, the catalog search below runs.
            if (meta != null && !string.IsNullOrEmpty(meta.Root))
            {
                PageRecord record = ResolveFromMeta(catalog, text, meta);
                if (record != null)
                {
                    return record;
                }
            }

            string normalizedCode = HazardCatalog.NormalizeText(text);
            string normalizedAlias = HazardCatalog.CanonicalName(text);
            List<string> list = new List<string>();
            list.Add(normalizedCode);
            // The canonical form is added only when it differs, so the same string is never
            // searched twice.
            if (!string.Equals(normalizedCode, normalizedAlias, StringComparison.Ordinal))
            {
                list.Add(normalizedAlias);
            }

            foreach (string item in list)
            {
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }

                // An abbreviation resolves to its prefix code, but the record is marked
                // conditional and carries the abbreviation's catalog suffix as Header. If the
                // prefix code is not in the catalog, the search goes on with the other lookups for
                // the same form.
                if (catalog.HasAbbreviation(item))
                {
                    string prefixCode = catalog.GetPrefix(item);
                    if (catalog.HasCode(prefixCode))
                    {
                        PageRecord abbreviationRecord = CreateRecord(catalog, text, prefixCode, true);
                        abbreviationRecord.Source = StringDecoder.GetString27();
                        abbreviationRecord.Header = catalog.GetSuffix(item) ?? string.Empty;
                        return abbreviationRecord;
                    }
                }

                // An alternate code produces a grouped record built by CreateRecordWithGroup.
                string alternateCode = catalog.FindAlternateCode(item);
                if (alternateCode != null)
                {
                    return CreateRecordWithGroup(catalog, text, alternateCode);
                }

                string nameCode = catalog.FindCodeByName(item);
                if (nameCode != null)
                {
                    // A name hit is checked for an alternate code first. A name that leads to a
                    // grouped code therefore still yields the grouped record, not a plain hit.
                    string nameAlternateCode = catalog.FindAlternateCode(HazardCatalog.NormalizeText(nameCode));
                    if (nameAlternateCode != null)
                    {
                        return CreateRecordWithGroup(catalog, text, nameAlternateCode);
                    }

                    return CreateRecord(catalog, text, nameCode, text != nameCode);
                }

                // Title hits go through the same alternate-code check as name hits.
                string titleCode = catalog.FindTitleByName(item);
                if (catalog.HasCode(titleCode))
                {
                    string titleAlternateCode = catalog.FindAlternateCode(HazardCatalog.NormalizeText(titleCode));
                    if (titleAlternateCode != null)
                    {
                        return CreateRecordWithGroup(catalog, text, titleAlternateCode);
                    }

                    return CreateRecord(catalog, text, titleCode, true);
                }

                // A keyword gets Source GetString64 and Position 0. No Lines or Group are assigned
                // here, so it is counted by SummarizeReport but contributes no catalog findings.
                if (catalog.IsKeyword(item))
                {
                    return new PageRecord
                    {
                        Id = text,
                        Code = item,
                        Kind = text,
                        Label = string.Empty,
                        Position = 0,
                        Source = StringDecoder.GetString64()
                    };
                }
            }

            // The extended-code search runs only after both forms have failed every lookup, and it
            // uses the canonical alias form.
            string extendedCode = FindExtendedCode(catalog, normalizedAlias);
            if (extendedCode != null)
            {
                // The suffix is the part of the extended code after the alias, with GetString81
                // matches removed. It is shown in the Header together with the full extended code.
                string suffix = Regex.Replace(extendedCode.Substring(normalizedAlias.Length), StringDecoder.GetString81(), string.Empty);
                PageRecord extendedRecord = CreateRecord(catalog, text, extendedCode, true);
                extendedRecord.Source = StringDecoder.GetString27();
                extendedRecord.Header = StringDecoder.GetString82() + extendedCode + StringDecoder.GetString83() + suffix + StringDecoder.GetString84();
                return extendedRecord;
            }

            // When nothing matched, the term is kept as its own Code with the GetString6 status.
            // IsMet counts this status, and BuildNotices reports it.
            return new PageRecord
            {
                Id = text,
                Code = text,
                Kind = text,
                Label = string.Empty,
                Position = 0,
                Source = StringDecoder.GetString6()
            };
        }

        /// <summary>
        /// Builds a plain hit record: the catalog name and order of the code, with Source
        /// GetString25. Lines are filled after the initializer because CollectEntriesByMask needs
        /// the Position that was just read.
        /// </summary>
        private static PageRecord CreateRecord(HazardCatalog catalog, string originalCode, string normalizedCode, bool binaryStatementMatched)
        {
            PageRecord record = new PageRecord
            {
                Id = originalCode,
                Code = normalizedCode,
                Kind = originalCode,
                Label = catalog.GetName(normalizedCode),
                Position = catalog.GetOrder(normalizedCode),
                Source = StringDecoder.GetString25()
            };
            record.Lines = catalog.CollectEntriesByMask(record.Position, normalizedCode);
            return record;
        }

        /// <summary>
        /// Builds a record for a grouped code. Label, Position and Lines come from LookupBase, and
        /// default to empty or 0 when it finds nothing. The ItemGroup takes its heading, name,
        /// category and summary from the catalog's HazardRecord. Source is GetString7 when that
        /// record is flagged and GetString26 otherwise.
        /// </summary>
        private static PageRecord CreateRecordWithGroup(HazardCatalog catalog, string originalCode, string normalizedCode)
        {
            HazardRecord hazardRecord = catalog.GetRecord(normalizedCode);
            PageRecord baseRecord = LookupBase(catalog, normalizedCode);
            ItemGroup group = new ItemGroup
            {
                Heading = normalizedCode,
                Subtitle = (hazardRecord != null) ? hazardRecord.Name : string.Empty,
                Footer = (hazardRecord != null) ? hazardRecord.Category : string.Empty,
                Notes = (hazardRecord != null) ? hazardRecord.Summary : string.Empty
            };
            PageRecord record = new PageRecord
            {
                Id = originalCode,
                Code = normalizedCode,
                Kind = originalCode,
                Label = (baseRecord != null) ? baseRecord.Label : string.Empty,
                Position = (baseRecord != null) ? baseRecord.Position : 0,
                Lines = (baseRecord != null) ? baseRecord.Lines : new List<HazardEntry>(),
                Source = (hazardRecord != null && hazardRecord.IsFlagged) ? StringDecoder.GetString7() : StringDecoder.GetString26(),
                Group = group
            };
            // Causes and Responses both get detail GetString85 and Precautions gets GetString86.
            // BuildGroupLegend sorts grouped findings by this detail. Without a HazardRecord the
            // group stays empty.
            if (hazardRecord != null)
            {
                AddLinkedRecords(catalog, group, hazardRecord.Causes, StringDecoder.GetString85(), normalizedCode, hazardRecord.IsFlagged);
                AddLinkedRecords(catalog, group, hazardRecord.Precautions, StringDecoder.GetString86(), normalizedCode, hazardRecord.IsFlagged);
                AddLinkedRecords(catalog, group, hazardRecord.Responses, StringDecoder.GetString85(), normalizedCode, hazardRecord.IsFlagged);
            }

            return record;
        }

        /// <summary>
        /// Resolves each link through ResolveName and keeps only records with a non-zero Position.
        /// Blank, unresolved and keyword results, which have Position 0 or are null, are dropped.
        /// Tag is the link's Reference if set, otherwise Title and Level wrapped by GetString87 and
        /// GetString88, otherwise empty. Extra records the parent code. A flagged parent marks
        /// every kept entry hidden, which keeps them out of GroupFindings and lists them in
        /// BuildNotices.
        /// </summary>
        private static void AddLinkedRecords(HazardCatalog catalog, ItemGroup group, List<HazardLink> links, string detail, string extra, bool hidden)
        {
            foreach (HazardLink link in links)
            {
                PageRecord record = ResolveName(catalog, link.Code);
                if (record != null && record.Position != 0)
                {
                    record.Detail = detail;
                    record.Tag = (!string.IsNullOrEmpty(link.Reference)) ? link.Reference : ((!string.IsNullOrEmpty(link.Title)) ? (link.Title + StringDecoder.GetString87() + link.Level + StringDecoder.GetString88()) : string.Empty);
                    record.Extra = extra;
                    if (hidden)
                    {
                        record.IsHidden = true;
                    }

                    group.Entries.Add(record);
                }
            }
        }

        /// <summary>
        /// Returns a partial record holding only Label, Position and Lines. The code is looked up
        /// by name when the catalog contains it as a name, otherwise by title. Null or empty input,
        /// or a failed lookup, gives null, which CreateRecordWithGroup reads as having no base
        /// data.
        /// </summary>
        private static PageRecord LookupBase(HazardCatalog catalog, string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }

            string normalizedCode = HazardCatalog.NormalizeText(code);
            string text = (catalog.ContainsName(normalizedCode) ? catalog.FindCodeByName(normalizedCode) : catalog.FindTitleByName(normalizedCode));
            if (text == null)
            {
                return null;
            }

            PageRecord record = new PageRecord();
            record.Label = catalog.GetName(text);
            record.Position = catalog.GetOrder(text);
            record.Lines = catalog.CollectEntriesByMask(catalog.GetOrder(text), text);
            return record;
        }

        /// <summary>
        /// The same as BuildReportWithOverrides with no override dictionary.
        /// </summary>
        internal static Catalog BuildReport(HazardCatalog catalog, string userInput, ICollection<string> existingCodes)
        {
            return BuildReportWithOverrides(catalog, userInput, existingCodes, null);
        }

        /// <summary>
        /// The build has three phases. First, parse the input and resolve each entry not already
        /// known. Second, count IsMet pages into Version and collect notices into Authors. Third,
        /// set Index, then Groups from Index, then Path from Groups. Path must come last because
        /// FormatReportLines reads report.Groups.
        /// </summary>
        internal static Catalog BuildReportWithOverrides(HazardCatalog catalog, string userInput, ICollection<string> existingCodes, IDictionary<string, SiteConfig> overrides)
        {
            HashSet<string> existingKeys = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> existingTerms = new HashSet<string>(StringComparer.Ordinal);
            // Each existing code is stored twice: as a raw key, to match parsed Body keys, and
            // normalized, to match terms.
            if (existingCodes != null)
            {
                foreach (string existingCode in existingCodes)
                {
                    if (string.IsNullOrEmpty(existingCode))
                    {
                        continue;
                    }
                    existingKeys.Add(existingCode);
                    existingTerms.Add(HazardCatalog.NormalizeText(existingCode));
                }
            }
            Catalog report = new Catalog();
            List<PageRecord> entries = ParseEntries(userInput);
            foreach (PageRecord item in entries)
            {
                // An entry is skipped when its Body key is already listed, or when its normalized
                // term equals any normalized existing code. For example, an existing code that
                // normalizes to the same text as a term suppresses that term in every section and
                // at every attempt.
                if (!existingKeys.Contains(item.Body) && !existingTerms.Contains(HazardCatalog.NormalizeText(item.Id)))
                {
                    SiteConfig value = null;
                    if (overrides != null)
                    {
                        // Overrides are looked up by the entry's Body key, so an override applies
                        // to one occurrence of a term in one section.
                        overrides.TryGetValue(item.Body, out value);
                    }
                    PageRecord record = ResolveQuery(catalog, item.Id, value);
                    if (record == null)
                    {
                        record = new PageRecord
                        {
                            Id = item.Id,
                            Code = item.Id,
                            Kind = item.Id,
                            Source = StringDecoder.GetString6()
                        };
                    }
                    // Body, Key and Name come from the parsed entry, because ResolveQuery knows
                    // nothing about sections or attempt keys.
                    record.Body = item.Body;
                    record.Key = item.Key;
                    record.Name = item.Name;
                    report.Pages.Add(record);
                }
            }
            // This pass runs after all pages are resolved. Version counts IsMet pages, and every
            // page's notices are appended in page order.
            foreach (PageRecord page in report.Pages)
            {
                if (IsMet(page.Source))
                {
                    report.Version++;
                }
                report.Authors.AddRange(BuildNotices(page));
            }
            report.Index = GroupFindings(report.Pages);
            report.Groups = BuildGroups(catalog, report.Index);
            report.Path = FormatReportLines(report, true, true);
            return report;
        }

        /// <summary>
        /// Every category in categoryNames is seeded with an empty list, so each category has an
        /// entry even with no findings. Codes outside those categories are dropped by AddFinding.
        /// Each page contributes one finding per HazardEntry in its Lines, keyed by the entry's
        /// Code. Each non-hidden linked record in its Group also contributes findings, carrying the
        /// group heading as Author and the link's detail and tag.
        /// </summary>
        internal static Dictionary<string, List<ArticleInfo>> GroupFindings(List<PageRecord> records)
        {
            Dictionary<string, List<ArticleInfo>> dictionary = new Dictionary<string, List<ArticleInfo>>(StringComparer.Ordinal);
            foreach (string categoryName in categoryNames)
            {
                dictionary[categoryName] = new List<ArticleInfo>();
            }
            foreach (PageRecord record in records)
            {
                foreach (HazardEntry item in record.Lines)
                {
                    AddFinding(dictionary, item.Code, new ArticleInfo
                    {
                        Alias = record.Code,
                        Prefix = record.Id,
                        Suffix = record.Id,
                        Headline = record.Label,
                        Subheadline = item.LocalNote,
                        Outro = ((record.Source == StringDecoder.GetString27()) ? record.Header : string.Empty),
                        Image = record.Name,
                        Thumbnail = record.Body,
                        IsPublished = record.IsEnabled,
                        Link = record.Footer
                    });
                }
                if (record.Group != null)
                {
                    foreach (PageRecord linkedRecord in record.Group.Entries)
                    {
                        if (linkedRecord.IsHidden)
                        {
                            continue;
                        }
                        foreach (HazardEntry linkedLine in linkedRecord.Lines)
                        {
                            AddFinding(dictionary, linkedLine.Code, new ArticleInfo
                            {
                                Alias = linkedRecord.Code,
                                Prefix = linkedRecord.Id,
                                Suffix = linkedRecord.Id,
                                Headline = linkedRecord.Label,
                                Subheadline = linkedLine.LocalNote,
                                Author = record.Group.Heading,
                                Category = linkedRecord.Detail,
                                Intro = linkedRecord.Tag,
                                Outro = ((linkedRecord.Source == StringDecoder.GetString27()) ? linkedRecord.Header : string.Empty),
                                Image = record.Name
                            });
                        }
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Deduplicates findings within a category by an identifier built from alias, subheadline,
        /// detail, outro and a marker for whether Author is set. Direct and grouped findings for
        /// the same code therefore never merge. A repeated direct finding is dropped. A repeated
        /// grouped finding instead adds its group heading to the existing Author. For example,
        /// groups A and B linking the same code leave one finding whose Author lists A and then B.
        /// A category key not in the map is ignored.
        /// </summary>
        private static void AddFinding(Dictionary<string, List<ArticleInfo>> findingMap, string categoryKey, ArticleInfo item)
        {
            List<ArticleInfo> findings;
            if (!findingMap.TryGetValue(categoryKey, out findings))
            {
                return;
            }
            string identifier = string.Join(StringDecoder.GetString89(), new string[]
            {
                item.Alias,
                item.Subheadline ?? string.Empty,
                item.Category ?? string.Empty,
                item.Outro ?? string.Empty,
                string.IsNullOrEmpty(item.Author) ? StringDecoder.GetString91() : StringDecoder.GetString90()
            });
            // The identifier is stored on the finding so later calls can compare against it
            // without rebuilding it.
            item.Identifier = identifier;
            foreach (ArticleInfo existing in findings)
            {
                if (existing.Identifier == identifier)
                {
                    if (!string.IsNullOrEmpty(item.Author))
                    {
                        List<string> merged = new List<string>();
                        if (!string.IsNullOrEmpty(existing.Author))
                        {
                            // Existing authors are split on '、', and the same character is used
                            // again in BuildGroupLegend. A heading already present is not added
                            // twice.
                            merged.AddRange(existing.Author.Split('、'));
                        }
                        if (!merged.Contains(item.Author))
                        {
                            merged.Add(item.Author);
                        }
                        existing.Author = string.Join(StringDecoder.GetString19(), merged.ToArray());
                    }
                    return;
                }
            }
            findings.Add(item);
        }

        /// <summary>
        /// Produces one ArticleGroup per category in categoryNames order, including empty ones. The
        /// slug prefers the category label, then the catalog entry's name, then the raw category
        /// code.
        /// </summary>
        private static List<ArticleGroup> BuildGroups(HazardCatalog catalog, Dictionary<string, List<ArticleInfo>> findingMap)
        {
            List<ArticleGroup> list = new List<ArticleGroup>();
            foreach (string text in categoryNames)
            {
                HazardEntry hazardEntry = catalog.GetEntry(text);
                List<ArticleInfo> value;
                if (!findingMap.TryGetValue(text, out value))
                {
                    value = new List<ArticleInfo>();
                }
                list.Add(new ArticleGroup
                {
                    Code = text,
                    Slug = ((GetCategoryLabel(text) != string.Empty) ? GetCategoryLabel(text) : ((hazardEntry != null) ? hazardEntry.Name : text)),
                    Caption = ((hazardEntry != null) ? hazardEntry.Category : string.Empty),
                    Articles = value,
                    Legend = BuildGroupLegend(catalog, text, value)
                });
            }
            return list;
        }

        /// <summary>
        /// An empty category gets only the prefix plus its default text from categoryDefaults, or
        /// GetString94 when it has none. Otherwise findings are ordered as direct ones first, then
        /// grouped ones with detail GetString85, then the remaining grouped ones, keeping input
        /// order inside each part. The legend is the prefix, the category label and count, the
        /// noted count if any, the joined findings, one line per finding with an Outro, and finally
        /// the distinct group headings.
        /// </summary>
        private static string BuildGroupLegend(HazardCatalog catalog, string categoryKey, List<ArticleInfo> items)
        {
            HazardEntry hazardEntry = catalog.GetEntry(categoryKey);
            // The prefix uses the catalog entry's Category, falls back to its Name, and is empty
            // when the category is not in the catalog.
            string arg = ((hazardEntry != null && !string.IsNullOrEmpty(hazardEntry.Category)) ? hazardEntry.Category : ((hazardEntry != null) ? hazardEntry.Name : string.Empty));
            string prefix = StringDecoder.GetString92() + arg + StringDecoder.GetString93();
            if (items.Count == 0)
            {
                string value;
                if (categoryDefaults.TryGetValue(categoryKey, out value))
                {
                    return prefix + value;
                }

                return prefix + StringDecoder.GetString94();
            }

            List<ArticleInfo> directFindings = new List<ArticleInfo>();

            List<ArticleInfo> causeFindings = new List<ArticleInfo>();

            List<ArticleInfo> otherGroupedFindings = new List<ArticleInfo>();
            foreach (ArticleInfo item in items)
            {
                if (string.IsNullOrEmpty(item.Author))
                {
                    directFindings.Add(item);
                }
                else if (item.Category == StringDecoder.GetString85())
                {
                    causeFindings.Add(item);
                }
                else
                {
                    otherGroupedFindings.Add(item);
                }
            }
            List<ArticleInfo> groupedFindings = new List<ArticleInfo>();
            groupedFindings.AddRange(causeFindings);
            groupedFindings.AddRange(otherGroupedFindings);
            List<ArticleInfo> orderedFindings = new List<ArticleInfo>();
            orderedFindings.AddRange(directFindings);
            orderedFindings.AddRange(groupedFindings);
            StringBuilder findingsText = new StringBuilder();
            foreach (ArticleInfo finding in orderedFindings)
            {
                if (findingsText.Length != 0)
                {
                    findingsText.Append(StringDecoder.GetString19());
                }
                findingsText.Append(FormatFinding(finding));
            }
            // Findings with a non-empty Outro (the conditional text) are collected in display
            // order. They are counted in the header and listed one per line after the findings.
            List<ArticleInfo> notedFindings = new List<ArticleInfo>();
            foreach (ArticleInfo finding in orderedFindings)
            {
                if (!string.IsNullOrEmpty(finding.Outro))
                {
                    notedFindings.Add(finding);
                }
            }
            StringBuilder legend = new StringBuilder();
            legend.Append(prefix);
            legend.Append(StringDecoder.GetString95()).Append(GetCategoryLabel(categoryKey)).Append(StringDecoder.GetString96()).Append(orderedFindings.Count)
                .Append(StringDecoder.GetString97());
            if (notedFindings.Count != 0)
            {
                legend.Append(StringDecoder.GetString98()).Append(notedFindings.Count).Append(StringDecoder.GetString99());
            }

            legend.Append(StringDecoder.GetString100()).Append(findingsText.ToString()).Append(StringDecoder.GetString101());

            foreach (ArticleInfo finding in notedFindings)
            {
                legend.Append(StringDecoder.GetString102()).Append(finding.Suffix).Append(StringDecoder.GetString103()).Append(finding.Outro);
            }

            // Headings are split from each grouped finding's Author and deduplicated, keeping the
            // order they were first seen in.
            List<string> groupHeadings = new List<string>();
            foreach (ArticleInfo finding in groupedFindings)
            {
                if (!string.IsNullOrEmpty(finding.Author))
                {
                    string author = finding.Author;
                    foreach (string heading in author.Split('、'))
                    {
                        if (heading.Length != 0 && !groupHeadings.Contains(heading))
                        {
                            groupHeadings.Add(heading);
                        }
                    }
                }
            }
            if (groupHeadings.Count != 0)
            {
                legend.Append(StringDecoder.GetString104()).Append(string.Join(StringDecoder.GetString19(), groupHeadings.ToArray())).Append(StringDecoder.GetString105());
            }
            return legend.ToString();
        }

        /// <summary>
        /// The result is the alias, or Prefix when Alias is empty, followed by a bracketed list.
        /// The list holds the user's spelling when it differs from the alias, the headline, the
        /// subheadline and the group author, joined by GetString93. For example, Alias C, Prefix c
        /// and Headline H give C with GetString106 plus c and GetString14 plus H inside
        /// GetString109 and GetString110. With nothing to list, the bare code is returned.
        /// </summary>
        internal static string FormatFinding(ArticleInfo item)
        {
            List<string> list = new List<string>();
            if (!string.IsNullOrEmpty(item.Prefix) && item.Prefix != item.Alias)
            {
                list.Add(StringDecoder.GetString106() + item.Prefix);
            }
            if (!string.IsNullOrEmpty(item.Headline))
            {
                list.Add(StringDecoder.GetString14() + item.Headline);
            }
            if (!string.IsNullOrEmpty(item.Subheadline))
            {
                list.Add(item.Subheadline);
            }
            if (!string.IsNullOrEmpty(item.Author))
            {
                list.Add(StringDecoder.GetString107() + item.Author + StringDecoder.GetString108());
            }

            string text = ((!string.IsNullOrEmpty(item.Alias)) ? item.Alias : item.Prefix);
            if (list.Count == 0)
            {
                return text;
            }
            return text + StringDecoder.GetString109() + string.Join(StringDecoder.GetString93(), list.ToArray()) + StringDecoder.GetString110();
        }

        /// <summary>
        /// The checks are independent, so one page can produce several notices. Examples are an
        /// override notice and a conditional notice for the same record, or an override notice and
        /// an unresolved notice. Each notice carries the page's Body and Id so it can be traced
        /// back to its input occurrence.
        /// </summary>
        private static List<NameRecord> BuildNotices(PageRecord record)
        {
            List<NameRecord> notices = new List<NameRecord>();
            if (record.IsEnabled)
            {
                // Footer holds one of two values set by ResolveFromMeta, and this picks the
                // matching text.
                string footerText = ((record.Footer == StringDecoder.GetString11()) ? StringDecoder.GetString42() : StringDecoder.GetString41());
                // The caption is appended only when it is non-empty and differs from Id.
                // ResolveFromMeta defaults Caption to the original term, so an override with no
                // Description adds nothing here.
                string message = StringDecoder.GetString111() + record.Id + StringDecoder.GetString112() + record.Code + StringDecoder.GetString113() + footerText + ((record.Caption.Length != 0 && record.Caption != record.Id) ? (StringDecoder.GetString114() + record.Caption + StringDecoder.GetString115()) : string.Empty) + StringDecoder.GetString116();
                if (record.Source == StringDecoder.GetString7())
                {
                    // Summary holds the override's DefaultPath, so only a GetString59 path gets
                    // the GetString118 wording.
                    message += ((record.Summary == StringDecoder.GetString59()) ? StringDecoder.GetString118() : StringDecoder.GetString117());
                }
                notices.Add(new NameRecord
                {
                    Title = ((record.Source == StringDecoder.GetString7()) ? StringDecoder.GetString17() : StringDecoder.GetString119()),
                    Suffix = record.Body,
                    Alias = record.Id,
                    Prefix = message
                });
            }
            if (record.Source == StringDecoder.GetString6())
            {
                notices.Add(new NameRecord
                {
                    Title = StringDecoder.GetString17(),
                    Suffix = record.Body,
                    Alias = record.Id,
                    Prefix = StringDecoder.GetString111() + record.Id + StringDecoder.GetString120()
                });
            }
            if (record.Source == StringDecoder.GetString27())
            {
                notices.Add(new NameRecord
                {
                    Title = StringDecoder.GetString119(),
                    Suffix = record.Body,
                    Alias = record.Id,
                    Prefix = StringDecoder.GetString111() + record.Id + StringDecoder.GetString121() + record.Code + StringDecoder.GetString122() + record.Header
                });
            }
            // A flagged record that did not come from an override gets a notice naming its group's
            // category, or GetString125 when the group has none, plus the codes of linked entries
            // hidden because the record was flagged.
            if (record.Source == StringDecoder.GetString7() && !record.IsEnabled)
            {
                List<string> hiddenCodes = new List<string>();
                if (record.Group != null)
                {
                    foreach (PageRecord item in record.Group.Entries)
                    {
                        if (item.IsHidden)
                        {
                            hiddenCodes.Add(item.Code);
                        }
                    }
                }
                string hiddenCodesText = ((hiddenCodes.Count != 0) ? (StringDecoder.GetString123() + string.Join(StringDecoder.GetString19(), hiddenCodes.ToArray()) + StringDecoder.GetString124()) : string.Empty);
                string categoryText = ((record.Group != null && !string.IsNullOrEmpty(record.Group.Footer)) ? record.Group.Footer : StringDecoder.GetString125());
                string[] messageParts = new string[5]
                {
                    StringDecoder.GetString111(),
                    record.Id,
                    StringDecoder.GetString126(),
                    categoryText,
                    hiddenCodesText
                };
                notices.Add(new NameRecord
                {
                    Title = StringDecoder.GetString119(),
                    Suffix = record.Body,
                    Alias = record.Id,
                    Prefix = string.Concat(messageParts)
                });
            }
            return notices;
        }

        /// <summary>
        /// Returns the catalog suffix for the normalized code, or empty when the catalog has none.
        /// </summary>
        internal static string GetNote(HazardCatalog catalog, string code)
        {
            return catalog.GetSuffix(HazardCatalog.NormalizeText(code)) ?? string.Empty;
        }

        /// <summary>
        /// Searches the name and title indexes for keys containing the normalized input, and then
        /// the alias form when it differs. Each hit whose index value is a catalog code becomes a
        /// suggestion. Suggestions are deduplicated by code, keeping the best rank, then sorted by
        /// CompareSuggestions and cut to maxResults, or to 20 when maxResults is zero or negative.
        /// Blank input gives an empty list.
        /// </summary>
        internal static List<ReportConfig> FindSuggestions(HazardCatalog catalog, string input, int maxResults)
        {
            List<ReportConfig> list = new List<ReportConfig>();
            string value = (input ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return list;
            }
            string normalizedCode = HazardCatalog.NormalizeText(value);
            string normalizedAlias = HazardCatalog.CanonicalName(value);
            List<string> searchTerms = new List<string>();
            // When normalization leaves nothing, the alias form alone is searched. Empty terms are
            // skipped in the loop below.
            if (normalizedCode.Length != 0 && normalizedCode != normalizedAlias)
            {
                searchTerms.Add(normalizedCode);
                searchTerms.Add(normalizedAlias);
            }
            else
            {
                searchTerms.Add((normalizedCode.Length != 0) ? normalizedCode : normalizedAlias);
            }

            Dictionary<string, ReportConfig> dictionary = new Dictionary<string, ReportConfig>(StringComparer.Ordinal);
            foreach (string item in searchTerms)
            {
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }

                foreach (KeyValuePair<string, string> nameEntry in catalog.NameIndex())
                {
                    if (nameEntry.Key.IndexOf(item, StringComparison.Ordinal) >= 0)
                    {
                        AddSuggestion(catalog, dictionary, nameEntry.Key, nameEntry.Value, normalizedCode, false);
                    }
                }

                foreach (KeyValuePair<string, string> titleEntry in catalog.TitleIndex())
                {
                    if (titleEntry.Key.IndexOf(item, StringComparison.Ordinal) >= 0)
                    {
                        AddSuggestion(catalog, dictionary, titleEntry.Key, titleEntry.Value, normalizedCode, true);
                    }
                }
            }

            list.AddRange(dictionary.Values);
            list.Sort(CompareSuggestions);
            int limit = ((maxResults > 0) ? maxResults : 20);
            return list.GetRange(0, Math.Min(limit, list.Count));
        }

        /// <summary>
        /// Keys that do not lead to a catalog code are ignored. A code already suggested is
        /// replaced only when the new rank is strictly lower, so on a tie the first match found
        /// stays. Alias is filled only for title matches.
        /// </summary>
        private static void AddSuggestion(HazardCatalog catalog, Dictionary<string, ReportConfig> results, string matchedCode, string normalized, string normalizedUserInput, bool isTitle)
        {
            if (!catalog.HasCode(normalized))
            {
                return;
            }

            // Rank is measured against the normalized input even when the hit came from the alias
            // form. With input AB: key AB gets 0, ABC gets 1, XAB gets 2.
            int rank = ((matchedCode == normalizedUserInput) ? 0 : (matchedCode.StartsWith(normalizedUserInput, StringComparison.Ordinal) ? 1 : 2));
            ReportConfig value;
            if (results.TryGetValue(normalized, out value) && value.Height <= rank)
            {
                return;
            }

            int order = catalog.GetOrder(normalized);
            ReportConfig suggestion = new ReportConfig();
            suggestion.Name = normalized;
            suggestion.Alias = (isTitle ? matchedCode : string.Empty);
            suggestion.Header = (catalog.GetName(normalized) ?? string.Empty);
            suggestion.Width = order;
            suggestion.Rows = catalog.CollectEntriesByMask(order, normalized);
            suggestion.Description = GetNote(catalog, normalized);
            suggestion.Theme = StringDecoder.GetString62();
            suggestion.Notes = matchedCode;
            suggestion.Height = rank;
            suggestion.IsVisible = isTitle;
            results[normalized] = suggestion;
        }

        /// <summary>
        /// Each group's Legend is written in list order, separated by GetString127. With headings
        /// on, group i is prefixed by lineLabels[i] only when numbering is requested and i is under
        /// ten, the number of labels; other groups get just the slug. A null Groups list gives an
        /// empty string.
        /// </summary>
        internal static string FormatReportLines(Catalog report, bool includeNumbers, bool includeHeadings)
        {
            List<ArticleGroup> groups = report.Groups;
            if (groups == null)
            {
                groups = new List<ArticleGroup>();
            }
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < groups.Count; i++)
            {
                ArticleGroup group = groups[i];
                if (stringBuilder.Length != 0)
                {
                    stringBuilder.Append(StringDecoder.GetString127());
                }
                if (includeHeadings)
                {
                    string slug = group.Slug ?? string.Empty;
                    string value = ((includeNumbers && i < lineLabels.Length) ? (lineLabels[i] + StringDecoder.GetString19() + slug + StringDecoder.GetString128()) : (slug + StringDecoder.GetString128()));
                    stringBuilder.Append(value).Append(StringDecoder.GetString32());
                }
                stringBuilder.Append(group.Legend);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Each page falls into exactly one bucket by its Source, and any unrecognised status
        /// counts as unknown. Grouped and flagged pages are reported as one combined figure. The
        /// Version count is appended only when it is non-zero. An empty report returns the fixed
        /// GetString129 text.
        /// </summary>
        internal static string SummarizeReport(Catalog report)
        {
            int count = report.Pages.Count;
            if (count == 0)
            {
                return StringDecoder.GetString129();
            }
            int hitCount = 0;
            int conditionalCount = 0;
            int groupedCount = 0;
            int flaggedCount = 0;
            int keywordCount = 0;
            int unknownCount = 0;
            foreach (PageRecord item in report.Pages)
            {
                if (item.Source == StringDecoder.GetString25())
                {
                    hitCount++;
                }
                else if (item.Source == StringDecoder.GetString27())
                {
                    conditionalCount++;
                }
                else if (item.Source == StringDecoder.GetString26())
                {
                    groupedCount++;
                }
                else if (item.Source == StringDecoder.GetString7())
                {
                    flaggedCount++;
                }
                else if (item.Source == StringDecoder.GetString64())
                {
                    keywordCount++;
                }
                else
                {
                    unknownCount++;
                }
            }

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(StringDecoder.GetString96()).Append(count).Append(StringDecoder.GetString130())
                .Append(hitCount)
                .Append(StringDecoder.GetString131())
                .Append(conditionalCount)
                .Append(StringDecoder.GetString132())
                .Append(groupedCount + flaggedCount)
                .Append(StringDecoder.GetString133())
                .Append(keywordCount)
                .Append(StringDecoder.GetString134())
                .Append(unknownCount);
            if (report.Version != 0)
            {
                stringBuilder.Append(StringDecoder.GetString135()).Append(report.Version).Append(StringDecoder.GetString136());
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns one label and count pair per category in categoryNames order. report.Index must
        /// already be set, as BuildReportWithOverrides does. A category missing from Index counts
        /// as 0.
        /// </summary>
        internal static List<KeyValuePair<string, int>> CountSections(Catalog report)
        {
            List<KeyValuePair<string, int>> counts = new List<KeyValuePair<string, int>>();
            foreach (string category in categoryNames)
            {
                List<ArticleInfo> findings;
                int count = (report.Index.TryGetValue(category, out findings) ? findings.Count : 0);
                string label = string.Concat(GetCategoryLabel(category), StringDecoder.GetString137(), count.ToString(), StringDecoder.GetString138());
                counts.Add(new KeyValuePair<string, int>(label, count));
            }
            return counts;
        }

        /// <summary>
        /// Orders suggestions by rank, then shorter code first, then ordinal text. The subtractions
        /// only see ranks 0 to 2 and string lengths, which are never negative, so they cannot
        /// overflow.
        /// </summary>
        private static int CompareSuggestions(ReportConfig a, ReportConfig b)
        {
            if (a.Height != b.Height)
            {
                return a.Height - b.Height;
            }
            if (a.Name.Length != b.Name.Length)
            {
                return a.Name.Length - b.Name.Length;
            }
            return string.CompareOrdinal(a.Name, b.Name);
        }

        /// <summary>
        /// Seven category keys. Their order sets the order of report groups, of CountSections
        /// results and of the numbering in FormatReportLines. categoryLabels and categoryDefaults
        /// are keyed by the same values.
        /// </summary>
        internal static readonly string[] categoryNames = new string[]
        {
            StringDecoder.GetString139(),
            StringDecoder.GetString140(),
            StringDecoder.GetString141(),
            StringDecoder.GetString142(),
            StringDecoder.GetString143(),
            StringDecoder.GetString144(),
            StringDecoder.GetString145()
        };

        private static readonly Dictionary<string, string> categoryLabels = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { StringDecoder.GetString139(), StringDecoder.GetString146() },
            { StringDecoder.GetString140(), StringDecoder.GetString147() },
            { StringDecoder.GetString141(), StringDecoder.GetString148() },
            { StringDecoder.GetString142(), StringDecoder.GetString149() },
            { StringDecoder.GetString143(), StringDecoder.GetString150() },
            { StringDecoder.GetString144(), StringDecoder.GetString151() },
            { StringDecoder.GetString145(), StringDecoder.GetString152() }
        };

        private static readonly Dictionary<string, string> categoryDefaults = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { StringDecoder.GetString139(), StringDecoder.GetString153() },
            { StringDecoder.GetString140(), StringDecoder.GetString154() },
            { StringDecoder.GetString141(), StringDecoder.GetString155() },
            { StringDecoder.GetString142(), StringDecoder.GetString156() },
            { StringDecoder.GetString143(), StringDecoder.GetString157() },
            { StringDecoder.GetString144(), StringDecoder.GetString158() },
            { StringDecoder.GetString145(), StringDecoder.GetString159() }
        };

        /// <summary>
        /// Seven section ids, with GetString71, the default section of ParseEntries, last.
        /// sectionLabels gives each id its display label.
        /// </summary>
        internal static readonly string[] sectionNames = new string[]
        {
            StringDecoder.GetString160(),
            StringDecoder.GetString161(),
            StringDecoder.GetString162(),
            StringDecoder.GetString163(),
            StringDecoder.GetString164(),
            StringDecoder.GetString165(),
            StringDecoder.GetString71()
        };

        private static readonly Dictionary<string, string> sectionLabels = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { StringDecoder.GetString160(), StringDecoder.GetString166() },
            { StringDecoder.GetString161(), StringDecoder.GetString167() },
            { StringDecoder.GetString162(), StringDecoder.GetString168() },
            { StringDecoder.GetString163(), StringDecoder.GetString169() },
            { StringDecoder.GetString164(), StringDecoder.GetString170() },
            { StringDecoder.GetString165(), StringDecoder.GetString171() },
            { StringDecoder.GetString71(), StringDecoder.GetString172() }
        };

        /// <summary>
        /// Maps alias text back to a section id. Each section's own label from sectionLabels is
        /// also a key here, so writing a section label as a line prefix switches to that section.
        /// </summary>
        private static readonly Dictionary<string, string> sectionAliases = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { StringDecoder.GetString166(), StringDecoder.GetString160() },
            { StringDecoder.GetString173(), StringDecoder.GetString160() },
            { StringDecoder.GetString174(), StringDecoder.GetString160() },
            { StringDecoder.GetString175(), StringDecoder.GetString160() },
            { StringDecoder.GetString176(), StringDecoder.GetString160() },
            { StringDecoder.GetString167(), StringDecoder.GetString161() },
            { StringDecoder.GetString177(), StringDecoder.GetString161() },
            { StringDecoder.GetString178(), StringDecoder.GetString161() },
            { StringDecoder.GetString179(), StringDecoder.GetString161() },
            { StringDecoder.GetString180(), StringDecoder.GetString161() },
            { StringDecoder.GetString168(), StringDecoder.GetString162() },
            { StringDecoder.GetString181(), StringDecoder.GetString162() },
            { StringDecoder.GetString182(), StringDecoder.GetString162() },
            { StringDecoder.GetString183(), StringDecoder.GetString162() },
            { StringDecoder.GetString169(), StringDecoder.GetString163() },
            { StringDecoder.GetString184(), StringDecoder.GetString163() },
            { StringDecoder.GetString185(), StringDecoder.GetString163() },
            { StringDecoder.GetString186(), StringDecoder.GetString163() },
            { StringDecoder.GetString170(), StringDecoder.GetString164() },
            { StringDecoder.GetString187(), StringDecoder.GetString164() },
            { StringDecoder.GetString188(), StringDecoder.GetString164() },
            { StringDecoder.GetString189(), StringDecoder.GetString164() },
            { StringDecoder.GetString190(), StringDecoder.GetString164() },
            { StringDecoder.GetString171(), StringDecoder.GetString165() },
            { StringDecoder.GetString191(), StringDecoder.GetString165() },
            { StringDecoder.GetString192(), StringDecoder.GetString165() },
            { StringDecoder.GetString193(), StringDecoder.GetString165() },
            { StringDecoder.GetString172(), StringDecoder.GetString71() },
            { StringDecoder.GetString194(), StringDecoder.GetString71() }
        };

        /// <summary>
        /// Ten numbering labels. FormatReportLines prefixes a group heading with one of them only
        /// for the first ten groups.
        /// </summary>
        private static readonly string[] lineLabels = new string[]
        {
            StringDecoder.GetString195(),
            StringDecoder.GetString196(),
            StringDecoder.GetString197(),
            StringDecoder.GetString198(),
            StringDecoder.GetString199(),
            StringDecoder.GetString200(),
            StringDecoder.GetString201(),
            StringDecoder.GetString202(),
            StringDecoder.GetString203(),
            StringDecoder.GetString204()
        };
    }
}
