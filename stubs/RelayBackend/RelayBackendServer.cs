// Stand-in for the relay backend: a small working replacement for the outside server, written from
// the plug-in's own calls (src/TelegramRelayNotifier.cs, src/LicenseApiClient.cs). It listens on
// 127.0.0.1 only and delivers events by printing them instead of sending them to Telegram.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RelayBackend
{
    public sealed class RelayBackendServer : IDisposable
    {
        /// <summary>The licence server stand-in refuses every licence with this message.</summary>
        public const string LicenseRefusal = "Лицензия не найдена: сервер лицензий отказал.";

        private static readonly string[] EventTypes = { "added", "removed", "report" };

        private readonly HttpListener listener = new HttpListener();
        private readonly string apiKey;
        private readonly TextWriter output;
        private readonly object stateLock = new object();
        private readonly List<JObject> events = new List<JObject>();
        private readonly HashSet<string> pendingReports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public RelayBackendServer(int port, string apiKey, TextWriter output)
        {
            this.apiKey = apiKey;
            this.output = output;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        /// <summary>The events kept so far, in the order they arrived.</summary>
        public IReadOnlyList<JObject> Events
        {
            get { lock (stateLock) return events.ToList(); }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Asks for a stop-list report for an organisation UID or server address, as the Telegram user would.</summary>
        public void RequestReport(string route)
        {
            lock (stateLock) pendingReports.Add(route.Trim());
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    output.WriteLine("relay backend error: " + ex.Message);
                    context.Response.Abort();
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/');
            switch (route)
            {
                case "POST /events/stoplist":
                    var (status, answer) = ReceiveEvent(request);
                    Respond(context, status, answer);
                    break;
                case "GET /plugin/report-requests":
                    Respond(context, 200, new { pending = TakeReportRequest(request.QueryString["iikoUid"], request.QueryString["serverAddress"]) });
                    break;
                case "GET /plugin/license":
                    Respond(context, 200, new { valid = false, message = LicenseRefusal });
                    break;
                default:
                    Respond(context, 404, new { message = "Not found: " + route });
                    break;
            }
        }

        private (int status, object answer) ReceiveEvent(HttpListenerRequest request)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            if (request.Headers["X-Api-Key"] != apiKey || request.Headers["X-Signature"] != "sha256=" + ComputeHmacHex(body))
            {
                return (401, new { accepted = false, message = "Invalid API key or signature." });
            }

            var stopListEvent = ParseEvent(body);
            if (stopListEvent == null)
            {
                return (400, new { accepted = false, message = "Not a stop-list event." });
            }

            lock (stateLock)
            {
                var eventId = (string)stopListEvent["eventId"];
                if (events.Any(e => (string)e["eventId"] == eventId))
                {
                    return (200, new { accepted = true, duplicate = true });
                }
                events.Add(stopListEvent);
            }

            output.WriteLine(Describe(stopListEvent));
            return (200, new { accepted = true, delivered = true });
        }

        /// <summary>The event JSON the plug-in sends: an eventId, a known eventType and an event object.</summary>
        private static JObject ParseEvent(string body)
        {
            try
            {
                var parsed = JObject.Parse(body);
                var valid = Guid.TryParse((string)parsed["eventId"], out _)
                    && EventTypes.Contains((string)parsed["eventType"])
                    && parsed["event"] is JObject;
                return valid ? parsed : null;
            }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentException)
            {
                return null;
            }
        }

        private bool TakeReportRequest(string iikoUid, string serverAddress)
        {
            var taken = false;
            lock (stateLock)
            {
                foreach (var route in new[] { iikoUid, serverAddress })
                {
                    taken |= !string.IsNullOrWhiteSpace(route) && pendingReports.Remove(route.Trim());
                }
            }
            return taken;
        }

        /// <summary>One readable line in place of the Telegram message.</summary>
        private static string Describe(JObject stopListEvent)
        {
            var type = (string)stopListEvent["eventType"];
            var data = (JObject)stopListEvent["event"];
            if (type == "report")
            {
                return $"report: в стопе: {ReportLines(data["stoppedItems"])}; заканчиваются: {ReportLines(data["lowStockItems"])}";
            }

            var line = $"{type}: {data["productName"]}; добавил {data["userName"]} {Time(data["startTimeUtc"])}";
            if (type == "removed")
            {
                line += $"; снял {data["removedByUserName"]} {Time(data["endTimeUtc"])}; в стопе {data["durationText"]}";
            }
            return line;
        }

        private static string ReportLines(JToken items)
        {
            var lines = (items as JArray ?? new JArray()).Select(item => $"{item["productName"]} (остаток {item["amount"]})").ToList();
            return lines.Count == 0 ? "нет" : string.Join(", ", lines);
        }

        private static string Time(JToken value)
        {
            return value != null && value.Type == JTokenType.Date ? ((DateTime)value).ToString("dd.MM.yyyy HH:mm:ss") + " UTC" : "—";
        }

        private string ComputeHmacHex(string payload)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(apiKey)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private static void Respond(HttpListenerContext context, int status, object answer)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
