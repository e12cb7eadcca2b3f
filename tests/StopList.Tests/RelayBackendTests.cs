/*
 * Runs the plug-in's relay path against RelayBackendServer. Stop periods recorded by
 * TimeStoplistService are queued in the relay outbox, and a hand-run outbox tick posts them to the
 * backend, which keeps the events it accepts. The tests check delivery order and content, and that
 * an event refused for a wrong key leaves the outbox while one sent to an unreachable address
 * stays with a later retry time. They also check that a report requested on the backend is
 * answered from the current stop list, and that the server's licence refusal is passed on as the
 * message.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using RelayBackend;
using Xunit;

namespace StopList.Tests
{
    /// <summary>
    /// The plug-in against the relay backend stand-in, started on a free 127.0.0.1 port. The outbox
    /// worker's tick is run by the test itself instead of waiting for its timer.
    /// </summary>
    public class RelayBackendTests : PluginTestBase
    {
        private RelayBackendServer backend;

        public RelayBackendTests()
        {
            SetOrganisationUid("ORG-7");
        }

        /// <summary>
        /// Each test gets its own backend on a free port, and the plug-in's relay URL is pointed at
        /// it. Passing another key makes the backend's API-key and HMAC check fail.
        /// </summary>
        private void StartBackend(string apiKey = TelegramRelayConfig.EmbeddedApiKey)
        {
            var port = FreePort();
            // The backend prints from its listener thread, so its lines go to a synchronized
            // in-memory writer.
            backend = new RelayBackendServer(port, apiKey, TextWriter.Synchronized(new StringWriter()));
            backend.Start();
            SetRelayUrl("http://127.0.0.1:" + port);
        }

        private static void RunRelayTick()
        {
            // The tick method is private and static, so it is found by reflection. Waiting on its
            // task lets the test go on only after the send has finished.
            var tick = typeof(TelegramRelayNotifier).GetMethod("ProcessOutboxTickAsync", BindingFlags.NonPublic | BindingFlags.Static);
            ((Task)tick.Invoke(null, null)).Wait();
        }

        [Fact]
        public void StopPeriodReachesTheBackendAsSignedAddedAndRemovedEvents()
        {
            StartBackend();
            // The gate is opened before the records are made; while it is closed, nothing is
            // queued (see RelayRoutingTests).
            LicenseGate.IsActive = true;
            var history = new TimeStoplistService();
            var soup = PutOnStopList("Борщ");
            history.UpdateStopList();
            Host.RemoveFromStopList(soup);
            history.UpdateStopList();
            // One added and one removed event are waiting before anything is sent.
            Assert.Equal(2, ReadRelayOutbox().Count);

            RunRelayTick();

            Assert.Equal(new[] { "added", "removed" }, backend.Events.Select(e => (string)e["eventType"]));
            Assert.All(backend.Events, e => Assert.Equal("Борщ", (string)e["event"]["productName"]));
            // The UID was set as "ORG-7" but is expected to arrive lower-cased in the event.
            Assert.Equal("org-7", (string)backend.Events[0]["iikoUid"]);
            Assert.Empty(ReadRelayOutbox());
        }

        [Fact]
        public void RefusedEventIsDroppedAndUndeliveredEventWaitsForRetry()
        {
            // Events signed with a key the backend does not share get a 401, and the outbox is
            // expected to drop such an event rather than keep it for retry.
            StartBackend("another-key");
            LicenseGate.IsActive = true;
            var history = new TimeStoplistService();
            PutOnStopList("Борщ");
            history.UpdateStopList();

            RunRelayTick();

            Assert.Empty(backend.Events);
            Assert.Empty(ReadRelayOutbox());

            // A fresh free port with nothing listening on it makes the relay unreachable, so the
            // next event fails to send.
            SetRelayUrl("http://127.0.0.1:" + FreePort());
            PutOnStopList("Хлеб");
            history.UpdateStopList();

            RunRelayTick();

            var waiting = Assert.Single(ReadRelayOutbox());
            // One failed attempt has been counted, and the next attempt is scheduled in the
            // future.
            Assert.Equal(1, (int)waiting["Attempts"]);
            Assert.True((DateTime)waiting["NextAttemptAtUtc"] > DateTime.UtcNow);
        }

        [Fact]
        public void ReportAskedForOnTheBackendIsAnsweredWithTheCurrentStopList()
        {
            StartBackend();
            // Remaining amounts of 0, 3 and 50: the report is expected to list Борщ as stopped and
            // Хлеб as running low, and to leave Чай out of both lists.
            PutOnStopList("Борщ", 0);
            PutOnStopList("Хлеб", 3);
            PutOnStopList("Чай", 50);
            using (new StopListPlugin())
            {
                LicenseGate.IsActive = true;
                // The report is requested and the tick is run while the plug-in instance is alive,
                // inside the using block.
                backend.RequestReport("org-7");

                RunRelayTick();
            }

            var report = Assert.Single(backend.Events, e => (string)e["eventType"] == "report")["event"];
            var stopped = Assert.Single(report["stoppedItems"]);
            Assert.Equal("Борщ", (string)stopped["productName"]);
            var lowStock = Assert.Single(report["lowStockItems"]);
            Assert.Equal("Хлеб", (string)lowStock["productName"]);
            Assert.Equal(3m, (decimal)lowStock["amount"]);
        }

        [Fact]
        public void LicenceRefusedByTheServerIsFinal()
        {
            StartBackend();

            // The UID set in the constructor makes the licence check reach this backend, whose
            // license route always answers valid false. The server's message is expected to come
            // through unchanged.
            Assert.False(LicenseManager.IsLicenseValid(out var message));
            Assert.Equal(RelayBackendServer.LicenseRefusal, message);
        }

        public override void Dispose()
        {
            // The backend is null in any test that did not start it.
            backend?.Dispose();
            base.Dispose();
        }
    }
}
