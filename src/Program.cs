using System;
using System.Windows.Forms;

namespace Quest.Tuning.SQLSvr.TraceMain
{
    /// <summary>
    /// Hosts the hidden helper form. The message loop must run on an STA thread for the
    /// window-message channel to work.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TraceMain());
        }
    }
}
