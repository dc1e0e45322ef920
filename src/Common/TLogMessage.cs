/*
 * Logs text lines to one file with size-based roll-over. TBaseLogMessage holds the static settings
 * and prefixes each text or exception with its category. TLogMessage.Write drops the line unless
 * WriteToLogFile is on; otherwise it prefixes a local timestamp and appends the line to
 * LogFilePath/LogFileName. Before an append that would pass LogFileMaxSize KB, it first shifts
 * older copies up by one. The path settings must be filled in before WriteToLogFile is turned on.
 */
using System;
using System.IO;
using System.Text;

using Quest.Tuning.Common.DebugLog;

namespace Quest.Tuning.Common.Business
{
    public enum LogCategory
    {
        TraceRenderMessage
    }
}

namespace Quest.Tuning.Common.Business.DebugLog
{
    /// <summary>
    /// The log settings and the calls that log; lines are written only while
    /// TLogMessage.WriteToLogFile is on.
    /// </summary>
    public class TBaseLogMessage
    {
        public static string LogFilePath;
        public static string LogFileName;
        /// <summary>
        /// How many files a roll-over keeps: the file itself, then name.1, name.2 and so on.
        /// </summary>
        public static int LogFileTotal;
        /// <summary>
        /// In KB; 0 for no limit.
        /// </summary>
        public static int LogFileMaxSize;

        public static void SendLog(LogCategory aCategory, string aText)
        {
            TLogMessage.Write(aCategory + " " + aText);
        }

        public static void SendException(LogCategory aCategory, Exception aException)
        {
            TLogMessage.Write(aCategory + " " + aException);
        }
    }
}

namespace Quest.Tuning.Common.DebugLog
{
    public class TLogMessage : Quest.Tuning.Common.Business.DebugLog.TBaseLogMessage
    {
        public static bool WriteToLogFile;
        private static readonly object FLock = new object();

        internal static void Write(string aText)
        {
            if (!WriteToLogFile)
            {
                return;
            }
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + aText + Environment.NewLine;
            string file = Path.Combine(LogFilePath, LogFileName);
            // The lock keeps roll-over and append from interleaving between threads of this
            // process.
            lock (FLock)
            {
                FileInfo info = new FileInfo(file);
                // The byte count is in UTF-8, the encoding AppendAllText uses; with LogFileMaxSize
                // 1 the limit is 1024, so a 1000-byte file plus a 100-byte line rolls first.
                if (LogFileMaxSize > 0 && info.Exists && info.Length + Encoding.UTF8.GetByteCount(line) > LogFileMaxSize * 1024L)
                {
                    // With LogFileTotal 3: i=2 deletes file.2 and moves file.1 there; i=1 deletes
                    // file.1 and moves the file there. With LogFileTotal 1 or less the loop is
                    // skipped, and the file is just deleted.
                    for (int i = LogFileTotal - 1; i > 0; i--)
                    {
                        string older = file + "." + i;
                        string newer = i == 1 ? file : file + "." + (i - 1);
                        File.Delete(older);
                        if (File.Exists(newer))
                        {
                            File.Move(newer, older);
                        }
                    }
                    File.Delete(file);
                }
                File.AppendAllText(file, line);
            }
        }
    }
}
