/*
 * Loads a hazard registry from JSON into ordinal dictionaries and answers lookups by code,
 * normalised name, title, keyword and abbreviation. LoadShared reads the text from an embedded
 * resource or, failing that, from a file in the assembly folder or a local application data
 * folder, parses it with JsonParser and caches the result in a static field. FromJson builds an
 * uncached catalog from given text. Load fills the raw tables from top-level JSON sections and
 * then calls BuildIndexes to derive the normalised lookup tables from them. Name-based lookups
 * expect text already passed through NormalizeText, because that is the form the index keys are
 * stored in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Localization;

namespace App
{
    internal sealed class HazardCatalog
    {
        internal const string ResourceName = "Fenlenix.OfficeNative.data.hazard-registry.json";
        /// <summary>
        /// Set only after a successful load, so a failed load leaves it null and the next call
        /// tries again.
        /// </summary>
        private static HazardCatalog shared;

        /// <summary>
        /// Counts the codes table, not the entries dictionary.
        /// </summary>
        internal int EntryCount { get { return codes.Count; } }
        internal int TitleCount { get { return titles.Count; } }

        internal static HazardCatalog LoadShared()
        {
            if (shared != null) return shared;
            string jsonText = ReadRegistryText();
            if (string.IsNullOrEmpty(jsonText))
            {
                // Reached only when neither the resource nor any file gave text; a malformed text
                // instead throws from JsonParser inside Load, before the cache is set.
                throw new InvalidOperationException(StringDecoder.GetString275());
            }
            var catalog = new HazardCatalog();
            catalog.Load(jsonText);
            shared = catalog;
            return catalog;
        }

        /// <summary>
        /// Builds a fresh catalog without touching the shared cache; null, empty or malformed text
        /// throws from JsonParser.
        /// </summary>
        internal static HazardCatalog FromJson(string json)
        {
            var catalog = new HazardCatalog();
            catalog.Load(json);
            return catalog;
        }

        private static string ReadRegistryText()
        {
            string embedded = ReadEmbeddedRegistry();
            // The embedded resource wins; files are read only when it is missing or empty.
            if (!string.IsNullOrEmpty(embedded)) return embedded;
            // Directories are tried in order and the first existing file is returned; an I/O error
            // on one directory is swallowed so the next one is tried.
            foreach (string directory in GetSearchPaths())
            {
                try
                {
                    string path = Path.Combine(directory, StringDecoder.GetString276());
                    if (File.Exists(path))
                    {
                        return File.ReadAllText(path, Encoding.UTF8);
                    }
                }
                catch { }
            }
            // Empty tells LoadShared that no source was found.
            return string.Empty;
        }

        private static string ReadEmbeddedRegistry()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // A missing resource gives a null stream, handled below; any exception also yields
                // empty, so the file search still runs.
                using (Stream stream = assembly.GetManifestResourceStream(StringDecoder.GetString277()))
                {
                    if (stream == null) return string.Empty;
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch { return string.Empty; }
        }

        private static IEnumerable<string> GetSearchPaths()
        {
            string assemblyPath = string.Empty;
            // Location may be empty or fail to be read; in both cases this directory is just
            // skipped.
            try { assemblyPath = Assembly.GetExecutingAssembly().Location; } catch { }
            if (!string.IsNullOrEmpty(assemblyPath))
            {
                string directory = Path.GetDirectoryName(assemblyPath);
                if (!string.IsNullOrEmpty(directory)) yield return directory;
            }
            // The second candidate is a subfolder of the local application data folder and is
            // always yielded.
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.dU());
        }

        /// <summary>
        /// Each section goes through AsDictionary or AsArray, so a missing or wrongly typed section
        /// is treated as empty rather than failing. A key repeated in the JSON keeps the last value
        /// the parser stored.
        /// </summary>
        private void Load(string json)
        {
            var root = JsonParser.ParseJson(json);
            // Ranks are the bit values used by CollectEntriesByMask; a non-numeric rank becomes 0,
            // which that method skips.
            foreach (var pair in AsDictionary(GetValue(root, StringDecoder.GetString278())))
                ranks[pair.Key] = ToInt(pair.Value);

            foreach (var pair in AsDictionary(GetValue(root, StringDecoder.GetString279())))
            {
                var fields = AsDictionary(pair.Value);
                entries[pair.Key] = new HazardEntry
                {
                    Code = pair.Key,
                    Name = ReadString(fields, StringDecoder.GetString280()),
                    Category = ReadString(fields, StringDecoder.GetString281()),
                    Summary = ReadString(fields, StringDecoder.GetString282())
                };
            }

            foreach (var pair in AsDictionary(GetValue(root, StringDecoder.GetString283())))
            {
                // A code entry must be an array and becomes a two-item list of name and order
                // text, e.g. ["X", 5] gives {"X", "5"}; a missing second item uses the
                // GetString284 default and other shapes are skipped.
                var items = pair.Value as object[];
                if (items != null)
                {
                    codes[pair.Key] = new List<string>
                    {
                        items.Length > 0 ? Convert.ToString(items[0]) : string.Empty,
                        items.Length > 1 ? Convert.ToString(ToInt(items[1])) : StringDecoder.GetString284()
                    };
                }
            }

            foreach (var pair in AsDictionary(GetValue(root, StringDecoder.GetString285())))
            {
                // Each note set maps a key, matched later against rank bits written as text, to
                // its note.
                var notes = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var note in AsDictionary(pair.Value)) notes[note.Key] = Convert.ToString(note.Value);
                localNotes[pair.Key] = notes;
            }

            foreach (var pair in AsDictionary(GetValue(root, StringDecoder.GetString286())))
            {
                titles[pair.Key] = Convert.ToString(pair.Value);
            }

            foreach (var item in AsArray(GetValue(root, StringDecoder.GetString287())))
            {
                string keyword = Convert.ToString(item);
                // Empty or null keywords are dropped.
                if (!string.IsNullOrEmpty(keyword)) keywords.Add(keyword);
            }

            foreach (var pair in AsDictionary(GetValue(root, StringDecoder.GetString288())))
                records[pair.Key] = CreateRecord(pair.Key, AsDictionary(pair.Value));

            foreach (var pair in AsDictionary(GetValue(root, StringDecoder.GetString289())))
            {
                var fields = AsDictionary(pair.Value);
                // Prefixes and suffixes are filled with the same keys, and a missing field gives
                // empty text.
                prefixes[pair.Key] = ReadString(fields, StringDecoder.GetString290());
                suffixes[pair.Key] = ReadString(fields, StringDecoder.GetString291());
            }

            var source = AsDictionary(GetValue(root, StringDecoder.GetString292()));
            // When the source section is absent, Header is just the GetString231 separator between
            // two empty strings.
            Header = ReadString(source, StringDecoder.GetString293()) + StringDecoder.GetString231() + ReadString(source, StringDecoder.GetString294());
            // Must run last, since every index is derived from the tables filled above.
            this.BuildIndexes();
        }

        /// <summary>
        /// Missing text fields become empty. IsFlagged is true only for a bool true or text parsing
        /// as true. The three link lists are filled in place from arrays.
        /// </summary>
        private static HazardRecord CreateRecord(string code, Dictionary<string, object> fields)
        {
            var record = new HazardRecord
            {
                Code = code,
                Name = ReadString(fields, StringDecoder.GetString295()),
                Category = ReadString(fields, StringDecoder.GetString296()),
                Summary = ReadString(fields, StringDecoder.GetString297()),
                IsFlagged = ToBool(GetValue(fields, StringDecoder.GetString7()))
            };
            ReadLinks(record.Causes, GetValue(fields, StringDecoder.GetString298()));
            ReadLinks(record.Precautions, GetValue(fields, StringDecoder.GetString299()));
            ReadLinks(record.Responses, GetValue(fields, StringDecoder.GetString300()));
            return record;
        }

        private static void ReadLinks(List<HazardLink> target, object value)
        {
            foreach (object item in AsArray(value))
            {
                var fields = AsDictionary(item);
                var code = ReadString(fields, StringDecoder.GetString301());
                // Links without a code are dropped; a non-object item yields an empty dictionary
                // and so no code.
                if (!string.IsNullOrEmpty(code))
                {
                    target.Add(new HazardLink
                    {
                        Code = code,
                        Title = ReadString(fields, StringDecoder.GetString302()),
                        Level = ReadString(fields, StringDecoder.GetString303()),
                        Reference = ReadString(fields, StringDecoder.GetString304())
                    });
                }
            }
        }

        /// <summary>
        /// Each lookup is cleared before it is refilled, so a rebuild starts from empty; keys are
        /// passed through NormalizeText and any that normalise to empty are skipped.
        /// </summary>
        private void BuildIndexes()
        {
            codeLookup.Clear();
            normalizedCodes.Clear();
            foreach (string id in codes.Keys)
            {
                string normalized = NormalizeText(id);
                // For codes, the first raw id producing a given normalised form wins, and
                // normalizedCodes keeps the distinct forms in the dictionary's enumeration order.
                if (normalized.Length == 0 || codeLookup.ContainsKey(normalized)) continue;
                codeLookup[normalized] = id;
                normalizedCodes.Add(normalized);
            }
            titleLookup.Clear();
            foreach (string key in titles.Keys)
            {
                string value = NormalizeText(key);
                // Titles also keep the first key per normalised form.
                if (value.Length > 0 && !titleLookup.ContainsKey(value)) titleLookup[value] = titles[key];
            }
            recordLookup.Clear();
            foreach (string key in records.Keys)
            {
                string value = NormalizeText(key);
                // Unlike codes and titles, a later record key overwrites an earlier one with the
                // same normalised form.
                if (value.Length > 0) recordLookup[value] = key;
            }
            keywordLookup.Clear();
            foreach (string item in keywords)
            {
                string value = NormalizeText(item);
                if (value.Length > 0) keywordLookup.Add(value);
            }
            abbreviationLookup.Clear();
            foreach (string key in prefixes.Keys)
            {
                string normalized = NormalizeText(key);
                // Maps the normalised abbreviation back to the raw key shared by prefixes and
                // suffixes; later keys overwrite earlier ones.
                if (normalized.Length > 0) abbreviationLookup[normalized] = key;
            }
        }

        internal int GetRank(string code)
        {
            int value;
            // An unknown code ranks 0, which CollectEntriesByMask treats as having no bit.
            return ranks.TryGetValue(code, out value) ? value : 0;
        }

        internal HazardEntry GetEntry(string code)
        {
            HazardEntry value;
            return entries.TryGetValue(code, out value) ? value : null;
        }

        /// <summary>
        /// These return the internal collections themselves, so they reflect any later rebuild.
        /// </summary>
        internal IEnumerable<string> OrderedCodes() { return normalizedCodes; }
        internal IEnumerable<KeyValuePair<string, string>> NameIndex() { return codeLookup; }
        internal IEnumerable<KeyValuePair<string, string>> TitleIndex() { return titleLookup; }

        /// <summary>
        /// Expects an already normalised name, since codeLookup keys are stored in that form.
        /// </summary>
        internal bool ContainsName(string name) { return codeLookup.ContainsKey(name); }
        internal bool HasCode(string code) { return !string.IsNullOrEmpty(code) && codes.ContainsKey(code); }

        internal string FindCodeByName(string name)
        {
            string value;
            return codeLookup.TryGetValue(name, out value) ? value : null;
        }

        internal string FindTitleByName(string name)
        {
            string value;
            return titleLookup.TryGetValue(name, out value) ? value : null;
        }

        internal string FindAlternateCode(string name)
        {
            string value;
            return recordLookup.TryGetValue(name, out value) ? value : null;
        }

        internal bool IsKeyword(string text) { return keywordLookup.Contains(text); }
        internal bool HasAbbreviation(string text) { return abbreviationLookup.ContainsKey(text); }

        internal string GetPrefix(string text)
        {
            string regulationId;
            // Two steps: normalised abbreviation to raw key, then raw key to prefix; an unknown
            // abbreviation gives null.
            if (!abbreviationLookup.TryGetValue(text, out regulationId)) return null;
            string value;
            return prefixes.TryGetValue(regulationId, out value) ? value : null;
        }

        internal string GetSuffix(string text)
        {
            string regulationId;
            if (!abbreviationLookup.TryGetValue(text, out regulationId)) return null;
            string value;
            return suffixes.TryGetValue(regulationId, out value) ? value : string.Empty;
        }

        internal string GetName(string code)
        {
            List<string> value;
            // Item 0 of the code's list is its name; an unknown code gives empty.
            return codes.TryGetValue(code, out value) ? value[0] : string.Empty;
        }

        internal int GetOrder(string code)
        {
            List<string> value;
            // Item 1 holds the order as text and is parsed back, so an unparsable value gives 0.
            return codes.TryGetValue(code, out value) ? ToInt(value[1]) : 0;
        }

        internal HazardRecord GetRecord(string code)
        {
            HazardRecord value;
            return records.TryGetValue(code, out value) ? value : null;
        }

        /// <summary>
        /// Walks Resolver.categoryNames in order and keeps each category whose rank shares a bit
        /// with mask. With ranks A=1 and B=4, mask 5 keeps both and mask 2 keeps neither. Each item
        /// is a new HazardEntry, so stored entries stay unchanged, and a category without an entry
        /// uses its own code as name. The note is looked up by the rank as invariant text, e.g.
        /// "4"; a missing set or note leaves it empty.
        /// </summary>
        internal List<HazardEntry> CollectEntriesByMask(int mask, string noteSet)
        {
            var result = new List<HazardEntry>();
            Dictionary<string, string> set;
            // A null set name is looked up as empty; an unknown name leaves set null.
            localNotes.TryGetValue(noteSet ?? string.Empty, out set);
            foreach (string category in Resolver.categoryNames)
            {
                int bit = this.GetRank(category);
                if (bit == 0 || (mask & bit) == 0) continue;
                HazardEntry entry = this.GetEntry(category);
                var item = new HazardEntry
                {
                    Code = category,
                    Name = entry != null ? entry.Name : category,
                    Category = entry != null ? entry.Category : string.Empty,
                    Summary = entry != null ? entry.Summary : string.Empty,
                    LocalNote = string.Empty
                };
                if (set != null)
                {
                    string note;
                    if (set.TryGetValue(bit.ToString(CultureInfo.InvariantCulture), out note)) item.LocalNote = note;
                }
                result.Add(item);
            }
            return result;
        }

        internal static string NormalizeText(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var value = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                char mapped = ch;
                // 65248 is 0xFEE0, the distance from the full-width block U+FF01..U+FF5E to ASCII
                // '!'..'~'.
                if (ch >= '！' && ch <= '～') mapped = (char)(ch - 65248);
                else if (ch == '　') mapped = ' ';
                else if (ch == '【') mapped = '[';
                else if (ch == '】') mapped = ']';
                else if (ch == '〔') mapped = '[';
                else if (ch == '〕') mapped = ']';
                else if (ch == '［') mapped = '[';
                else if (ch == '］') mapped = ']';
                else if (StringDecoder.GetString305().IndexOf(ch) >= 0) mapped = '-';
                else if (StringDecoder.GetString306().IndexOf(ch) >= 0) mapped = '\'';
                if (mapped == ' ') continue;
                if (mapped == '\u00A0') continue;
                // U+200B to U+200F are zero-width space, joiners and direction marks, U+2060 is
                // the word joiner and U+FEFF the byte order mark.
                if (mapped >= '\u200B' && mapped <= '\u200F') continue;
                if (mapped == '\u2060') continue;
                if (mapped == '\uFEFF') continue;
                if (char.IsWhiteSpace(mapped)) continue;
                value.Append(mapped);
            }
            return value.ToString().Trim();
        }

        /// <summary>
        /// Normalises, then strips five decoded patterns for up to three rounds, stopping early
        /// once a round changes nothing, so a removal that exposes a new match is still caught.
        /// Dashes, middle dots, commas and ideographic commas are trimmed from the ends last.
        /// </summary>
        internal static string CanonicalName(string text)
        {
            string value = NormalizeText(text);
            for (int count = 0; count < 3; count++)
            {
                string before = value;
                value = Regex.Replace(value, StringDecoder.GetString307(), string.Empty);
                value = Regex.Replace(value, StringDecoder.GetString308(), string.Empty);
                value = Regex.Replace(value, StringDecoder.GetString309(), string.Empty);
                value = Regex.Replace(value, StringDecoder.GetString310(), string.Empty);
                value = Regex.Replace(value, StringDecoder.GetString311(), string.Empty);
                if (value == before) break;
            }
            return value.Trim('-', '·', ',', '、').Trim();
        }

        private static object GetValue(Dictionary<string, object> fields, string key)
        {
            if (fields == null) return null;
            object value;
            return fields.TryGetValue(key, out value) ? value : null;
        }

        private static Dictionary<string, object> AsDictionary(object value)
        {
            // Null or non-object values give a new empty dictionary, so callers can iterate
            // without checks.
            return value as Dictionary<string, object> ?? new Dictionary<string, object>(StringComparer.Ordinal);
        }

        private static object[] AsArray(object value)
        {
            // Null or non-array values give an empty array.
            return value as object[] ?? new object[0];
        }

        private static string ReadString(Dictionary<string, object> fields, string key)
        {
            object value = GetValue(fields, key);
            // Numbers and bools become invariant-culture text, so 2.5 stays "2.5" in any locale.
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static int ToInt(object raw)
        {
            if (raw == null) return 0;
            // The parser yields int for integers that fit, so this is the direct path; other
            // values go through text, so "12" gives 12 while 2.5 or a long beyond int range gives
            // 0.
            if (raw is int) return (int)raw;
            int value;
            return int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out value) ? value : 0;
        }

        private static bool ToBool(object raw)
        {
            if (raw is bool) return (bool)raw;
            bool value;
            // Only a bool true or text parsing as true (case-insensitive) gives true; null and
            // anything else give false.
            return bool.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out value) && value;
        }

        /// <summary>
        /// Raw code id to [name, order text], filled in Load and read by GetName and GetOrder.
        /// </summary>
        private readonly Dictionary<string, List<string>> codes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Note set name to a map from rank text to note.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> localNotes = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> titles = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<string> keywords = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, HazardRecord> records = new Dictionary<string, HazardRecord>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> prefixes = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> suffixes = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> ranks = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, HazardEntry> entries = new Dictionary<string, HazardEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Normalised code name to raw code id; the first id per form wins.
        /// </summary>
        private readonly Dictionary<string, string> codeLookup = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> titleLookup = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Normalised record key to raw record key.
        /// </summary>
        private readonly Dictionary<string, string> recordLookup = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<string> keywordLookup = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Normalised abbreviation to the key used in prefixes and suffixes.
        /// </summary>
        private readonly Dictionary<string, string> abbreviationLookup = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Distinct normalised code names, returned by OrderedCodes.
        /// </summary>
        private readonly List<string> normalizedCodes = new List<string>();

        /// <summary>
        /// Set at the end of Load from the source section.
        /// </summary>
        internal string Header = string.Empty;
    }
}
