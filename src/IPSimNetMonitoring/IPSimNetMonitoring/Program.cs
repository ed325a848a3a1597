/*
 * Starts the application by running the main monitoring form on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace IPSimMonitoring
{
    static class Program
    {
        [STAThread]
        static void Main ()
        {
            Application.Run (new frmMain ());
        }
    }
}
