/*
 * Holds one lazily created MaxRelayConfig. GetConfig builds it on the first call and then returns
 * that same instance until Reload replaces it.
 */
namespace StopList
{
    /// <summary>
    /// Хранит кэшированную конфигурацию MAX relay.
    /// </summary>
    public static class MaxRelayConfigManager
    {
        private static MaxRelayConfig cachedConfig;

        public static MaxRelayConfig GetConfig()
        {
            if (cachedConfig != null)
            {
                return cachedConfig;
            }

            cachedConfig = new MaxRelayConfig();
            return cachedConfig;
        }

        /// <summary>
        /// Сбрасывает кэш и создаёт конфигурацию заново
        /// (MaxRelayNotifier вызывает Reload() перед каждой отправкой).
        /// </summary>
        public static void Reload()
        {
            // Dropping the reference makes GetConfig build a fresh default instance.
            cachedConfig = null;
            GetConfig();
        }
    }
}
