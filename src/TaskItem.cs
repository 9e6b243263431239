/*
 * Plain data for one task, shown by its Content in the form's checked list.
 */
namespace TodoistClient
{
    class TaskItem
    {
        public string Content { get; set; }
        public long ID { get; set; }
        public int Priority { get; set; }
        public bool Completed { get; set; }
    }
}
