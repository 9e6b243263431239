/*
 * Entry point: turns on visual styles, then runs MainForm as the main window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace TodoistClient
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
