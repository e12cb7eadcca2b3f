using System;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace StopList
{
    /// <summary>Конфиг телеграм-ретранслятора. Вшит в сборку — не редактируется конечными пользователями.</summary>
    public class TelegramRelayConfig
    {
        /// <summary>
        /// Base address of the relay backend; outbox sends go to "/events/stoplist" and polls go to
        /// "/plugin/report-requests" under it, after any trailing slash is trimmed.
        /// </summary>
        public const string DefaultBackendUrl = "http://203.0.113.10:5100";
        // Общий секрет для HMAC-подписи событий.
        public const string EmbeddedApiKey = "YOUR_RELAY_SHARED_KEY";

        /// <summary>
        /// Every enqueue path and every outbox tick returns early while this is false, so nothing
        /// is queued or sent.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public string BackendUrl { get; set; } = DefaultBackendUrl;
        public int TimeoutMs { get; set; } = 15000;
        /// <summary>
        /// When blank or whitespace, GetEffectiveApiKey falls back to EmbeddedApiKey; otherwise the
        /// trimmed value signs requests.
        /// </summary>
        public string ApiKey { get; set; } = "";

        /// <summary>
        /// Внешний IP/адрес сервера iiko, отсылается в payload событий и используется как ключ маршрута наряду с iikoUid.
        /// </summary>
        public string ServerAddress { get; set; } = "";
    }

    public static class TelegramRelayConfigManager
    {
        /// <summary>Environment variable that, when set, replaces the embedded BackendUrl.</summary>
        public const string BackendUrlVariable = "STOPLIST_RELAY_URL";

        private static TelegramRelayConfig cachedConfig;

        /// <summary>
        /// Lazily builds the embedded config once and caches it until Reload clears the cache.
        /// </summary>
        public static TelegramRelayConfig GetConfig()
        {
            if (cachedConfig != null) return cachedConfig;

            // Конфиг только вшитый — конечные пользователи не редактируют файлы.
            cachedConfig = new TelegramRelayConfig();
            // Адрес ретранслятора можно заменить переменной окружения (тесты и запуски указывают 127.0.0.1).
            var backendUrl = Environment.GetEnvironmentVariable(BackendUrlVariable);
            if (!string.IsNullOrWhiteSpace(backendUrl)) cachedConfig.BackendUrl = backendUrl.Trim();
            PluginContext.Log.Info($"Telegram relay: using embedded config. Enabled: {cachedConfig.Enabled}, BackendUrl: {cachedConfig.BackendUrl}");

            return cachedConfig;
        }

        /// <summary>
        /// Drops the cached instance and rebuilds it, so callers that Reload before GetConfig
        /// always get a fresh object.
        /// </summary>
        public static void Reload()
        {
            cachedConfig = null;
            GetConfig();
        }

        /// <summary>Ключ HMAC: из конфига, если указан; иначе вшитый общий секрет.</summary>
        public static string GetEffectiveApiKey(TelegramRelayConfig config)
        {
            // A null config and a blank ApiKey are treated the same, so a key is always returned.
            if (config == null || string.IsNullOrWhiteSpace(config.ApiKey))
                return TelegramRelayConfig.EmbeddedApiKey;
            return config.ApiKey.Trim();
        }
    }
}
