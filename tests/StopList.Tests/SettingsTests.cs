/*
 * Checks that the lock-screen setting written through SettingsManager is stored under the current
 * user's registry key and read back after a reload. The value that was there before the test is
 * restored afterwards.
 */
using Microsoft.Win32;
using Xunit;

namespace StopList.Tests
{
    public class SettingsTests : PluginTestBase
    {
        private const string KeyPath = @"SOFTWARE\iiko\StopList";
        private const string ValueName = "ShowStopListOnLockScreen";

        [Fact]
        public void LockScreenSettingIsReadBackFromTheRegistryAfterReload()
        {
            // Under Mono, closing one handle of a key invalidates the others, so each step opens its own.
            object saved;
            // The earlier value is kept so that finally can put it back, or delete the value if
            // there was none.
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath)) saved = key.GetValue(ValueName);
            try
            {
                SettingsManager.SetStopListOnLockScreenEnabled(false);
                // Reloading between the write and the read makes the check depend on what was
                // stored, not only on what was set in memory.
                SettingsManager.ReloadSettings();

                Assert.False(SettingsManager.IsStopListOnLockScreenEnabled());
            }
            finally
            {
                using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
                {
                    if (saved == null) key.DeleteValue(ValueName, false);
                    else key.SetValue(ValueName, saved, RegistryValueKind.DWord);
                }
                // A reload after the restore keeps SettingsManager's loaded state in step with the
                // registry for later tests.
                SettingsManager.ReloadSettings();
            }
        }
    }
}
