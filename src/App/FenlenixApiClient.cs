using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace App
{
    internal sealed class ImportRecord
    {
        public string RequestedCode = null;
        public bool IsValid = false;
        public bool IsSuccess = false;
        public string Message = null;
        public string RawKey = null;
        public string RawState = null;
        public string Status = null;
        public string ApprovalDept = null;
        public string ImplementDate = null;
        public string LatestCode = null;
        public string LatestName = null;
    }

    internal sealed class ClientInfo
    {
        public string ClientId = null;
        public string Version = null;
        public string DownloadUrl = null;
        public string Notes = null;
    }

    internal sealed class FenlenixApiClient
    {
        internal FenlenixApiClient(LicenseStore access) { }
        internal Task<Dictionary<string, ImportRecord>> LookupStandardsAsync(IEnumerable<string> codes) { throw new NotImplementedException(); }
        internal Task<Dictionary<string, object>> LookupStandardsAsync(IList<IList<string>> rows) { throw new NotImplementedException(); }
        internal Task<List<ImportRecord>> LookupNamesAsync(IEnumerable<BookMetadata> mentions) { throw new NotImplementedException(); }
        internal Task<Dictionary<string, List<string[]>>> ParseRegulationsAsync(IEnumerable<string> ids) { throw new NotImplementedException(); }
        internal Task<Dictionary<string, object>> UploadFileAsync(byte[] content, string fileName) { throw new NotImplementedException(); }
        internal Task SyncStandardsAsync(bool enabled, string mode, HashSet<string> keys, IEnumerable<string> captions) { throw new NotImplementedException(); }
        internal Task RegisterLicenseAsync() { throw new NotImplementedException(); }
        internal Task<ClientInfo> CheckClientVersionAsync() { throw new NotImplementedException(); }
        internal Task<ClientInfo> FetchClientInfoAsync() { throw new NotImplementedException(); }
        internal void CancelAll() { throw new NotImplementedException(); }
    }

    internal sealed class ApiClient2
    {
        internal ApiClient2(LicenseStore access, FenlenixApiClient refresher) { }
        internal Task<bool> RefreshSessionAsync(string kind, string query) { throw new NotImplementedException(); }
    }

    internal sealed class ApiClient
    {
        internal ApiClient(ApiClient2 session) { }
        internal Task<Dictionary<string, object>> SearchAsync(string query, int page) { throw new NotImplementedException(); }
        internal Task<Dictionary<string, object>> LookupAsync(string url) { throw new NotImplementedException(); }
        internal Task<Dictionary<string, object>> FetchAsync(string url) { throw new NotImplementedException(); }
    }

    internal static class ConfigBuilder
    {
        internal static string RenderWithFallback(Dictionary<string, object> resolved) { throw new NotImplementedException(); }
        internal static string RenderDefaults(Dictionary<string, object> resolved) { throw new NotImplementedException(); }
        internal static string RenderSectioned(Dictionary<string, object> detail, bool rich) { throw new NotImplementedException(); }
        internal static string RenderFlat(Dictionary<string, object> detail, bool rich) { throw new NotImplementedException(); }
        internal static string WrapWithLengthHeader(string html) { throw new NotImplementedException(); }
    }
}
