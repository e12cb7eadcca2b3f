/*
 * Checks how StopListService splits stop-listed products for the overlay by remaining amount, and
 * that stopped items carry the start time kept in the history.
 */
using Resto.Front.Api.Data.Assortment;
using Xunit;

namespace StopList.Tests
{
    public class StopListServiceTests : PluginTestBase
    {
        [Fact]
        public void OverlayListsSplitProductsByRemainingAmount()
        {
            var soup = PutOnStopList("Борщ", 0);
            // A negative remaining amount, -2, still counts as stopped, just as 0 does.
            Host.SetRemainingAmount(new ProductAndSize { Product = soup.Product }, -2);
            var bread = PutOnStopList("Хлеб", 10);
            // Since 10 is expected to count as low stock and 10.5 is not, the cut-off lies between
            // the two amounts.
            PutOnStopList("Чай", 10.5m);
            var history = new TimeStoplistService();

            new StopListService(history).GetStopListItems(out var stoppedItems, out var lowStockItems);

            var stopped = Assert.Single(stoppedItems);
            Assert.Equal(soup.Product.Id, stopped.ProductId);
            Assert.Equal(history.GetCurrentStopStartTime(soup.Product.Id), stopped.AddedTime);
            Assert.Equal(bread.Product.Id, Assert.Single(lowStockItems).ProductId);
        }
    }
}
