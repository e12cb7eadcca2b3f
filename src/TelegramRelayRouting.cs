using System;
using Resto.Front.Api;

namespace StopList
{
    /// <summary>
    /// Определяет IikoUid текущего рестораны из данных iiko.
    /// </summary>
    public static class TelegramRelayRouting
    {
        // Кеш: чтобы не дергать iiko на каждое событие
        private static string cachedIikoUid;
        private static DateTime cachedIikoUidAtUtc = DateTime.MinValue;

        /// <summary>
        /// Возвращает IikoUid ресторана.
        /// Если не удалось — пустая строка.
        /// </summary>
        public static string ResolveIikoUid()
        {
            // The cached value is reused for ten minutes; an empty cache or one older than that
            // goes back to RestaurantData.
            if (!string.IsNullOrWhiteSpace(cachedIikoUid)
                && (DateTime.UtcNow - cachedIikoUidAtUtc) < TimeSpan.FromMinutes(10))
            {
                return cachedIikoUid;
            }

            try
            {
                var host = RestaurantData.GetHostRestaurant();
                if (host != null && !string.IsNullOrWhiteSpace(host.IikoUid))
                {
                    // Stored trimmed and lower-cased so that callers always compare one spelling
                    // of the same uid.
                    cachedIikoUid = host.IikoUid.Trim().ToLowerInvariant();
                    cachedIikoUidAtUtc = DateTime.UtcNow;
                    return cachedIikoUid;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Telegram relay: could not resolve IikoUid: " + ex.Message);
            }

            // A failure is not cached, so the next call tries RestaurantData again instead of
            // waiting out the ten minutes.
            return string.Empty;
        }
    }
}
