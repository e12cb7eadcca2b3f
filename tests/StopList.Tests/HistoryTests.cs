/*
 * Checks that TimeStoplistService turns the host's stop list into stop-period records on each
 * UpdateStopList call. A record opens with the current user's name when a product goes on the list
 * and closes with the remover's name when it leaves. A fresh instance picks up a still-open record
 * instead of opening a second one, and an unparsable history file is renamed rather than lost.
 */
using System.IO;
using Resto.Front.Api.Data.Security;
using Xunit;

namespace StopList.Tests
{
    public class HistoryTests : PluginTestBase
    {
        [Fact]
        public void StopPeriodOpensAndClosesWithTheUsersAtTheTerminal()
        {
            var history = new TimeStoplistService();
            var soup = PutOnStopList("Борщ");
            history.UpdateStopList();

            var open = Assert.Single(history.GetAllRecords());
            Assert.Equal(soup.Product.Id, open.ProductId);
            // No user has been set in this test before the record opens, and the record is
            // expected to carry "Система" as the name.
            Assert.Equal("Система", open.UserName);
            Assert.Null(open.EndTime);

            // The user changes only after the record has opened, so the remover's name is checked
            // apart from the name of the user who added the product.
            Host.CurrentUser = new User { Name = "Иван" };
            Host.RemoveFromStopList(soup);
            history.UpdateStopList();

            var closed = Assert.Single(history.GetAllRecords());
            Assert.NotNull(closed.EndTime);
            Assert.Equal("Иван", closed.RemovedByUserName);
        }

        [Fact]
        public void OpenRecordIsRestoredAfterRestartAndNotOpenedAgain()
        {
            Host.CurrentUser = new User { Name = "Анна" };
            var soup = PutOnStopList("Борщ");
            new TimeStoplistService().UpdateStopList();

            // A second instance stands for a plug-in restart: after its own UpdateStopList it must
            // still hold just one record, the open one read back from the saved history.
            var restarted = new TimeStoplistService();
            restarted.UpdateStopList();

            var record = Assert.Single(restarted.GetAllRecords());
            Assert.Equal("Анна", record.UserName);
            Assert.Null(record.EndTime);
            Assert.Equal(record.StartTime, restarted.GetCurrentStopStartTime(soup.Product.Id));
        }

        [Fact]
        public void UnreadableHistoryFileIsMovedAsideNotOverwritten()
        {
            var folder = Path.Combine(DataFolder, "iiko", "StopList");
            Directory.CreateDirectory(folder);
            // A truncated JSON array that cannot be parsed.
            File.WriteAllText(Path.Combine(folder, "stoplist_history.json"), "[{\"ProductId\":\"");

            var history = new TimeStoplistService();
            PutOnStopList("Борщ");
            history.UpdateStopList();

            // The broken file must remain under a name with this prefix, with its content
            // unchanged, while a new history holding the new record is written in its place.
            var aside = Assert.Single(Directory.GetFiles(folder, "stoplist_history.json.unreadable-*"));
            Assert.Equal("[{\"ProductId\":\"", File.ReadAllText(aside));
            Assert.Equal("Борщ", Assert.Single(new TimeStoplistService().GetAllRecords()).ProductName);
        }
    }
}
