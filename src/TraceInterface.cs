/*
 * Acts as the reply side of a copy-data message link for trace queries. DoHandShake reads a
 * one-time XML argument file holding logging settings, the peer's window handle and an event name.
 * It then creates the named event and points a TCopyData link at the peer, with ExecuteNonDispatch
 * as the handler for incoming messages. Each incoming XML command is parsed by
 * TraceQueryXMLCommand and run against the one shared FQuery, and the result is written to a temp
 * file whose numeric id is the handler's return value. Destroy drops the link and closes the event
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;

using Quest.Tuning.Common;
using Quest.Tuning.Common.Business;
using Quest.Tuning.Common.Business.DebugLog;
using Quest.Tuning.SQLSvr.TraceReader;
using Quest.Tuning.Common.DebugLog;

namespace Quest.Tuning.SQLSvr.TraceMain
{
    static class TraceInterface
    {
        private static string NO_ERROR = "0";

        #region Fields
        #region Handle Handshake pattern

        /// <summary>
        /// Name of the event created in DoHandShake; it comes from the EventName element and stays
        /// empty if the argument file has none.
        /// </summary>
        private static string FReadyName = string.Empty;
        private static IntPtr ReadyHandle = IntPtr.Zero;
        /// <summary>
        /// Window handle of the other end of the link, read from the CopyDataHandle element;
        /// DoHandShake makes it the TargetHandle of FCopyData.
        /// </summary>
        private static IntPtr FUIACopyDataHandle = IntPtr.Zero;
        #endregion

        /// <summary>
        /// Created by DoHandShake and set back to null by Destroy; while it is set, it routes
        /// incoming messages to ExecuteNonDispatch.
        /// </summary>
        private static TCopyData FCopyData = null;
        /// <summary>
        /// One query object serves every command for the life of the process, so each command acts
        /// on whatever state earlier commands left in it.
        /// </summary>
        private static TraceQuery FQuery = new TraceQuery();
        #endregion

        #region ParseArgument
        /// <summary>
        /// Reads settings from the XML file at aXmlFilename and then deletes that file. Reading
        /// starts at the Arguments node and runs to the end of the document, so a known element
        /// anywhere after that node is taken, and a later duplicate overwrites an earlier one.
        /// Elements that are left out keep the defaults above.
        /// </summary>
        private static void ParseArgument(string aXmlFilename)
        {
            string logPath = string.Empty;
            string logFilename = string.Empty;
            int logTotal = 0;
            int logMaxSize = 0;
            bool bDebug = false;

            using (XmlReader xmlReader = XmlReader.Create(aXmlFilename))
            {
                // If no Arguments node is found, nothing is read, logging is left as it was and
                // the file is not deleted.
                if (TXMLOperator.gotoNode(xmlReader, "Arguments"))
                {
                    try
                    {
                        while (xmlReader.Read())
                        {
                            if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "CopyDataHandle")
                            {
                                // The handle is parsed as a decimal number and long.Parse throws
                                // on anything else; the finally block still deletes the file
                                // before the exception reaches DoHandShake.
                                FUIACopyDataHandle = (IntPtr)long.Parse(TXMLOperator.readNodeValue(xmlReader));
                            }
                            else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "EventName")
                            {
                                FReadyName = TXMLOperator.readNodeValue(xmlReader);
                            }
                            else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "SMO")
                            {
                            }
                            else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "LogFilePath")
                            {
                                logPath = TXMLOperator.readNodeValue(xmlReader);
                            }
                            else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "LogFileName")
                            {
                                logFilename = TXMLOperator.readNodeValue(xmlReader);
                            }
                            else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "LogFileSize")
                            {
                                logMaxSize = Convert.ToInt32(TXMLOperator.readNodeValue(xmlReader));
                            }
                            else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "TotalLogFile")
                            {
                                logTotal = Convert.ToInt32(TXMLOperator.readNodeValue(xmlReader));
                            }
                            else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Debug")
                            {
                                bDebug = Convert.ToBoolean(TXMLOperator.readNodeValue(xmlReader));
                            }
                        }
                        // Logging is applied only after the whole document has been read, so the
                        // order of the log elements in the file does not matter.
                        SetLogging(logPath, logFilename, logTotal, logMaxSize, bDebug);
                    }
                    finally
                    {
                        // Closing the reader first releases its open stream on the file, so the
                        // delete that follows is not blocked by it.
                        xmlReader.Close();
                        // The argument file is deleted even when parsing throws, so it is read at
                        // most once.
                        File.Delete(aXmlFilename);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Copies the parsed values into static settings of the logging classes, so they apply to
        /// all later logging in the process; bolDebug switches writing to the log file on or off.
        /// </summary>
        private static void SetLogging(string LogPath, string LogFile, int FileTotal, int FileMaxSize, bool bolDebug)
        {
            TBaseLogMessage.LogFilePath = LogPath;
            TBaseLogMessage.LogFileName = LogFile;
            TBaseLogMessage.LogFileTotal = FileTotal;
            TBaseLogMessage.LogFileMaxSize = FileMaxSize;
            TLogMessage.WriteToLogFile = bolDebug;
        }

		#region ExecuteNonDispatch

        /// <summary>
        /// Returns a fresh temp file path with the file itself removed. Path.GetTempFileName
        /// creates an empty file, and it is deleted here so only the name is kept. A failure goes to
        /// the caller, which answers -1.
        /// </summary>
        private static string GetTempFileName()
        {
            string tmpFilename = string.Empty;
            do
            {
                try
                {
                    tmpFilename = Path.GetTempFileName();
                    if (File.Exists(tmpFilename))
                    {
                        File.Delete(tmpFilename);
                    }
                }
                catch
                {
                    tmpFilename = string.Empty;
                    // Path.GetTempFileName returns a non-empty path, so the loop ends after one
                    // pass; on failure, the rethrow leaves the loop.
                    throw;
                }
            } while (string.IsNullOrEmpty(tmpFilename));
            return tmpFilename;
        }

        /// <summary>
        /// Handles one incoming XML command. It logs the command, parses it, runs it on FQuery and
        /// writes the result into a reply file in the temp folder, returning the reply's id, or -1
        /// when no id can be derived. Open, Pause, Restart, Stop, Close and unknown commands reply
        /// with an empty ReturnValue. A missing argument or a non-numeric index throws out of this
        /// method before any file is written.
        /// </summary>
        private static int ExecuteNonDispatch(string aXml)
        {
            TBaseLogMessage.SendLog(LogCategory.TraceRenderMessage, aXml);
            string res = string.Empty;
            TraceQueryXMLCommand cmd = new TraceQueryXMLCommand(aXml);

            switch (cmd.Command)
            {
                case TTraceQueryCommand.InitTraceFileQuery:
                    // Arguments are taken by position from ArgList: one here, three for the
                    // monitor query and five for the table query.
                    res = FQuery.InitTraceFileQuery(cmd.ArgList[0]).ToString();
                    break;
                case TTraceQueryCommand.InitTraceMonitorQuery:
                    res = FQuery.InitTraceMonitorQuery(cmd.ArgList[0], cmd.ArgList[1], cmd.ArgList[2]).ToString();
                    break;
                case TTraceQueryCommand.InitTraceTableQuery:
                    res = FQuery.InitTraceTableQuery(cmd.ArgList[0], cmd.ArgList[1], cmd.ArgList[2], 
                        cmd.ArgList[3], cmd.ArgList[4]).ToString();
                    break;
                case TTraceQueryCommand.IsNull:
                    res = FQuery.IsNull(Convert.ToInt32(cmd.ArgList[0])).ToString();
                    break;
                case TTraceQueryCommand.Next:
                    res = FQuery.Next().ToString();
                    break;
                case TTraceQueryCommand.NextResult:
                    res = FQuery.NextResult().ToString();
                    break;
                case TTraceQueryCommand.Open:
                    FQuery.Open();
                    break;
                case TTraceQueryCommand.Pause:
                    FQuery.Pause();
                    break;
                case TTraceQueryCommand.Restart:
                    FQuery.Restart();
                    break;
                case TTraceQueryCommand.Stop:
                    FQuery.Stop();
                    break;
                case TTraceQueryCommand.EOD:
                    res = FQuery.EOD().ToString();
                    break;
                case TTraceQueryCommand.EOF:
                    res = FQuery.EOF().ToString();
                    break;
                case TTraceQueryCommand.GetInteger:
                    res = FQuery.GetInteger(Convert.ToInt32(cmd.ArgList[0])).ToString();
                    break;
                case TTraceQueryCommand.GetLong:
                    res = FQuery.GetLong(Convert.ToInt32(cmd.ArgList[0])).ToString();
                    break;
                case TTraceQueryCommand.GetDouble:
                    // Numbers and dates are turned into text with the current culture, so decimal
                    // separators and date formats depend on the machine's settings.
                    res = FQuery.GetDouble(Convert.ToInt32(cmd.ArgList[0])).ToString();
                    break;
                case TTraceQueryCommand.GetDateTime:
                    res = FQuery.GetDateTime(Convert.ToInt32(cmd.ArgList[0])).ToString();
                    break;
                case TTraceQueryCommand.GetFloat:
                    res = FQuery.GetFloat(Convert.ToInt32(cmd.ArgList[0])).ToString();
                    break;
                case TTraceQueryCommand.GetBoolean:
                    res = FQuery.GetBoolean(Convert.ToInt32(cmd.ArgList[0])).ToString();
                    break;
                case TTraceQueryCommand.GetColumnCount:
                    res = FQuery.GetColumnCount().ToString();
                    break;
                case TTraceQueryCommand.GetColumnDataType:
                    res = FQuery.GetColumnDataType(Convert.ToInt32(cmd.ArgList[0])).ToString();
                    break;
                case TTraceQueryCommand.GetRowCount:
                    res = FQuery.GetRowCount().ToString();
                    break;
                case TTraceQueryCommand.GetColumnIndex:
                    res = FQuery.GetColumnIndex(cmd.ArgList[0]).ToString();
                    break;
                case TTraceQueryCommand.GetString:
                    res = FQuery.GetString(Convert.ToInt32(cmd.ArgList[0]));
                    break;
                case TTraceQueryCommand.GetText:
                    res = FQuery.GetText(Convert.ToInt32(cmd.ArgList[0]));
                    break;
                case TTraceQueryCommand.Close:
                    FQuery.Close();
                    break;
            }

            // The reply id is taken from the temp file name. Path.GetTempFileName gives names such
            // as tmp1A2B.tmp; the first three characters and the extension are removed, leaving
            // 1A2B, which parses as hex to 6699.
            string tmpFilename = GetTempFileName();
            string fname = Path.GetFileName(tmpFilename).Remove(0, 3);
            int pos = fname.LastIndexOf('.');
            if (pos > -1) { fname = fname.Remove(pos); }
            int tmpInt = -1;
            if (int.TryParse(fname, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out tmpInt))
            {
                // The reply is written under a different name, built from qso, the decimal id and
                // .tmp (qso6699.tmp in the example), so the returned id alone locates it. The
                // value is HTML-encoded inside CDATA.
                File.WriteAllText(Path.GetTempPath() + "qso" + tmpInt.ToString() + ".tmp",
                    string.Format("<XMLList><Status><ReturnValue><![CDATA[{0}]]></ReturnValue></Status></XMLList>", TXMLOperator.HtmlEncode(res)));
                return tmpInt;
            }
            else
            {
                // The stripped name was not hex, so no reply file is written.
                return -1;
            }
        }
		#endregion

        #region DoHandShake
        /// <summary>
        /// Sets up the link from the argument file named by aXmlArgument and sends a first
        /// ExecuteNonDispatch message with a placeholder body to the peer; the result of the send
        /// is returned. Any failure is logged and gives -1, which TraceMain_Load treats as fatal,
        /// as it does 0.
        /// </summary>
        public static int DoHandShake(System.Windows.Forms.Control aParent, string aXmlArgument)
        {
            try
            {
                // Parsing must come first because it fills FReadyName and FUIACopyDataHandle,
                // which are used below, and configures logging.
                ParseArgument(aXmlArgument);
                // The arguments follow the Win32 CreateEvent order: no security attributes,
                // auto-reset, initially not signaled, named by FReadyName. The handle is kept for
                // Destroy.
                ReadyHandle = TWin32API.CreateEvent(
                        IntPtr.Zero, false, false, FReadyName);
                TXmlMessage msg = new TXmlMessage(TMsgType.ExecuteNonDispatch, "<Dummy/>");
                FCopyData = new TCopyData(new TWinCopyDataControl());
                //This is very important, without setting the parent handle
                FCopyData.Parent = aParent;
                // From here on, each XML message that arrives on the link runs ExecuteNonDispatch.
                FCopyData.OnExecuteNonDispatch = new ExecuteNonDispatchEventHandler(ExecuteNonDispatch);
                FCopyData.TargetHandle = FUIACopyDataHandle;
                FCopyData.HandshakeStatus = TInitialHandshake.None;
                return FCopyData.SendXml(msg);
            }
            catch (Exception e)
            {
                TBaseLogMessage.SendException(LogCategory.TraceRenderMessage, e);
                return -1;
            }
        }
        #endregion

        /// <summary>
        /// Destroy object
        /// </summary>
        public static void Destroy()
        {
            FCopyData = null;
            // The handle is closed only if CreateEvent returned one; the form's FormClosing
            // handler calls this method.
            if (ReadyHandle != IntPtr.Zero)
            {
                TWin32API.CloseHandle(ReadyHandle);
            }
        }
    }

}
