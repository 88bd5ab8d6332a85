/*
 * Keeps a local JSON list of standard entries, unique by StandardParser.Canonical code, in
 * office-library.json. Reload reads and normalizes the file. Each mutating method changes _rows in
 * memory and then calls Save, which writes through a temp file. Abolished entries are not kept:
 * Normalize drops them, and Upsert turns them into a removal. ImplementationStatus re-evaluates a
 * "pending" status against a server date, so entries become "current" once their implementation
 * date is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Fenlenix.OfficeNative
{
    internal sealed class LibraryEntry
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string Department { get; set; }
        public string ImplementDate { get; set; }
        public string LatestCode { get; set; }
        public string LatestName { get; set; }
        /// <summary>
        /// Marks rows written by Merge; CleanupServerRows deletes these and leaves hand-entered
        /// rows.
        /// </summary>
        public bool FromServer { get; set; }
    }

    internal static class ImplementationStatus
    {
        /// <summary>
        /// A blank status counts as "current". Only "pending" with a server date and a parsable
        /// date is re-evaluated. For an implementation date of 2024-05-01, a server date of
        /// 2024-05-01 gives "current" and 2024-04-30 gives "pending".
        /// </summary>
        internal static string EffectiveStatus(string status, string implementDate, DateTime? serverDate)
        {
            string current = string.IsNullOrWhiteSpace(status) ? "current" : status.Trim();
            DateTime date;
            if (!string.Equals(current, "pending", StringComparison.OrdinalIgnoreCase) || !serverDate.HasValue || !TryParseDate(implementDate, out date))
            {
                return current;
            }
            return date.Date <= serverDate.Value.Date ? "current" : "pending";
        }
        /// <summary>
        /// For an implementation date of 2024-05-10 and a server date of 2024-05-01, days is 9. The
        /// label comparisons are case-sensitive, so "Current" is shown as it stands.
        /// </summary>
        internal static string DisplayLabel(string status, string implementDate, DateTime? serverDate)
        {
            string effective = EffectiveStatus(status, implementDate, serverDate);
            DateTime date;
            if (effective == "pending" && serverDate.HasValue && TryParseDate(implementDate, out date))
            {
                int days = (date.Date - serverDate.Value.Date).Days;
                if (days > 0)
                {
                    return "即将实施（还有 " + days + " 天实施）";
                }
            }
            if (effective == "current")
            {
                return "现行";
            }
            if (effective == "abolished")
            {
                return "废止";
            }
            if (effective == "pending")
            {
                return "即将实施";
            }
            if (effective == "postponed")
            {
                return "暂不实施";
            }
            return string.IsNullOrWhiteSpace(effective) ? "未知" : effective;
        }
        internal static bool TryParseDate(string value, out DateTime date)
        {
            string normalized = (value ?? string.Empty).Trim();
            // Only the first 10 characters, up to a space or 'T', are kept, so a trailing time
            // part is dropped; "2024年5月1日" maps to "2024-5-1" and parses via the short pattern.
            if (normalized.Length >= 10)
            {
                normalized = normalized.Substring(0, 10).Split(' ', 'T')[0];
            }
            normalized = normalized.Replace('/', '-').Replace('年', '-').Replace("月", "-").Replace("日", string.Empty);
            // Only these two invariant-culture patterns are accepted, so a compact form like
            // "20240501" fails.
            return DateTime.TryParseExact(normalized, new string[] { "yyyy-MM-dd", "yyyy-M-d" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
        }
    }

    internal sealed class LocalLibraryStore
    {
        private readonly string _path;
        /// <summary>
        /// Set when an existing file could not be parsed, so the next Save keeps the old file as a
        /// .bak backup.
        /// </summary>
        private bool _unreadable;
        /// <summary>
        /// Raises the serializer's JSON length limit to 5 × 1024 × 1024 characters so that large
        /// libraries still load.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 5 * 1024 * 1024 };
        private List<LibraryEntry> _rows = new List<LibraryEntry>();

        internal LocalLibraryStore()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenlenixOfficeWps");
            Directory.CreateDirectory(root);
            _path = Path.Combine(root, "office-library.json");
            // Loading in the constructor means Rows and Search are usable immediately.
            Reload();
        }

        /// <summary>
        /// Returns a new list, but the entries are shared objects. Editing an entry's properties
        /// changes the store in memory without saving it.
        /// </summary>
        internal List<LibraryEntry> Rows { get { return _rows.ToList(); } }

        internal void Reload()
        {
            try
            {
                // A missing file or a JSON null both give an empty list.
                List<LibraryEntry> source = File.Exists(_path) ? _json.Deserialize<List<LibraryEntry>>(File.ReadAllText(_path, Encoding.UTF8)) ?? new List<LibraryEntry>() : new List<LibraryEntry>();
                _rows = Normalize(source);
                // If Normalize dropped rows (blank codes, abolished entries or duplicates), the
                // cleaned list is written back.
                if (File.Exists(_path) && _rows.Count != source.Count)
                {
                    Save();
                }
            }
            catch { _rows = new List<LibraryEntry>(); _unreadable = File.Exists(_path); }
        }

        /// <summary>
        /// Matches the text anywhere in code, name and department joined by spaces, ignoring case.
        /// A blank query returns every row.
        /// </summary>
        internal List<LibraryEntry> Search(string query)
        {
            string text = (query ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return Rows;
            }
            return _rows.Where(row => (row.Code + " " + row.Name + " " + row.Department).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        internal void Upsert(LibraryEntry entry)
        {
            // The index is found before the abolished check, but an abolished entry always leads
            // to Remove. The entry is stored as given, without Normalize's trimming. A replacement
            // keeps its position, and each call saves.
            if (entry == null || string.IsNullOrWhiteSpace(entry.Code))
            {
                throw new InvalidDataException("标准编号不能为空");
            }
            string key = StandardParser.Canonical(entry.Code);
            int index = _rows.FindIndex(row => StandardParser.Canonical(row.Code) == key);
            if (string.Equals(entry.Status, "abolished", StringComparison.OrdinalIgnoreCase))
            {
                Remove(entry.Code);
                return;
            }
            if (index >= 0)
            {
                _rows[index] = entry;
            }
            else
            {
                _rows.Add(entry);
            }
            Save();
        }

        /// <summary>
        /// Skips null or not-found records. An abolished record removes its code, or the requested
        /// code, and adds any suggested replacement as a current server row. Each Upsert or Remove
        /// saves separately. For records [not found, abolished with a suggestion, current], the
        /// method returns 2.
        /// </summary>
        internal int Merge(IEnumerable<StandardRecord> records)
        {
            int updated = 0;
            foreach (StandardRecord record in records ?? Enumerable.Empty<StandardRecord>())
            {
                if (record == null || !record.Found)
                {
                    continue;
                }
                if (string.Equals(record.Status, "abolished", StringComparison.OrdinalIgnoreCase))
                {
                    Remove(string.IsNullOrWhiteSpace(record.Code) ? record.RequestedCode : record.Code);
                    if (!string.IsNullOrWhiteSpace(record.SuggestedCode))
                    {
                        Upsert(new LibraryEntry
                        {
                            Code = record.SuggestedCode,
                            Name = record.SuggestedName,
                            Status = "current",
                            FromServer = true
                        });
                        updated++;
                    }
                    continue;
                }
                Upsert(new LibraryEntry
                {
                    Code = string.IsNullOrWhiteSpace(record.Code) ? record.RequestedCode : record.Code,
                    Name = record.Name,
                    Status = record.Status,
                    Department = record.ApprovalDept,
                    ImplementDate = record.ImplementDate,
                    LatestCode = record.SuggestedCode,
                    LatestName = record.SuggestedName,
                    FromServer = true
                });
                updated++;
            }
            return updated;
        }

        /// <summary>
        /// Besides promoting due "pending" rows, this also rewrites a null or blank status to
        /// "current", because EffectiveStatus maps it so. It saves only when something changed.
        /// </summary>
        internal int PromoteDuePending(DateTime serverDate)
        {
            int updated = 0;
            foreach (LibraryEntry row in _rows)
            {
                string effective = ImplementationStatus.EffectiveStatus(row.Status, row.ImplementDate, serverDate);
                if (!string.Equals(effective, row.Status, StringComparison.OrdinalIgnoreCase))
                {
                    row.Status = effective;
                    updated++;
                }
            }
            if (updated > 0)
            {
                Save();
            }
            return updated;
        }

        /// <summary>
        /// Removes every row with the same canonical code and saves even when none matched.
        /// </summary>
        internal void Remove(string code)
        {
            string key = StandardParser.Canonical(code);
            _rows.RemoveAll(row => StandardParser.Canonical(row.Code) == key);
            Save();
        }

        /// <summary>
        /// Returns how many server rows were removed. It saves even when none were.
        /// </summary>
        internal int CleanupServerRows()
        {
            int before = _rows.Count;
            _rows.RemoveAll(row => row.FromServer);
            Save();
            return before - _rows.Count;
        }

        internal void Export(string path)
        {
            // Import expects this same shape: schema 1 and a rows array.
            Dictionary<string, object> envelope = new Dictionary<string, object>
            {
                { "schema", 1 },
                { "exportedAt", DateTime.UtcNow.ToString("o") },
                { "rows", _rows }
            };
            File.WriteAllText(path, _json.Serialize(envelope), new UTF8Encoding(false));
        }

        internal void Import(string path)
        {
            // A non-numeric schema makes Convert.ToInt32 throw rather than raise
            // InvalidDataException.
            Dictionary<string, object> envelope = _json.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
            if (envelope == null || !envelope.ContainsKey("schema") || Convert.ToInt32(envelope["schema"]) != 1 || !envelope.ContainsKey("rows"))
            {
                throw new InvalidDataException("备份格式不正确");
            }
            // DeserializeObject yields dictionaries, so the rows are re-serialized and
            // deserialized as typed entries. The import replaces the library entirely and does not
            // merge.
            string rowsJson = _json.Serialize(envelope["rows"]);
            _rows = Normalize(_json.Deserialize<List<LibraryEntry>>(rowsJson) ?? new List<LibraryEntry>());
            Save();
        }

        /// <summary>
        /// Trims fields in place on the given entries and defaults a null status to "current". The
        /// first row for each canonical key wins, keys compare ignoring case, and rows with an
        /// empty key are dropped.
        /// </summary>
        private static List<LibraryEntry> Normalize(IEnumerable<LibraryEntry> source)
        {
            List<LibraryEntry> rows = new List<LibraryEntry>();
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (LibraryEntry row in source ?? Enumerable.Empty<LibraryEntry>())
            {
                if (row == null || string.IsNullOrWhiteSpace(row.Code) || string.Equals(row.Status, "abolished", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                row.Code = row.Code.Trim();
                row.Name = (row.Name ?? string.Empty).Trim();
                row.Status = (row.Status ?? "current").Trim();
                row.Department = (row.Department ?? string.Empty).Trim();
                row.ImplementDate = (row.ImplementDate ?? string.Empty).Trim();
                string key = StandardParser.Canonical(row.Code);
                if (key.Length > 0 && keys.Add(key))
                {
                    rows.Add(row);
                }
            }
            return rows;
        }

        private void Save()
        {
            string tmp = _path + ".tmp";
            // Writing to a temp file and swapping it in keeps the previous library intact if
            // serialization or writing fails; a file that could not be read is kept as a backup.
            File.WriteAllText(tmp, _json.Serialize(_rows), new UTF8Encoding(false));
            if (File.Exists(_path))
            {
                // File.Replace needs an existing destination, so the first save uses Move. After a
                // failed read _rows is empty, so this write leaves an empty list while the .bak
                // keeps the old content.
                File.Replace(tmp, _path, _unreadable ? _path + ".bak" : null);
                _unreadable = false;
            }
            else
            {
                File.Move(tmp, _path);
            }
        }
    }
}
