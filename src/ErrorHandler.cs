/*
 * Shows a modal error box that pairs a plain message with the exception's full ToString text,
 * separated by a blank line.
 */
using System;
using System.Windows.Forms;

namespace TodoistClient
{
    class ErrorHandler
    {
        public static void HandleError(string friendlymessage, Exception err)
        {
            MessageBox.Show(friendlymessage + Environment.NewLine + Environment.NewLine + err.ToString(), "An Error Occurred", MessageBoxButtons.OK, MessageBoxIcon.Error);        
        }
    }
}
