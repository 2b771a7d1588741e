/*
 * Holds a raw message, the name of its encoding and a hashtable of transport fields.
 */
using System.Collections;

namespace OperaServiceLibrary.VSCA
{
    class DynamicPoiTransportData
    {
        public object RawMessage;

        public string Encoding;

        public Hashtable TransportData = new Hashtable();
    }
}
