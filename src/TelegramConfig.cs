/*
 * Holds Telegram notification settings and hands out one cached instance. On first use GetConfig
 * builds a default instance, in which Enabled is false and the token and chat id are empty. Reload
 * throws it away and builds it again.
 */
using Newtonsoft.Json;
using Resto.Front.Api;

namespace StopList
{
    public class TelegramConfig
    {
        public bool Enabled { get; set; }
        public string BotToken { get; set; } = string.Empty;
        public string ChatId { get; set; } = string.Empty;
        /// <summary>
        /// The names in braces are placeholder tokens inside the template text.
        /// </summary>
        public string MessageTemplate { get; set; } = "✅ Блюдо \"{ProductName}\"\nУдалено: {EndTime}; {RemovedByUserName}\nВ стопе: {Duration}";
        public string AddedMessageTemplate { get; set; } = "Блюдо \"{ProductName}\"\nДобавлено: {StartTime}; {UserName}";
    }

    public static class TelegramConfigManager
    {
        private static TelegramConfig cachedConfig = null;

        public static TelegramConfig GetConfig()
        {
            // Once built, the same instance is returned until Reload clears it.
            if (cachedConfig != null) return cachedConfig;
            // Telegram отключён по умолчанию: прямые уведомления не отправляются, используется relay.
            cachedConfig = new TelegramConfig();
            PluginContext.Log.Info("Telegram direct notifications: disabled (embedded config, relay is used).");
            return cachedConfig;
        }

        public static void Reload()
        {
            // Clearing the cache first makes the following GetConfig build a new default instance.
            cachedConfig = null;
            GetConfig();
        }
    }
}
