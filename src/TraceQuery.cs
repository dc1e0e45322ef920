/*
 * Gives cursor-style access to one SQL Server trace reader at a time, read from a trace file, a
 * live server trace or a trace table. Each Init method closes any current reader, then opens the
 * new one, returning 0 or, on an exception that is logged, -1. Open resets the row count and reads
 * the first event. Next moves on and counts. The getters read columns of the current event by
 * index. Most members use FReader directly, so they need a successful Init first. Pause, Restart
 * and Stop work only on a live server reader.
 */
using System;
using System.IO;

using Quest.Tuning.Common.Business;
using Quest.Tuning.Common.Business.DebugLog;
using Microsoft.SqlServer.Management.Common;

namespace Quest.Tuning.SQLSvr.TraceReader
{
    // Inside the namespace, so that TraceReader names the trace class and not this namespace.
    using Microsoft.SqlServer.Management.Trace;

    /// <summary>
    /// One trace reader at a time, over a trace file, a live trace on a server or a trace table,
    /// read event by event.
    /// </summary>
    public class TraceQuery
    {
        /// <summary>
        /// Looked up in the program's base directory.
        /// </summary>
        private const string MONITOR_PROFILE = "TraceMonitor.tdf";

        /// <summary>
        /// Null before any Init, after a failed one and after Close.
        /// </summary>
        private TraceReader FReader;
        /// <summary>
        /// Set only by Next, so it stays false until the first read.
        /// </summary>
        private bool FEOF;
        /// <summary>
        /// Counts events read since Open, the first one included.
        /// </summary>
        private int FRowCount;

        /// <summary>
        /// Closes the current reader and opens the one aOpen gives; 0, or -1 with no reader when
        /// it throws.
        /// </summary>
        private int Init(Func<TraceReader> aOpen)
        {
            // Closing first means a failed open leaves FReader null, so EOD then answers true.
            Close();
            try
            {
                FReader = aOpen();
                return 0;
            }
            catch (Exception e)
            {
                TBaseLogMessage.SendException(LogCategory.TraceRenderMessage, e);
                return -1;
            }
        }

        public int InitTraceFileQuery(string aFileName)
        {
            return Init(delegate
            {
                TraceFile reader = new TraceFile();
                reader.InitializeAsReader(aFileName);
                return reader;
            });
        }

        public int InitTraceMonitorQuery(string aServer, string aUser, string aPassword)
        {
            return Init(delegate
            {
                TraceServer reader = new TraceServer();
                reader.InitializeAsReader(new SqlConnectionInfo(aServer, aUser, aPassword),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, MONITOR_PROFILE));
                return reader;
            });
        }

        public int InitTraceTableQuery(string aServer, string aUser, string aPassword, string aTable, string aOwner)
        {
            return Init(delegate
            {
                TraceTable reader = new TraceTable();
                reader.InitializeAsReader(new SqlConnectionInfo(aServer, aUser, aPassword), aTable, aOwner);
                return reader;
            });
        }

        public void Open()
        {
            FRowCount = 0;
            // A two-event trace goes Open (count 1), Next true (2), then Next false, which leaves
            // the count at 2 and sets EOF.
            Next();
        }

        public bool Next()
        {
            FEOF = !FReader.Read();
            if (!FEOF)
            {
                FRowCount++;
            }
            return !FEOF;
        }

        public bool NextResult()
        {
            // FEOF and FRowCount are not touched here; calling Open afterwards reads the new
            // result's first event and restarts the count.
            return FReader.NextResult();
        }

        public bool EOF()
        {
            return FEOF;
        }

        public bool EOD()
        {
            return FReader == null || FReader.IsClosed;
        }

        public bool IsNull(int aIndex)
        {
            return FReader.IsDBNull(aIndex);
        }

        public int GetInteger(int aIndex)
        {
            return FReader.GetInt32(aIndex);
        }

        public long GetLong(int aIndex)
        {
            return FReader.GetInt64(aIndex);
        }

        public float GetFloat(int aIndex)
        {
            return FReader.GetFloat(aIndex);
        }

        public double GetDouble(int aIndex)
        {
            return FReader.GetDouble(aIndex);
        }

        public DateTime GetDateTime(int aIndex)
        {
            return FReader.GetDateTime(aIndex);
        }

        public bool GetBoolean(int aIndex)
        {
            return FReader.GetBoolean(aIndex);
        }

        public string GetString(int aIndex)
        {
            return FReader.GetString(aIndex);
        }

        public string GetText(int aIndex)
        {
            // A null column gives DBNull, which Convert.ToString turns into an empty string.
            return Convert.ToString(FReader.GetValue(aIndex));
        }

        public int GetColumnCount()
        {
            return FReader.FieldCount;
        }

        /// <summary>
        /// Exact, case-sensitive match on the first such column; -1 when none.
        /// </summary>
        public int GetColumnIndex(string aName)
        {
            for (int i = 0; i < FReader.FieldCount; i++)
            {
                if (FReader.GetName(i) == aName)
                {
                    return i;
                }
            }
            return -1;
        }

        public int GetColumnDataType(int aIndex)
        {
            // The TypeCode number, e.g. 3 for a Boolean column.
            return (int)Type.GetTypeCode(FReader.GetFieldType(aIndex));
        }

        public int GetRowCount()
        {
            return FRowCount;
        }

        /// <summary>
        /// The cast throws InvalidCastException for file and table readers.
        /// </summary>
        public void Pause()
        {
            ((TraceServer)FReader).Pause();
        }

        public void Restart()
        {
            ((TraceServer)FReader).Start();
        }

        public void Stop()
        {
            ((TraceServer)FReader).Stop();
        }

        /// <summary>
        /// Does nothing when there is no reader, so each Init can call it unconditionally.
        /// </summary>
        public void Close()
        {
            if (FReader != null)
            {
                FReader.Close();
                FReader = null;
            }
        }
    }
}
