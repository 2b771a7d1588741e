/*
 * Deserializes a POS request from an XML string and runs it through an InputBase built from the
 * HTTP context. The response is serialized and returned, and a string that fails to deserialize
 * yields an empty string.
 */
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    public class XmlMessage
    {
        private InputBase _ib;
        internal XmlMessage(HttpRequestContext context)
        {
            _ib = new InputBase(context);
        }

        internal string DoIt(object request)
        {
            return RunRequest((string)request);
        }

        private string RunRequest(string request)
        {
            POSRequest req = Serialize.TryDeserialize<POSRequest>(request, false);
            if (req == null)
            {
                return "";
            }
            return Serialize.SerializeForTransportOrStorage(_ib.RunRequest(req));
        }
    }
}
