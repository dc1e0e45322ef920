using System.Net;
using System.Xml;

namespace Quest.Tuning.Common
{
    /// <summary>
    /// Small helpers for walking the settings and command XML with a forward-only reader.
    /// </summary>
    public static class TXMLOperator
    {
        /// <summary>
        /// Reads on to the next element of that name; false when the document has none.
        /// </summary>
        public static bool gotoNode(XmlReader aReader, string aNodeName)
        {
            while (aReader.Read())
            {
                if (aReader.NodeType == XmlNodeType.Element && aReader.Name == aNodeName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the text of the element the reader is on, or null when it has none. The reader
        /// is left on that element's text or end tag, never on a following element.
        /// </summary>
        public static string readNodeValue(XmlReader aReader)
        {
            string value = null;
            if (aReader.IsEmptyElement)
            {
                return value;
            }
            while (aReader.Read() && (aReader.NodeType == XmlNodeType.Text || aReader.NodeType == XmlNodeType.CDATA
                || aReader.NodeType == XmlNodeType.Whitespace || aReader.NodeType == XmlNodeType.SignificantWhitespace))
            {
                value += aReader.Value;
            }
            return value;
        }

        public static string HtmlEncode(string aText)
        {
            return WebUtility.HtmlEncode(aText);
        }
    }
}
