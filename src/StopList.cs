using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Resto.Front.Api;
using FrontApi = global::Resto.Front.Api.UI;
 
namespace StopList
{
    public class TelegramRelayConfig
    {
        public const string DefaultBackendUrl = "http://203.0.113.10:5100";
        public const string EmbeddedApiKey = "YOUR_RELAY_API_KEY";

        public bool Enabled { get; set; } = true;
        public string BackendUrl { get; set; } = DefaultBackendUrl;
        public int TimeoutMs { get; set; } = 15000;
        /// <summary>
        /// Left empty, so the built-in key applies.
        /// </summary>
        public string ApiKey { get; set; } = "";
        public string ServerAddress { get; set; } = "";
    }

    public static class TelegramRelayConfigManager
    {
        private static TelegramRelayConfig cachedConfig;

        public static TelegramRelayConfig GetConfig()
        {
            if (cachedConfig != null)
            {
                return cachedConfig;
            }

            // This log runs only when a new config is built, not on cached hits.
            cachedConfig = new TelegramRelayConfig();
            PluginContext.Log.Info(string.Format(
                "Telegram relay: using embedded config. Enabled: {0}, BackendUrl: {1}",
                cachedConfig.Enabled,
                cachedConfig.BackendUrl));

            return cachedConfig;
        }

        public static void Reload()
        {
            // Clearing the cache makes the next GetConfig build fresh defaults and log them again.
            cachedConfig = null;
            GetConfig();
        }

        public static string GetEffectiveApiKey(TelegramRelayConfig config)
        {
            // A null config or a blank or whitespace-only key falls back to the built-in key; a
            // configured key is returned trimmed.
            if (config == null || string.IsNullOrWhiteSpace(config.ApiKey))
            {
                return TelegramRelayConfig.EmbeddedApiKey;
            }

            return config.ApiKey.Trim();
        }
    }
}
