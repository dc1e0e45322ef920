using System;
using System.Runtime.InteropServices;

namespace Quest.Tuning.Common
{
    /// <summary>
    /// The Windows entry points the helper calls. The libraries are named without ".dll" so that
    /// Mono finds the stand-ins beside the program; Windows resolves both names alike.
    /// </summary>
    public static class TWin32API
    {
        public const int WM_COPYDATA = 0x004A;

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("kernel32")]
        public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32")]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("user32")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);
    }
}
