using System;
using System.Globalization;
using System.Security;
using System.Text;

namespace PellaRen.Common.Logging.XmlEntry
{
    /// <summary>
    /// Builds one log entry as an XML element: the tag carries the level and time as attributes,
    /// and each logged message is placed inside it as given.
    /// </summary>
    public class XmlLogEntry
    {
        private readonly StringBuilder _builder = new StringBuilder();
        private readonly string _tag;

        public XmlLogEntry(string level, DateTime time, string tag)
        {
            _tag = tag;
            _builder.Append('<').Append(tag)
                .Append(" level=\"").Append(SecurityElement.Escape(level ?? string.Empty)).Append('"')
                .Append(" time=\"").Append(time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append("\">");
        }

        public void LogMessage(string message)
        {
            _builder.Append(message);
        }

        public string EndMessage()
        {
            return _builder.Append("</").Append(_tag).Append('>').ToString();
        }
    }
}
