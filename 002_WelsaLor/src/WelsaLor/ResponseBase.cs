/*
 * Response message holding a decision, an error code and a free-text message, each written as its
 * own XML element. A processor code is kept only in memory and is never written to XML.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using WelsaLor.Meta;

namespace WelsaLor
{
    public class ResponseBase : MessageBase
    {
        private string _decision;
        private string _errorCode;
        private string _code;
        private string _message;

        public ResponseBase()
        {
        }

        /// <summary>
        /// Sets three of the four values and leaves ProcessorCode null.
        /// </summary>
        public ResponseBase(string decision, string errorCode, string message)
        {
            _decision = decision;
            _errorCode = errorCode;
            _message = message;
        }

        [FieldName("decision")]
        [XmlElement("decision")]
        public string Decision
        {
            get { return _decision; }
            set { _decision = value; }
        }

        [FieldName("errorCode")]
        [XmlElement("errorCode")]
        public string ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        /// <summary>
        /// Excluded from XML and hidden from property browsers.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public string ProcessorCode
        {
            get { return _code; }
            set { _code = value; }
        }

        [FieldName("message")]
        [XmlElement("message")]
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        public override string ToString()
        {
            // Null parts render as empty text, so a response with only a decision of X gives
            // "D=X,C=,M=".
            return "D=" + Decision + ",C=" + ErrorCode + ",M=" + Message;
        }
    }
}
