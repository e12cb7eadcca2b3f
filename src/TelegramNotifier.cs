/*
 * Builds stop-list notifications and reports as HTML text and delivers them to a Telegram chat
 * through a JSON outbox file. The public Notify and Send methods check the Telegram config, build
 * a message prefixed with the terminal group name and append it to the outbox. They never contact
 * Telegram themselves. A timer started by StartOutboxWorker runs ProcessOutboxTickAsync every 30
 * seconds; it takes up to ten due items, oldest first, posts each to the Bot API sendMessage
 * method, and then removes it or reschedules it with a growing delay. outboxLock guards every
 * read-modify-write of the outbox file, and workerStateLock guards the timer and the flag that
 * keeps ticks from overlapping.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;

namespace StopList
{
    public static class TelegramNotifier
    {
        /// <summary>
        /// One queued message as stored in the outbox file. The whole list is serialized with
        /// Json.NET, so every public property here is persisted and read back on each load.
        /// </summary>
        private sealed class TelegramOutboxItem
        {
            /// <summary>
            /// The stable key used to find this item again after the file has been reloaded.
            /// Removal and rescheduling both match on Id, not on list position.
            /// </summary>
            public Guid Id { get; set; } = Guid.NewGuid();
            public string Message { get; set; } = string.Empty;
            public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
            /// <summary>
            /// The number of failed, retryable send attempts so far. It drives the exponential
            /// backoff in ProcessOutboxTickAsync and starts at 0 when the item is enqueued.
            /// </summary>
            public int Attempts { get; set; }
            /// <summary>
            /// The item is picked by a tick only once this time is at or before the tick's UTC now.
            /// It is set to the enqueue time, so a new message is due on the next tick.
            /// </summary>
            public DateTime NextAttemptAtUtc { get; set; } = DateTime.UtcNow;
            /// <summary>
            /// The error text of the most recent retryable failure, saved into the file together
            /// with the new schedule.
            /// </summary>
            public string LastError { get; set; } = string.Empty;
        }

        /// <summary>
        /// The outcome of one HTTP attempt. It lets the tick choose between removal (success or
        /// permanent failure) and rescheduling (any other failure).
        /// </summary>
        private sealed class TelegramSendResult
        {
            public bool IsSuccess { get; set; }
            /// <summary>
            /// This is read only when IsSuccess is false. True means the message is dropped instead
            /// of retried.
            /// </summary>
            public bool IsPermanentFailure { get; set; }
            public string ErrorMessage { get; set; } = string.Empty;
        }

        /// <summary>
        /// Serializes every load-modify-save cycle of the outbox file. Enqueue calls and the tick's
        /// result updates each reload the file inside this lock, so concurrent writers do not
        /// overwrite each other's items.
        /// </summary>
        private static readonly object outboxLock = new object();
        /// <summary>
        /// Guards outboxTimer and isProcessingOutbox. It is never held while sending or while
        /// touching the outbox file.
        /// </summary>
        private static readonly object workerStateLock = new object();
        /// <summary>
        /// One shared client for all sends. The 30-second timeout surfaces as a
        /// TaskCanceledException, which both send paths treat as retryable.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        
        // Лимит Telegram для сообщений - 4096 символов (используем 4086 для безопасности с учетом HTML тегов)
        private const int TELEGRAM_MESSAGE_LIMIT = 4096;
        /// <summary>
        /// The timer period, and also the multiplier in the backoff formula. With the divisor of
        /// 6.0 there, each backoff step is 5 seconds times a power of two.
        /// </summary>
        private const int OUTBOX_TICK_SECONDS = 30;
        /// <summary>
        /// The cap on messages sent per tick. Together with the tick period this bounds throughput
        /// to 10 messages every 30 seconds when ticks do not overlap.
        /// </summary>
        private const int OUTBOX_MAX_SEND_PER_TICK = 10;
        /// <summary>
        /// The pause after each attempt in a tick, applied whether or not the send succeeded, to
        /// space out requests to the Bot API.
        /// </summary>
        private const int OUTBOX_INTER_SEND_DELAY_MS = 250;
        /// <summary>
        /// Non-null exactly while the worker is started. Start and Stop check and change it under
        /// workerStateLock.
        /// </summary>
        private static Timer outboxTimer;
        /// <summary>
        /// True while a tick is running. A timer callback that fires during a long tick sees it and
        /// returns at once, so two ticks never process the outbox together.
        /// </summary>
        private static bool isProcessingOutbox;

        /// <summary>
        /// Returns the folder under the user's application-data directory that holds the outbox,
        /// creating it on first use so later file writes do not fail on a missing path.
        /// </summary>
        private static string GetOutboxDir()
        {
            string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", "StopList");
            if (!Directory.Exists(baseDir))
            {
                Directory.CreateDirectory(baseDir);
            }

            return baseDir;
        }

        private static string GetOutboxFilePath()
        {
            return Path.Combine(GetOutboxDir(), "telegram_outbox.json");
        }

        /// <summary>
        /// The caller must hold outboxLock. A missing, blank or unparsable file all yield an empty
        /// list. A corrupt file is moved aside first, so the next save does not replace it.
        /// </summary>
        private static List<TelegramOutboxItem> LoadOutboxUnsafe()
        {
            string filePath = GetOutboxFilePath();
            if (!File.Exists(filePath))
            {
                return new List<TelegramOutboxItem>();
            }

            try
            {
                string content = File.ReadAllText(filePath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(content))
                {
                    return new List<TelegramOutboxItem>();
                }

                // Json.NET returns null for content such as the literal "null", so the fallback
                // keeps the method's promise of never returning null.
                return JsonConvert.DeserializeObject<List<TelegramOutboxItem>>(content) ?? new List<TelegramOutboxItem>();
            }
            catch
            {
                // The moved-aside file gets a local-time suffix with second resolution, for
                // example ".unreadable-20240131235959" style names.
                File.Move(filePath, filePath + ".unreadable-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                return new List<TelegramOutboxItem>();
            }
        }

        /// <summary>
        /// Called only while outboxLock is held, because the fixed ".tmp" path is shared by every
        /// writer.
        /// </summary>
        private static void SaveOutboxUnsafe(List<TelegramOutboxItem> items)
        {
            string filePath = GetOutboxFilePath();
            string tempPath = filePath + ".tmp";
            // The full JSON is written to the temporary file first, so the real file is replaced
            // only after the new content has been completely written.
            File.WriteAllText(tempPath, JsonConvert.SerializeObject(items, Formatting.Indented), Encoding.UTF8);

            // The existing file is deleted before the move because File.Move throws if the
            // destination already exists.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            File.Move(tempPath, filePath);
        }

        /// <summary>
        /// Appends one message to the persisted outbox. It is the single entry point through which
        /// every notification and report reaches the sending worker.
        /// </summary>
        private static void EnqueueMessage(string message)
        {
            // When LicenseGate.IsActive is false, the message is logged and discarded instead of
            // being queued for later.
            if (!LicenseGate.IsActive)
            {
                PluginContext.Log.Warn("Telegram outbox: сообщение не поставлено в очередь — лицензия недействительна.");
                return;
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            // Если сообщение слишком длинное, обрезаем его
            if (message.Length > TELEGRAM_MESSAGE_LIMIT)
            {
                PluginContext.Log.Warn($"Telegram outbox: message length ({message.Length}) exceeds limit, truncating to fit ({TELEGRAM_MESSAGE_LIMIT}).");
                // An over-long message is cut to 4086 characters and gets "\n\n..." appended. For
                // example, a 5000-character message becomes 4091 characters, which is under the
                // 4096 limit.
                message = message.Substring(0, 4086) + "\n\n...";
            }

            lock (outboxLock)
            {
                // The file is reloaded inside the lock instead of using a cached list, so items
                // written by a tick since the last load are kept when the list is saved back.
                var items = LoadOutboxUnsafe();
                items.Add(new TelegramOutboxItem
                {
                    Message = message,
                    CreatedAtUtc = DateTime.UtcNow,
                    Attempts = 0,
                    NextAttemptAtUtc = DateTime.UtcNow
                });
                SaveOutboxUnsafe(items);
            }
        }

        /// <summary>
        /// Starting the worker twice is harmless: the second call finds the timer already set and
        /// returns, though it still logs the start message.
        /// </summary>
        public static void StartOutboxWorker()
        {
            lock (workerStateLock)
            {
                if (outboxTimer != null)
                {
                    return;
                }

                // The first tick fires 10 seconds after start and then every 30 seconds. The
                // callback only launches ProcessOutboxTickAsync on the thread pool and does not
                // await it, so a slow tick never blocks the timer thread.
                outboxTimer = new Timer(_ => { _ = Task.Run(ProcessOutboxTickAsync); }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(OUTBOX_TICK_SECONDS));
            }

            PluginContext.Log.Info($"Telegram outbox worker started. Tick={OUTBOX_TICK_SECONDS}s");
        }

        public static void StopOutboxWorker()
        {
            lock (workerStateLock)
            {
                // Disposing the timer stops further ticks. A tick already launched through
                // Task.Run is not awaited here and runs to its end.
                outboxTimer?.Dispose();
                outboxTimer = null;
            }

            PluginContext.Log.Info("Telegram outbox worker stopped.");
        }

        /// <summary>
        /// Escapes text for Telegram's HTML parse mode. It is applied to user-supplied values such
        /// as product and user names, but not to templates or the tags the builders add.
        /// </summary>
        private static string EscapeHtml(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // The ampersand is replaced first so that the entities produced by the later
            // replacements are not escaped again. For example, "a<b" becomes "a&lt;b", whereas
            // replacing & last would turn it into "a&amp;lt;b".
            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }

        /// <summary>
        /// Makes one sendMessage call and classifies the result without throwing. Every exception
        /// becomes a retryable failure, so the tick loop always gets a result object back.
        /// </summary>
        private static async Task<TelegramSendResult> TrySendTelegramAsync(TelegramConfig config, string message)
        {
            try
            {
                // The bot token is part of the URL path, so this URL is never logged here.
                string url = $"https://api.telegram.org/bot{config.BotToken}/sendMessage";

                // Form-encoded fields for sendMessage. With parse_mode HTML, Telegram interprets
                // tags in the text, which is why inserted values are escaped by the builders.
                var formData = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("chat_id", config.ChatId),
                    new KeyValuePair<string, string>("text", message),
                    new KeyValuePair<string, string>("parse_mode", "HTML")
                });

                using HttpResponseMessage response = await httpClient.PostAsync(url, formData).ConfigureAwait(false);
                // The body is read even on success so that an error response can include
                // Telegram's explanation in ErrorMessage.
                string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    return new TelegramSendResult { IsSuccess = true };
                }

                string errorMessage = $"Telegram API responded with {(int)response.StatusCode}: {responseText}";
                // Telegram answers 400 for requests it rejects as invalid, such as an unknown chat
                // id or text it cannot parse as HTML. Retrying the same text would fail the same
                // way, so the item is marked for removal.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    // Перманентная ошибка (например, неправильный chat_id): сообщение удаляется из очереди
                    return new TelegramSendResult
                    {
                        IsSuccess = false,
                        IsPermanentFailure = true,
                        ErrorMessage = errorMessage
                    };
                }

                // Every other non-success status, for example 401, 429 or 5xx, is treated as
                // temporary and retried with backoff.
                return new TelegramSendResult
                {
                    IsSuccess = false,
                    IsPermanentFailure = false,
                    ErrorMessage = errorMessage
                };
            }
            catch (TaskCanceledException timeoutEx)
            {
                // HttpClient reports its 30-second timeout as a TaskCanceledException, so this
                // case covers slow or unreachable endpoints.
                return new TelegramSendResult
                {
                    IsSuccess = false,
                    IsPermanentFailure = false,
                    ErrorMessage = "Telegram request timeout: " + timeoutEx.Message
                };
            }
            catch (HttpRequestException netEx)
            {
                return new TelegramSendResult
                {
                    IsSuccess = false,
                    IsPermanentFailure = false,
                    ErrorMessage = "Telegram network error: " + netEx.Message
                };
            }
            catch (Exception ex)
            {
                return new TelegramSendResult
                {
                    IsSuccess = false,
                    IsPermanentFailure = false,
                    ErrorMessage = "Telegram unexpected error: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Runs one outbox pass. It reads a snapshot of due items under the lock, sends them one by
        /// one outside the lock, and after each send reloads the file and applies that item's
        /// outcome by Id. Holding no lock during HTTP calls lets EnqueueMessage keep adding items
        /// while a tick is sending.
        /// </summary>
        private static async Task ProcessOutboxTickAsync()
        {
            // Checking and setting the flag in one locked step keeps two overlapping timer
            // callbacks from both entering the tick.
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
                // Without an active license nothing is sent, and queued items stay in the file
                // untouched.
                if (!LicenseGate.IsActive)
                {
                    PluginContext.Log.Warn("Telegram outbox tick skipped: лицензия недействительна.");
                    return;
                }

                // Reload is called before GetConfig on every tick. When the config is disabled or
                // incomplete, items remain queued and are sent on a later tick after it becomes
                // valid.
                TelegramConfigManager.Reload();
                TelegramConfig config = TelegramConfigManager.GetConfig();
                if (config == null || !config.Enabled || string.IsNullOrWhiteSpace(config.BotToken) || string.IsNullOrWhiteSpace(config.ChatId))
                {
                    return;
                }

                var nowUtc = DateTime.UtcNow;
                List<TelegramOutboxItem> toSend;

                // Only the selection happens under the lock. The items in toSend are copies from
                // this load, so their Attempts values are the ones read at this moment.
                lock (outboxLock)
                {
                    var all = LoadOutboxUnsafe();
                    // This takes due items only, oldest first, at most ten. LINQ OrderBy is
                    // stable, so items with equal CreatedAtUtc keep file order, which is enqueue
                    // order; that keeps the parts of a split report in sequence.
                    toSend = all
                        .Where(i => i.NextAttemptAtUtc <= nowUtc)
                        .OrderBy(i => i.CreatedAtUtc)
                        .Take(OUTBOX_MAX_SEND_PER_TICK)
                        .ToList();
                }

                if (toSend == null || toSend.Count == 0)
                {
                    return;
                }

                // Items are sent one after another, not in parallel. Each result is written to the
                // file before the next send, so a crash mid-tick loses at most the outcome of the
                // send in progress.
                foreach (var item in toSend)
                {
                    TelegramSendResult result = await TrySendTelegramAsync(config, item.Message).ConfigureAwait(false);
                    // On success the item is removed by Id from a fresh load of the file. If the
                    // item was already gone, RemoveAll removes nothing and the unchanged list is
                    // saved.
                    if (result.IsSuccess)
                    {
                        lock (outboxLock)
                        {
                            var items = LoadOutboxUnsafe();
                            items.RemoveAll(x => x.Id == item.Id);
                            SaveOutboxUnsafe(items);
                        }

                        PluginContext.Log.Info("Telegram outbox: message sent and removed.");
                    }
                    else if (result.IsPermanentFailure)
                    {
                        // A permanent failure is removed the same way as a success, but it is
                        // logged as a warning with Telegram's error text.
                        lock (outboxLock)
                        {
                            var items = LoadOutboxUnsafe();
                            items.RemoveAll(x => x.Id == item.Id);
                            SaveOutboxUnsafe(items);
                        }

                        PluginContext.Log.Warn("Telegram outbox: permanent failure, removed. " + result.ErrorMessage);
                    }
                    else
                    {
                        // This is the attempt number this failure represents: 1 for a fresh item,
                        // otherwise the stored count plus one.
                        int attempts = item.Attempts <= 0 ? 1 : item.Attempts + 1;
                        // delay = min(3600, 2^attempts × 30 / 6) = min(3600, 5 × 2^attempts)
                        // seconds. That gives 10, 20, 40, 80 … seconds, and from attempt 10 (5120)
                        // it is capped at one hour. The exponent is limited to 30 before Math.Pow.
                        // Because ticks run every 30 seconds, delays shorter than that take effect
                        // at the next tick.
                        int delaySeconds = (int)Math.Min(3600, Math.Pow(2, Math.Min(attempts, OUTBOX_TICK_SECONDS)) * OUTBOX_TICK_SECONDS / 6.0);
                        var next = DateTime.UtcNow.AddSeconds(delaySeconds);

                        // The item is rescheduled on a fresh load so items enqueued meanwhile are
                        // preserved. If the item is no longer in the file, nothing is saved.
                        lock (outboxLock)
                        {
                            var items = LoadOutboxUnsafe();
                            var current = items.FirstOrDefault(x => x.Id == item.Id);
                            if (current != null)
                            {
                                current.Attempts++;
                                current.NextAttemptAtUtc = next;
                                current.LastError = result.ErrorMessage;
                                SaveOutboxUnsafe(items);
                            }
                        }

                        PluginContext.Log.Warn($"Telegram outbox: send failed, retry in ~{delaySeconds}s. {result.ErrorMessage}");
                    }

                    // The pause follows every attempt, including the last one in the batch, before
                    // the tick ends.
                    await Task.Delay(OUTBOX_INTER_SEND_DELAY_MS).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Telegram outbox tick error: " + ex.Message, ex);
            }
            finally
            {
                // The flag is cleared in finally so that an early return or an exception does not
                // leave the outbox permanently marked as processing.
                lock (workerStateLock)
                {
                    isProcessingOutbox = false;
                }
            }
        }

        /// <summary>
        /// Получает название группы терминала. Используется при отправке сообщений в Telegram.
        /// </summary>
        /// <returns>Название группы терминала или строка по умолчанию, если не удалось получить.</returns>
        private static string GetTerminalGroupName()
        {
            try
            {
                // Any failure to read the host terminal group, whether a null group, a blank name
                // or an exception, falls through to the fixed fallback name below.
                ITerminalsGroup group = PluginContext.Operations.GetHostTerminalsGroup();
                if (group != null && !string.IsNullOrWhiteSpace(group.Name))
                {
                    return group.Name;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Could not get terminal group name: " + ex.Message);
            }
            return "Неизвестная группа"; // Значение по умолчанию
        }

        /// <summary>
        /// Добавляет префикс с названием группы к сообщению.
        /// </summary>
        /// <param name="message">Исходное сообщение.</param>
        /// <returns>Сообщение с префиксом группы.</returns>
        private static string AddGroupPrefix(string message)
        {
            try
            {
                string groupName = GetTerminalGroupName();
                // The group name is HTML-escaped, while the message is inserted as is because the
                // builders have already produced HTML.
                return $"📍 <b>Группа: {EscapeHtml(groupName)}</b>\n\n{message}";
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Error adding group prefix: " + ex.Message);
                return message; // В случае ошибки возвращаем исходное сообщение
            }
        }

        /// <summary>
        /// Queues a notification that a product was put on the stop list. Every exception,
        /// including a null record, is caught and logged, so the caller is never interrupted by
        /// Telegram problems.
        /// </summary>
        public static void NotifyStoplistRecordOpened(TimeStoplistRecord record)
        {
            try
            {
                PluginContext.Log.Info("Telegram: Attempting to send notification for product added: " + record.ProductName);
                
                TelegramConfigManager.Reload();
                TelegramConfig config = TelegramConfigManager.GetConfig();
                PluginContext.Log.Info($"Telegram config loaded. Enabled: {config?.Enabled}, BotToken set: {!string.IsNullOrWhiteSpace(config?.BotToken)}, ChatId set: {!string.IsNullOrWhiteSpace(config?.ChatId)}");

                // The config is checked here as well as in the tick, so nothing is queued while
                // notifications are disabled or the token or chat id is missing.
                if (config == null || !config.Enabled)
                {
                    PluginContext.Log.Warn("Telegram notifications disabled or config is null.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(config.BotToken) || string.IsNullOrWhiteSpace(config.ChatId))
                {
                    PluginContext.Log.Warn("Telegram notifications enabled but bot token or chat id is empty.");
                    return;
                }

                // Only the message is queued here; the actual HTTP send happens later in the
                // worker tick.
                string message = BuildMessageForAdded(config, record);
                PluginContext.Log.Info($"Telegram: Message built. Length: {message.Length} chars. Sending...");
                EnqueueMessage(message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error sending telegram notification: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Queues a notification that a product left the stop list. It follows the same config
        /// checks and error handling as NotifyStoplistRecordOpened but uses the removal template.
        /// </summary>
        public static void NotifyStoplistRecordClosed(TimeStoplistRecord record)
        {
            try
            {
                PluginContext.Log.Info("Telegram: Attempting to send notification for product removed: " + record.ProductName);
                
                TelegramConfigManager.Reload();
                TelegramConfig config = TelegramConfigManager.GetConfig();
                PluginContext.Log.Info($"Telegram config loaded. Enabled: {config?.Enabled}, BotToken set: {!string.IsNullOrWhiteSpace(config?.BotToken)}, ChatId set: {!string.IsNullOrWhiteSpace(config?.ChatId)}");

                if (config == null || !config.Enabled)
                {
                    PluginContext.Log.Warn("Telegram notifications disabled or config is null.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(config.BotToken) || string.IsNullOrWhiteSpace(config.ChatId))
                {
                    PluginContext.Log.Warn("Telegram notifications enabled but bot token or chat id is empty.");
                    return;
                }

                string message = BuildMessage(config, record);
                PluginContext.Log.Info($"Telegram: Message built. Length: {message.Length} chars. Sending...");
                EnqueueMessage(message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error sending telegram notification: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Fills the added-message template from the record. A null or whitespace template falls
        /// back to the built-in default.
        /// </summary>
        private static string BuildMessageForAdded(TelegramConfig config, TimeStoplistRecord record)
        {
            string template = config.AddedMessageTemplate ?? string.Empty;
            if (string.IsNullOrWhiteSpace(template))
            {
                template = "Блюдо \"{ProductName}\"\nДобавлено: {StartTime}; {UserName}";
            }

            // Times use the pattern "dd.MM.yy; HH:mm", so 5 March 2024 at 14:07 is shown as
            // "05.03.24; 14:07".
            string startTime = record.StartTime.ToString("dd.MM.yy; HH:mm");
            string userName = EscapeHtml(record.UserName ?? "Система");
            string productName = EscapeHtml(record.ProductName ?? "Неизвестное блюдо");
            string categoryName = EscapeHtml(record.CategoryName ?? "Не указана");

            // Placeholders are replaced in the order listed. {RemovedByUserName} is not
            // substituted in this method, so in an added-message template it stays as literal
            // text. A null Status makes string.Replace remove the {Status} placeholder.
            string message = template
                .Replace("{ProductName}", productName)
                .Replace("{CategoryName}", categoryName)
                .Replace("{UserName}", userName)
                .Replace("{StartTime}", startTime)
                .Replace("{EndTime}", record.EndTime?.ToString("dd.MM.yy; HH:mm") ?? "—")
                .Replace("{Duration}", FormatDurationCompact(record.Duration ?? TimeSpan.Zero))
                .Replace("{Status}", record.Status);

            // Добавляем префикс с названием группы
            return AddGroupPrefix(message);
        }

        /// <summary>
        /// Fills the removal template from the record. Unlike the added-message builder, it also
        /// supports {RemovedByUserName}. A missing EndTime prints "—" and a missing Duration prints
        /// "0мин".
        /// </summary>
        private static string BuildMessage(TelegramConfig config, TimeStoplistRecord record)
        {
            string template = config.MessageTemplate ?? string.Empty;
            if (string.IsNullOrWhiteSpace(template))
            {
                template = "✅ Блюдо \"{ProductName}\"\nУдалено: {EndTime}; {RemovedByUserName}\nВ стопе: {Duration}";
            }

            string endTime = record.EndTime?.ToString("dd.MM.yy; HH:mm") ?? "—";
            string removedByUserName = EscapeHtml(record.RemovedByUserName ?? "Система");
            string productName = EscapeHtml(record.ProductName ?? "Неизвестное блюдо");
            string categoryName = EscapeHtml(record.CategoryName ?? "Не указана");
            string duration = FormatDurationCompact(record.Duration ?? TimeSpan.Zero);

            // User and product names are escaped before insertion, while the template text itself
            // is passed through as HTML.
            string message = template
                .Replace("{ProductName}", productName)
                .Replace("{CategoryName}", categoryName)
                .Replace("{UserName}", EscapeHtml(record.UserName ?? "Система"))
                .Replace("{RemovedByUserName}", removedByUserName)
                .Replace("{StartTime}", record.StartTime.ToString("dd.MM.yy; HH:mm"))
                .Replace("{EndTime}", endTime)
                .Replace("{Duration}", duration)
                .Replace("{Status}", record.Status);

            // Добавляем префикс с названием группы
            return AddGroupPrefix(message);
        }

        /// <summary>
        /// Queues a snapshot report of stopped and low-stock products. Null lists are accepted and
        /// reported as having no products.
        /// </summary>
        public static void SendStopListReport(List<StopListItem> stoppedItems, List<StopListItem> lowStockItems)
        {
            try
            {
                PluginContext.Log.Info($"Telegram: Attempting to send stop list report. Stopped: {stoppedItems?.Count ?? 0}, Low stock: {lowStockItems?.Count ?? 0}");

                TelegramConfigManager.Reload();
                TelegramConfig config = TelegramConfigManager.GetConfig();

                if (config == null || !config.Enabled)
                {
                    PluginContext.Log.Warn("Telegram notifications disabled or config is null. Report not sent.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(config.BotToken) || string.IsNullOrWhiteSpace(config.ChatId))
                {
                    PluginContext.Log.Warn("Telegram notifications enabled but bot token or chat id is empty. Report not sent.");
                    return;
                }

                // The report is queued as a single message; if it is longer than the limit,
                // EnqueueMessage truncates it instead of splitting it.
                string message = BuildReportMessage(stoppedItems, lowStockItems);
                PluginContext.Log.Info($"Telegram: Report message built. Length: {message.Length} chars. Sending...");
                EnqueueMessage(message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error sending telegram report: " + ex.Message, ex);
            }
        }

        private static string BuildReportMessage(List<StopListItem> stoppedItems, List<StopListItem> lowStockItems)
        {
            StringBuilder message = new StringBuilder();
            
            // Заголовок с иконкой и датой
            message.AppendLine("❗️📊 <b>ОТЧЕТ ПО СТОП-ЛИСТУ</b>");
            // The header uses local time in "dd.MM.yyyy HH:mm" format, not the UTC times used by
            // the outbox.
            message.AppendLine($"📅 {DateTime.Now:dd.MM.yyyy HH:mm}");
            message.AppendLine();

            // Секция "В стоп-листе"
            if (stoppedItems != null && stoppedItems.Count > 0)
            {
                message.AppendLine($"🔴 <b>В СТОП-ЛИСТЕ ({stoppedItems.Count}):</b>");
                // Products are listed alphabetically by name. Each time in the stop list is
                // measured from AddedTime to the current local time.
                foreach (var item in stoppedItems.OrderBy(x => x.ProductName))
                {
                    TimeSpan duration = DateTime.Now - item.AddedTime;
                    string durationStr = FormatDuration(duration);
                    message.AppendLine($"• {EscapeHtml(item.ProductName)} (в стопе: {durationStr})");
                }
                message.AppendLine();
            }
            else
            {
                message.AppendLine("✅ <b>В СТОП-ЛИСТЕ:</b> Нет блюд");
                message.AppendLine();
            }

            // Секция "Заканчиваются"
            if (lowStockItems != null && lowStockItems.Count > 0)
            {
                message.AppendLine($"⚠️ <b>ЗАКАНЧИВАЮТСЯ ({lowStockItems.Count}):</b>");
                foreach (var item in lowStockItems.OrderBy(x => x.ProductName))
                {
                    // The remaining amount is printed with the default string formatting of
                    // Amount.
                    message.AppendLine($"• {EscapeHtml(item.ProductName)} (остаток: {item.Amount})");
                }
            }
            else
            {
                message.AppendLine("✅ <b>ЗАКАНЧИВАЮТСЯ:</b> Нет блюд");
            }

            // Добавляем префикс с названием группы
            return AddGroupPrefix(message.ToString());
        }

        /// <summary>
        /// Queues the report of products that have been on the stop list for more than a day.
        /// Unlike the other reports, a long message is split at line boundaries into several outbox
        /// items.
        /// </summary>
        public static void Send24HoursReport(List<TimeStoplistRecord> records)
        {
            try
            {
                PluginContext.Log.Info($"Telegram: Attempting to send 24 hours report. Records: {records?.Count ?? 0}");

                TelegramConfigManager.Reload();
                TelegramConfig config = TelegramConfigManager.GetConfig();

                if (config == null || !config.Enabled)
                {
                    PluginContext.Log.Warn("Telegram notifications disabled or config is null. Report not sent.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(config.BotToken) || string.IsNullOrWhiteSpace(config.ChatId))
                {
                    PluginContext.Log.Warn("Telegram notifications enabled but bot token or chat id is empty. Report not sent.");
                    return;
                }

                string message = Build24HoursReportMessage(records);
                PluginContext.Log.Info($"Telegram: 24 hours report message built. Length: {message.Length} chars. Sending...");
                
                // Резервируем место для заголовка части
                const int reservedForPrefix = 100;
                // This gives 4096 − 100 = 3996 characters per part, leaving room for the "Часть i
                // из n" header that is added when there is more than one part.
                const int maxLength = TELEGRAM_MESSAGE_LIMIT - reservedForPrefix;
                
                // Разбиваем сообщение на части с учетом лимита Telegram (4096 символов)
                var parts = SplitMessage(message, maxLength);
                PluginContext.Log.Info($"Telegram: Message split into {parts.Count} parts (max length per part: {maxLength})");

                // Parts are enqueued in order. Because the tick sorts due items by creation time
                // with a stable sort, they are sent in this same order.
                for (int i = 0; i < parts.Count; i++)
                {
                    string part = parts[i];
                    // A single-part report is sent without the part header.
                    if (parts.Count > 1)
                    {
                        // Добавляем информацию о частях
                        part = $"📄 <b>Часть {i + 1} из {parts.Count}</b>\n\n" + part;
                    }

                    // Дополнительная проверка длины части
                    if (part.Length > TELEGRAM_MESSAGE_LIMIT)
                    {
                        PluginContext.Log.Warn($"Telegram outbox: part {i + 1} exceeds limit ({part.Length} > {TELEGRAM_MESSAGE_LIMIT}), truncating...");
                        // This catches a part that is still too long, which can happen when one
                        // line exceeds 3996 characters. The part is cut to 4086 characters plus
                        // "\n\n...".
                        part = part.Substring(0, 4086) + "\n\n...";
                    }

                    PluginContext.Log.Info($"Telegram outbox: enqueue part {i + 1}/{parts.Count}, length: {part.Length} chars");
                    // Each part becomes its own outbox item and is retried or removed
                    // independently of the others.
                    EnqueueMessage(part);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error sending 24 hours telegram report: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Разбивает длинное сообщение на части по указанной длине.
        /// </summary>
        /// <param name="message">Исходное сообщение.</param>
        /// <param name="maxLength">Максимальная длина каждой части.</param>
        /// <returns>Список частей сообщения.</returns>
        private static List<string> SplitMessage(string message, int maxLength)
        {
            var parts = new List<string>();
            
            // An empty or null message yields an empty list, so the caller enqueues nothing.
            if (string.IsNullOrEmpty(message))
            {
                return parts;
            }

            // A message that fits is returned unchanged as one part, keeping its original line
            // breaks.
            if (message.Length <= maxLength)
            {
                parts.Add(message);
                return parts;
            }

            // Разбиваем по строкам, чтобы не обрывать строки посередине
            var lines = message.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var currentPart = new StringBuilder();

            // Lines are packed greedily: a part is closed before a line that would push it past
            // maxLength. A part is never left empty, so a single line longer than maxLength still
            // forms its own oversized part. Blank lines are kept, so paragraph spacing survives
            // the split.
            foreach (var line in lines)
            {
                // Если текущая строка + новая строка превысят лимит, сохраняем текущую часть
                if (currentPart.Length > 0 && currentPart.Length + line.Length + 1 > maxLength)
                {
                    parts.Add(currentPart.ToString());
                    currentPart.Clear();
                }

                // The line break is added only between lines, so a part never starts or ends with
                // a separator added by this loop.
                if (currentPart.Length > 0)
                {
                    currentPart.AppendLine();
                }
                currentPart.Append(line);
            }

            // Добавляем последнюю часть
            if (currentPart.Length > 0)
            {
                parts.Add(currentPart.ToString());
            }

            return parts;
        }

        /// <summary>
        /// Builds the over-a-day report. Records still on the stop list (no EndTime) are listed
        /// first, then removed ones, each group sorted by product name. An empty or null list
        /// yields a short "none" line.
        /// </summary>
        private static string Build24HoursReportMessage(List<TimeStoplistRecord> records)
        {
            StringBuilder message = new StringBuilder();
            
            // Заголовок с иконкой и датой
            message.AppendLine("❗️⏰ <b>БЛЮДА В СТОП-ЛИСТЕ БОЛЕЕ 24 ЧАСОВ</b>");
            message.AppendLine($"📅 {DateTime.Now:dd.MM.yyyy HH:mm}");
            message.AppendLine();

            if (records != null && records.Count > 0)
            {
                // Сначала блюда, которые все еще в стоп-листе (EndTime == null)
                var activeRecords = records.Where(r => r.EndTime == null).OrderBy(r => r.ProductName).ToList();
                // Затем блюда, которые были удалены (EndTime != null)
                var removedRecords = records.Where(r => r.EndTime != null).OrderBy(r => r.ProductName).ToList();

                // Each active entry shows its stored Duration; a null Duration is shown as "0
                // мин.".
                if (activeRecords.Count > 0)
                {
                    message.AppendLine($"🔴 <b>В СТОПЕ ({activeRecords.Count}):</b>");
                    foreach (var record in activeRecords)
                    {
                        TimeSpan duration = record.Duration ?? TimeSpan.Zero;
                        string durationStr = FormatDuration(duration);
                        
                        message.AppendLine($"• <b>{EscapeHtml(record.ProductName)}</b>");
                        message.AppendLine($"  В стопе: {durationStr}");
                        message.AppendLine($"  Добавлено: {record.StartTime:dd.MM.yyyy HH:mm}");
                        if (!string.IsNullOrWhiteSpace(record.UserName))
                        {
                            message.AppendLine($"  Добавил: {EscapeHtml(record.UserName)}");
                        }
                        message.AppendLine();
                    }
                }

                if (removedRecords.Count > 0)
                {
                    message.AppendLine($"✅ <b>УДАЛЕНЫ ИЗ СТОПА ({removedRecords.Count}):</b>");
                    foreach (var record in removedRecords)
                    {
                        TimeSpan duration = record.Duration ?? TimeSpan.Zero;
                        string durationStr = FormatDuration(duration);
                        
                        message.AppendLine($"• <b>{EscapeHtml(record.ProductName)}</b>");
                        message.AppendLine($"  Было в стопе: {durationStr}");
                        message.AppendLine($"  Добавлено: {record.StartTime:dd.MM.yyyy HH:mm}");
                        // EndTime.Value is safe here because removedRecords contains only records
                        // whose EndTime is not null.
                        message.AppendLine($"  Удалено: {record.EndTime.Value:dd.MM.yyyy HH:mm}");
                        if (!string.IsNullOrWhiteSpace(record.UserName))
                        {
                            message.AppendLine($"  Добавил: {EscapeHtml(record.UserName)}");
                        }
                        if (!string.IsNullOrWhiteSpace(record.RemovedByUserName))
                        {
                            message.AppendLine($"  Удалил: {EscapeHtml(record.RemovedByUserName)}");
                        }
                        message.AppendLine();
                    }
                }
            }
            else
            {
                message.AppendLine("✅ Нет блюд в стопе более 24 часов");
            }

            // Добавляем префикс с названием группы
            return AddGroupPrefix(message.ToString());
        }

        /// <summary>
        /// A long form for reports. For example, 26 h 30 min gives "1 дн. 2 ч.", 1 h 5 min gives "1
        /// ч. 5 мин.", and 45 min gives "45 мин.". Below one day the days part is dropped, and
        /// below one hour only minutes are shown.
        /// </summary>
        private static string FormatDuration(TimeSpan duration)
        {
            if (duration.TotalDays >= 1)
            {
                return $"{(int)duration.TotalDays} дн. {duration.Hours} ч.";
            }
            else if (duration.TotalHours >= 1)
            {
                return $"{duration.Hours} ч. {duration.Minutes} мин.";
            }
            else
            {
                return $"{duration.Minutes} мин.";
            }
        }

        /// <summary>
        /// A compact form for single notifications. From one day upward it shows total hours
        /// instead of days, so 26 h 30 min gives "26ч 30мин". 1 h 5 min gives "1ч 5мин", and 45 min
        /// gives "45мин".
        /// </summary>
        private static string FormatDurationCompact(TimeSpan duration)
        {
            if (duration.TotalDays >= 1)
            {
                int hours = (int)duration.TotalHours;
                return $"{hours}ч {duration.Minutes}мин";
            }
            else if (duration.TotalHours >= 1)
            {
                return $"{duration.Hours}ч {duration.Minutes}мин";
            }
            else
            {
                return $"{duration.Minutes}мин";
            }
        }

        /// <summary>
        /// Sends one message directly with in-memory retries instead of going through the outbox.
        /// It makes up to three attempts, waits 1 s and then 2 s between them, and does not retry a
        /// 400 response.
        /// </summary>
        private static async Task SendAsync(TelegramConfig config, string message)
        {
            int messageLength = message.Length;
            
            // Жёсткий лимит Telegram: ~4096 символов.
            // Здесь только защита от случайного превышения (для отчётов мы заранее режем по частям).
            if (messageLength > TELEGRAM_MESSAGE_LIMIT)
            {
                PluginContext.Log.Warn($"Telegram: Message length ({messageLength}) exceeds Telegram limit ({TELEGRAM_MESSAGE_LIMIT}), truncating...");
                message = message.Substring(0, 4086) + "\n\n...";
            }
            
            // Retries here are not persisted, so a failure after the third attempt is logged and
            // the message is lost, unlike the outbox path.
            int maxRetries = 3;
            int retryCount = 0;
            
            while (retryCount < maxRetries)
            {
                try
                {
                    string url = $"https://api.telegram.org/bot{config.BotToken}/sendMessage";
                    // The token is masked in the logged URL because it is embedded in the request
                    // path.
                    PluginContext.Log.Info($"Telegram: Sending request (attempt {retryCount + 1}/{maxRetries}) to: {url.Replace(config.BotToken, "***")}");

                    var formData = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("chat_id", config.ChatId),
                        new KeyValuePair<string, string>("text", message),
                        // HTML только теги; длина уже проверена выше
                        new KeyValuePair<string, string>("parse_mode", "HTML")
                    });

                    using HttpResponseMessage response = await httpClient.PostAsync(url, formData).ConfigureAwait(false);
                    string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        PluginContext.Log.Warn($"Telegram API responded with {(int)response.StatusCode}: {responseText}");
                        
                        // A 400 ends the loop at once, matching the outbox path, which treats it
                        // as a permanent failure.
                        if (response.StatusCode == HttpStatusCode.BadRequest)
                        {
                            // Bad request - не повторяем попытки
                            break;
                        }
                        
                        // Для других ошибок пробуем повторить
                        if (retryCount < maxRetries - 1)
                        {
                            // The delay grows linearly with the attempt number: 1000 ms after the
                            // first failure and 2000 ms after the second. No delay follows the
                            // third failure, because the loop ends anyway.
                            int delayMs = 1000 * (retryCount + 1);
                            PluginContext.Log.Info($"Telegram: Retrying after {delayMs}ms...");
                            await Task.Delay(delayMs).ConfigureAwait(false);
                        }
                        // Every failed attempt advances the counter, so the loop ends after
                        // exactly three attempts even if every one throws.
                        retryCount++;
                        continue;
                    }

                    PluginContext.Log.Info("Telegram notification sent successfully. Response: " + responseText);
                    break; // Успешно отправлено
                }
                catch (TaskCanceledException timeoutEx)
                {
                    PluginContext.Log.Warn($"Telegram: Request timeout (attempt {retryCount + 1}/{maxRetries}): {timeoutEx.Message}");
                    // Timeouts are retried like other failures. After the last attempt the failure
                    // is logged as an error instead of waiting again.
                    if (retryCount < maxRetries - 1)
                    {
                        int delayMs = 1000 * (retryCount + 1);
                        PluginContext.Log.Info($"Telegram: Retrying after {delayMs}ms...");
                        await Task.Delay(delayMs).ConfigureAwait(false);
                    }
                    else
                    {
                        PluginContext.Log.Error($"Telegram: Failed to send after {maxRetries} attempts due to timeout", timeoutEx);
                    }
                    retryCount++;
                }
                catch (HttpRequestException netEx)
                {
                    PluginContext.Log.Warn($"Telegram: Network error (attempt {retryCount + 1}/{maxRetries}): {netEx.Message}");
                    if (retryCount < maxRetries - 1)
                    {
                        int delayMs = 1000 * (retryCount + 1);
                        PluginContext.Log.Info($"Telegram: Retrying after {delayMs}ms...");
                        await Task.Delay(delayMs).ConfigureAwait(false);
                    }
                    else
                    {
                        PluginContext.Log.Error($"Telegram: Failed to send after {maxRetries} attempts due to network error", netEx);
                    }
                    retryCount++;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Telegram: Unexpected error sending request (attempt {retryCount + 1}/{maxRetries}): {ex.Message}", ex);
                    if (retryCount < maxRetries - 1)
                    {
                        int delayMs = 1000 * (retryCount + 1);
                        PluginContext.Log.Info($"Telegram: Retrying after {delayMs}ms...");
                        await Task.Delay(delayMs).ConfigureAwait(false);
                    }
                    else
                    {
                        PluginContext.Log.Error($"Telegram: Failed to send after {maxRetries} attempts", ex);
                        PluginContext.Log.Error($"Stack trace: {ex.StackTrace}", ex);
                    }
                    retryCount++;
                }
            }
        }
    }
}
