using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using Xunit;

// The plug-in keeps static state (caches, timers, outbox files), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StopList.Tests
{
    /// <summary>
    /// Each test sees what a new plug-in process would: a fresh stand-in host, its own
    /// application-data folder (Mono reads it from XDG_CONFIG_HOME), no cached organisation UID, a
    /// closed licence gate, and the relay address on a closed 127.0.0.1 port.
    /// </summary>
    public abstract class PluginTestBase : IDisposable
    {
        private readonly string savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string savedRelayUrl = Environment.GetEnvironmentVariable(TelegramRelayConfigManager.BackendUrlVariable);
        protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "stoplist-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly HostOperations Host = new HostOperations();

        protected PluginTestBase()
        {
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataFolder);
            SetRelayUrl("http://127.0.0.1:" + FreePort());
            PluginContext.Operations = Host;
            LicenseGate.IsActive = false;
            typeof(TelegramRelayRouting).GetField("cachedIikoUid", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        protected static void SetRelayUrl(string url) =>
            Environment.SetEnvironmentVariable(TelegramRelayConfigManager.BackendUrlVariable, url);

        protected static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Polls the condition for up to ten seconds.</summary>
        protected static bool WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        protected void SetOrganisationUid(string uid) => Host.Restaurant = new Restaurant { IikoUid = uid };

        /// <summary>Puts a new product on the host's stop list with the given remaining amount.</summary>
        protected ProductAndSize PutOnStopList(string name, decimal amount = 0)
        {
            var product = new ProductAndSize { Product = new Product { Id = Guid.NewGuid(), Name = name } };
            Host.SetRemainingAmount(product, amount);
            return product;
        }

        protected JArray ReadRelayOutbox()
        {
            var path = Path.Combine(DataFolder, "iiko", "StopList", "telegram_relay_outbox.json");
            return File.Exists(path) ? JArray.Parse(File.ReadAllText(path)) : new JArray();
        }

        public virtual void Dispose()
        {
            LicenseGate.IsActive = false;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", savedConfigHome);
            SetRelayUrl(savedRelayUrl);
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }
}
