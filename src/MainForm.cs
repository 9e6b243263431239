using System;
using System.Drawing;
using System.Windows.Forms;

namespace TodoistClient
{
    class MainForm : Form
    {
        /// <summary>
        /// The form owns this engine for its lifetime. Its password follows the token box on every
        /// keystroke, so a refresh uses whatever is typed at that moment.
        /// </summary>
        private TodoIstEngine engine = new TodoIstEngine();

        internal TextBox tokenBox = new TextBox { PasswordChar = '*', Width = 250 };
        internal Button refreshButton = new Button { Text = "Refresh" };
        internal ListView projectList = new ListView { Dock = DockStyle.Left, Width = 200, View = View.List, MultiSelect = false, HideSelection = false };
        internal CheckedListBox taskList = new CheckedListBox { Dock = DockStyle.Fill, DisplayMember = "Content" };
        internal TextBox contentBox = new TextBox { Width = 300 };
        internal NumericUpDown priorityBox = new NumericUpDown { Minimum = 1, Maximum = 4, Width = 50 };
        internal Button addButton = new Button { Text = "Add" };
        internal Button updateButton = new Button { Text = "Update" };
        internal Button deleteButton = new Button { Text = "Delete" };

        public MainForm()
        {
            Text = "Todoist Client";
            Size = new Size(700, 450);

            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            top.Controls.AddRange(new Control[] { tokenBox, refreshButton });
            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 32 };
            bottom.Controls.AddRange(new Control[] { contentBox, priorityBox, addButton, updateButton, deleteButton });
            // Docking is laid out from the last control in the collection to the first. The bars
            // and the project list therefore claim their edges before taskList fills what is left.
            Controls.AddRange(new Control[] { taskList, projectList, top, bottom });

            tokenBox.TextChanged += delegate { engine.password = tokenBox.Text; };
            refreshButton.Click += delegate { RefreshProjects(); };
            projectList.SelectedIndexChanged += delegate { ShowTasks(); };
            taskList.SelectedIndexChanged += delegate
            {
                if (SelectedTask != null)
                {
                    contentBox.Text = SelectedTask.Content;
                    // Priority has to lie in the box's range of 1 to 4, or setting Value throws.
                    priorityBox.Value = SelectedTask.Priority;
                }
            };
            taskList.ItemCheck += TaskChecked;
            addButton.Click += delegate
            {
                // With no project selected nothing is added, but the lists are still reloaded. The
                // due date passed is always today.
                if (SelectedProject != null)
                    engine.AddItem(SelectedProject.ID, contentBox.Text, DateTime.Today, (int)priorityBox.Value);
                RefreshProjects();
            };
            updateButton.Click += delegate
            {
                if (SelectedTask != null)
                    engine.UpdateItem(SelectedTask.ID, contentBox.Text, DateTime.Today, (int)priorityBox.Value);
                RefreshProjects();
            };
            deleteButton.Click += delegate
            {
                if (SelectedTask != null)
                    engine.DeleteItem(SelectedTask.ID);
                RefreshProjects();
            };
        }

        private Project SelectedProject
        {
            get { return projectList.SelectedItems.Count > 0 ? (Project)projectList.SelectedItems[0].Tag : null; }
        }

        private TaskItem SelectedTask
        {
            get { return (TaskItem)taskList.SelectedItem; }
        }

        private void RefreshProjects()
        {
            // The selection is remembered by ID because the items are about to be rebuilt. 0
            // stands for none and reselects nothing unless a project has ID 0.
            long selected = SelectedProject != null ? SelectedProject.ID : 0;

            engine.RefreshDataFromService();

            projectList.Items.Clear();
            foreach (Project proj in engine.Projects)
            {
                ListViewItem item = projectList.Items.Add(proj.Name);
                item.BackColor = proj.Color;
                item.Tag = proj;
                item.Selected = proj.ID == selected;
            }
            // This is called directly so the task list is refilled, or emptied, even when no
            // project ends up selected.
            ShowTasks();
        }

        private void ShowTasks()
        {
            //filling the list must not send check changes
            taskList.ItemCheck -= TaskChecked;
            taskList.BeginUpdate();
            taskList.Items.Clear();
            if (SelectedProject != null)
            {
                // Check marks come from each task's Completed flag.
                foreach (TaskItem task in SelectedProject.Items)
                    taskList.Items.Add(task, task.Completed);
            }
            taskList.EndUpdate();
            taskList.ItemCheck += TaskChecked;
        }

        private void TaskChecked(object sender, ItemCheckEventArgs e)
        {
            // ItemCheck fires before the list applies the change, so the new state is read from
            // e.NewValue rather than from the item.
            engine.UpdateItemChecked(((TaskItem)taskList.Items[e.Index]).ID, e.NewValue == CheckState.Checked);

            //refresh once the list has taken the new check state
            BeginInvoke((MethodInvoker)RefreshProjects);
        }
    }
}
