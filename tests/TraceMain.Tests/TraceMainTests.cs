/*
 * Tests TraceMain end to end. Each test starts it as a separate process through MainApplication,
 * sends commands and compares the text answers. xUnit builds a new instance for each test, so each
 * gets its own temp folder, which Dispose deletes with everything in it. Trace data is written in
 * the tab-separated text format, with '|' standing for a tab to keep the strings readable.
 */
using System;
using System.IO;

using MainApp;
using Xunit;

namespace Quest.Tuning.SQLSvr.TraceMain.Tests
{
    /// <summary>
    /// Each test starts TraceMain through the main-application stand-in, as the main application
    /// does, on files it writes into a folder of its own.
    /// </summary>
    public class TraceMainTests : IDisposable
    {
        private readonly string FFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(FFolder, true);
        }

        private MainApplication Start(string aEventName = "TraceMainTest", bool aDebug = false)
        {
            // Log limit 1 KB and two files kept, small enough for a short test to trigger
            // roll-over.
            return new MainApplication(aEventName, FFolder, "TraceMain.log", 1, 2, aDebug);
        }

        private string Write(string aName, string aText)
        {
            string file = Path.Combine(FFolder, aName);
            // Appending lets a test grow a live trace file after the reader is open.
            File.AppendAllText(file, aText.Replace("|", "\t"));
            return file;
        }

        [Fact]
        public void StartsWithHandshakeAndReleasesTheReadyEventOnClose()
        {
            // A unique name keeps concurrent runs apart; the test expects the named event to show
            // up as a POSIX named semaphore under /dev/shm.
            string eventName = "TraceMainTest-" + Guid.NewGuid().ToString("N");
            using (MainApplication app = Start(eventName))
            {
                // The helper is expected to delete its settings file once started.
                Assert.False(File.Exists(app.SettingsFile));
                Assert.True(File.Exists("/dev/shm/sem." + eventName));
                // No query is open yet, so there is no reader.
                Assert.Equal("True", app.Send("EOD"));
                app.Close();
                Assert.False(File.Exists("/dev/shm/sem." + eventName));
            }
            // Debug is off: nothing is logged.
            Assert.False(File.Exists(Path.Combine(FFolder, "TraceMain.log")));
        }

