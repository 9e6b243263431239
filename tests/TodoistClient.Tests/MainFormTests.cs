/*
 * Drives a real MainForm against the stub server. It enters the token, clicks Refresh and selects
 * the third project, then checks the project names, that project's colour, and its tasks with
 * their check marks.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TodoistClient.Tests
{
    [Collection("stub")]
    public class MainFormTests
    {
        [Fact]
        public void RefreshShowsProjectsInTheirColoursAndTheSelectedProjectsTasks()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                form.tokenBox.Text = StubServer.Token;
                form.refreshButton.PerformClick();
                // Selecting raises SelectedIndexChanged, whose handler calls ShowTasks to fill
                // taskList.
                form.projectList.Items[2].Selected = true;

                Assert.Equal(new[] { "Inbox", "Work", "--Reports", "Someday/maybe" }, form.projectList.Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.Equal(ColorTranslator.FromHtml("#0f9d58"), form.projectList.Items[2].BackColor);
                // GetItemText goes through DisplayMember, so it shows each task's Content.
                Assert.Equal(new[] { "Check figures", "File März" }, form.taskList.Items.Cast<TaskItem>().Select(t => form.taskList.GetItemText(t)));
                Assert.Equal(new[] { false, true }, Enumerable.Range(0, 2).Select(form.taskList.GetItemChecked));
            }
        }
    }
}
