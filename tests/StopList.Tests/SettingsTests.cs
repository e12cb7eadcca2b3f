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
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                var saved = key.GetValue(ValueName);
                try
                {
                    SettingsManager.SetStopListOnLockScreenEnabled(false);
                    SettingsManager.ReloadSettings();

                    Assert.False(SettingsManager.IsStopListOnLockScreenEnabled());
                }
                finally
                {
                    if (saved == null) key.DeleteValue(ValueName, false);
                    else key.SetValue(ValueName, saved, RegistryValueKind.DWord);
                    SettingsManager.ReloadSettings();
                }
            }
        }
    }
}