        [Fact]
        public void ReadsATraceFile()
        {
            // Two results: seven typed columns with two events, the second's Count cell empty and
            // so null, then an empty line and a one-column result with one event.
            string file = Write("trace.trc",
                "Name:String|Count:Int32|Reads:Int64|Ratio:Single|Cpu:Double|Start:DateTime|Ok:Boolean\n" +
                "a|1|10000000000|1.5|2.25|2026-12-13T10:00:00|True\n" +
                "b||7|0|0|2026-12-13T10:00:01|False\n\nId:Int32\n7\n");
            using (MainApplication app = Start())
            {
                Assert.Equal("0", app.Send("InitTraceFileQuery", file));
                Assert.Equal("7", app.Send("GetColumnCount"));
                Assert.Equal("4", app.Send("GetColumnIndex", "Cpu"));
                Assert.Equal("-1", app.Send("GetColumnIndex", "Missing"));
                // Column 6 is Ok, a Boolean.
                Assert.Equal(((int)TypeCode.Boolean).ToString(), app.Send("GetColumnDataType", "6"));
                // Open returns nothing, so its answer is empty.
                Assert.Equal("", app.Send("Open"));
                Assert.Equal("False", app.Send("EOF"));
                Assert.Equal("a", app.Send("GetString", "0"));
                Assert.Equal("1", app.Send("GetInteger", "1"));
                Assert.Equal("10000000000", app.Send("GetLong", "2"));
                Assert.Equal(1.5f.ToString(), app.Send("GetFloat", "3"));
                Assert.Equal(2.25.ToString(), app.Send("GetDouble", "4"));
                Assert.Equal(2.25.ToString(), app.Send("GetText", "4"));
                Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0).ToString(), app.Send("GetDateTime", "5"));
                Assert.Equal("True", app.Send("GetBoolean", "6"));
                Assert.Equal("False", app.Send("IsNull", "1"));
                Assert.Equal("True", app.Send("Next"));
                Assert.Equal("True", app.Send("IsNull", "1"));
                Assert.Equal("", app.Send("GetText", "1"));
                // One event from Open plus one from Next.
                Assert.Equal("2", app.Send("GetRowCount"));
                Assert.Equal("False", app.Send("Next"));
                Assert.Equal("True", app.Send("EOF"));
                // The first result has ended but the file still has lines, so the reader is open.
                Assert.Equal("False", app.Send("EOD"));
                // Moves past the empty line to the second header.
                Assert.Equal("True", app.Send("NextResult"));
                app.Send("Open");
                Assert.Equal("7", app.Send("GetInteger", "0"));
                Assert.Equal("1", app.Send("GetRowCount"));
                Assert.Equal("False", app.Send("Next"));
                // After the file's last line the reader closes itself, so there is no further
                // result.
                Assert.Equal("True", app.Send("EOD"));
                Assert.Equal("False", app.Send("NextResult"));
            }
        }

        [Fact]
        public void MonitorsALiveTrace()
        {
            // Only a header at first, so Open finds no event and EOF is true while the live reader
            // waits.
            Write("trace.txt", "TextData:String|SPID:Int32\n");
            using (MainApplication app = Start())
            {
                Assert.Equal("0", app.Send("InitTraceMonitorQuery", FFolder, "sa", "secret"));
                app.Send("Open");
                Assert.Equal("True", app.Send("EOF"));
                Write("trace.txt", "select 1|51\n");
                Assert.Equal("True", app.Send("Next"));
                Assert.Equal("51", app.Send("GetInteger", "1"));
                app.Send("Pause");
                Write("trace.txt", "select 2|52\n");
                // While paused, Next is false even though a line is waiting; after Restart that
                // line is read.
                Assert.Equal("False", app.Send("Next"));
                app.Send("Restart");
                Assert.Equal("True", app.Send("Next"));
                Assert.Equal("select 2", app.Send("GetString", "0"));
                Assert.Equal("False", app.Send("EOD"));
                app.Send("Stop");
                Assert.Equal("True", app.Send("EOD"));
            }
        }

        [Fact]
        public void ReadsATraceTable()
        {
            Write("dbo.Trace1.txt", "TextData:String\nselect 1\n");
            using (MainApplication app = Start())
            {
                // The folder passed as server name holds the table as dbo.Trace1.txt.
                Assert.Equal("0", app.Send("InitTraceTableQuery", FFolder, "sa", "secret", "Trace1", "dbo"));
                app.Send("Open");
                Assert.Equal("select 1", app.Send("GetString", "0"));
                Assert.Equal("1", app.Send("GetRowCount"));
            }
        }

        [Fact]
        public void DebugLogRollsOverAtItsSize()
        {
            string log = Path.Combine(FFolder, "TraceMain.log");
            using (MainApplication app = Start(aDebug: true))
            {
                // Twenty logged commands of over 100 chars each are far more than 1 KB, so the log
                // rolls over several times.
                for (int i = 0; i < 20; i++)
                {
                    app.Send("EOF", new string('x', 100));
                }
            }
            Assert.Contains("TraceRenderMessage <Command Name=\"EOF\">", File.ReadAllText(log));
            Assert.InRange(new FileInfo(log).Length, 1, 1024);
            // A file rolls only when the next line would not fit, so the kept copy is well filled;
            // with two files there is never a .2.
            Assert.InRange(new FileInfo(log + ".1").Length, 512, 1024);
            Assert.False(File.Exists(log + ".2"));
        }

        [Fact]
        public void FailedCommandsLeaveTheHelperAnswering()
        {
            using (MainApplication app = Start())
            {
                // The open throws, is logged and answered with -1, leaving no reader.
                Assert.Equal("-1", app.Send("InitTraceFileQuery", Path.Combine(FFolder, "missing.trc")));
                Assert.Equal("True", app.Send("EOD"));
                // Send gives null when no answer file comes back.
                Assert.Null(app.Send("GetInteger"));
                // Next never ran, so EOF keeps its initial false.
                Assert.Equal("False", app.Send("EOF"));
            }
        }
    }
}
