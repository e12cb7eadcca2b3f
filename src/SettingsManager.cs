/*
 * Keeps one boolean setting in the current user's registry and caches it in a static field, so the
 * registry is read at most once until the cache is cleared. A read fills the cache from the
 * registry, or from a default of true when the key or value is missing or cannot be read or
 * converted. A write updates the registry first and the cache only afterwards. All three entry
 * points take the same lock, so cache and registry access are serialized across threads.
 */
using System;
using Microsoft.Win32;
using Resto.Front.Api;

namespace StopList
{
    /// <summary>
    /// Менеджер настроек плагина с сохранением в реестре
    /// </summary>
    public static class SettingsManager
    {
        private const string RegistryKeyPath = @"SOFTWARE\iiko\StopList";
        private const string ShowStopListOnLockScreenValueName = "ShowStopListOnLockScreen";
        
        // Объект для синхронизации доступа к кэшу
        private static readonly object _lockObject = new object();
        
        // Кэшированное значение настройки
        private static bool? _cachedValue;

        /// <summary>
        /// Получить состояние флага: разрешено ли показывать стоп-лист на экране входа.
        /// Значение из реестра.
        /// </summary>
        public static bool IsStopListOnLockScreenEnabled()
        {
            lock (_lockObject)
            {
                if (_cachedValue.HasValue)
                {
                    return _cachedValue.Value;
                }

                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                    {
                        if (key != null)
                        {
                            object value = key.GetValue(ShowStopListOnLockScreenValueName);
                            if (value != null)
                            {
                                // A DWord written by the setter comes back as an int, so 0 gives
                                // false and any other number gives true; a value that cannot be
                                // converted throws and falls through to the default below.
                                _cachedValue = Convert.ToBoolean(value);
                                PluginContext.Log.Info($"Settings loaded from registry: ShowStopListOnLockScreen = {_cachedValue.Value}");
                                return _cachedValue.Value;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"Error reading settings from registry: {ex.Message}");
                }

                // The default is cached as well, so a missing value is not looked up again on
                // later calls.
                _cachedValue = true;
                PluginContext.Log.Info("Using default setting: ShowStopListOnLockScreen = true");
                return _cachedValue.Value;
            }
        }

        /// <summary>
        /// Установить состояние настройки с сохранением в реестр.
        /// </summary>
        public static void SetStopListOnLockScreenEnabled(bool enabled)
        {
            lock (_lockObject)
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                    {
                        if (key != null)
                        {
                            // Stored as DWord 1 or 0, which Convert.ToBoolean in the reader maps
                            // back to the same flag.
                            key.SetValue(ShowStopListOnLockScreenValueName, enabled ? 1 : 0, RegistryValueKind.DWord);
                            _cachedValue = enabled;
                            PluginContext.Log.Info($"Settings saved to registry: ShowStopListOnLockScreen = {enabled}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Error saving settings to registry: {ex.Message}", ex);
                    // The cache keeps the old value and the caller sees the error.
                    throw;
                }
            }
        }

        /// <summary>
        /// Перезагрузить настройки из реестра (сбросить кэш)
        /// </summary>
        public static void ReloadSettings()
        {
            lock (_lockObject)
            {
                _cachedValue = null;
                // The same thread re-enters the lock inside IsStopListOnLockScreenEnabled, so
                // clearing and reloading happen as one step that other callers cannot interleave.
                IsStopListOnLockScreenEnabled(); // Перезагружаем значения
            }
        }
    }
}
