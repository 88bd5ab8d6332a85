using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Localization;

namespace App
{
    /// <summary>
    /// One library row as kept in the JSON file. FromServer marks rows that came from the service,
    /// which CleanupServerRows removes.
    /// </summary>
    internal sealed class CacheItem
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string Department { get; set; }
        public string ImplementDate { get; set; }
        public string LatestCode { get; set; }
        public string LatestName { get; set; }
        public bool FromServer { get; set; }
    }

    /// <summary>
    /// The local library, kept as one JSON file in the data folder. Rows are keyed by their
    /// normalized code, so differently written forms of one code share a row.
    /// </summary>
    internal sealed class ItemStore
    {
        private readonly string path;
        private readonly string tokenPath;
        /// <summary>
        /// This is true when the library file existed but could not be read or parsed. The next
        /// Save then keeps that file as a backup instead of overwriting it.
        /// </summary>
        private bool unreadable;
        /// <summary>
        /// The limit is raised to 5 × 1024 × 1024 = 5,242,880 characters. A larger library file
        /// fails to deserialize and is handled like an unreadable one.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 5 * 1024 * 1024 };
        private List<CacheItem> rows = new List<CacheItem>();

        internal ItemStore()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.dU());
            Directory.CreateDirectory(root);
            path = Path.Combine(root, "office-library.json");
            // The token lives beside the library, e.g. "office-library.json.sync".
            tokenPath = path + ".sync";
            Reload();
        }

        /// <summary>
        /// Returns a copy so callers cannot alter the stored list.
        /// </summary>
        internal List<CacheItem> GetAllItems() { return rows.ToList(); }

        internal void Reload()
        {
            try
            {
                // A missing file and a file holding JSON null both give an empty library.
                List<CacheItem> source = File.Exists(path) ? json.Deserialize<List<CacheItem>>(File.ReadAllText(path, Encoding.UTF8)) ?? new List<CacheItem>() : new List<CacheItem>();
                rows = Normalize(source);
                // The file is written back only when Normalize dropped or merged rows. Fields that
                // were merely trimmed are not saved here.
                if (File.Exists(path) && rows.Count != source.Count)
                {
                    Save();
                }
            }
            catch { rows = new List<CacheItem>(); unreadable = File.Exists(path); }
        }

        internal List<CacheItem> Search(string query)
        {
            string text = (query ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return GetAllItems();
            }
            // The trimmed query may appear anywhere in code, name or department, ignoring case.
            // For example, "abc" matches the code "X ABC-1".
            return rows.Where(row => (row.Code + " " + row.Name + " " + row.Department).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        internal CacheItem FindItemByKey(string key)
        {
            string normalized = CitationText.Normalize(key);
            // A key that normalizes to no stored code gives null.
            return rows.FirstOrDefault(row => CitationText.Normalize(row.Code) == normalized);
        }

        internal static ImportRecord ToImportRecord(CacheItem item, string requestedCode)
        {
            return new ImportRecord
            {
                RequestedCode = requestedCode,
                IsValid = true,
                IsSuccess = true,
                Code = item.Code,
                Name = item.Name,
                Status = item.Status,
                ApprovalDept = item.Department,
                ImplementDate = item.ImplementDate,
                LatestCode = item.LatestCode,
                LatestName = item.LatestName
            };
        }

        internal void Upsert(CacheItem entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Code))
            {
                throw new InvalidDataException("标准编号不能为空");
            }
            // Abolished entries are never stored; upserting one deletes any existing row with that
            // code.
            if (string.Equals(entry.Status, StringDecoder.GetString316(), StringComparison.OrdinalIgnoreCase))
            {
                Remove(entry.Code);
                return;
            }
            string key = CitationText.Normalize(entry.Code);
            // A match is replaced in place, so the row keeps its position in the list and in
            // search results.
            int index = rows.FindIndex(row => CitationText.Normalize(row.Code) == key);
            if (index >= 0)
            {
                rows[index] = entry;
            }
            else
            {
                rows.Add(entry);
            }
            // Each change rewrites the whole file at once.
            Save();
        }

        internal int ImportRecords(IEnumerable<ImportRecord> records)
        {
            int updated = 0;
            foreach (ImportRecord record in records ?? Enumerable.Empty<ImportRecord>())
            {
                if (record == null || !record.IsValid)
                {
                    continue;
                }
                if (string.Equals(record.Status, StringDecoder.GetString316(), StringComparison.OrdinalIgnoreCase))
                {
                    // An abolished record is removed and, when it names a successor, that
                    // successor is added as current and counted.
                    Remove(string.IsNullOrWhiteSpace(record.Code) ? record.RequestedCode : record.Code);
                    if (!string.IsNullOrWhiteSpace(record.LatestCode))
                    {
                        Upsert(new CacheItem { Code = record.LatestCode, Name = record.LatestName, Status = StringDecoder.GetString312(), FromServer = true });
                        updated++;
                    }
                    continue;
                }
                Upsert(new CacheItem
                {
                    Code = string.IsNullOrWhiteSpace(record.Code) ? record.RequestedCode : record.Code,
                    Name = record.Name,
                    Status = record.Status,
                    Department = record.ApprovalDept,
                    ImplementDate = record.ImplementDate,
                    LatestCode = record.LatestCode,
                    LatestName = record.LatestName,
                    FromServer = true
                });
                updated++;
            }
            return updated;
        }

        /// <summary>
        /// Rewrites stored statuses to their resolved value for the given server day and saves
        /// only if something changed.
        /// </summary>
        internal int ExpireItems(DateTime referenceDate)
        {
            int updated = 0;
            foreach (CacheItem row in rows)
            {
                string resolved = DateFormatting.ResolveStatus(row.Status, row.ImplementDate, referenceDate);
                if (!string.Equals(resolved, row.Status, StringComparison.OrdinalIgnoreCase))
                {
                    row.Status = resolved;
                    updated++;
                }
            }
            if (updated > 0)
            {
                Save();
            }
            return updated;
        }

        internal void Remove(string code)
        {
            string key = CitationText.Normalize(code);
            // The file is saved even when no row matched.
            rows.RemoveAll(row => CitationText.Normalize(row.Code) == key);
            Save();
        }

        internal int CleanupServerRows()
        {
            int before = rows.Count;
            // Rows added by hand have FromServer false and are kept. The return value is the
            // number removed.
            rows.RemoveAll(row => row.FromServer);
            Save();
            return before - rows.Count;
        }

        internal void Export(string target)
        {
            Dictionary<string, object> envelope = new Dictionary<string, object>
            {
                { "schema", 1 },
                { "exportedAt", DateTime.UtcNow.ToString("o") },
                { "rows", rows }
            };
            File.WriteAllText(target, json.Serialize(envelope), new UTF8Encoding(false));
        }

        internal void Import(string source)
        {
            Dictionary<string, object> envelope = json.DeserializeObject(File.ReadAllText(source, Encoding.UTF8)) as Dictionary<string, object>;
            // Only schema 1 is accepted. A schema value that is not a number makes Convert.ToInt32
            // throw, and nothing is replaced.
            if (envelope == null || !envelope.ContainsKey("schema") || Convert.ToInt32(envelope["schema"]) != 1 || !envelope.ContainsKey("rows"))
            {
                throw new InvalidDataException("备份格式不正确");
            }
            // The whole library is replaced by the backup's rows, normalized like a normal load.
            rows = Normalize(json.Deserialize<List<CacheItem>>(json.Serialize(envelope["rows"])) ?? new List<CacheItem>());
            Save();
        }

        internal string ReadSyncToken()
        {
            // A missing or unreadable token file reads as an empty token.
            try { return File.Exists(tokenPath) ? File.ReadAllText(tokenPath, Encoding.UTF8).Trim() : string.Empty; }
            catch { return string.Empty; }
        }

        internal void WriteSyncToken(string token)
        {
            File.WriteAllText(tokenPath, token ?? string.Empty, new UTF8Encoding(false));
        }

        private static List<CacheItem> Normalize(IEnumerable<CacheItem> source)
        {
            List<CacheItem> result = new List<CacheItem>();
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CacheItem row in source ?? Enumerable.Empty<CacheItem>())
            {
                if (row == null || string.IsNullOrWhiteSpace(row.Code) || string.Equals(row.Status, StringDecoder.GetString316(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                row.Code = row.Code.Trim();
                row.Name = (row.Name ?? string.Empty).Trim();
                // A row stored without a status is read as GetString312.
                row.Status = (row.Status ?? StringDecoder.GetString312()).Trim();
                row.Department = (row.Department ?? string.Empty).Trim();
                row.ImplementDate = (row.ImplementDate ?? string.Empty).Trim();
                string key = CitationText.Normalize(row.Code);
                // The first row per normalized code wins; rows whose normalized code is empty are
                // dropped.
                if (key.Length > 0 && keys.Add(key))
                {
                    result.Add(row);
                }
            }
            return result;
        }

        private void Save()
        {
            string tmp = path + ".tmp";
            // Writing to a temp file and swapping it in keeps the previous library intact if
            // serialization or writing fails; a file that could not be read is kept as a backup.
            File.WriteAllText(tmp, json.Serialize(rows), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                // File.Replace needs an existing destination, so the first save moves the temp
                // file into place instead. After one replace the unreadable flag is cleared, so
                // only the first save after a failed load keeps the old file as path + ".bak".
                File.Replace(tmp, path, unreadable ? path + ".bak" : null);
                unreadable = false;
            }
            else
            {
                File.Move(tmp, path);
            }
        }
    }
}
