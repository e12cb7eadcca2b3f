/*
 * Forwards stop-list open and close events to a backend as signed HTTP posts through a file-backed
 * outbox. Notify calls only append an item to a JSON file under the user's application data
 * folder. A timer started by StartOutboxWorker wakes every 30 seconds and sends up to 10 due
 * items, oldest first. Items are removed after success or a permanent rejection; otherwise they
 * stay with an exponentially growing retry time. Both paths require LicenseGate.IsActive and a
 * complete relay configuration, and every read-modify-write of the outbox file happens under
 * outboxLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;

namespace StopList
{
    public static class MaxRelayNotifier
    {
        private const int OUTBOX_TICK_SECONDS = 30;
        /// <summary>
        /// Caps how many items one tick sends, so a large backlog drains over several ticks instead
        /// of in one burst.
        /// </summary>
        private const int OUTBOX_MAX_SEND_PER_TICK = 10;
        /// <summary>
        /// Pause after each send attempt, whether it succeeded or not.
        /// </summary>
        private const int OUTBOX_INTER_SEND_DELAY_MS = 300;

        /// <summary>
        /// Guards every load-modify-save of the outbox file. The file is always reread inside the
        /// lock, so items enqueued while a tick is sending are not lost when the tick saves.
        /// </summary>
        private static readonly object outboxLock = new object();
        /// <summary>
        /// Protects outboxTimer and isProcessingOutbox, which are touched both from callers'
        /// threads and from timer callbacks.
        /// </summary>
        private static readonly object workerStateLock = new object();
        /// <summary>
        /// One shared client serves all sends; proxy use is disabled and each request is limited to
        /// 30 seconds.
        /// </summary>
        private static readonly HttpClient httpClient = CreateHttpClient();
        private static System.Threading.Timer outboxTimer;
        /// <summary>
        /// True while a tick is running. A tick that starts meanwhile returns at once, so sends
        /// never overlap.
        /// </summary>
        private static bool isProcessingOutbox;

        private static HttpClient CreateHttpClient()
        {
            var handler = new HttpClientHandler
            {
                UseProxy = false
            };

            return new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        /// <summary>
        /// Only queues the event. The network send happens later on the outbox worker, so neither
        /// Notify method waits on HTTP.
        /// </summary>
        public static void NotifyStoplistRecordOpened(TimeStoplistRecord record)
        {
            EnqueueRecord("added", record);
        }

        public static void NotifyStoplistRecordClosed(TimeStoplistRecord record)
        {
            EnqueueRecord("removed", record);
        }

        private static void EnqueueRecord(string eventType, TimeStoplistRecord record)
        {
            // Events raised while the license gate is inactive are dropped, not kept for later.
            if (!LicenseGate.IsActive)
            {
                PluginContext.Log.Warn("MAX relay: событие не поставлено в очередь — лицензия недействительна.");
                return;
            }

            try
            {
                // Configuration is rebuilt before every enqueue, so a changed setting takes effect
                // on the next event.
                MaxRelayConfigManager.Reload();
                var config = MaxRelayConfigManager.GetConfig();

                if (config == null || !config.Enabled)
                {
                    return;
                }

                // An incomplete configuration drops the event with a warning instead of queuing
                // something that cannot be sent.
                if (string.IsNullOrWhiteSpace(config.BackendUrl) ||
                    string.IsNullOrWhiteSpace(config.ApiKey) ||
                    string.IsNullOrWhiteSpace(config.ServerAddress))
                {
                    PluginContext.Log.Warn("MAX relay is enabled but BackendUrl/ApiKey/ServerAddress is missing.");
                    return;
                }

                // Id identifies the entry inside the outbox, while EventId is what the backend
                // receives. Both are fixed here and survive retries, so every resend carries the
                // same EventId. Times are converted to UTC before storage, and a null EndTime
                // stays null.
                var item = new MaxRelayOutboxItem
                {
                    EventId = Guid.NewGuid(),
                    EventType = eventType,
                    EventTimeUtc = DateTime.UtcNow,
                    ProductId = record.ProductId.ToString(),
                    ProductName = record.ProductName ?? "",
                    CategoryName = record.CategoryName ?? "",
                    UserName = record.UserName ?? "",
                    RemovedByUserName = record.RemovedByUserName ?? "",
                    StartTimeUtc = record.StartTime.ToUniversalTime(),
                    EndTimeUtc = record.EndTime?.ToUniversalTime(),
                    DurationText = record.DurationFormatted ?? "",
                    Status = record.Status ?? "",
                    PluginInstanceId = GetPluginInstanceId(),
                    CreatedAtUtc = DateTime.UtcNow
                };

                // Load, append and save run as one unit under the lock, so two concurrent enqueues
                // cannot overwrite each other's additions.
                lock (outboxLock)
                {
                    var outbox = LoadOutboxUnsafe();
                    outbox.Add(item);
                    SaveOutboxUnsafe(outbox);
                }
            }
            catch (Exception ex)
            {
                // Errors inside this block are logged and swallowed, so a failing relay does not
                // break the stop-list operation that raised the event.
                PluginContext.Log.Error("MAX relay enqueue error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Имя группы терминалов хоста; если его получить не удалось — имя компьютера.
        /// </summary>
        private static string GetPluginInstanceId()
        {
            try
            {
                var group = PluginContext.Operations.GetHostTerminalsGroup();
                if (group != null && !string.IsNullOrWhiteSpace(group.Name))
                {
                    return group.Name;
                }
            }
            catch
            {
                // fallback на MachineName ниже
            }

            return Environment.MachineName;
        }

        /// <summary>
        /// A second call while a timer exists does nothing. The first tick fires 10 seconds after
        /// start and then every OUTBOX_TICK_SECONDS. Each callback hands the work to the thread
        /// pool without waiting for it.
        /// </summary>
        public static void StartOutboxWorker()
        {
            lock (workerStateLock)
            {
                if (outboxTimer != null)
                {
                    return;
                }

                outboxTimer = new System.Threading.Timer(
                    _ => { _ = Task.Run(() => ProcessOutboxTickAsync()); },
                    null,
                    TimeSpan.FromSeconds(10),
                    TimeSpan.FromSeconds(OUTBOX_TICK_SECONDS));
            }

            PluginContext.Log.Info($"MAX relay outbox worker started. Tick={OUTBOX_TICK_SECONDS}s");
        }

        /// <summary>
        /// Disposing the timer stops further callbacks, but a tick already running continues to its
        /// end. StartOutboxWorker can create a new timer afterwards.
        /// </summary>
        public static void StopOutboxWorker()
        {
            lock (workerStateLock)
            {
                outboxTimer?.Dispose();
                outboxTimer = null;
            }

            PluginContext.Log.Info("MAX relay outbox worker stopped.");
        }

        private static async Task ProcessOutboxTickAsync()
        {
            // The check-and-set under the lock makes this the only running tick. The finally block
            // clears the flag on every exit path, including the early returns.
            lock (workerStateLock)
            {
                if (isProcessingOutbox)
                {
                    return;
                }
                isProcessingOutbox = true;
            }

            try
            {
                if (!LicenseGate.IsActive)
                {
                    PluginContext.Log.Warn("MAX relay outbox tick skipped: лицензия недействительна.");
                    return;
                }

                // The tick ends silently when the relay is disabled or incomplete, and queued
                // items stay in the file for a later tick.
                MaxRelayConfigManager.Reload();
                var config = MaxRelayConfigManager.GetConfig();

                if (config == null || !config.Enabled ||
                    string.IsNullOrWhiteSpace(config.BackendUrl) ||
                    string.IsNullOrWhiteSpace(config.ApiKey) ||
                    string.IsNullOrWhiteSpace(config.ServerAddress))
                {
                    return;
                }

                var nowUtc = DateTime.UtcNow;
                List<MaxRelayOutboxItem> candidates;
                lock (outboxLock)
                {
                    // Takes only items whose retry time has come, oldest CreatedAtUtc first, at
                    // most 10. The list is a snapshot: sending happens outside the lock, and every
                    // later change rereads the file and finds the item by Id.
                    candidates = LoadOutboxUnsafe()
                        .Where(i => i.NextAttemptAtUtc <= nowUtc)
                        .OrderBy(i => i.CreatedAtUtc)
                        .Take(OUTBOX_MAX_SEND_PER_TICK)
                        .ToList();
                }

                foreach (var item in candidates)
                {
                    var sent = await TrySendAsync(config, item).ConfigureAwait(false);
                    // Success and permanent failure both remove the item, so a permanently
                    // rejected event is never retried.
                    if (sent.IsSuccess || sent.IsPermanentFailure)
                    {
                        lock (outboxLock)
                        {
                            var outbox = LoadOutboxUnsafe();
                            outbox.RemoveAll(x => x.Id == item.Id);
                            SaveOutboxUnsafe(outbox);
                        }
                        await Task.Delay(OUTBOX_INTER_SEND_DELAY_MS).ConfigureAwait(false);
                        continue;
                    }

                    // The delay is 5 * 2^n seconds, where n is the attempt number being recorded,
                    // capped at one hour. After the first failure (Attempts 0, n 1) the wait is 10
                    // s, and Attempts 3 gives n 4 and 80 s. From Attempts 9 on, 5 * 1024 = 5120
                    // exceeds the cap, so 3600 s is used. The exponent itself is capped at
                    // OUTBOX_TICK_SECONDS (30) before Math.Pow.
                    var nextAttempt = item.Attempts <= 0 ? 1 : item.Attempts + 1;
                    var delaySeconds = (int)Math.Min(3600, Math.Pow(2, Math.Min(nextAttempt, OUTBOX_TICK_SECONDS)) * 5);
                    var nextAttemptAtUtc = DateTime.UtcNow.AddSeconds(delaySeconds);

                    lock (outboxLock)
                    {
                        var outbox = LoadOutboxUnsafe();
                        var inOutbox = outbox.FirstOrDefault(x => x.Id == item.Id);
                        // The item may have disappeared if the file was replaced meanwhile; in
                        // that case nothing is updated.
                        if (inOutbox != null)
                        {
                            inOutbox.Attempts++;
                            inOutbox.NextAttemptAtUtc = nextAttemptAtUtc;
                            inOutbox.LastError = sent.ErrorMessage;
                            SaveOutboxUnsafe(outbox);
                        }
                    }

                    await Task.Delay(OUTBOX_INTER_SEND_DELAY_MS).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // An unexpected error ends only this tick, and the remaining candidates wait for
                // the next tick.
                PluginContext.Log.Error("MAX relay outbox tick error: " + ex.Message, ex);
            }
            finally
            {
                lock (workerStateLock)
                {
                    isProcessingOutbox = false;
                }
            }
        }

        private static async Task<MaxRelaySendResult> TrySendAsync(MaxRelayConfig config, MaxRelayOutboxItem item)
        {
            try
            {
                // Trailing slashes are trimmed, so a BackendUrl with or without a final slash gets
                // exactly one slash before events/stoplist.
                var endpoint = config.BackendUrl.TrimEnd('/') + "/events/stoplist";
                // The anonymous object fixes the JSON field names and nesting the backend
                // receives. removedByUserName becomes JSON null when blank, not an empty string.
                var payload = new
                {
                    eventId = item.EventId,
                    serverAddress = config.ServerAddress,
                    pluginInstanceId = item.PluginInstanceId,
                    eventType = item.EventType,
                    eventTimeUtc = item.EventTimeUtc,
                    data = new
                    {
                        productId = item.ProductId,
                        productName = item.ProductName,
                        categoryName = item.CategoryName,
                        userName = item.UserName,
                        removedByUserName = string.IsNullOrWhiteSpace(item.RemovedByUserName) ? null : item.RemovedByUserName,
                        startTime = item.StartTimeUtc,
                        endTime = item.EndTimeUtc,
                        duration = item.DurationText,
                        status = item.Status
                    }
                };

                var json = JsonConvert.SerializeObject(payload);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var request = new HttpRequestMessage(HttpMethod.Post, endpoint))
                {
                    request.Content = content;
                    request.Headers.Add("X-Api-Key", config.ApiKey);
                    // The HMAC is computed over the exact json string placed in the body, keyed
                    // with the API key, and sent as lowercase hex after the sha256= prefix.
                    request.Headers.Add("X-Signature", "sha256=" + ComputeHmacHex(config.ApiKey, json));

                    using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
                    // The body is read in every case so its text can go into the error message.
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        return new MaxRelaySendResult { IsSuccess = true };
                    }

                    var errorMessage = $"MAX relay HTTP {(int)response.StatusCode}: {body}";

                    // 400 and 401 are treated as permanent, so the item is dropped. Every other
                    // non-success status, such as 500, keeps the item for a retry.
                    if (response.StatusCode == HttpStatusCode.BadRequest ||
                        response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        return new MaxRelaySendResult
                        {
                            IsSuccess = false,
                            IsPermanentFailure = true,
                            ErrorMessage = errorMessage
                        };
                    }

                    return new MaxRelaySendResult
                    {
                        IsSuccess = false,
                        IsPermanentFailure = false,
                        ErrorMessage = errorMessage
                    };
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including the HttpClient timeout, count as temporary failures and
                // lead to a retry.
                return new MaxRelaySendResult
                {
                    IsSuccess = false,
                    IsPermanentFailure = false,
                    ErrorMessage = "MAX relay network error: " + ex.Message
                };
            }
        }

        /// <summary>
        /// A null secret or payload is hashed as an empty string.
        /// </summary>
        private static string ComputeHmacHex(string secret, string payload)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? "")))
            {
                var data = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload ?? ""));
                return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string GetOutboxDir()
        {
            // The outbox lives in iiko\StopList under the current user's application data folder,
            // which is created on first access.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", "StopList");
            if (!Directory.Exists(root))
            {
                Directory.CreateDirectory(root);
            }
            return root;
        }

        private static string GetOutboxFilePath()
        {
            return Path.Combine(GetOutboxDir(), "max_relay_outbox.json");
        }

        /// <summary>
        /// Persisted form of one queued event. Attempts, NextAttemptAtUtc and LastError hold the
        /// retry state that ProcessOutboxTickAsync updates.
        /// </summary>
        private sealed class MaxRelayOutboxItem
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public Guid EventId { get; set; } = Guid.NewGuid();
            public string EventType { get; set; } = "";
            public DateTime EventTimeUtc { get; set; } = DateTime.UtcNow;
            public string ProductId { get; set; } = "";
            public string ProductName { get; set; } = "";
            public string CategoryName { get; set; } = "";
            public string UserName { get; set; } = "";
            public string RemovedByUserName { get; set; } = "";
            public DateTime StartTimeUtc { get; set; }
            public DateTime? EndTimeUtc { get; set; }
            public string DurationText { get; set; } = "";
            public string Status { get; set; } = "";
            public string PluginInstanceId { get; set; } = "";
            public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
            public int Attempts { get; set; }
            /// <summary>
            /// Defaults to the creation time, so a new item is due on the very next tick.
            /// </summary>
            public DateTime NextAttemptAtUtc { get; set; } = DateTime.UtcNow;
            public string LastError { get; set; } = "";
        }

        private sealed class MaxRelaySendResult
        {
            public bool IsSuccess { get; set; }
            public bool IsPermanentFailure { get; set; }
            public string ErrorMessage { get; set; } = "";
        }

        /// <summary>
        /// The Unsafe suffix marks that callers must hold outboxLock, and every caller in this
        /// class does. A missing or blank file reads as an empty outbox.
        /// </summary>
        private static List<MaxRelayOutboxItem> LoadOutboxUnsafe()
        {
            var path = GetOutboxFilePath();
            if (!File.Exists(path))
            {
                return new List<MaxRelayOutboxItem>();
            }

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new List<MaxRelayOutboxItem>();
                }

                return JsonConvert.DeserializeObject<List<MaxRelayOutboxItem>>(json) ?? new List<MaxRelayOutboxItem>();
            }
            catch
            {
                // The unreadable file is moved aside, so the caller's next save does not overwrite it.
                File.Move(path, path + ".unreadable-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                return new List<MaxRelayOutboxItem>();
            }
        }

        /// <summary>
        /// Writes a .tmp file first and then swaps it in. The old file is deleted only after the
        /// new content is fully written, so a failure while writing leaves the previous outbox
        /// intact.
        /// </summary>
        private static void SaveOutboxUnsafe(List<MaxRelayOutboxItem> items)
        {
            var path = GetOutboxFilePath();
            var tmpPath = path + ".tmp";
            var json = JsonConvert.SerializeObject(items, Formatting.Indented);
            File.WriteAllText(tmpPath, json, Encoding.UTF8);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(tmpPath, path);
        }
    }
}
