/*
 * Carries XML commands between processes as WM_COPYDATA messages. TWinCopyDataControl's WndProc
 * unpacks each incoming message and hands it to TCopyData.Receive, which runs OnExecuteNonDispatch
 * on the XML and returns its number as the message result. Exceptions are logged and answered with
 * -1. SendXml goes the other way: it copies the XML as UTF-16 into unmanaged memory, sends it to
 * TargetHandle and waits, then returns the receiver's number. A TCopyData must be built on the
 * control before any message arrives, since that is what sets OnCopyData.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using Quest.Tuning.Common.Business;
using Quest.Tuning.Common.Business.DebugLog;

namespace Quest.Tuning.Common
{
    /// <summary>
    /// Runs one command XML and returns the number the sender gets back.
    /// </summary>
    public delegate int ExecuteNonDispatchEventHandler(string aXml);

    /// <summary>
    /// The kind of a message, carried in dwData of WM_COPYDATA.
    /// </summary>
    public enum TMsgType
    {
        ExecuteNonDispatch
    }

    public enum TInitialHandshake
    {
        None
    }

    public class TXmlMessage
    {
        public TXmlMessage(TMsgType aMsgType, string aXml)
        {
            MsgType = aMsgType;
            Xml = aXml;
        }

        public TMsgType MsgType { get; private set; }
        public string Xml { get; private set; }
    }

    /// <summary>
    /// The window that receives WM_COPYDATA; each message is handed to OnCopyData and its result
    /// is the answer.
    /// </summary>
    public class TWinCopyDataControl : Control
    {
        /// <summary>
        /// Set only by the TCopyData constructor; a WM_COPYDATA arriving before that would call a
        /// null delegate.
        /// </summary>
        internal Func<TXmlMessage, int> OnCopyData;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg != TWin32API.WM_COPYDATA)
            {
                base.WndProc(ref m);
                return;
            }
            TWin32API.COPYDATASTRUCT data = (TWin32API.COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(TWin32API.COPYDATASTRUCT));
            // cbData counts bytes and PtrToStringUni counts UTF-16 chars, so 10 bytes give 5
            // chars; an odd count drops the last byte.
            string xml = Marshal.PtrToStringUni(data.lpData, data.cbData / 2);
            // dwData is cast to TMsgType unchecked, and the handler's int becomes the value
            // SendMessage returns in the sending process.
            m.Result = (IntPtr)OnCopyData(new TXmlMessage((TMsgType)(int)data.dwData, xml));
        }
    }

    /// <summary>
    /// Sends XML messages to the window TargetHandle names and answers those that arrive.
    /// </summary>
    public class TCopyData
    {
        private TWinCopyDataControl FControl;

        public TCopyData(TWinCopyDataControl aControl)
        {
            FControl = aControl;
            FControl.OnCopyData = Receive;
        }

        public Control Parent
        {
            get { return FControl.Parent; }
            set { FControl.Parent = value; }
        }

        public ExecuteNonDispatchEventHandler OnExecuteNonDispatch { get; set; }
        public IntPtr TargetHandle { get; set; }
        public TInitialHandshake HandshakeStatus { get; set; }

        private int Receive(TXmlMessage aMessage)
        {
            try
            {
                // Every message goes to this handler whatever its MsgType; a null handler throws
                // here and is answered with -1 like any other failure.
                return OnExecuteNonDispatch(aMessage.Xml);
            }
            catch (Exception e)
            {
                TBaseLogMessage.SendException(LogCategory.TraceRenderMessage, e);
                return -1;
            }
        }

        public int SendXml(TXmlMessage aMessage)
        {
            // Encoding.Unicode matches the receiver's PtrToStringUni, and cbData is the byte
            // length, twice the char count.
            byte[] bytes = Encoding.Unicode.GetBytes(aMessage.Xml);
            TWin32API.COPYDATASTRUCT data = new TWin32API.COPYDATASTRUCT();
            data.dwData = (IntPtr)aMessage.MsgType;
            data.cbData = bytes.Length;
            data.lpData = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, data.lpData, bytes.Length);
                // SendMessage returns only after the receiver's WndProc has run, so the buffer may
                // be freed in finally; FControl.Handle as wParam names the sender.
                return (int)TWin32API.SendMessage(TargetHandle, TWin32API.WM_COPYDATA, FControl.Handle, ref data);
            }
            finally
            {
                Marshal.FreeHGlobal(data.lpData);
            }
        }
    }
}
