/*
 * Wraps one server reply object so it can be serialized as either a POSResponse or a ReplyMessage
 * element.
 */
using System.Xml.Serialization;
using Freeway.Clients.SoapWebReference;

namespace WelsaLor.TransFlow.Events
{
    public class ServerResponseData
    {
        public ServerResponseData()
        {
        }

        public ServerResponseData(object responseObject)
        {
            ResponseObject = responseObject;
        }

        /// <summary>
        /// XmlSerializer picks the element name from the runtime type of ResponseObject.
        /// Serialization ignores the typed properties below, and each returns null when the object
        /// is the other type.
        /// </summary>
        [XmlElement("POSResponse", Type = typeof(POSResponse))]
        [XmlElement("ReplyMessage", Namespace = "http://freeway.pellaren.com/", Type = typeof(ReplyMessage))]
        public object ResponseObject { get; set; }

        [XmlIgnore]
        public ReplyMessage FreewayReply
        {
            get { return ResponseObject as ReplyMessage; }
            set { ResponseObject = value; }
        }

        [XmlIgnore]
        public POSResponse FCCReply
        {
            get { return ResponseObject as POSResponse; }
            set { ResponseObject = value; }
        }
    }
}
