using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static TodoistClient.Tests.StubServer;

namespace TodoistClient.Tests
{
    [Collection("stub")]
    public class EngineTests
    {
        [Fact]
        public void RefreshListsProjectsWithTheirOpenAndDoneTasks()
        {
            TodoIstEngine engine = Refreshed();

            Assert.Equal(new[] { "Inbox", "Work", "--Reports", "Someday/maybe" }, engine.Projects.Select(p => p.Name));
            Assert.Equal(new long[] { 101, 102, 103, 104 }, engine.Projects.Select(p => p.ID));
            Assert.Equal(ColorTranslator.FromHtml("#0f9d58"), engine.Projects[2].Color);
            Assert.Equal(new[] { "Check figures:2:False", "File März:3:True" },
                engine.Projects[2].Items.Select(t => $"{t.Content}:{t.Priority}:{t.Completed}"));
            // A project without tasks still has an empty, non-null Items list.
            Assert.Empty(engine.Projects[3].Items);
        }

        [Fact]
        public void AddedTaskAppearsWithItsPriority()
        {
            Refreshed().AddItem(102, "Plan sprint", DateTime.Today, 3);

            TaskItem added = Find(Refreshed(), "Plan sprint");
            Assert.Equal(3, added.Priority);
            Assert.False(added.Completed);
        }

        [Fact]
        public void UpdateChangesContentAndPriority()
        {
            Refreshed().UpdateItem(201, "Buy oat milk", DateTime.Today, 4);

            Assert.Equal(4, Find(Refreshed(), "Buy oat milk").Priority);
        }

        [Fact]
        public void ReopenAndCompleteATask()
        {
            // Reopening first and completing second covers both directions whatever the task's
            // starting state, and leaves the task completed.
            Refreshed().UpdateItemChecked(202, false);
            Assert.False(Find(Refreshed(), "Call mum").Completed);

            Refreshed().UpdateItemChecked(202, true);
            Assert.True(Find(Refreshed(), "Call mum").Completed);
        }

        [Fact]
        public void DeleteRemovesTheTask()
        {
            Refreshed().DeleteItem(204);

            // Find yields null when no task has that content.
            Assert.Null(Find(Refreshed(), "Send invoice"));
        }

        [Fact]
        public async Task WithoutAPasswordNothingIsSent()
        {
            string before = Snapshot();
            TodoIstEngine engine = new TodoIstEngine();

            engine.AddItem(103, "Never sent", DateTime.Today, 1);
            engine.UpdateItem(206, "Never sent", DateTime.Today, 1);
            engine.UpdateItemChecked(206, true);
            engine.DeleteItem(207);
            //a failed refresh would stop at the error dialog
            Task refresh = Task.Run(engine.RefreshDataFromService);
            // WhenAny returns the refresh only if it ends within ten seconds; otherwise it returns
            // the delay and the assertion fails.
            Assert.Same(refresh, await Task.WhenAny(refresh, Task.Delay(10000)));

            Assert.Equal(before, Snapshot());
            Assert.Empty(engine.Projects);
        }

        private static string Snapshot()
        {
            // Flattens every task's ID, content, priority and completion from a fresh load into
            // one string, so any change on the server alters it.
            return string.Join(";", Refreshed().Projects.SelectMany(p => p.Items).Select(t => $"{t.ID}:{t.Content}:{t.Priority}:{t.Completed}"));
        }
    }
}
