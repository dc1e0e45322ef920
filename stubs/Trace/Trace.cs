// Stand-in for SQL Server's trace reader classes (Microsoft.SqlServer.Management.Trace), which are
// not served as a package: only the members TraceQuery calls. A trace here is a text table: a
// header line of tab-separated Name:Type, then one event a line, tab-separated, in the invariant
// culture, an empty cell being null. An empty line ends a result and the next line heads the next
// one. Lines are read as they come, so a growing file works.
using System;
using System.Globalization;
using System.IO;
using System.Text;

using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Trace
{
    public class TraceReader
    {
        private FileStream FStream;
        private readonly MemoryStream FPending = new MemoryStream();
        private string[] FNames = new string[0];
        private Type[] FTypes;
        private object[] FValues;
        private bool FResultEnded;
        // A live trace waits for lines; a file or table closes after its last one.
        protected bool FLive;
        protected bool FPaused;

        public bool IsClosed { get; private set; }

        protected void Open(string aFileName)
        {
            FStream = new FileStream(aFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            ReadHeader();
        }

        /// <summary>
        /// The next whole line, or null when there is none (yet, for a live trace).
        /// </summary>
        private string NextLine()
        {
            for (int c = FStream.ReadByte(); c >= 0; c = FStream.ReadByte())
            {
                if (c == '\n')
                {
                    return TakePending();
                }
                FPending.WriteByte((byte)c);
            }
            if (FLive)
            {
                return null;
            }
            string last = FPending.Length > 0 ? TakePending() : null;
            if (last == null)
            {
                Close();
            }
            return last;
        }

        private string TakePending()
        {
            string line = Encoding.UTF8.GetString(FPending.ToArray()).TrimEnd('\r');
            FPending.SetLength(0);
            return line;
        }

        private bool ReadHeader()
        {
            string header = NextLine();
            if (header == null)
            {
                return false;
            }
            string[] cells = header.Split('\t');
            FNames = new string[cells.Length];
            FTypes = new Type[cells.Length];
            for (int i = 0; i < cells.Length; i++)
            {
                string[] parts = cells[i].Split(':');
                FNames[i] = parts[0];
                FTypes[i] = Type.GetType("System." + parts[1], true);
            }
            FResultEnded = false;
            return true;
        }

        public bool Read()
        {
            if (IsClosed || FPaused || FResultEnded)
            {
                return false;
            }
            string line = NextLine();
            if (line == null)
            {
                return false;
            }
            if (line.Length == 0)
            {
                FResultEnded = true;
                return false;
            }
            string[] cells = line.Split('\t');
            FValues = new object[FNames.Length];
            for (int i = 0; i < FNames.Length; i++)
            {
                FValues[i] = cells[i].Length == 0 ? DBNull.Value : Convert.ChangeType(cells[i], FTypes[i], CultureInfo.InvariantCulture);
            }
            return true;
        }

        public bool NextResult()
        {
            while (Read())
            {
            }
            return FResultEnded && ReadHeader();
        }

        public int FieldCount
        {
            get { return FNames.Length; }
        }

        public string GetName(int i) { return FNames[i]; }
        public Type GetFieldType(int i) { return FTypes[i]; }
        public object GetValue(int i) { return FValues[i]; }
        public bool IsDBNull(int i) { return FValues[i] == DBNull.Value; }
        public int GetInt32(int i) { return (int)FValues[i]; }
        public long GetInt64(int i) { return (long)FValues[i]; }
        public float GetFloat(int i) { return (float)FValues[i]; }
        public double GetDouble(int i) { return (double)FValues[i]; }
        public DateTime GetDateTime(int i) { return (DateTime)FValues[i]; }
        public bool GetBoolean(int i) { return (bool)FValues[i]; }
        public string GetString(int i) { return (string)FValues[i]; }

        public void Close()
        {
            if (FStream != null)
            {
                FStream.Close();
            }
            IsClosed = true;
        }
    }

    public class TraceFile : TraceReader
    {
        public void InitializeAsReader(string fileName)
        {
            Open(fileName);
        }
    }

    /// <summary>
    /// A trace table is the file &lt;owner&gt;.&lt;table&gt;.txt in the folder the connection's
    /// ServerName names.
    /// </summary>
    public class TraceTable : TraceReader
    {
        public void InitializeAsReader(SqlConnectionInfo connectionInfo, string tableName, string tableOwner)
        {
            Open(Path.Combine(connectionInfo.ServerName, tableOwner + "." + tableName + ".txt"));
        }
    }

    /// <summary>
    /// A live trace is the file trace.txt in the folder the connection's ServerName names; the
    /// profile file must exist.
    /// </summary>
    public class TraceServer : TraceReader
    {
        public void InitializeAsReader(SqlConnectionInfo connectionInfo, string profileFileName)
        {
            if (!File.Exists(profileFileName))
            {
                throw new FileNotFoundException("No trace profile.", profileFileName);
            }
            FLive = true;
            Open(Path.Combine(connectionInfo.ServerName, "trace.txt"));
        }

        public void Pause() { FPaused = true; }
        public void Start() { FPaused = false; }
        public void Stop() { Close(); }
    }
}
