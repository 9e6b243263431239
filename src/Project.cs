/*
 * Holds one project's fields; the form shows Name and Color and matches the selection by ID.
 */
using System.Collections.Generic;
using System.Drawing;

namespace TodoistClient
{
    class Project
    {
        public string Name { get; set; }
        public long ID { get; set; }
        public Color Color { get; set; }
        public int UserID { get; set; }
        public bool Collapsed { get; set; }
        public int Order { get; set; }
        public int CacheCount { get; set; }
        public int Indent { get; set; }
        /// <summary>
        /// Items is created with the object and never replaced, so it is never null.
        /// </summary>
        public List<TaskItem> Items { get; } = new List<TaskItem>();
    }
}
