/*
 * Converts the host's stop-list remainders into a dictionary whose values pair each remaining
 * amount with a time, and that time is always null here.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;

namespace StopList
{
    /// <summary>
    /// Совместимость API стоп-листа.
    /// PluginContext.Operations.GetStopListProductsRemainingAmounts() возвращает Dictionary&lt;ProductAndSize, decimal&gt;;
    /// результат нормализуется в Dictionary&lt;ProductAndSize, (decimal, DateTime?)&gt;.
    /// </summary>
    internal static class StopListApiCompat
    {
        public static Dictionary<ProductAndSize, (decimal Remains, DateTime? Time)> GetStopListRemainingAmounts()
        {
            var raw = PluginContext.Operations.GetStopListProductsRemainingAmounts();
            // A null from the host passes through as null rather than as an empty dictionary, so
            // callers must check for it.
            if (raw == null) return null;
            var dict = new Dictionary<ProductAndSize, (decimal, DateTime?)>(raw.Count);
            foreach (var kvp in raw)
            {
                dict[kvp.Key] = (kvp.Value, null);
            }
            return dict;
        }
    }
}
