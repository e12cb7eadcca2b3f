/*
 * Checks one plug-in lifetime. Creating StopListPlugin leaves the licence gate closed, adds the
 * two menu items and records a product that is already on the stop list. Disposing the plug-in
 * removes the menu items.
 */
using Xunit;

namespace StopList.Tests
{
    public class StopListPluginTests : PluginTestBase
    {
        [Fact]
        public void StartChecksLicenceRegistersMenuAndRecordsTheStopListUntilDisposed()
        {
            var soup = PutOnStopList("Борщ");

            var plugin = new StopListPlugin();
            try
            {
                Assert.False(LicenseGate.IsActive);
                Assert.Equal(new[] { "История стоп-листа", "Настройки стоп-листа" }, Host.PluginsMenuCaptions);
                // The recording is not checked at once: WaitFor polls until a fresh service sees
                // an open stop period for the product.
                Assert.True(WaitFor(() => new TimeStoplistService().GetCurrentStopStartTime(soup.Product.Id) != null));
            }
            finally
            {
                plugin.Dispose();
            }

            Assert.Empty(Host.PluginsMenuCaptions);
        }
    }
}
