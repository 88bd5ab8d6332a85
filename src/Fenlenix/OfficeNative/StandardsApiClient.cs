/*
 * Sends HTTP requests to a standards lookup service and turns its JSON replies into
 * StandardRecord, ClientVersionInfo and ServerTimeInfo objects. Each public operation builds its
 * request with CreateRequest, registers it with Track before any network work and unregisters it
 * in a finally block, so CancelAll can abort in-flight calls from another thread. Replies go
 * through ReadResponseAsync, which caps the text at 5242880 characters, and are parsed by one
 * shared JavaScriptSerializer. Code lookups and name lookups both pass each returned row through
 * ParseRecord, which adjusts a hit by comparing the requested code with the returned one through
 * StandardParser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Fenlenix.OfficeNative {
  internal sealed class StandardsApiClient {
    private const string Endpoint = "https://standards.example/standards-api/api/standards/batch";
    private const string NameEndpoint = "https://standards.example/standards-api/api/standards/name-batch";
    private const string VersionEndpoint = "https://standards.example/standards-api/api/client_version";
    private const string TimeEndpoint = "https://standards.example/standards-api/api/time";
    /// <summary>
    /// MaxJsonLength equals the read cap in ReadResponseAsync, so a reply that gets past
    /// ReadLimitedAsync is not then rejected by the serializer for its length.
    /// </summary>
    private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 5242880 };
    /// <summary>
    /// Guards _requests, which Track and CancelAll may touch from different threads.
    /// </summary>
    private readonly object _requestLock = new object();
    private readonly HashSet<HttpWebRequest> _requests = new HashSet<HttpWebRequest>();

    /// <summary>
    /// Returns one entry per distinct canonical code. Codes the service did not answer are still
    /// present, as records with Found false built by ParseRecord(code, null).
    /// </summary>
    internal async Task<Dictionary<string, StandardRecord>> LookupManyAsync(IEnumerable<string> codes) {
      var cleaned = new List<string>();
      // Canonical forms that differ only in case are sent once, and the first spelling becomes the
      // dictionary key. Inputs whose canonical form is empty are dropped.
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var value in codes) {
        var code = StandardParser.Canonical(value);
        if (code.Length > 0 && seen.Add(code)) cleaned.Add(code);
      }
      var result = new Dictionary<string, StandardRecord>(StringComparer.OrdinalIgnoreCase);
      // With nothing left to send, no request is made and the caller gets an empty dictionary.
      if (cleaned.Count == 0) return result;
      var request = CreateRequest(Endpoint, "POST");
      request.Method = "POST";
      request.ContentType = "application/json; charset=utf-8";
      var body = Encoding.UTF8.GetBytes(_json.Serialize(new Dictionary<string, object> { { "codes", cleaned } }));
      request.ContentLength = body.Length;
      string raw = string.Empty;
      // The request is registered before the upload stream is opened, so CancelAll can abort it
      // during the upload as well. The finally removes it on success, failure or abort.
      Track(request, true);
      try {
        using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false)) {
          await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
        }
        raw = await ReadResponseAsync(request).ConfigureAwait(false);
      } finally { Track(request, false); }
      // If the body is not a JSON object or has no "results" object, results stays null and every
      // code is reported as not found instead of throwing. A row that is not an object is handled
      // the same way.
      var data = _json.DeserializeObject(raw) as Dictionary<string, object>;
      var results = data != null && data.ContainsKey("results") ? data["results"] as Dictionary<string, object> : null;
      foreach (var code in cleaned) {
        Dictionary<string, object> row = null;
        if (results != null && results.ContainsKey(code)) row = results[code] as Dictionary<string, object>;
        result[code] = ParseRecord(code, row);
      }
      return result;
    }

    /// <summary>
    /// GetString returns its fallback when data is null, so a reply that is not an object yields
    /// empty strings.
    /// </summary>
    internal async Task<ClientVersionInfo> GetClientVersionAsync() {
      var request = CreateRequest(VersionEndpoint, "GET");
      Track(request, true);
      try {
        var raw = await ReadResponseAsync(request).ConfigureAwait(false);
        var data = _json.DeserializeObject(raw) as Dictionary<string, object>;
        return new ClientVersionInfo {
          Version = GetString(data, "version", string.Empty),
          DownloadUrl = GetString(data, "download_url", string.Empty),
          Notes = GetString(data, "notes", string.Empty)
        };
      } finally { Track(request, false); }
    }

    internal async Task<ServerTimeInfo> GetServerTimeAsync() {
      var request = CreateRequest(TimeEndpoint, "GET");
      Track(request, true);
      try {
        var raw = await ReadResponseAsync(request).ConfigureAwait(false);
        var data = _json.DeserializeObject(raw) as Dictionary<string, object>;
        return new ServerTimeInfo {
          BeijingDate = GetString(data, "beijing_date", string.Empty),
          BeijingTime = GetString(data, "beijing_time", string.Empty),
          UtcTime = GetString(data, "utc_time", string.Empty)
        };
      } finally { Track(request, false); }
    }

    /// <summary>
    /// Sends at most 20 mentions that have a non-blank name. Slot i of the returned list belongs to
    /// the i-th kept mention, not to the i-th input, and stays null when no candidate fits.
    /// </summary>
    internal async Task<List<StandardRecord>> LookupNamesAsync(IEnumerable<StandardMention> mentions) {
      var queries = (mentions ?? Enumerable.Empty<StandardMention>())
        .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name))
        .Take(20)
        .ToList();
      var result = Enumerable.Repeat<StandardRecord>(null, queries.Count).ToList();
      if (queries.Count == 0) return result;
      var items = new List<Dictionary<string, object>>();
      // The id is the query's index as a string, and the reply's results object is keyed by these
      // ids. Each query asks for up to 10 candidates.
      for (var i = 0; i < queries.Count; i++) items.Add(new Dictionary<string, object> {
        { "id", i.ToString() }, { "code", queries[i].Code ?? string.Empty }, { "name", queries[i].Name ?? string.Empty }, { "limit", 10 }
      });
      var request = CreateRequest(NameEndpoint, "POST");
      request.ContentType = "application/json; charset=utf-8";
      var body = Encoding.UTF8.GetBytes(_json.Serialize(new Dictionary<string, object> { { "queries", items } }));
      request.ContentLength = body.Length;
      Track(request, true);
      try {
        using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false)) {
          await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
        }
        var raw = await ReadResponseAsync(request).ConfigureAwait(false);
        var data = _json.DeserializeObject(raw) as Dictionary<string, object>;
        var results = data != null && data.ContainsKey("results") ? data["results"] as Dictionary<string, object> : null;
        for (var i = 0; i < queries.Count; i++) {
          object entry;
          if (results == null || !results.TryGetValue(i.ToString(), out entry)) continue;
          // Candidates are parsed against the mention's code. Only found records are kept, and
          // only those whose canonical code differs from the mention's canonical code. Future
          // variants that ParseRecord turned into not-found drop out here.
          var records = ((entry as System.Collections.IEnumerable) ?? Enumerable.Empty<object>()).Cast<object>()
            .Select(value => ParseRecord(queries[i].Code, value as Dictionary<string, object>))
            .Where(value => value != null && value.Found && !string.IsNullOrWhiteSpace(value.Code)
              && !string.Equals(StandardParser.Canonical(value.Code), StandardParser.Canonical(queries[i].Code), StringComparison.OrdinalIgnoreCase))
            .ToList();
          // Exact cleaned-name matches are tried first; if there are none, containment in either
          // direction is accepted. Cleaned names "A" and "A B" match on the second pass, and an
          // empty expected name matches every candidate there.
          var expectedName = StandardParser.CleanName(queries[i].Name);
          var nameMatches = records.Where(record => string.Equals(
            StandardParser.CleanName(record.Name), expectedName, StringComparison.OrdinalIgnoreCase)).ToList();
          if (nameMatches.Count == 0) nameMatches = records.Where(record => {
            var actual = StandardParser.CleanName(record.Name);
            return actual.Contains(expectedName) || expectedName.Contains(actual);
          }).ToList();
          // Prefers a "current" record, then any record not "abolished" (including one with an
          // empty status), then the first match.
          result[i] = nameMatches.FirstOrDefault(item => item.Status == "current")
            ?? nameMatches.FirstOrDefault(item => item.Status != "abolished")
            ?? nameMatches.FirstOrDefault();
        }
        return result;
      } finally { Track(request, false); }
    }

    /// <summary>
    /// Copies the set under the lock and aborts outside it. Each aborted call then faults and
    /// removes itself through its own finally. Exceptions from Abort are ignored.
    /// </summary>
    internal void CancelAll() {
      HttpWebRequest[] requests;
      lock (_requestLock) { requests = _requests.ToArray(); }
      foreach (var request in requests) {
        try { request.Abort(); } catch { }
      }
    }

    private static HttpWebRequest CreateRequest(string url, string method) {
      // Assigns the process-wide protocol setting on every call, which leaves TLS 1.2 as the only
      // enabled protocol for connections opened afterwards.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      var request = (HttpWebRequest)WebRequest.Create(url);
      request.Method = method;
      request.Accept = "application/json";
      request.UserAgent = "FenlenixOfficeNative/4.9.0";
      request.Timeout = 15000;
      request.ReadWriteTimeout = 15000;
      return request;
    }

    private void Track(HttpWebRequest request, bool add) {
      lock (_requestLock) {
        if (add) _requests.Add(request);
        else _requests.Remove(request);
      }
    }

    private static async Task<string> ReadResponseAsync(HttpWebRequest request) {
      using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
      using (var stream = response.GetResponseStream())
      using (var reader = new StreamReader(stream, Encoding.UTF8)) {
        return await ReadLimitedAsync(reader, 5242880).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Reads in chunks of 4096 characters and counts characters, not bytes. With 5242000 already
    /// read, a full 4096-character chunk would make 5246096 &gt; 5242880, so it throws
    /// InvalidDataException before appending.
    /// </summary>
    private static async Task<string> ReadLimitedAsync(StreamReader reader, int limit) {
      var builder = new StringBuilder();
      var buffer = new char[4096];
      int count;
      while ((count = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0) {
        if (builder.Length + count > limit) throw new InvalidDataException("标准服务响应过大");
        builder.Append(buffer, 0, count);
      }
      return builder.ToString();
    }

    /// <summary>
    /// A missing row becomes a not-found record keyed by the requested code. Several fields fall
    /// back to a shorter alternate key, such as approval_dept then dept.
    /// </summary>
    private static StandardRecord ParseRecord(string requestedCode, Dictionary<string, object> row) {
      if (row == null) return new StandardRecord {
        RequestedCode = requestedCode, Code = requestedCode, Found = false
      };
      var record = new StandardRecord {
        RequestedCode = requestedCode,
        Found = GetBool(row, "found"),
        Code = GetString(row, "code", requestedCode),
        Name = GetString(row, "name", string.Empty),
        Status = GetString(row, "status", string.Empty),
        ApprovalDept = GetString(row, "approval_dept", GetString(row, "dept", string.Empty)),
        ApprovalDate = GetString(row, "approval_date", GetString(row, "adate", string.Empty)),
        ImplementDate = GetString(row, "implement_date", GetString(row, "idate", string.Empty)),
        LatestCode = GetString(row, "latest_code", string.Empty),
        LatestName = GetString(row, "latest_name", string.Empty),
        ReplacedByCode = GetString(row, "replaced_by_code", string.Empty),
        ReplacedByName = GetString(row, "replaced_by_name", string.Empty),
        MatchedVariant = GetBool(row, "matched_variant"),
        Replaced = GetBool(row, "replaced")
      };
      // A hit on a future variant of the requested code is reported as not found, with its status
      // cleared.
      if (record.Found && StandardParser.IsFutureVariant(requestedCode, record.Code)) {
        record.Found = false;
        record.Status = string.Empty;
        return record;
      }
      // A hit on an older variant is marked abolished and flagged InferredOlder. A blank latest
      // code or name is filled from current_code and current_name, or else from the returned code
      // and name.
      if (record.Found && record.MatchedVariant && StandardParser.IsOlderVariant(requestedCode, record.Code)) {
        record.Status = "abolished";
        if (string.IsNullOrWhiteSpace(record.LatestCode)) {
          record.LatestCode = GetString(row, "current_code", record.Code);
        }
        if (string.IsNullOrWhiteSpace(record.LatestName)) {
          record.LatestName = GetString(row, "current_name", record.Name);
        }
        record.InferredOlder = true;
      }
      return record;
    }

    private static string GetString(Dictionary<string, object> row, string name, string fallback) {
      if (row == null) return fallback;
      object value;
      if (!row.TryGetValue(name, out value) || value == null) return fallback;
      // Non-string JSON values such as numbers are turned into text with Convert.ToString.
      return Convert.ToString(value);
    }

    /// <summary>
    /// Accepts a real bool or text that bool.TryParse reads, such as "True" or "false"; anything
    /// else, including 1, gives false. Unlike GetString it does not check row for null, and
    /// ParseRecord only calls it after returning early on a null row.
    /// </summary>
    private static bool GetBool(Dictionary<string, object> row, string name) {
      object value;
      if (!row.TryGetValue(name, out value) || value == null) return false;
      if (value is bool) return (bool)value;
      bool parsed;
      if (bool.TryParse(Convert.ToString(value), out parsed)) return parsed;
      return false;
    }
  }
}
