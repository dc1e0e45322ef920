/*
 * Turns one XML request into a command. The Name and ReturnType attributes of a Command element
 * become enum values, and the text of each Argument element becomes a string argument in document
 * order. The constructor sets defaults and parses at once, and the results are exposed through
 * Command, ArgList and ReturnType. Names are matched exactly and case-sensitively, and an
 * unrecognised command name gives None. TraceInterface.ExecuteNonDispatch builds one of these
 * objects per message, dispatches on Command and reads arguments by position.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Quest.Tuning.Common;

namespace Quest.Tuning.SQLSvr.TraceMain
{
    /// <summary>
    /// Commands the dispatcher understands; None marks an unknown or missing command name and
    /// matches no dispatch case.
    /// </summary>
    public enum TTraceQueryCommand
    {
        None,
        InitTraceFileQuery,
        InitTraceMonitorQuery,
        InitTraceTableQuery,
        Open,
        Close,
        Next,
        NextResult,
        EOD,
        EOF,
        IsNull,
        GetInteger,
        GetLong,
        GetFloat,
        GetDouble,
        GetDateTime,
        GetString,
        GetText,
        GetBoolean,
        GetColumnIndex,
        GetColumnDataType,
        GetColumnCount,
        GetRowCount,
        Pause,
        Restart,
        Stop
    }

    /// <summary>
    /// Parsed from the ReturnType attribute but not used by the dispatcher, which picks the result
    /// type by command. atText is never given: "Text" has no case and falls back
    /// to atString.
    /// </summary>
    public enum TTraceQueryReturnType
    {
        atString,
        atInteger,
        atLong,
        atDouble,
        atFloat,
        atText,
        atBoolean,
        atDateTime
    }

    public class TraceQueryXMLCommand
    {
        #region Private Constant
        /// <summary>
        /// Element and attribute names matched against the request XML by exact, case-sensitive
        /// comparison.
        /// </summary>
        private const string XML_NODE_TAG_COMMAND = "Command";
        private const string XML_NODE_TAG_ARGUMENTLIST = "Argumentlist";
        private const string XML_NODE_TAG_ARGUMENT = "Argument";
        private const string XML_NODE_ATTR_NAME = "Name";
        private const string XML_NODE_ATTR_RETURNTYPE = "ReturnType";

        /// <summary>
        /// Text values of the Name attribute, which ParseCommand maps to TTraceQueryCommand
        /// members.
        /// </summary>
        private const string COMMAND_InitTraceFileQuery = "InitTraceFileQuery";
        private const string COMMAND_InitTraceMonitorQuery = "InitTraceMonitorQuery";
        private const string COMMAND_InitTraceTableQuery = "InitTraceTableQuery";

        private const string COMMAND_Open = "Open";
        private const string COMMAND_Close = "Close";
        private const string COMMAND_Next = "Next";
        private const string COMMAND_NextResult = "NextResult";
        private const string COMMAND_EOD = "EOD";
        private const string COMMAND_EOF = "EOF";

        private const string COMMAND_IsNull = "IsNull";

        private const string COMMAND_GetInteger = "GetInteger";
        private const string COMMAND_GetLong = "GetLong";
        private const string COMMAND_GetFloat = "GetFloat";
        private const string COMMAND_GetDouble = "GetDouble";
        private const string COMMAND_GetDateTime = "GetDateTime";

        private const string COMMAND_GetText = "GetText";
        private const string COMMAND_GetColumnValue = "GetColumnValue";

        private const string COMMAND_GetColumnDataType = "GetColumnDataType";
        private const string COMMAND_GetColumnCount = "GetColumnCount";
        private const string COMMAND_GetColumnIndex = "GetColumnIndex";
        private const string COMMAND_GetRowCount = "GetRowCount";

        private const string COMMAND_Pause = "Pause";
        private const string COMMAND_Restart = "Restart";
        private const string COMMAND_Stop = "Stop";

        private const string COMMAND_GetString = "GetString";
        private const string COMMAND_GetBoolean = "GetBoolean";

        /// <summary>
        /// Text values of the ReturnType attribute, which ParseReturnType maps to
        /// TTraceQueryReturnType members.
        /// </summary>
        private const string RETURNTYPE_String = "String";
        private const string RETURNTYPE_Integer = "Integer";
        private const string RETURNTYPE_Long = "Long";
        private const string RETURNTYPE_Double = "Double";
        private const string RETURNTYPE_Float = "Float";
        private const string RETURNTYPE_Text = "Text";
        private const string RETURNTYPE_Boolean = "Boolean";
        private const string RETURNTYPE_DateTime = "DateTime";
        #endregion

        #region Private Method
        /// <summary>
        /// Walks every node of strXML once. A Command element supplies the command and return type
        /// from its attributes, and each Argument element appends its text to FArgList wherever it
        /// sits, since no enclosing element is checked. If several Command elements appear, the
        /// last one's attributes win. For a request whose Command element has Name="GetInteger" and
        /// one Argument holding 3, Command becomes GetInteger and ArgList becomes ["3"].
        /// </summary>
        private void LoadCommandFromXML(string strXML)
        {
            using (StringReader sr = new StringReader(strXML))
            {
                using (XmlReader xmlReader = XmlReader.Create(sr))
                {
                    do
                    {
                        // MoveToContent skips the declaration, comments and whitespace, so on the
                        // first pass the reader sits on the root element before it is examined.
                        xmlReader.MoveToContent();
                        if (xmlReader.NodeType == XmlNodeType.Element)
                        {
                            if (xmlReader.Name == XML_NODE_TAG_COMMAND)
                            {
                                // Attributes other than Name and ReturnType are ignored; a Command
                                // element without a Name leaves the command as None.
                                while (xmlReader.MoveToNextAttribute())
                                {
                                    if (xmlReader.Name == XML_NODE_ATTR_NAME)
                                    {
                                        FXMLCommand = ParseCommand(xmlReader.Value);
                                    }
                                    else if (xmlReader.Name == XML_NODE_ATTR_RETURNTYPE)
                                    {
                                        FReturnType = ParseReturnType(xmlReader.Value);
                                    }
                                }
                            }
                            else if (xmlReader.Name == XML_NODE_TAG_ARGUMENT)
                            {
                                // Arguments are kept as raw strings; the dispatcher converts them
                                // itself, for example with Convert.ToInt32 for column indexes.
                                FArgList.Add(TXMLOperator.readNodeValue(xmlReader));
                            }
                        }
                    } while (xmlReader.Read());
                }
            }
        }
        #endregion
        #region Fields
        private TTraceQueryCommand FXMLCommand;
        private TTraceQueryReturnType FReturnType;
        /// <summary>
        /// Arguments in document order; index 0 is the first Argument element.
        /// </summary>
        private List<string> FArgList;
        #endregion

        /// <summary>
        /// Defaults are set before parsing, so a request with no Command element still gives None,
        /// atString and an empty argument list. Malformed XML makes XmlReader throw from here.
        /// </summary>
        public TraceQueryXMLCommand(string strXML)
        {
            FXMLCommand = TTraceQueryCommand.None;
            FReturnType = TTraceQueryReturnType.atString;
            FArgList = new List<string>();

            LoadCommandFromXML(strXML);
        }

        public TTraceQueryCommand Command
        {
            get { return FXMLCommand; }
        }

        /// <summary>
        /// The list itself is returned, not a copy, so changes made by a caller show in this
        /// object.
        /// </summary>
        public List<string> ArgList
        {
            get { return FArgList; }
        }

        public TTraceQueryReturnType ReturnType
        {
            get { return FReturnType; }
        }

        /// <summary>
        /// Maps a command name to its enum member with a case-sensitive switch; any other text,
        /// including null or a different letter case such as "open", gives None.
        /// </summary>
        public static TTraceQueryCommand ParseCommand(string strCommand)
        {
            switch (strCommand)
            {
                case COMMAND_Close:
                    return TTraceQueryCommand.Close;
                case COMMAND_EOD:
                    return TTraceQueryCommand.EOD;
                case COMMAND_EOF:
                    return TTraceQueryCommand.EOF;
                case COMMAND_GetColumnCount:
                    return TTraceQueryCommand.GetColumnCount;
                case COMMAND_GetColumnDataType:
                    return TTraceQueryCommand.GetColumnDataType;
                case COMMAND_GetColumnIndex:
                    return TTraceQueryCommand.GetColumnIndex;
                case COMMAND_GetDateTime:
                    return TTraceQueryCommand.GetDateTime;
                case COMMAND_GetDouble:
                    return TTraceQueryCommand.GetDouble;
                case COMMAND_GetFloat:
                    return TTraceQueryCommand.GetFloat;
                case COMMAND_GetInteger:
                    return TTraceQueryCommand.GetInteger;
                case COMMAND_GetLong:
                    return TTraceQueryCommand.GetLong;
                case COMMAND_GetRowCount:
                    return TTraceQueryCommand.GetRowCount;
                case COMMAND_GetText:
                    return TTraceQueryCommand.GetText;
                case COMMAND_InitTraceFileQuery:
                    return TTraceQueryCommand.InitTraceFileQuery;
                case COMMAND_InitTraceMonitorQuery:
                    return TTraceQueryCommand.InitTraceMonitorQuery;
                case COMMAND_InitTraceTableQuery:
                    return TTraceQueryCommand.InitTraceTableQuery;
                case COMMAND_IsNull:
                    return TTraceQueryCommand.IsNull;
                case COMMAND_Next:
                    return TTraceQueryCommand.Next;
                case COMMAND_NextResult:
                    return TTraceQueryCommand.NextResult;
                case COMMAND_Open:
                    return TTraceQueryCommand.Open;
                case COMMAND_Pause:
                    return TTraceQueryCommand.Pause;
                case COMMAND_Restart:
                    return TTraceQueryCommand.Restart;
                case COMMAND_Stop:
                    return TTraceQueryCommand.Stop;
                case COMMAND_GetString:
                    return TTraceQueryCommand.GetString;
                case COMMAND_GetBoolean:
                    return TTraceQueryCommand.GetBoolean;
                default:
                    return TTraceQueryCommand.None;
            }
        }

        /// <summary>
        /// Maps a ReturnType value to its enum member; String, unknown values and null give
        /// atString.
        /// </summary>
        public static TTraceQueryReturnType ParseReturnType(string strReturnType)
        {
            switch (strReturnType)
            {
                case RETURNTYPE_Boolean:
                    return TTraceQueryReturnType.atBoolean;
                case RETURNTYPE_DateTime:
                    return TTraceQueryReturnType.atDateTime;
                case RETURNTYPE_Double:
                    return TTraceQueryReturnType.atDouble;
                case RETURNTYPE_Float:
                    return TTraceQueryReturnType.atFloat;
                case RETURNTYPE_Integer:
                    return TTraceQueryReturnType.atInteger;
                case RETURNTYPE_Long:
                    return TTraceQueryReturnType.atLong;
                default:
                    return TTraceQueryReturnType.atString;
            }
        }
    }
}
