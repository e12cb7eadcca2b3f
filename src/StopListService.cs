/*
 * Builds two product lists from the front-end stop list: fully stopped items, with a remaining
 * amount of zero or below, and low-stock items, with an amount above zero up to a fixed threshold.
 * One call first refreshes the optional stop-time history. Then, under a lock, it reads the
 * remaining amounts through the compatibility wrapper and turns each entry into a StopListItem.
 * Each item goes into one list, and duplicates per product are removed. Errors are logged, not
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;

namespace StopList
{
    public class StopListService
    {
        /// <summary>
        /// Optional. When null, no refresh is done, and stopped items fall back to the API
        /// modification time or the current time.
        /// </summary>
        private readonly TimeStoplistService history;
        /// <summary>
        /// Lets only one caller at a time run the API read and classification. The history refresh
        /// runs before this, outside the lock.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// The history may be left out, and the class then works from API data alone.
        /// </summary>
        public StopListService(TimeStoplistService history = null)
        {
            this.history = history;
            PluginContext.Log.Info("StopListService initialized.");
            PluginContext.Log.Info("Using API V9 method: GetStopListProductsRemainingAmounts");
            PluginContext.Log.Info($"Low stock threshold set to: {LowStockThreshold}");
        }

        /// <summary>
        /// Both out lists are always assigned, even on failure, so callers can use them without
        /// null checks. Products whose amount is above LowStockThreshold appear in neither list.
        /// </summary>
        public void GetStopListItems(out List<StopListItem> stoppedItems, out List<StopListItem> lowStockItems)
        {
            stoppedItems = new List<StopListItem>();
            lowStockItems = new List<StopListItem>();
            
            try
            {
                // Refresh in-memory stop-list history before reading it.
                if (history != null)
                {
                    // A failed refresh is only logged, and reading goes on with whatever history
                    // is already held.
                    try { history.UpdateStopList(); }
                    catch (Exception ex) { PluginContext.Log.Warn("Could not refresh stop list history: " + ex.Message); }
                }
                lock (lockObject)
                {
                    PluginContext.Log.Info("Getting stop list items (divided into two categories)...");
                    
                    try
                    {
                        // Get stop list products and amounts using API V9 method
                        PluginContext.Log.Info("Calling GetStopListProductsRemainingAmounts()...");
                        // The dictionary is keyed by a product-and-size entry. Each value carries
                        // the remaining amount and an optional modification time.
                        var stopProductsAndAmounts = StopListApiCompat.GetStopListRemainingAmounts();
                        
                        if (stopProductsAndAmounts != null)
                        {
                            PluginContext.Log.Info($"GetStopListProductsRemainingAmounts returned {stopProductsAndAmounts.Count} entries.");
                            
                            if (stopProductsAndAmounts.Count > 0)
                            {
                                int stoppedCount = 0;
                                int lowStockCount = 0;
                                
                                foreach (var kvp in stopProductsAndAmounts)
                                {
                                    var productAndSize = kvp.Key;
                                    var amount = kvp.Value.Item1;
                                    var timeModified = kvp.Value.Item2;
                                    PluginContext.Log.Info($"Product: {productAndSize.Product?.Name}, Amount: {amount}");
                                    
                                    var product = productAndSize.Product;
                                    
                                    // An entry without a product cannot be identified by id, so it
                                    // is dropped.
                                    if (product == null)
                                    {
                                        PluginContext.Log.Warn("Product is null, skipping.");
                                        continue;
                                    }

                                    // Every item gets the same fixed category text, because no
                                    // category lookup is done.
                                    var categoryName = "Не указана";

                                    // Stopped items take their start time from the in-memory history tracker.
                                    var addedTime = amount <= 0
                                        ? (history?.GetCurrentStopStartTime(product.Id) ?? timeModified ?? DateTime.Now)
                                        : (timeModified ?? DateTime.Now);

                                    // AddedTime was chosen above. For a stopped item the history
                                    // start time comes first, then the API modification time, then
                                    // the current time. Low-stock items skip the history lookup.
                                    var stopListItem = new StopListItem
                                    {
                                        ProductId = product.Id,
                                        ProductName = product.Name ?? "Неизвестное блюдо",
                                        CategoryName = categoryName,
                                        TerminalId = null,
                                        AddedTime = addedTime,
                                        Amount = amount
                                    };
                                    
                                    // Example with the threshold of 10: an amount of 0 or -2 goes
                                    // to the stopped list, 3 or 10 goes to the low-stock list, and
                                    // 10.5 is skipped.
                                    if (amount <= 0)
                                    {
                                        // amount = 0 or negative means completely stopped
                                        stoppedItems.Add(stopListItem);
                                        stoppedCount++;
                                        PluginContext.Log.Info($"Added to stopped list: {product.Name} (amount: {amount})");
                                    }
                                    else if (amount > 0 && amount <= LowStockThreshold)
                                    {
                                        // amount > 0 but <= threshold means low stock
                                        lowStockItems.Add(stopListItem);
                                        lowStockCount++;
                                        PluginContext.Log.Info($"Added to low stock list: {product.Name} (amount: {amount})");
                                    }
                                }
                                
                                PluginContext.Log.Info($"Total stopped items (amount <= 0): {stoppedCount}");
                                PluginContext.Log.Info($"Total low stock items (0 < amount <= {LowStockThreshold}): {lowStockCount}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The lists keep whatever was added before the failure and are still
                        // deduplicated below.
                        PluginContext.Log.Error($"Error accessing stop list API: {ex.Message}", ex);
                    }
                    
                    // Remove duplicates from both lists
                    stoppedItems = stoppedItems.GroupBy(item => item.ProductId).Select(group => group.First()).ToList();
                    // Several size entries can share one product. Only the first one met for each
                    // ProductId is kept, and each list is handled on its own.
                    lowStockItems = lowStockItems.GroupBy(item => item.ProductId).Select(group => group.First()).ToList();
                    
                    PluginContext.Log.Info($"Final count - Stopped: {stoppedItems.Count}, Low stock: {lowStockItems.Count}");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error getting stop list items: {ex.Message}", ex);
                // A failure outside the API block, such as in deduplication or logging, throws
                // away partial results and returns empty lists.
                stoppedItems = new List<StopListItem>();
                lowStockItems = new List<StopListItem>();
            }
        }
        
        // Low stock threshold
        private const decimal LowStockThreshold = 10;
    }
}
