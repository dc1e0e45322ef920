// Stand-in for the main application that starts TraceMain: it writes the settings file, starts
// "mono TraceMain.exe <file>", answers the handshake, sends commands as WM_COPYDATA messages over
// the sockets that stubs/win32/user32.c uses for window handles, reads each answer file, and at
// the end closes the helper's window as a window manager's close button does.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;

using Mono.Unix;
using Quest.Tuning.Common;

namespace MainApp
{
    public class MainApplication : IDisposable
    {
        private static int FCount;
        // This application's window handle, made up: no two instances share it.
        private readonly long FHandle = Process.GetCurrentProcess().Id * 1000L + Interlocked.Increment(ref FCount);
        private readonly Socket FListener = NewSocket();
        private long FHelperHandle;
        private Process FHelper;

        public string SettingsFile { get; private set; }

        public MainApplication(string aEventName, string aLogPath, string aLogName, int aLogSize, int aLogTotal, bool aDebug)
        {
            FListener.Bind(Address(FHandle));
            FListener.Listen(8);
            SettingsFile = Path.GetTempFileName();
            new XElement("XMLList", new XElement("Arguments",
                new XElement("CopyDataHandle", FHandle), new XElement("EventName", aEventName),
                new XElement("LogFilePath", aLogPath), new XElement("LogFileName", aLogName),
                new XElement("LogFileSize", aLogSize), new XElement("TotalLogFile", aLogTotal),
                new XElement("Debug", aDebug))).Save(SettingsFile);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TraceMain.exe");
            FHelper = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + SettingsFile + "\"") { UseShellExecute = false });
            if (!FListener.Poll(30000000, SelectMode.SelectRead))
            {
                throw new TimeoutException("TraceMain sent no handshake.");
            }
            using (Socket helper = FListener.Accept())
            {
                long[] head = ReceiveLongs(helper, 3);
                Receive(helper, (int)head[2]);
                FHelperHandle = head[0];
                helper.Send(BitConverter.GetBytes(1L));
            }
        }

        /// <summary>
        /// Sends one command; the text of its ReturnValue, or null when no answer file came.
        /// </summary>
        public string Send(string aCommand, params string[] aArguments)
        {
            string xml = new XElement("Command", new XAttribute("Name", aCommand),
                new XElement("Argumentlist", aArguments.Select(a => new XElement("Argument", a)))).ToString(SaveOptions.DisableFormatting);
            byte[] bytes = Encoding.Unicode.GetBytes(xml);
            long number;
            using (Socket helper = NewSocket())
            {
                helper.Connect(Address(FHelperHandle));
                helper.Send(new long[] { FHandle, (long)TMsgType.ExecuteNonDispatch, bytes.Length }.SelectMany(BitConverter.GetBytes).ToArray());
                helper.Send(bytes);
                number = ReceiveLongs(helper, 1)[0];
            }
            string file = Path.Combine(Path.GetTempPath(), "qso" + number + ".tmp");
            if (number < 0 || !File.Exists(file))
            {
                return null;
            }
            string answer = WebUtility.HtmlDecode(XElement.Load(file).Element("Status").Element("ReturnValue").Value);
            File.Delete(file);
            return answer;
        }

        /// <summary>
        /// Sends WM_DELETE_WINDOW to the helper's top-level window and waits for the helper to end.
        /// </summary>
        public void Close()
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            IntPtr window = (IntPtr)FHelperHandle, root, parent, children;
            int count;
            while (XQueryTree(display, window, out root, out parent, out children, out count) != 0)
            {
                XFree(children);
                if (parent == root)
                {
                    break;
                }
                window = parent;
            }
            // An XClientMessageEvent laid out as the 24 longs of an XEvent.
            long[] message = new long[24];
            message[0] = 33;
            message[4] = (long)window;
            message[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false);
            message[6] = 32;
            message[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
            XSendEvent(display, window, false, IntPtr.Zero, message);
            XCloseDisplay(display);
            if (!FHelper.WaitForExit(10000))
            {
                throw new TimeoutException("TraceMain did not close.");
            }
        }

        public void Dispose()
        {
            FListener.Close();
            if (!FHelper.HasExited)
            {
                FHelper.Kill();
            }
        }

        private static Socket NewSocket()
        {
            return new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified) { ReceiveTimeout = 30000 };
        }

        private static EndPoint Address(long aHandle)
        {
            return new UnixEndPoint("\0copydata-" + aHandle);
        }

        private static byte[] Receive(Socket aSocket, int aSize)
        {
            byte[] buffer = new byte[aSize];
            for (int done = 0, n; done < aSize; done += n)
            {
                n = aSocket.Receive(buffer, done, aSize - done, SocketFlags.None);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return buffer;
        }

        private static long[] ReceiveLongs(Socket aSocket, int aCount)
        {
            byte[] bytes = Receive(aSocket, aCount * 8);
            return Enumerable.Range(0, aCount).Select(i => BitConverter.ToInt64(bytes, i * 8)).ToArray();
        }

        /// <summary>
        /// Reads commands from standard input, one a line, name and arguments tab-separated, and
        /// prints each answer.
        /// </summary>
        public static void Main()
        {
            using (MainApplication app = new MainApplication("TraceMain-" + Process.GetCurrentProcess().Id,
                Path.GetTempPath(), "TraceMain.log", 1024, 3, true))
            {
                for (string line; (line = Console.ReadLine()) != null;)
                {
                    string[] parts = line.Split('\t');
                    Console.WriteLine(app.Send(parts[0], parts.Skip(1).ToArray()) ?? "(no answer)");
                }
                app.Close();
            }
        }

        [DllImport("libX11")]
        private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11")]
        private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11")]
        private static extern int XFree(IntPtr data);
        [DllImport("libX11")]
        private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11")]
        private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] e);
        [DllImport("libX11")]
        private static extern int XCloseDisplay(IntPtr display);
    }
}
