/*
 * Fetches projects and their tasks from a remote task-list web API and sends task changes back,
 * using GET requests built from query-string templates. RefreshDataFromService drives the read
 * path: GetProjects, then GetUncompletedItems and GetCompletedItems for each project. Each of
 * these downloads text with GetWebData and cuts it into objects with string splitting, per-field
 * regular expressions and CleanupData. The password field holds the API token that every URL
 * builder inserts, and each public call does nothing while it is empty. Errors are caught and
 * shown through ErrorHandler, after which the fetch methods return null.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Text;
using System.Drawing;

namespace TodoistClient
{
    class TodoIstEngine
    {
        /// <summary>
        /// Holds the result of the last RefreshDataFromService. That method replaces the list
        /// rather than clearing it, so a reference taken earlier keeps the old projects.
        /// </summary>
        public List<Project> Projects
        {
            get { return _projects; }
            set { _projects = value; }
        }

        private List<Project> _projects = new List<Project>();
        /// <summary>
        /// API token put into the [TOKEN] slot of every request URL; while it is empty, the fetch
        /// methods return null and the change methods send nothing.
        /// </summary>
        public string password = "";

        public void RefreshDataFromService()
        {
            try
            {
                _projects = new List<Project>();

                // GetProjects returns null after an error or with no token; that becomes an empty
                // list so the loop and later readers never see null.
                _projects = GetProjects() ?? new List<Project>();

                // Uncompleted items are appended before completed ones, so each project's Items
                // lists open tasks first; with one request per list, n projects cost 1 + 2n
                // downloads.
                foreach (Project proj in _projects)
                {
                    //get items
                    proj.Items.AddRange(GetUncompletedItems(proj.ID) ?? new List<TaskItem>());
                    proj.Items.AddRange(GetCompletedItems(proj.ID) ?? new List<TaskItem>());
                }
            }
            catch (Exception err)
            {
                // Any exception not handled inside the fetch methods is shown here, and Projects
                // keeps whatever was loaded so far.
                ErrorHandler.HandleError("Error Occurred In RefreshFromService", err);
            }

        }

        /// <summary>
        /// Downloads the whole response body as UTF-8 text, or shows an error dialog and returns
        /// null if the request or the read fails.
        /// </summary>
        private string GetWebData(Uri url)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                byte[] buf = new byte[8192];
                // A single Decoder is reused across reads because it keeps state, so a multi-byte
                // character split between two 8192-byte chunks is still decoded correctly.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                // Sized with GetMaxCharCount so that one full buffer of bytes always fits once
                // decoded.
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];

                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(url);
                HttpWebResponse webresponse = (HttpWebResponse)webrequest.GetResponse();

                Stream s = webresponse.GetResponseStream();

                int count = 0;
                
                do
                {
                   // Read may return fewer bytes than asked for; zero marks the end of the stream
                   // and ends the loop.
                   count = s.Read(buf, 0, buf.Length);

                   if (count != 0)
                   {
                        sb.Append(chars, 0, decoder.GetChars(buf, 0, count, chars, 0));
                   }
                   
                } while (count > 0);

                string val = sb.ToString();
                webresponse.Close();

                return val;
                
            }
            catch (Exception err)
            {
                ErrorHandler.HandleError("Error Occurred In RefreshFromService", err);
            }

            return null;
        }

        /// <summary>
        /// Expects a JSON array whose objects have a space after each colon and are separated by
        /// exactly "}, {". Fields are found by regex rather than a JSON parser, so a missing or
        /// differently spaced field is left at its default.
        /// </summary>
        public List<Project> GetProjects()
        {
            try
            {
                if (PasswordSet())
                {
                    string data = GetWebData(GetAllProjectsUrl());

                    // Drops the enclosing [ and ]. An empty array "[]" becomes "", which Split
                    // with RemoveEmptyEntries turns into no entries and an empty list. A null
                    // download makes Substring throw, and the catch below reports it.
                    data = data.Substring(1, data.Length - 2);

                    // Splitting on "}, {" removes those braces, so only the first object keeps its
                    // opening brace and the last keeps its closing one; the regexes do not depend
                    // on them.
                    string[] unparsedprojects = data.Split(new string[] { "}, {" }, StringSplitOptions.RemoveEmptyEntries);

                    List<Project> projects = new List<Project>();
                    foreach (string unparsedproject in unparsedprojects)
                    {
                        //parse out a project into its component data
                        Regex r = null;
                        Match m = null;
                        Project proj = new Project();

                        // Example: the match "name": "Work", is cut after the first colon to
                        // "Work", and CleanupData trims it to Work. A name containing a double
                        // quote does not match, and Name stays unset.
                        r = new Regex(@"""name"":\s+""[^""]*"",");
                        m = r.Match(unparsedproject);

                        if (m.Success)
                        {
                            string name = unparsedproject.Substring(m.Index, m.Length);
                            name = CleanupData(name.Substring(name.IndexOf(":") + 1));
                            proj.Name = name;
                        }

                        // The leading quote in the pattern keeps it from matching inside "user_id"
                        // or other keys ending in id. No trailing comma is required, so an id at
                        // the end of an object still matches.
                        r = new Regex(@"""id"":\s+\d+");
                        m = r.Match(unparsedproject);

                        if (m.Success)
                        {
                            string id = unparsedproject.Substring(m.Index, m.Length);
                            id = CleanupData(id.Substring(id.IndexOf(":") + 1));
                            proj.ID = long.Parse(id);
                        }

                        // Matches quoted or bare values made of word characters, spaces and #,
                        // such as "#ff0000", which ColorTranslator.FromHtml turns into a Color.
                        r = new Regex(@"""color"":\s+""*(#|\w|\s)+""*,");
                        m = r.Match(unparsedproject);

                        if (m.Success)
                        {
                            string color = unparsedproject.Substring(m.Index, m.Length);
                            color = CleanupData(color.Substring(color.IndexOf(":") + 1));

                            proj.Color = ColorTranslator.FromHtml(color);
                        }

                        r = new Regex(@"""user_id"":\s+""*(#|\w|\s)+""*,");
                        m = r.Match(unparsedproject);

                        if (m.Success)
                        {
                            string userid = unparsedproject.Substring(m.Index, m.Length);
                            userid = CleanupData(userid.Substring(userid.IndexOf(":") + 1));
                            // int.Parse throws on text that is not a whole number in int range,
                            // and the catch then discards the whole project list.
                            proj.UserID = int.Parse(userid);
                        }

                        r = new Regex(@"""collapsed"":\s+""*(#|\w|\s)+""*,");
                        m = r.Match(unparsedproject);

                        if (m.Success)
                        {
                            string collapsed = unparsedproject.Substring(m.Index, m.Length);
                            collapsed = CleanupData(collapsed.Substring(collapsed.IndexOf(":") + 1));

                            // Only the exact text 0 means expanded; any other value, such as 1 or
                            // true, marks the project collapsed.
                            if (collapsed == "0")
                                proj.Collapsed = false;
                            else
                                proj.Collapsed = true;
                        }

                        r = new Regex(@"""item_order"":\s+""*(#|\w|\s)+""*,");
                        m = r.Match(unparsedproject);

                        if (m.Success)
                        {
                            string order = unparsedproject.Substring(m.Index, m.Length);
                            order = CleanupData(order.Substring(order.IndexOf(":") + 1));
                            proj.Order = int.Parse(order);
                        }

                        r = new Regex(@"""cache_count"":\s+""*(#|\w|\s)+""*,");
                        m = r.Match(unparsedproject);

                        if (m.Success)
                        {
                            string cachecount = unparsedproject.Substring(m.Index, m.Length);
                            cachecount = CleanupData(cachecount.Substring(cachecount.IndexOf(":") + 1));
                            proj.CacheCount = int.Parse(cachecount);
                        }

                        r = new Regex(@"""indent"":\s+""*(#|\w|\s)+""*,");
                        m = r.Match(unparsedproject);

                        if (m.Success)
                        {
                            string indent = unparsedproject.Substring(m.Index, m.Length);
                            indent = CleanupData(indent.Substring(indent.IndexOf(":") + 1));
                            proj.Indent = int.Parse(indent);
                        }

                        // Nesting is shown by prefixing "--" once per level below the first:
                        // indent 1 leaves the name as it is, and indent 3 gives "----Name".
                        if (proj.Indent > 0)
                        {
                            for (int i = 1; i < proj.Indent; i++)
                            {
                                proj.Name = "--" + proj.Name;
                            }
                        }

                        projects.Add(proj);
                    }

                    return projects;
                }
            }
            catch (Exception err)
            {
                ErrorHandler.HandleError("Error Occurred In RefreshFromService", err);
            }

            return null;
        }

        /// <summary>
        /// Parses a project's completed tasks the same way GetProjects parses projects, reading
        /// only content, id and priority and marking every task Completed.
        /// </summary>
        public List<TaskItem> GetCompletedItems(long projectid)
        {
            try
            {
                if (PasswordSet())
                {
                    string data = GetWebData(GetCompletedItemsUrl(projectid));

                    // Uses the same bracket stripping and "}, {" split as GetProjects; an empty
                    // array yields an empty list.
                    data = data.Substring(1, data.Length - 2);

                    string[] unparsedtasks = data.Split(new string[] { "}, {" }, StringSplitOptions.RemoveEmptyEntries);

                    List<TaskItem> taskitems = new List<TaskItem>();

                    foreach (string unparsedtask in unparsedtasks)
                    {
                        //parse out a task into its component data
                        Regex r = null;
                        Match m = null;
                        TaskItem task = new TaskItem();

                        r = new Regex(@"""content"":\s+""[^""]*"",");
                        m = r.Match(unparsedtask);

                        if (m.Success)
                        {
                            string content = unparsedtask.Substring(m.Index, m.Length);
                            content = CleanupData(content.Substring(content.IndexOf(":") + 1));
                            task.Content = content;
                        }

                        r = new Regex(@"""id"":\s+\d+");
                        m = r.Match(unparsedtask);
                        if (m.Success)
                        {
                            string id = unparsedtask.Substring(m.Index, m.Length);
                            id = CleanupData(id.Substring(id.IndexOf(":") + 1));
                            task.ID = long.Parse(id);
                        }

                        // Unlike id, priority must be followed by a comma, so a priority written
                        // as the last field of an object is not read.
                        r = new Regex(@"""priority"":\s+\d+,");
                        m = r.Match(unparsedtask);

                        if (m.Success)
                        {
                            string priority = unparsedtask.Substring(m.Index, m.Length);
                            priority = CleanupData(priority.Substring(priority.IndexOf(":") + 1));
                            task.Priority = int.Parse(priority);
                        }

                        task.Completed = true;

                        taskitems.Add(task);
                    }

                    return taskitems;
                }


            }
            catch (Exception err)
            {
                ErrorHandler.HandleError("Error Occurred In RefreshFromService", err);
            }

            return null;
        }


        /// <summary>
        /// Mirrors GetCompletedItems against the uncompleted-items endpoint and sets Completed to
        /// false, so any change to the parsing must be made in both.
        /// </summary>
        public List<TaskItem> GetUncompletedItems(long projectid)
        {
            try
            {
                if (PasswordSet())
                {
                    string data = GetWebData(GetUncompletedItemsUrl(projectid));

                    data = data.Substring(1, data.Length - 2);

                    string[] unparsedtasks = data.Split(new string[] { "}, {" }, StringSplitOptions.RemoveEmptyEntries);

                    List<TaskItem> tasks = new List<TaskItem>();

                    foreach (string unparsedtask in unparsedtasks)
                    {
                        //parse out a task into its component data
                        Regex r = null;
                        Match m = null;
                        TaskItem task = new TaskItem();

                        r = new Regex(@"""content"":\s+""[^""]*"",");
                        m = r.Match(unparsedtask);

                        if (m.Success)
                        {
                            string content = unparsedtask.Substring(m.Index, m.Length);
                            content = CleanupData(content.Substring(content.IndexOf(":") + 1));
                            task.Content = content;
                        }

                        r = new Regex(@"""id"":\s+\d+");
                        m = r.Match(unparsedtask);
                        if (m.Success)
                        {
                            string id = unparsedtask.Substring(m.Index, m.Length);
                            id = CleanupData(id.Substring(id.IndexOf(":") + 1));
                            task.ID = long.Parse(id);
                        }

                        r = new Regex(@"""priority"":\s+\d+,");
                        m = r.Match(unparsedtask);

                        if (m.Success)
                        {
                            string priority = unparsedtask.Substring(m.Index, m.Length);
                            priority = CleanupData(priority.Substring(priority.IndexOf(":") + 1));
                            task.Priority = int.Parse(priority);
                        }

                        task.Completed = false;

                        tasks.Add(task);
                    }

                    return tasks;
                }


            }
            catch (Exception err)
            {
                ErrorHandler.HandleError("Error Occurred In RefreshFromService", err);
            }

            return null;
        }

        private static string todobaseurl = Environment.GetEnvironmentVariable("TODOIST_API_URL") ?? "https://todoist.com/API/";

        /// <summary>
        /// Bracketed names are placeholders filled by plain string Replace in the Get...Url methods
        /// below.
        /// </summary>
        private static string getallprojects = "getProjects?token=[TOKEN]";
        private static string getuncompleteditems = "getUncompletedItems?project_id=[PROJID]&token=[TOKEN]";
        private static string getcompleteditems = "getCompletedItems?project_id=[PROJID]&token=[TOKEN]";

        private static string additem = "addItem?content=[CONTENT]&project_id=[PROJID]&priority=[PRIORITY]&token=[TOKEN]";
        private static string updateitem = "updateItem?id=[ID]&content=[CONTENT]&priority=[PRIORITY]&token=[TOKEN]";
        /// <summary>
        /// [[IDS]] keeps an outer pair of brackets after [IDS] is replaced, so id 42 becomes
        /// ids=[42], a one-element list.
        /// </summary>
        private static string updatecompleted = "completeItems?ids=[[IDS]]&token=[TOKEN]";
        private static string updateuncompleted = "uncompleteItems?ids=[[IDS]]&token=[TOKEN]";
        private static string deleteitem = "deleteItems?id=[ID]&token=[TOKEN]";

        /// <summary>
        /// Example: with password abc this yields the base address followed by
        /// getProjects?token=abc.
        /// </summary>
        private Uri GetAllProjectsUrl()
        {
            return new Uri(todobaseurl + getallprojects.Replace("[TOKEN]", password));
        }

        private Uri GetUncompletedItemsUrl(long projid)
        {
            return new Uri(todobaseurl + getuncompleteditems.Replace("[TOKEN]", password).Replace("[PROJID]", projid.ToString()));
        }
        private Uri GetCompletedItemsUrl(long projid)
        {
            return new Uri(todobaseurl + getcompleteditems.Replace("[TOKEN]", password).Replace("[PROJID]", projid.ToString()));
        }

        /// <summary>
        /// Content is percent-escaped with Uri.EscapeDataString, and null becomes an empty string;
        /// the token and numeric values are inserted as they are.
        /// </summary>
        private Uri GetAddItemUrl(long projid, string content, int priority)
        {
            return new Uri(todobaseurl + additem.Replace("[CONTENT]", Uri.EscapeDataString(content ?? "")).Replace("[TOKEN]", password).Replace("[PROJID]", projid.ToString()).Replace("[PRIORITY]", priority.ToString()));
        }

        private Uri GetUpdateItemUrl(long id, string content, int priority)
        {
            return new Uri(todobaseurl + updateitem.Replace("[CONTENT]", Uri.EscapeDataString(content ?? "")).Replace("[TOKEN]", password).Replace("[ID]", id.ToString()).Replace("[PRIORITY]", priority.ToString()));
        }

        private Uri GetDeleteItemUrl(long id)
        {
            return new Uri(todobaseurl + deleteitem.Replace("[TOKEN]", password).Replace("[ID]", id.ToString()));
        }

        /// <summary>
        /// true selects the completeItems template and false the uncompleteItems one, each sent
        /// with a single id.
        /// </summary>
        private Uri GetUpdateCompletedUrl(long id, bool completed)
        {
            return new Uri(todobaseurl + (completed ? updatecompleted : updateuncompleted).Replace("[IDS]", id.ToString()).Replace("[TOKEN]", password));
        }

        /// <summary>
        /// Only the empty string counts as unset.
        /// </summary>
        private bool PasswordSet()
        {
            return (password != String.Empty);
        }

        /// <summary>
        /// Strips a matched value in a fixed order: whitespace, one trailing comma, one leading and
        /// one trailing quote, then one trailing brace. Example: "#ff0000", becomes #ff0000. The
        /// comma must go first, or the closing quote would not be at the end.
        /// </summary>
        private string CleanupData(string data)
        {
            string ret = data.Trim();

            if (ret.EndsWith(","))
                ret = ret.Substring(0, ret.Length - 1);

            if (ret.StartsWith("\""))
                ret = ret.Substring(1, ret.Length - 1);

            if (ret.EndsWith("\""))
                ret = ret.Substring(0, ret.Length - 1);

            if (ret.EndsWith("}"))
                ret = ret.Substring(0, ret.Length - 1);
            
            return ret;
        }

        /// <summary>
        /// Sends the new task's content, project and priority and writes the raw response to the
        /// console. Nothing is sent without a token, and a failed request shows a dialog and writes
        /// nothing because the response is null.
        /// </summary>
        public void AddItem(long projectid, string data, DateTime date, int priority)
        {
            if (PasswordSet())
            {
                string resp = GetWebData(GetAddItemUrl(projectid, data, priority));

                Console.Write(resp);

            }
        }

        /// <summary>
        /// Sends the task's new content and priority by id and writes the raw response to the
        /// console.
        /// </summary>
        public void UpdateItem(long id, string data, DateTime date, int priority)
        {
            if (PasswordSet())
            {
                string resp = GetWebData(GetUpdateItemUrl(id, data, priority));

                Console.Write(resp);
            }
        }

        /// <summary>
        /// Deletes the task with this id and writes the raw response to the console.
        /// </summary>
        public void DeleteItem(long id)
        {
            if (PasswordSet())
            {
                string resp = GetWebData(GetDeleteItemUrl(id));

                Console.Write(resp);

            }
        }

        /// <summary>
        /// Marks one task completed or not completed through GetUpdateCompletedUrl and writes the
        /// raw response to the console.
        /// </summary>
        public void UpdateItemChecked(long id, bool completed)
        {
            if (PasswordSet())
            {
                string resp = GetWebData(GetUpdateCompletedUrl(id, completed));
                Console.Write(resp);
            }
        }

    }
}
