/*
 * Checks that a new stop-list record is queued for the relay only once the licence gate is open
 * and an organisation UID is set. Records made before both conditions hold leave the outbox empty.
 */
using Xunit;

namespace StopList.Tests
{
    public class RelayRoutingTests : PluginTestBase
    {
        [Fact]
        public void RecordIsQueuedForTheRelayOnlyWhenLicensedAndRoutable()
        {
            var history = new TimeStoplistService();
            PutOnStopList("Борщ");
            history.UpdateStopList();
            Assert.Empty(ReadRelayOutbox());

            LicenseGate.IsActive = true;
            PutOnStopList("Хлеб");
            history.UpdateStopList();
            Assert.Empty(ReadRelayOutbox());

            SetOrganisationUid("ORG-1");
            PutOnStopList("Чай");
            history.UpdateStopList();

            // Only Чай is queued; the products recorded earlier are not added to the outbox
            // afterwards.
            var queued = Assert.Single(ReadRelayOutbox());
            Assert.Equal("added", (string)queued["EventType"]);
            Assert.Equal("Чай", (string)queued["ProductName"]);
        }
    }
}
