// Stands in for the standards service that the add-in's clients (App.FenlenixApiClient, SessionClient
// and ApiClient) call. It listens on http://127.0.0.1:PORT/ and computes every reply from the request
// and its own data file, service-data.json (embedded). Start it with: mono ServiceStub.exe PORT
// and point FENLENIX_SERVICE_URL at http://127.0.0.1:PORT/. Response keys that the add-in reads
// through StringDecoder are the placeholder names ("Ld", "mD", "GetString532", ...).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ServiceStub
{
    public static class Program
    {
        private const int PageSize = 10;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static readonly Dictionary<string, object> Data = LoadData();

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Console.WriteLine("Standards service stand-in on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Answers on http://127.0.0.1:port/ until the returned listener is closed.
        /// </summary>
        public static HttpListener Start(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(state => Answer(context));
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            int status;
            object reply;
            try
            {
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                reply = Reply(context.Request, body.ToArray(), out status);
            }
            catch (Exception ex)
            {
                status = 500;
                reply = new Dictionary<string, object> { { "error", ex.Message } };
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(reply));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The caller went away; nothing to answer.
            }
        }

        private static object Reply(HttpListenerRequest request, byte[] body, out int status)
        {
            status = 200;
            Dictionary<string, object> input = (request.ContentType ?? string.Empty).StartsWith("application/json")
                ? Json.DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object> : null;
            string url = request.QueryString["url"];
            switch (request.Url.AbsolutePath)
            {
                case "/api/standards/batch":
                    // Known codes come back found; unknown ones are left out of the results.
                    return Results(List(input, "codes").Select(Convert.ToString).Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(code => new KeyValuePair<string, object>(code, Standards().Where(row => Same(row["code"], code)).Select(Found).FirstOrDefault()))
                        .Where(pair => pair.Value != null));
                case "/api/standards/name-batch":
                    return Results(List(input, "queries").OfType<Dictionary<string, object>>().Select(query => new KeyValuePair<string, object>(Convert.ToString(query["id"]),
                        Standards().Where(row => Contains(row["name"], query["name"]) || Contains(query["name"], row["name"])).Take(Convert.ToInt32(query["limit"])).Select(Found).ToArray())));
                case "/api/regulations/parse":
                    return Results(List(input, "ids").Select(Convert.ToString).Distinct().Select(id => new KeyValuePair<string, object>(id,
                        List(Data, "regulations").OfType<object[]>().Where(row => Same(row[0], id) || Same(row[1], id)).ToArray())).Where(pair => ((object[])pair.Value).Length > 0));
                case "/api/rows/parse-file":
                    // One row per non-blank line, split on tabs when the line has any, else on commas.
                    return new Dictionary<string, object> { { "GetString532", Encoding.UTF8.GetString(body).Split('\r', '\n').Where(line => line.Trim().Length > 0)
                        .Select(line => line.Split(line.IndexOf('\t') >= 0 ? '\t' : ',').Select(cell => cell.Trim()).ToArray()).ToArray() } };
                case "/api/rows/upload":
                    return new Dictionary<string, object> { { "GetString1191", List(input, "rows").OfType<object[]>().Count(row => row.Length >= 12) } };
                case "/api/standards/sync":
                    return new Dictionary<string, object> { { "synced", List(input, "keys").Length } };
                case "/api/license/register":
                    status = 403;
                    return new Dictionary<string, object> { { "error", "licence registration refused" } };
                case "/api/session/refresh":
                    return new Dictionary<string, object> { { "ok", !string.IsNullOrEmpty(request.Headers["X-Install-Id"]) && !string.IsNullOrEmpty(input["kind"] as string) } };
                case "/api/search":
                    string query = request.QueryString["q"] ?? string.Empty;
                    int page = Math.Max(1, int.Parse(request.QueryString["page"] ?? "1"));
                    List<Dictionary<string, object>> hits = Entries().Where(entry => Contains(entry["GetString301"], query) || Contains(entry["jL"], query) || Contains(entry["jU"], query)).ToList();
                    return new Dictionary<string, object>
                    {
                        { "Ld", hits.Skip((page - 1) * PageSize).Take(PageSize).Select(entry => entry.Where(pair => pair.Key != "detail" && pair.Key != "resolved").ToDictionary(pair => pair.Key, pair => pair.Value)).ToArray() },
                        { "mD", hits.Count }
                    };
                case "/api/lookup":
                case "/api/fetch":
                    Dictionary<string, object> found = Entries().Where(entry => Same(entry["LE"], url)).Select(entry => entry[request.Url.AbsolutePath == "/api/lookup" ? "detail" : "resolved"] as Dictionary<string, object>).FirstOrDefault();
                    if (found == null)
                    {
                        break;
                    }
                    return new Dictionary<string, object>(found) { { "LE", url } };
                case "/api/client_version":
                    Dictionary<string, object> client = new Dictionary<string, object>((Dictionary<string, object>)Data["client"]);
                    client["download_url"] = new Uri(request.Url, (string)client["download_url"]).ToString();
                    return client;
                case "/api/time":
                    DateTime now = DateTime.UtcNow;
                    return new Dictionary<string, object>
                    {
                        { "beijing_date", now.AddHours(8).ToString("yyyy-MM-dd") }, { "beijing_time", now.AddHours(8).ToString("HH:mm:ss") }, { "utc_time", now.ToString("o") }
                    };
            }
            status = 404;
            return new Dictionary<string, object> { { "error", "not found: " + request.Url.PathAndQuery } };
        }

        private static Dictionary<string, object> LoadData()
        {
            using (StreamReader reader = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("service-data.json"), Encoding.UTF8))
            {
                return (Dictionary<string, object>)Json.DeserializeObject(reader.ReadToEnd());
            }
        }

        private static IEnumerable<Dictionary<string, object>> Standards()
        {
            return List(Data, "standards").Cast<Dictionary<string, object>>();
        }

        private static IEnumerable<Dictionary<string, object>> Entries()
        {
            return List(Data, "entries").Cast<Dictionary<string, object>>();
        }

        private static object[] List(Dictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) && value is object[] ? (object[])value : new object[0];
        }

        private static Dictionary<string, object> Results(IEnumerable<KeyValuePair<string, object>> pairs)
        {
            return new Dictionary<string, object> { { "results", pairs.ToDictionary(pair => pair.Key, pair => pair.Value) } };
        }

        private static Dictionary<string, object> Found(Dictionary<string, object> row)
        {
            return new Dictionary<string, object>(row) { { "found", true } };
        }

        private static bool Same(object left, object right)
        {
            return string.Equals(Convert.ToString(left), Convert.ToString(right), StringComparison.OrdinalIgnoreCase);
        }

        private static bool Contains(object text, object part)
        {
            string value = Convert.ToString(part);
            return value.Length > 0 && Convert.ToString(text).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
