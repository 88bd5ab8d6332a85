using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace App
{
    internal sealed class ImportRecord
    {
        public string RequestedCode = null;
        public bool IsValid = false;
        public bool IsSuccess = false;
        public string Message = null;
        public string Code = null;
        public string Name = null;
        public string Status = null;
        public string ApprovalDept = null;
        public string ImplementDate = null;
        public string LatestCode = null;
        public string LatestName = null;
    }

    internal sealed class ClientInfo
    {
        public string ServerDate = null;
        public string Version = null;
        public string DownloadUrl = null;
        public string Notes = null;
    }

    /// <summary>
    /// Client of the standards service. It also carries the request plumbing SessionClient and
    /// ApiClient send through, so CancelAll aborts their requests too. The service address comes
    /// from FENLENIX_SERVICE_URL, read on every request, and falls back to the older client's one.
    /// </summary>
    internal sealed class FenlenixApiClient
    {
        internal const string ServiceUrlVariable = "FENLENIX_SERVICE_URL";
        private const string DefaultServiceUrl = "https://standards.example/standards-api/";
        private const int MaxResponseLength = 5242880;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = MaxResponseLength };
        private readonly object requestLock = new object();
        private readonly HashSet<HttpWebRequest> requests = new HashSet<HttpWebRequest>();
        private readonly LicenseStore access;

        internal FenlenixApiClient(LicenseStore access)
        {
            this.access = access;
        }

        /// <summary>
        /// Codes are normalized and de-duplicated ignoring case before sending; an empty list skips
        /// the network call. Every code gets a record, not valid when the service has no row for it.
        /// </summary>
        internal async Task<Dictionary<string, ImportRecord>> LookupStandardsAsync(IEnumerable<string> codes)
        {
            List<string> cleaned = codes.Select(CitationText.Normalize).Where(code => code.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Dictionary<string, ImportRecord> result = new Dictionary<string, ImportRecord>(StringComparer.OrdinalIgnoreCase);
            if (cleaned.Count == 0)
            {
                return result;
            }
            Dictionary<string, object> results = GetDictionary(await SendAsync("api/standards/batch", new Dictionary<string, object> { { "codes", cleaned } }), "results");
            foreach (string code in cleaned)
            {
                result[code] = ParseRecord(code, GetDictionary(results, code));
            }
            return result;
        }

        /// <summary>
        /// Uploads the custom rows; the service answers with the count it took.
        /// </summary>
        internal Task<Dictionary<string, object>> UploadRowsAsync(IList<IList<string>> rows)
        {
            return SendAsync("api/rows/upload", new Dictionary<string, object> { { "rows", rows } });
        }

        /// <summary>
        /// Looks up the cited Name of each mention with a name, at most 20. The result is
        /// index-aligned with those mentions; a slot stays null when no record with another code
        /// matches the name.
        /// </summary>
        internal async Task<List<ImportRecord>> LookupNamesAsync(IEnumerable<BookMetadata> mentions)
        {
            List<BookMetadata> queries = (mentions ?? Enumerable.Empty<BookMetadata>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name)).Take(20).ToList();
            List<ImportRecord> result = Enumerable.Repeat<ImportRecord>(null, queries.Count).ToList();
            if (queries.Count == 0)
            {
                return result;
            }
            List<Dictionary<string, object>> items = queries.Select((query, i) => new Dictionary<string, object>
            {
                { "id", i.ToString() }, { "code", query.Code ?? string.Empty }, { "name", query.Name }, { "limit", 10 }
            }).ToList();
            Dictionary<string, object> results = GetDictionary(await SendAsync("api/standards/name-batch", new Dictionary<string, object> { { "queries", items } }), "results");
            for (int i = 0; i < queries.Count; i++)
            {
                object entry;
                if (results == null || !results.TryGetValue(i.ToString(), out entry))
                {
                    continue;
                }
                string code = CitationText.Normalize(queries[i].Code);
                List<ImportRecord> records = ((entry as IEnumerable) ?? new object[0]).Cast<object>()
                    .Select(value => ParseRecord(queries[i].Code, value as Dictionary<string, object>))
                    .Where(record => record.IsValid && !string.IsNullOrWhiteSpace(record.Code)
                        && !string.Equals(CitationText.Normalize(record.Code), code, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                string expectedName = CitationText.CleanQuotes(queries[i].Name);
                List<ImportRecord> nameMatches = records.Where(record => string.Equals(CitationText.CleanQuotes(record.Name), expectedName, StringComparison.OrdinalIgnoreCase)).ToList();
                // An exact name wins; only when none exists does containment either way count.
                if (nameMatches.Count == 0)
                {
                    nameMatches = records.Where(record =>
                    {
                        string actual = CitationText.CleanQuotes(record.Name);
                        return actual.Contains(expectedName) || expectedName.Contains(actual);
                    }).ToList();
                }
                result[i] = nameMatches.FirstOrDefault(item => item.Status == Localization.StringDecoder.GetString312())
                    ?? nameMatches.FirstOrDefault(item => item.Status != Localization.StringDecoder.GetString316())
                    ?? nameMatches.FirstOrDefault();
            }
            return result;
        }

        /// <summary>
        /// Returns the service's 12-column rows for each cited name it knows.
        /// </summary>
        internal async Task<Dictionary<string, List<string[]>>> ParseRegulationsAsync(IEnumerable<string> ids)
        {
            Dictionary<string, object> results = GetDictionary(await SendAsync("api/regulations/parse", new Dictionary<string, object> { { "ids", ids.ToList() } }), "results");
            Dictionary<string, List<string[]>> grouped = new Dictionary<string, List<string[]>>();
            foreach (KeyValuePair<string, object> item in results ?? new Dictionary<string, object>())
            {
                grouped[item.Key] = ((item.Value as object[]) ?? new object[0]).OfType<object[]>()
                    .Select(row => row.Select(cell => cell == null ? null : Convert.ToString(cell)).ToArray()).ToList();
            }
            return grouped;
        }

        /// <summary>
        /// Sends the file as it is; the service parses it into rows.
        /// </summary>
        internal Task<Dictionary<string, object>> UploadFileAsync(byte[] content, string fileName)
        {
            return SendAsync("api/rows/parse-file?name=" + Uri.EscapeDataString(fileName ?? string.Empty), content);
        }

        internal Task SyncStandardsAsync(bool enabled, string mode, HashSet<string> keys, IEnumerable<string> captions)
        {
            return SendAsync("api/standards/sync", new Dictionary<string, object>
            {
                { "enabled", enabled }, { "mode", mode }, { "keys", keys == null ? null : keys.ToList() }, { "captions", captions == null ? null : captions.ToList() }
            });
        }

        /// <summary>
        /// Registers the stored licence with this installation; a refusal raises WebException.
        /// </summary>
        internal Task RegisterLicenseAsync()
        {
            return SendAsync("api/license/register", new Dictionary<string, object> { { "license", access.StoredLicense } });
        }

        internal async Task<ClientInfo> CheckClientVersionAsync()
        {
            Dictionary<string, object> data = await SendAsync("api/client_version", null);
            return new ClientInfo
            {
                Version = GetString(data, "version", string.Empty),
                DownloadUrl = GetString(data, "download_url", string.Empty),
                Notes = GetString(data, "notes", string.Empty)
            };
        }

        internal async Task<ClientInfo> FetchClientInfoAsync()
        {
            return new ClientInfo { ServerDate = GetString(await SendAsync("api/time", null), "beijing_date", string.Empty) };
        }

        /// <summary>
        /// The set is copied under the lock and aborted outside it, because each aborted call's
        /// finally removes its own request.
        /// </summary>
        internal void CancelAll()
        {
            HttpWebRequest[] pending;
            lock (requestLock)
            {
                pending = requests.ToArray();
            }
            foreach (HttpWebRequest request in pending)
            {
                try
                {
                    request.Abort();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// GETs the path when body is null, otherwise POSTs it: bytes as they are, anything else as
        /// JSON. Requests carry the installation's identity and are tracked until the response is
        /// read, so CancelAll can abort either phase.
        /// </summary>
        internal async Task<Dictionary<string, object>> SendAsync(string path, object body)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string root = Environment.GetEnvironmentVariable(ServiceUrlVariable);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(string.IsNullOrWhiteSpace(root) ? DefaultServiceUrl : root.TrimEnd('/') + "/"), path));
            request.Method = body == null ? "GET" : "POST";
            request.Accept = "application/json";
            request.UserAgent = "FenlenixOfficeNative/6.1.0";
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.Headers["X-Install-Id"] = access.InstallId;
            request.Headers["X-Api-Token"] = access.ApiToken;
            Track(request, true);
            try
            {
                if (body != null)
                {
                    byte[] bytes = body as byte[] ?? Encoding.UTF8.GetBytes(json.Serialize(body));
                    request.ContentType = body is byte[] ? "application/octet-stream" : "application/json; charset=utf-8";
                    request.ContentLength = bytes.Length;
                    using (Stream stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                    {
                        await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                    }
                }
                using (WebResponse response = await request.GetResponseAsync().ConfigureAwait(false))
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return json.DeserializeObject(await ReadLimitedAsync(reader).ConfigureAwait(false)) as Dictionary<string, object> ?? new Dictionary<string, object>();
                }
            }
            finally
            {
                Track(request, false);
            }
        }

        private void Track(HttpWebRequest request, bool add)
        {
            lock (requestLock)
            {
                if (add)
                {
                    requests.Add(request);
                }
                else
                {
                    requests.Remove(request);
                }
            }
        }

        /// <summary>
        /// The limit counts chars and matches the serializer's MaxJsonLength, so an oversized body
        /// fails here before it reaches deserialisation.
        /// </summary>
        private static async Task<string> ReadLimitedAsync(StreamReader reader)
        {
            StringBuilder builder = new StringBuilder();
            char[] buffer = new char[4096];
            int count;
            while ((count = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                if (builder.Length + count > MaxResponseLength)
                {
                    throw new InvalidDataException("标准服务响应过大");
                }
                builder.Append(buffer, 0, count);
            }
            return builder.ToString();
        }

        /// <summary>
        /// A missing row yields a not-found record keyed by the requested code, never null. The
        /// suggested replacement is the replacing edition when there is one, else the latest.
        /// </summary>
        private static ImportRecord ParseRecord(string requestedCode, Dictionary<string, object> row)
        {
            if (row == null)
            {
                return new ImportRecord { RequestedCode = requestedCode, Code = requestedCode };
            }
            bool found = GetString(row, "found", string.Empty).Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase);
            return new ImportRecord
            {
                RequestedCode = requestedCode,
                IsValid = found,
                IsSuccess = found,
                Message = GetString(row, "error", null),
                Code = GetString(row, "code", requestedCode),
                Name = GetString(row, "name", string.Empty),
                Status = GetString(row, "status", string.Empty),
                ApprovalDept = GetString(row, "approval_dept", GetString(row, "dept", string.Empty)),
                ImplementDate = GetString(row, "implement_date", GetString(row, "idate", string.Empty)),
                LatestCode = GetSuggested(row, "code"),
                LatestName = GetSuggested(row, "name")
            };
        }

        private static string GetSuggested(Dictionary<string, object> row, string name)
        {
            string replacement = GetString(row, "replaced_by_" + name, string.Empty);
            return string.IsNullOrWhiteSpace(replacement) ? GetString(row, "latest_" + name, string.Empty) : replacement;
        }

        private static string GetString(Dictionary<string, object> row, string name, string fallback)
        {
            object value;
            // A missing row, key or value returns the fallback.
            if (row == null || !row.TryGetValue(name, out value) || value == null)
            {
                return fallback;
            }
            return Convert.ToString(value);
        }

        private static Dictionary<string, object> GetDictionary(Dictionary<string, object> data, string name)
        {
            object value;
            return data != null && data.TryGetValue(name, out value) ? value as Dictionary<string, object> : null;
        }
    }

    /// <summary>
    /// Prepares the service session a search runs in.
    /// </summary>
    internal sealed class SessionClient
    {
        internal readonly FenlenixApiClient ServiceClient;

        internal SessionClient(LicenseStore access, FenlenixApiClient serviceClient)
        {
            ServiceClient = serviceClient;
        }

        /// <summary>
        /// True when the service reports the session ready for this kind of query.
        /// </summary>
        internal async Task<bool> RefreshSessionAsync(string kind, string query)
        {
            Dictionary<string, object> data = await ServiceClient.SendAsync("api/session/refresh", new Dictionary<string, object> { { "kind", kind }, { "query", query } });
            object ready;
            return data.TryGetValue("ok", out ready) && ready is bool && (bool)ready;
        }
    }

    /// <summary>
    /// Search, detail and resolved description of the service's entries.
    /// </summary>
    internal sealed class ApiClient
    {
        private readonly SessionClient session;

        internal ApiClient(SessionClient session)
        {
            this.session = session;
        }

        internal Task<Dictionary<string, object>> SearchAsync(string query, int page)
        {
            return session.ServiceClient.SendAsync("api/search?q=" + Uri.EscapeDataString(query) + "&page=" + page, null);
        }

        internal Task<Dictionary<string, object>> LookupAsync(string url)
        {
            return session.ServiceClient.SendAsync("api/lookup?url=" + Uri.EscapeDataString(url), null);
        }

        internal Task<Dictionary<string, object>> FetchAsync(string url)
        {
            return session.ServiceClient.SendAsync("api/fetch?url=" + Uri.EscapeDataString(url), null);
        }
    }
}
