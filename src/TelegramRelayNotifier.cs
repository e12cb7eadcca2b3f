/*
 * Queues stop-list events and stop-list reports in a JSON file under the user's application data
 * folder, then delivers them to a relay backend over HTTP from a background timer. The public
 * notify and report methods check the license and the embedded config, build an outbox item and
 * append it to the file under outboxLock. Each timer tick first polls the backend for a pending
 * report request, then sends up to ten due items, oldest first, signing each body with
 * HMAC-SHA256. Delivered or permanently rejected items are removed, and the rest are rescheduled
 * with exponential backoff. Every read and write of the file goes through LoadOutboxUnsafe and
 * SaveOutboxUnsafe while outboxLock is held.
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
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api;

namespace StopList
{
    /// <summary>
    /// All state is static, so one outbox file, one timer and one HttpClient serve the whole
    /// process.
    /// </summary>
    public static class TelegramRelayNotifier
    {
        /// <summary>
        /// Guards the outbox file. Every load-modify-save sequence runs inside one hold of this
        /// lock, so concurrent enqueues and worker updates cannot overwrite each other's changes.
        /// </summary>
        private static readonly object outboxLock = new object();
        /// <summary>
        /// Guards outboxTimer and isProcessingOutbox. It is kept separate from outboxLock so that
        /// starting or stopping the worker never waits on file I/O.
        /// </summary>
        private static readonly object workerStateLock = new object();
        /// <summary>
        /// A single shared client is reused for every poll and send, so each request does not
        /// create a new handler.
        /// </summary>
        private static readonly HttpClient httpClient = CreateHttpClient();
        private static Timer outboxTimer;
        /// <summary>
        /// Set while a tick is running. A timer callback that fires during a long tick sees true
        /// and exits, so two ticks never send the same items at the same time.
        /// </summary>
        private static bool isProcessingOutbox;
        /// <summary>
        /// The worker's first tick comes 10 seconds after it starts and later ticks every 30
        /// seconds. Each tick sends at most 10 items with a 300 ms pause after each one, so 25 due
        /// items take three ticks to clear.
        /// </summary>
        private const int OUTBOX_TICK_SECONDS = 30;
        private const int OUTBOX_MAX_SEND_PER_TICK = 10;
        private const int OUTBOX_INTER_SEND_DELAY_MS = 300;

        /// <summary>
        /// Провайдер отчёта стоп-листа для запроса отчёта из Telegram.
        /// </summary>
        public static Func<(List<StopListItem> stoppedItems, List<StopListItem> lowStockItems)> StopListReportProvider { get; set; }

        /// <summary>
        /// A report row as it is stored in the outbox file. It keeps only the name, the UTC time
        /// and the amount taken from a StopListItem.
        /// </summary>
        private sealed class TelegramRelayReportLine
        {
            public string ProductName { get; set; } = "";
            public DateTime AddedTimeUtc { get; set; }
            public decimal Amount { get; set; }
        }

        /// <summary>
        /// The HttpClient timeout here is a fixed 30 seconds, which caps how long a single poll or
        /// send can stall a tick.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            // Клиент ходит на бэкенд напрямую — прокси отключаем принудительно.
            HttpMessageHandler handler = new HttpClientHandler
            {
                UseProxy = false
            };

            return new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        /// <summary>
        /// Queues an "added" event. Like NotifyStoplistRecordClosed, it does not start the worker,
        /// so the item waits in the file until StartOutboxWorker has been called.
        /// </summary>
        public static void NotifyStoplistRecordOpened(TimeStoplistRecord record)
        {
            EnqueueRecord("added", record);
        }

        /// <summary>
        /// Queues a "removed" event through the same path as an opened record. Only the event type
        /// string differs.
        /// </summary>
        public static void NotifyStoplistRecordClosed(TimeStoplistRecord record)
        {
            EnqueueRecord("removed", record);
        }

        /// <summary>
        /// Snapshots both lists into an outbox item of type "report" and starts the worker. A null
        /// list is stored as empty. Nothing is sent here; delivery happens on a later tick, or on
        /// the same tick when this is called from the report-request poll.
        /// </summary>
        public static void SendStopListReport(List<StopListItem> stoppedItems, List<StopListItem> lowStockItems)
        {
            // The license is checked before any config or file work, so an inactive license leaves
            // the outbox untouched.
            if (!LicenseGate.IsActive)
            {
                PluginContext.Log.Warn("Telegram relay: отчёт не отправлен — лицензия недействительна.");
                return;
            }

            try
            {
                PluginContext.Log.Info($"Telegram relay: Attempting to send stop list report. Stopped: {stoppedItems?.Count ?? 0}, Low stock: {lowStockItems?.Count ?? 0}");
                // Reload drops the cached config and builds it again, so the environment variable
                // that overrides BackendUrl is read again on every enqueue.
                TelegramRelayConfigManager.Reload();
                var config = TelegramRelayConfigManager.GetConfig();
                if (config == null || !config.Enabled)
                {
                    PluginContext.Log.Warn("Telegram relay disabled or config is null. Report not enqueued.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(config.BackendUrl))
                {
                    PluginContext.Log.Warn("Telegram relay is enabled but BackendUrl is missing.");
                    return;
                }

                // Routing needs at least one key. An event is queued when either the resolved UID
                // or the configured ServerAddress is non-blank, and skipped only when both are
                // blank.
                var iikoUid = TelegramRelayRouting.ResolveIikoUid();
                if (string.IsNullOrWhiteSpace(iikoUid) && string.IsNullOrWhiteSpace(config.ServerAddress))
                {
                    PluginContext.Log.Warn("Telegram relay is enabled but IikoUid could not be determined on this cash register.");
                    return;
                }

                // Each StopListItem time is converted with ToUniversalTime, so a value whose kind
                // is local or unspecified is shifted by the machine's UTC offset before it is
                // stored.
                var entry = new TelegramRelayOutboxItem
                {
                    EventId = Guid.NewGuid(),
                    EventType = "report",
                    EventTimeUtc = DateTime.UtcNow,
                    StoppedItems = (stoppedItems ?? new List<StopListItem>()).Select(x => new TelegramRelayReportLine
                    {
                        ProductName = x.ProductName ?? "",
                        AddedTimeUtc = x.AddedTime.ToUniversalTime(),
                        Amount = x.Amount
                    }).ToList(),
                    LowStockItems = (lowStockItems ?? new List<StopListItem>()).Select(x => new TelegramRelayReportLine
                    {
                        ProductName = x.ProductName ?? "",
                        AddedTimeUtc = x.AddedTime.ToUniversalTime(),
                        Amount = x.Amount
                    }).ToList(),
                    PluginInstanceId = GetPluginInstanceId(),
                    CreatedAtUtc = DateTime.UtcNow
                };

                // The whole file is read, appended to and rewritten inside one lock. Without the
                // lock, a concurrent tick could save a stale list and drop this entry.
                lock (outboxLock)
                {
                    var outbox = LoadOutboxUnsafe();
                    outbox.Add(entry);
                    SaveOutboxUnsafe(outbox);
                }

                PluginContext.Log.Info("Telegram relay: stop list report enqueued.");
                // This is a no-op when the timer already exists, so calling it from the poll path
                // inside a tick does not create a second timer.
                StartOutboxWorker();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Telegram relay: error enqueueing report: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Any exception, including a null record or a file error, is caught and logged, so a
        /// failure here never reaches the caller.
        /// </summary>
        private static void EnqueueRecord(string eventType, TimeStoplistRecord record)
        {
            if (!LicenseGate.IsActive)
            {
                PluginContext.Log.Warn("Telegram relay: событие не поставлено в очередь — лицензия недействительна.");
                return;
            }

            try
            {
                // When the relay is disabled, this method returns silently, while the report path
                // logs a warning.
                TelegramRelayConfigManager.Reload();
                var config = TelegramRelayConfigManager.GetConfig();
                if (config == null || !config.Enabled)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(config.BackendUrl))
                {
                    PluginContext.Log.Warn("Telegram relay is enabled but BackendUrl is missing.");
                    return;
                }

                var iikoUid = TelegramRelayRouting.ResolveIikoUid();
                if (string.IsNullOrWhiteSpace(iikoUid) && string.IsNullOrWhiteSpace(config.ServerAddress))
                {
                    PluginContext.Log.Warn("Telegram relay is enabled but IikoUid could not be determined on this cash register.");
                    return;
                }

                // Only one EventId is generated here. It is stored with the item and reused on
                // every retry, so each resend carries the same eventId.
                var entry = new TelegramRelayOutboxItem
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

                // This uses the same locked append as the report path, so records and reports
                // share one queue ordered by CreatedAtUtc.
                lock (outboxLock)
                {
                    var outbox = LoadOutboxUnsafe();
                    outbox.Add(entry);
                    SaveOutboxUnsafe(outbox);
                }

                PluginContext.Log.Info($"Telegram relay: queued {eventType} event for '{record.ProductName}' (eventId={entry.EventId}, backend={config.BackendUrl}).");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Telegram relay enqueue error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Prefers the host terminal group name. A null group, a blank name or any exception from
        /// the API falls back to the machine name.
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
            }

            return Environment.MachineName;
        }

        /// <summary>
        /// Idempotent while a timer exists. Only StopOutboxWorker clears it, after which a later
        /// call starts a fresh timer.
        /// </summary>
        public static void StartOutboxWorker()
        {
            lock (workerStateLock)
            {
                if (outboxTimer != null)
                {
                    return;
                }

                // The due time is 10 seconds and the period is OUTBOX_TICK_SECONDS.
                outboxTimer = new Timer(_ =>
                {
                    // The callback hands the async tick to the thread pool and returns at once, so
                    // a tick that lasts longer than the period does not delay the timer. Overlap
                    // is prevented by isProcessingOutbox, not by the timer.
                    _ = Task.Run(async () => await ProcessOutboxTickAsync());
                }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(OUTBOX_TICK_SECONDS));
            }

            PluginContext.Log.Info($"Telegram relay outbox worker started. Tick={OUTBOX_TICK_SECONDS}s");
        }

        /// <summary>
        /// Disposing the timer prevents further ticks but does not cancel a tick that is already
        /// running. Queued items stay in the file for the next start.
        /// </summary>
        public static void StopOutboxWorker()
        {
            lock (workerStateLock)
            {
                outboxTimer?.Dispose();
                outboxTimer = null;
            }

            PluginContext.Log.Info("Telegram relay outbox worker stopped.");
        }

        /// <summary>
        /// Runs one pass in this order: check the license, check the config, poll for a report
        /// request, select due items, then send them one by one. Every failure is caught and
        /// logged, and the flag is always cleared in finally.
        /// </summary>
        private static async Task ProcessOutboxTickAsync()
        {
            // The check and the set of the flag happen under one lock, so only the first of two
            // concurrent ticks gets past this point.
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
                    PluginContext.Log.Warn("Telegram relay outbox tick skipped: лицензия недействительна.");
                    return;
                }

                // The config is rebuilt once per tick, and the same instance is used for the poll
                // and for every send in this pass.
                TelegramRelayConfigManager.Reload();
                var config = TelegramRelayConfigManager.GetConfig();
                if (config == null || !config.Enabled)
                {
                    PluginContext.Log.Warn("Telegram relay outbox tick skipped: relay disabled.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(config.BackendUrl))
                {
                    PluginContext.Log.Warn("Telegram relay outbox tick skipped: BackendUrl is empty.");
                    return;
                }

                var iikoUid = TelegramRelayRouting.ResolveIikoUid();
                // Ключ маршрута — «адрес Сервера»; если UID недоступен, но адрес есть, всё равно тикаем.
                if (string.IsNullOrWhiteSpace(iikoUid) && string.IsNullOrWhiteSpace(config.ServerAddress))
                {
                    return;
                }

                // Сначала опрашиваем запросы отчёта из Telegram — независимо от очереди событий.
                await TryPollReportRequestAsync(config, iikoUid).ConfigureAwait(false);

                // A report queued by the poll above gets NextAttemptAtUtc set to its own creation
                // time, which is earlier than this timestamp, so it is picked up in this same
                // tick.
                var nowUtc = DateTime.UtcNow;
                List<TelegramRelayOutboxItem> ready;
                lock (outboxLock)
                {
                    // Only a snapshot is taken under the lock. Sending happens without the lock,
                    // so enqueues can continue while HTTP calls are in flight.
                    ready = LoadOutboxUnsafe()
                        .Where(i => i.NextAttemptAtUtc <= nowUtc)
                        .OrderBy(i => i.CreatedAtUtc)
                        .Take(OUTBOX_MAX_SEND_PER_TICK)
                        .ToList();
                }

                // Items are sent one at a time. A failure on one item reschedules only that item
                // and does not stop the rest of the batch.
                foreach (var item in ready)
                {
                    TelegramRelaySendResult result = await TrySendAsync(config, item).ConfigureAwait(false);
                    // A success and a permanent failure are handled the same way: the item is
                    // deleted from the file, so a 400 or 401 response is never retried.
                    if (result.IsSuccess || result.IsPermanentFailure)
                    {
                        if (result.IsSuccess)
                        {
                            PluginContext.Log.Info($"Telegram relay: delivered {item.EventType} event '{item.ProductName}' (eventId={item.EventId}).");
                        }
                        else
                        {
                            PluginContext.Log.Warn("Telegram relay: permanent send failure for '" + item.ProductName + "': " + result.ErrorMessage);
                        }

                        // The file is loaded again here and the item is removed by Id rather than
                        // by saving the snapshot, so items queued during the send survive.
                        lock (outboxLock)
                        {
                            var latest = LoadOutboxUnsafe();
                            latest.RemoveAll(x => x.Id == item.Id);
                            SaveOutboxUnsafe(latest);
                        }
                    }
                    else
                    {
                        // Attempts values of 0 or below both give 1, so a corrupt negative count
                        // restarts the backoff.
                        var nextAttempts = item.Attempts <= 0 ? 1 : item.Attempts + 1;
                        var exponent = Math.Min(nextAttempts, OUTBOX_TICK_SECONDS);
                        // The delay is 5·2^n seconds, capped at one hour. For example, n=1 gives
                        // 10 s, n=3 gives 40 s, n=9 gives 2560 s, and n=10 gives 5120 s, which is
                        // capped to 3600 s. The exponent is also capped at 30 before Math.Pow is
                        // called.
                        var delaySec = (int)Math.Min(3600, Math.Pow(2, exponent) * 5);
                        var nextAttemptAt = DateTime.UtcNow.AddSeconds(delaySec);
                        lock (outboxLock)
                        {
                            var latest = LoadOutboxUnsafe();
                            // If the item has vanished from the file since the snapshot, nothing
                            // is saved, so a deleted item is not written back.
                            var existing = latest.FirstOrDefault(x => x.Id == item.Id);
                            if (existing != null)
                            {
                                existing.Attempts++;
                                existing.NextAttemptAtUtc = nextAttemptAt;
                                existing.LastError = result.ErrorMessage;
                                SaveOutboxUnsafe(latest);
                            }
                        }

                        PluginContext.Log.Warn($"Telegram relay: send failed for '{GetOutboxItemLabel(item)}', retry in {delaySec}s. {result.ErrorMessage}");
                    }

                    // The pause follows every item, including the last one in the batch.
                    await Task.Delay(OUTBOX_INTER_SEND_DELAY_MS).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Telegram relay outbox tick error: " + ex.Message, ex);
            }
            finally
            {
                // Clearing the flag in finally means an exception or an early return never leaves
                // the worker locked out of later ticks.
                lock (workerStateLock)
                {
                    isProcessingOutbox = false;
                }
            }
        }

        /// <summary>
        /// GET /plugin/report-requests?iikoUid=... Бэкенд возвращает pending=true, если из Telegram
        /// запрошен отчёт стоп-листа, — тогда клиент через HTTP шлёт свой актуальный отчёт.
        /// </summary>
        private static async Task TryPollReportRequestAsync(TelegramRelayConfig config, string iikoUid)
        {
            try
            {
                // Without a registered provider there is nothing to send, so the backend is not
                // polled at all.
                if (StopListReportProvider == null)
                {
                    return;
                }

                // Either key can be absent. Each value is URL-escaped, and with both present the
                // query reads iikoUid=…&serverAddress=….
                var queryParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(iikoUid))
                {
                    queryParts.Add("iikoUid=" + Uri.EscapeDataString(iikoUid));
                }
                if (!string.IsNullOrWhiteSpace(config.ServerAddress))
                {
                    queryParts.Add("serverAddress=" + Uri.EscapeDataString(config.ServerAddress));
                }
                if (queryParts.Count == 0)
                {
                    return;
                }

                // The trailing slash is trimmed so the path never ends up with a double slash.
                var requestUrl = config.BackendUrl.TrimEnd('/') + "/plugin/report-requests?" + string.Join("&", queryParts);
                using (var request = new HttpRequestMessage(HttpMethod.Get, requestUrl))
                {
                    // The poll sends only the API key header. Unlike event posts, it carries no
                    // body signature.
                    request.Headers.Add("X-Api-Key", TelegramRelayConfigManager.GetEffectiveApiKey(config));
                    using (HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return;
                        }
                        string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var parsed = JsonConvert.DeserializeObject<ReportRequestPollResponse>(content);
                        // A non-success status, an unparsable "null" body or pending=false all end
                        // the poll quietly, with no report sent.
                        if (parsed == null || !parsed.pending)
                        {
                            return;
                        }
                    }
                }

                // The provider is called after the HTTP response has been disposed. The report
                // then goes through SendStopListReport, so it is queued and signed like any other
                // event rather than posted directly.
                var (stoppedItems, lowStockItems) = StopListReportProvider();
                SendStopListReport(stoppedItems ?? new List<StopListItem>(), lowStockItems ?? new List<StopListItem>());
                PluginContext.Log.Info("Telegram relay: fulfilled pending stop-list report request from Telegram.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Telegram relay: report request poll failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds and posts one event, then maps the outcome to one of three results: success,
        /// permanent failure (drop the item) or transient failure (retry later). Exceptions count
        /// as transient.
        /// </summary>
        private static async Task<TelegramRelaySendResult> TrySendAsync(TelegramRelayConfig config, TelegramRelayOutboxItem item)
        {
            try
            {
                var requestUrl = config.BackendUrl.TrimEnd('/') + "/events/stoplist";
                // The routing UID is resolved at send time, not read from the item, so a queued
                // item is routed by the UID current at delivery.
                var iikoUid = TelegramRelayRouting.ResolveIikoUid();

                object eventPayload;
                // The event type is compared case-insensitively. Anything that is not "report" is
                // sent as a single-product record payload.
                if (string.Equals(item.EventType, "report", StringComparison.OrdinalIgnoreCase))
                {
                    eventPayload = new
                    {
                        stoppedItems = (item.StoppedItems ?? new List<TelegramRelayReportLine>())
                            .Select(x => new { productName = x.ProductName, addedTimeUtc = x.AddedTimeUtc, amount = x.Amount })
                            .ToList(),
                        lowStockItems = (item.LowStockItems ?? new List<TelegramRelayReportLine>())
                            .Select(x => new { productName = x.ProductName, addedTimeUtc = x.AddedTimeUtc, amount = x.Amount })
                            .ToList()
                    };
                }
                else
                {
                    eventPayload = new
                    {
                        productId = item.ProductId,
                        productName = item.ProductName,
                        categoryName = item.CategoryName,
                        userName = item.UserName,
                        removedByUserName = string.IsNullOrWhiteSpace(item.RemovedByUserName) ? null : item.RemovedByUserName,
                        startTimeUtc = item.StartTimeUtc,
                        endTimeUtc = item.EndTimeUtc,
                        durationText = item.DurationText,
                        status = item.Status
                    };
                }

                // The envelope is the same for both payload kinds. Blank serverAddress and iikoUid
                // are sent as null rather than as empty strings.
                var body = new
                {
                    eventId = item.EventId,
                    serverAddress = string.IsNullOrWhiteSpace(config.ServerAddress) ? null : config.ServerAddress,
                    iikoUid = string.IsNullOrWhiteSpace(iikoUid) ? null : iikoUid,
                    pluginInstanceId = item.PluginInstanceId,
                    eventType = item.EventType,
                    eventTimeUtc = item.EventTimeUtc,
                    @event = eventPayload
                };

                // The JSON is serialized once, and this exact string is both signed and sent as
                // the body, so the signature covers the bytes the backend receives.
                var json = JsonConvert.SerializeObject(body);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var request = new HttpRequestMessage(HttpMethod.Post, requestUrl))
                {
                    request.Content = content;
                    var effectiveApiKey = TelegramRelayConfigManager.GetEffectiveApiKey(config);
                    request.Headers.Add("X-Api-Key", effectiveApiKey);
                    // The header value is "sha256=" followed by the lowercase hex HMAC of the
                    // body, keyed with the same value sent in X-Api-Key.
                    request.Headers.Add("X-Signature", "sha256=" + ComputeHmacHex(effectiveApiKey, json));

                    using HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false);
                    string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // A 2xx status alone does not count as success. An unparsable body leaves
                    // responseModel null, and the item is retried.
                    if (response.IsSuccessStatusCode)
                    {
                        TelegramRelayApiResponse responseModel = null;
                        try
                        {
                            responseModel = JsonConvert.DeserializeObject<TelegramRelayApiResponse>(responseText);
                        }
                        catch
                        {
                        }

                        // Успех доставки считаем только когда ретранслятор подтвердил Telegram (delivered=true).
                        // duplicate (уже доставлялось ранее) тоже считаем успехом — иначе бесконечный ретрай.
                        if (responseModel != null && responseModel.delivered)
                        {
                            return new TelegramRelaySendResult { IsSuccess = true };
                        }
                        if (responseModel != null && responseModel.duplicate)
                        {
                            return new TelegramRelaySendResult { IsSuccess = true };
                        }

                        var pendingReason = responseModel?.message;
                        if (string.IsNullOrWhiteSpace(pendingReason))
                        {
                            pendingReason = "Backend accepted event but delivery was not confirmed.";
                        }

                        return new TelegramRelaySendResult
                        {
                            IsSuccess = false,
                            IsPermanentFailure = false,
                            ErrorMessage = "Telegram relay delivery pending: " + pendingReason
                        };
                    }

                    // A 503 is treated as transient, so the item stays queued and backs off.
                    if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        return new TelegramRelaySendResult
                        {
                            IsSuccess = false,
                            IsPermanentFailure = false,
                            ErrorMessage = $"Telegram relay temporary failure (503): {responseText}"
                        };
                    }

                    var defaultError = $"Telegram relay HTTP {(int)response.StatusCode}: {responseText}";
                    // Only 400 and 401 are treated as permanent. The item is dropped because
                    // resending the same body and key would get the same answer.
                    if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        return new TelegramRelaySendResult
                        {
                            IsSuccess = false,
                            IsPermanentFailure = true,
                            ErrorMessage = defaultError
                        };
                    }

                    // Every other status, such as 403, 404 or 500, is retried with backoff.
                    return new TelegramRelaySendResult
                    {
                        IsSuccess = false,
                        IsPermanentFailure = false,
                        ErrorMessage = defaultError
                    };
                }
            }
            catch (Exception ex)
            {
                // Timeouts and connection errors surface here as exceptions and are always
                // retried.
                return new TelegramRelaySendResult
                {
                    IsSuccess = false,
                    IsPermanentFailure = false,
                    ErrorMessage = "Telegram relay network error: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Builds a short log label: "report" for reports, otherwise the product name, or the event
        /// type when the name is blank.
        /// </summary>
        private static string GetOutboxItemLabel(TelegramRelayOutboxItem item)
        {
            if (string.Equals(item.EventType, "report", StringComparison.OrdinalIgnoreCase))
            {
                return "report";
            }

            return string.IsNullOrWhiteSpace(item.ProductName)
                ? item.EventType
                : item.ProductName;
        }

        /// <summary>
        /// Null inputs are treated as empty strings. BitConverter yields "AB-CD-…", and removing
        /// the dashes and lowercasing gives a 64-character hex string for the 32-byte hash.
        /// </summary>
        private static string ComputeHmacHex(string secret, string payload)
        {
            var keyBytes = Encoding.UTF8.GetBytes(secret ?? "");
            var payloadBytes = Encoding.UTF8.GetBytes(payload ?? "");
            using (var h = new HMACSHA256(keyBytes))
            {
                var hash = h.ComputeHash(payloadBytes);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Creates %AppData%\iiko\StopList on first use, so later saves never fail because the
        /// folder is missing.
        /// </summary>
        private static string GetOutboxDir()
        {
            var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", "StopList");
            if (!Directory.Exists(baseDir))
            {
                Directory.CreateDirectory(baseDir);
            }
            return baseDir;
        }

        private static string GetOutboxFilePath()
        {
            return Path.Combine(GetOutboxDir(), "telegram_relay_outbox.json");
        }

        /// <summary>
        /// "Unsafe" means the caller must hold outboxLock. A missing or empty file gives an empty
        /// list. A file that cannot be read or parsed is moved aside first, so the next save does
        /// not overwrite it; if it cannot be moved either, this throws and the caller saves nothing.
        /// </summary>
        private static List<TelegramRelayOutboxItem> LoadOutboxUnsafe()
        {
            // A missing file means an empty queue. The first save will create it.
            var path = GetOutboxFilePath();
            if (!File.Exists(path))
            {
                return new List<TelegramRelayOutboxItem>();
            }

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new List<TelegramRelayOutboxItem>();
                }

                // If the JSON is the literal null, deserialization returns null and an empty list
                // is used instead.
                return JsonConvert.DeserializeObject<List<TelegramRelayOutboxItem>>(json) ?? new List<TelegramRelayOutboxItem>();
            }
            catch
            {
                File.Move(path, path + ".unreadable-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                return new List<TelegramRelayOutboxItem>();
            }
        }

        /// <summary>
        /// The caller must hold outboxLock. The whole list is rewritten on each save, with
        /// indentation.
        /// </summary>
        private static void SaveOutboxUnsafe(List<TelegramRelayOutboxItem> items)
        {
            var path = GetOutboxFilePath();
            var tempPath = path + ".tmp";
            var json = JsonConvert.SerializeObject(items, Formatting.Indented);
            // Writing to the .tmp file first means a failed write leaves the existing outbox file
            // intact.
            File.WriteAllText(tempPath, json, Encoding.UTF8);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(tempPath, path);
        }

        /// <summary>
        /// One queued event as stored on disk. Properties missing from older JSON keep the defaults
        /// set here.
        /// </summary>
        private sealed class TelegramRelayOutboxItem
        {
            /// <summary>
            /// Local identity used to find the item in the file for removal and updates. It is
            /// never sent to the backend.
            /// </summary>
            public Guid Id { get; set; } = Guid.NewGuid();
            /// <summary>
            /// Sent to the backend as eventId and kept unchanged across retries.
            /// </summary>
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
            public List<TelegramRelayReportLine> StoppedItems { get; set; } = new List<TelegramRelayReportLine>();
            public List<TelegramRelayReportLine> LowStockItems { get; set; } = new List<TelegramRelayReportLine>();
            public string PluginInstanceId { get; set; } = "";
            public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
            /// <summary>
            /// Defaults to the creation time, so a new item is due on the next tick.
            /// </summary>
            public DateTime NextAttemptAtUtc { get; set; } = DateTime.UtcNow;
            /// <summary>
            /// Counts failed transient sends and drives the backoff exponent. It is incremented
            /// only on the copy re-read from the file.
            /// </summary>
            public int Attempts { get; set; }
            public string LastError { get; set; } = "";
        }

        /// <summary>
        /// At most one of the two flags is true. When both are false, the item is retried.
        /// </summary>
        private sealed class TelegramRelaySendResult
        {
            public bool IsSuccess { get; set; }
            public bool IsPermanentFailure { get; set; }
            public string ErrorMessage { get; set; } = "";
        }

        /// <summary>
        /// Holds the fields of the backend's reply to an event post. A reply with delivered or
        /// duplicate set to true counts as success.
        /// </summary>
        private sealed class TelegramRelayApiResponse
        {
            public bool accepted { get; set; }
            public bool duplicate { get; set; }
            public bool delivered { get; set; }
            public string message { get; set; } = "";
        }

        /// <summary>
        /// Holds the reply to the report-request poll. Only pending is read.
        /// </summary>
        private sealed class ReportRequestPollResponse
        {
            public bool pending { get; set; }
        }
    }
}
