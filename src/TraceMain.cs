/*
 * Runs the process as a minimized form with no taskbar button. Loading the form starts the trace
 * handshake from the first command-line argument, and closing it releases what the handshake set
 * up.
 */
using System;
using System.Windows.Forms;

using Quest.Tuning.Common.Business;
using Quest.Tuning.Common.Business.DebugLog;
using Quest.Tuning.Common;
using Quest.Tuning.SQLSvr.TraceReader;

namespace Quest.Tuning.SQLSvr.TraceMain
{
    public partial class TraceMain : Form
    {
        private const string NO_ENGINE = "Unhandled profiler trace engine exception.";

        #region Fields

        private string[] FArguments = Environment.GetCommandLineArgs();
        #endregion

		#region Public methods
        public TraceMain()
        {
            InitializeComponent();
        }

        private void TraceMain_Load(object sender, EventArgs e)
        {
            // Index 0 of GetCommandLineArgs is the program itself, so index 1 is the path of the
            // argument file; without it, no handshake takes place and the form stays idle.
            if (FArguments.Length > 1)
            {
                int result = TraceInterface.DoHandShake(this, FArguments[1]);

                // Both -1 (a failure already logged by DoHandShake) and 0 from the send count as
                // failure.
                if (result == -1 || result == 0) 
                { 
                    throw new Exception(NO_ENGINE);
                }
            }
        }

        private void TraceMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            TraceInterface.Destroy();
        }
		#endregion
    }
}
