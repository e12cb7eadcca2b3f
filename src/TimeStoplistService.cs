/*
 * Keeps a lasting history of dishes entering and leaving the stop list, stored as indented JSON
 * under the user's application-data folder. The constructor copies an older history file into
 * place if the current one is absent, loads the records and rebuilds the in-memory set of stopped
 * products from records that have no end time. Each UpdateStopList call compares fresh remaining
 * amounts with that set. It opens a record for each newly stopped product, closes one for each
 * product that left, and saves and notifies on each change. Public reads and writes share one
 * lock, and the query methods return new lists sorted newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Security;

namespace StopList
{
    /// <summary>
    /// One stop-list interval for a product, opened with StartTime and the adding user and closed
    /// by setting EndTime and the removing user; a null EndTime means the product is still stopped.
    /// </summary>
    public class TimeStoplistRecord
    {
        public Guid ProductId { get; set; }
        public string ProductName { get; set; }
        public string CategoryName { get; set; }
        public string UserName { get; set; }
        public string RemovedByUserName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// For an open record the span runs to the current local time, so it grows on each read;
        /// both branches yield a value.
        /// </summary>
        public TimeSpan? Duration
        {
            get
            {
                return EndTime.HasValue ? EndTime.Value - StartTime : DateTime.Now - StartTime;
            }
        }

        /// <summary>
        /// Grid label: the removed label once EndTime is set, the in-stop label while it is null.
        /// </summary>
        public string Status
        {
            get
            {
                return EndTime.HasValue ? "Удалено" : "В стопе";
            }
        }

        /// <summary>
        /// Picks the units by size: 26 hours gives 1 д. 2 ч. 0 мин., 90 minutes gives 1 ч. 30 мин.,
        /// and 45 seconds gives 0 мин. 45 сек.
        /// </summary>
        public string DurationFormatted
        {
            get
            {
                if (Duration.HasValue)
                {
                    var duration = Duration.Value;
                    if (duration.TotalDays >= 1)
                        return string.Format("{0} д. {1} ч. {2} мин.", (int)duration.TotalDays, duration.Hours, duration.Minutes);
                    if (duration.TotalHours >= 1)
                        return string.Format("{0} ч. {1} мин.", duration.Hours, duration.Minutes);
                    return string.Format("{0} мин. {1} сек.", duration.Minutes, duration.Seconds);
                }
                return "—";
            }
        }

        /// <summary>
        /// Start day as day.month.four-digit year, taken from the local StartTime.
        /// </summary>
        public string DateGroup
        {
            get { return StartTime.ToString("dd.MM.yyyy"); }
        }
    }

    public class TimeStoplistService
    {
        private readonly string dataFilePath;
        /// <summary>
        /// All records in insertion order; each save rewrites the whole JSON file from this list.
        /// </summary>
        private List<TimeStoplistRecord> records;
        /// <summary>Set when the data file could not be read; the first save moves it aside.</summary>
        private bool dataFileUnreadable;
        /// <summary>
        /// Product ids seen as stopped at the last check; only its keys are read, to find which
        /// products were added or removed since then.
        /// </summary>
        private Dictionary<Guid, DateTime> currentStopList;
        /// <summary>
        /// Guards records and currentStopList for UpdateStopList, the queries and ClearOldRecords;
        /// the two private add and remove handlers rely on UpdateStopList already holding it.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// Creates the data folder, then migrates, loads and restores in that order: the copy must
        /// land before LoadRecords reads the file, and RestoreCurrentStopList needs the loaded
        /// records.
        /// </summary>
        public TimeStoplistService()
        {
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var dataDirectory = Path.Combine(appDataPath, "iiko", "StopList");

            if (!Directory.Exists(dataDirectory))
            {
                Directory.CreateDirectory(dataDirectory);
            }

            dataFilePath = Path.Combine(dataDirectory, "stoplist_history.json");
            var legacyTimeStoplistFile = Path.Combine(appDataPath, "iiko", "TimeStoplist", "stoplist_history.json");
            var legacyFile = Path.Combine(appDataPath, "iiko", "Stoplist_history", "stoplist_history.json");

            // A failed copy is only logged, and loading goes on with whatever file exists,
            // possibly none.
            try
            {
                // Migration runs only when the current file is absent, so an existing history is
                // not replaced; the TimeStoplist folder wins over Stoplist_history when both
                // exist.
                if (!File.Exists(dataFilePath))
                {
                    if (File.Exists(legacyTimeStoplistFile))
                    {
                        File.Copy(legacyTimeStoplistFile, dataFilePath, true);
                        PluginContext.Log.Info("Migrated stoplist history from legacy TimeStoplist folder.");
                    }
                    else if (File.Exists(legacyFile))
                    {
                        File.Copy(legacyFile, dataFilePath, true);
                        PluginContext.Log.Info("Migrated stoplist history from legacy Stoplist_history folder.");
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Could not migrate old history file: " + ex.Message);
            }

            records = new List<TimeStoplistRecord>();
            currentStopList = new Dictionary<Guid, DateTime>();

            LoadRecords();
            RestoreCurrentStopList();

            PluginContext.Log.Info("TimeStoplistService initialized.");
            PluginContext.Log.Info("Data file path: " + dataFilePath);
        }

        private void RestoreCurrentStopList()
        {
            try
            {
                // If several open records share a product, the one later in the list sets the
                // start time, since each assignment overwrites the earlier one.
                var openProducts = records.Where(r => !r.EndTime.HasValue).ToList();
                foreach (var record in openProducts)
                {
                    currentStopList[record.ProductId] = record.StartTime;
                }

                PluginContext.Log.Info(string.Format("Restored {0} products currently in stop list from history.", currentStopList.Count));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error restoring current stop list: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Diffs the live stop list against the previous snapshot; the handlers run inside the
        /// lock, so records stay consistent while they add, close and save.
        /// </summary>
        public void UpdateStopList()
        {
            try
            {
                lock (lockObject)
                {
                    var newStopList = StopListApiCompat.GetStopListRemainingAmounts();

                    // With no data nothing changes, so the next call still diffs against the old
                    // snapshot.
                    if (newStopList == null) return;

                    // Build new products in stop list (SDK 9.42 API)
                    // Key = ProductAndSize, Value = (Amount, Date)
                    var newProductsInStopList = new Dictionary<Guid, (string, string)>();
                    foreach (var kvp in newStopList)
                    {
                        var productAndSize = kvp.Key;
                        decimal amount = kvp.Value.Item1;
                        // Only entries with a remaining amount of zero or below count as stopped:
                        // an amount of 3 leaves the product out, and a later drop to 0 opens a
                        // record. Entries whose Product has the same id collapse into one.
                        if (amount <= 0 && productAndSize.Product != null)
                        {
                            var product = productAndSize.Product;
                            newProductsInStopList[product.Id] = (product.Name ?? "Неизвестное блюдо", "Не указана");
                        }
                    }

                    foreach (var kvp in newProductsInStopList)
                    {
                        if (!currentStopList.ContainsKey(kvp.Key))
                        {
                            OnProductAddedToStopList(kvp.Key, kvp.Value.Item1, kvp.Value.Item2);
                        }
                    }

                    // Products in the old snapshot but absent now get closed; a product stopped in
                    // both is left alone.
                    var removedProducts = currentStopList.Keys.Except(newProductsInStopList.Keys).ToList();
                    foreach (var productId in removedProducts)
                    {
                        OnProductRemovedFromStopList(productId);
                    }

                    // The snapshot is replaced whole, so the next call diffs against exactly this
                    // set.
                    currentStopList = newProductsInStopList.ToDictionary(x => x.Key, x => DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error updating stop list: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Called only from UpdateStopList under its lock; appends an open record, saves it, then
        /// notifies.
        /// </summary>
        private void OnProductAddedToStopList(Guid productId, string productName, string categoryName)
        {
            try
            {
                PluginContext.Log.Info(string.Format("Product added to stop list: {0} (ID: {1})", productName, productId));

                // Falls back to the system label when there is no current user, the name is blank
                // or the lookup throws.
                string currentUserName = "Система";
                try
                {
                    var user = PluginContext.Operations.GetCurrentUser();
                    if (user != null && !string.IsNullOrWhiteSpace(user.Name))
                    {
                        currentUserName = user.Name;
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn("Could not get current user: " + ex.Message);
                }

                var record = new TimeStoplistRecord
                {
                    ProductId = productId,
                    ProductName = productName,
                    CategoryName = categoryName,
                    UserName = currentUserName,
                    StartTime = DateTime.Now,
                    EndTime = null
                };

                records.Add(record);
                SaveRecords();

                PluginContext.Log.Info("Stop list record created. User: " + currentUserName);

                // Each notifier is wrapped on its own, so a failure in one is logged and the
                // others still run; the record is already saved by then.
                try { TelegramNotifier.NotifyStoplistRecordOpened(record); }
                catch (Exception ex) { PluginContext.Log.Warn("Telegram notification error: " + ex.Message); }

                try { MaxRelayNotifier.NotifyStoplistRecordOpened(record); }
                catch (Exception ex) { PluginContext.Log.Warn("MAX relay notification error: " + ex.Message); }

                try { TelegramRelayNotifier.NotifyStoplistRecordOpened(record); }
                catch (Exception ex) { PluginContext.Log.Warn("Telegram relay notification error: " + ex.Message); }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error adding stop list record: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Called only from UpdateStopList under its lock.
        /// </summary>
        private void OnProductRemovedFromStopList(Guid productId)
        {
            try
            {
                PluginContext.Log.Info(string.Format("Product removed from stop list: {0}", productId));

                string currentUserName = "Система";
                try
                {
                    var user = PluginContext.Operations.GetCurrentUser();
                    if (user != null && !string.IsNullOrWhiteSpace(user.Name))
                    {
                        currentUserName = user.Name;
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn("Could not get current user: " + ex.Message);
                }

                // Only the most recent open record for the product is closed; older open ones for
                // the same product stay open.
                var record = records.Where(r => r.ProductId == productId && !r.EndTime.HasValue)
                                   .OrderByDescending(r => r.StartTime)
                                   .FirstOrDefault();

                // With no open record nothing is saved and no notification goes out.
                if (record != null)
                {
                    record.EndTime = DateTime.Now;
                    record.RemovedByUserName = currentUserName;
                    SaveRecords();

                    PluginContext.Log.Info("Stop list record closed for " + record.ProductName + " by " + currentUserName + ". Duration: " + record.DurationFormatted);

                    try { TelegramNotifier.NotifyStoplistRecordClosed(record); }
                    catch (Exception ex) { PluginContext.Log.Warn("Telegram notification error: " + ex.Message); }

                    try { MaxRelayNotifier.NotifyStoplistRecordClosed(record); }
                    catch (Exception ex) { PluginContext.Log.Warn("MAX relay notification error: " + ex.Message); }

                    try { TelegramRelayNotifier.NotifyStoplistRecordClosed(record); }
                    catch (Exception ex) { PluginContext.Log.Warn("Telegram relay notification error: " + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error removing stop list record: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Start of the latest open record for the product, or null when the history shows it as
        /// not stopped.
        /// </summary>
        public DateTime? GetCurrentStopStartTime(Guid productId)
        {
            lock (lockObject)
            {
                var openRecord = records.Where(r => r.ProductId == productId && !r.EndTime.HasValue)
                                       .OrderByDescending(r => r.StartTime)
                                       .FirstOrDefault();

                return openRecord?.StartTime;
            }
        }

        public List<TimeStoplistRecord> GetAllRecords()
        {
            lock (lockObject)
            {
                return records.OrderByDescending(r => r.StartTime).ToList();
            }
        }

        public List<TimeStoplistRecord> GetRecordsByPeriod(DateTime startDate, DateTime endDate)
        {
            lock (lockObject)
            {
                // Both bounds are inclusive and only StartTime is compared, so a record that
                // started before startDate and is still open is left out.
                return records.Where(r => r.StartTime >= startDate && r.StartTime <= endDate)
                            .OrderByDescending(r => r.StartTime)
                            .ToList();
            }
        }

        public List<TimeStoplistRecord> GetRecordsByProduct(Guid productId)
        {
            lock (lockObject)
            {
                return records.Where(r => r.ProductId == productId)
                            .OrderByDescending(r => r.StartTime)
                            .ToList();
            }
        }

        /// <summary>
        /// Errors are logged, not rethrown, so the in-memory records can be newer than the file.
        /// </summary>
        private void SaveRecords()
        {
            try
            {
                // An unreadable file is renamed with a timestamp suffix before it is overwritten;
                // if the move throws, the flag stays set and the write is skipped, so the next
                // save tries again.
                if (dataFileUnreadable && File.Exists(dataFilePath))
                {
                    File.Move(dataFilePath, dataFilePath + ".unreadable-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                }
                // Cleared even when the file has vanished, since nothing is left to set aside.
                dataFileUnreadable = false;
                var json = JsonConvert.SerializeObject(records, Formatting.Indented);
                File.WriteAllText(dataFilePath, json);
                PluginContext.Log.Info(string.Format("Records saved successfully. Total records: {0}", records.Count));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error saving records: " + ex.Message, ex);
            }
        }

        private void LoadRecords()
        {
            try
            {
                if (File.Exists(dataFilePath))
                {
                    var json = File.ReadAllText(dataFilePath);
                    // A file that holds JSON null gives an empty list. A file that cannot be
                    // read is replaced in memory by an empty list, and the next save first moves
                    // it aside.
                    records = JsonConvert.DeserializeObject<List<TimeStoplistRecord>>(json) ?? new List<TimeStoplistRecord>();
                    PluginContext.Log.Info(string.Format("Records loaded successfully. Total records: {0}", records.Count));
                }
                else
                {
                    PluginContext.Log.Info("No existing data file found. Starting with empty records.");
                }
            }
            catch (Exception ex)
            {
                // RestoreCurrentStopList then finds no open records, so every product now stopped
                // counts as newly added on the next update.
                PluginContext.Log.Error("Error loading records: " + ex.Message, ex);
                records = new List<TimeStoplistRecord>();
                dataFileUnreadable = true;
            }
        }

        /// <summary>
        /// Keeps records whose StartTime is at or after now minus daysToKeep. With 30, anything
        /// started more than 30 days ago is dropped, open records included, and the file is saved
        /// only if something was removed. currentStopList is left as it is, so a dropped open
        /// product that later leaves the stop list finds no record to close.
        /// </summary>
        public void ClearOldRecords(int daysToKeep)
        {
            lock (lockObject)
            {
                var cutoffDate = DateTime.Now.AddDays(-daysToKeep);
                var oldRecordsCount = records.Count;
                records = records.Where(r => r.StartTime >= cutoffDate).ToList();
                var removedCount = oldRecordsCount - records.Count;

                if (removedCount > 0)
                {
                    SaveRecords();
                    PluginContext.Log.Info(string.Format("Cleared {0} old records. Remaining: {1}", removedCount, records.Count));
                }
            }
        }
    }
}
