using System.Collections.Generic;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// Maps command codes to readable names and supplies the stream and reader for this protocol.
    /// </summary>
    public class PCCMessageManager : IStreamMessageManager
    {
        static Dictionary<string, string> requestTypeLookup;
        static PCCMessageManager()
        {
            requestTypeLookup = new Dictionary<string, string>();
          
            requestTypeLookup["&UM4"] = "SALE/AUTH REQUEST";  
            requestTypeLookup["&UM9"] = "VOID";
            requestTypeLookup["&UM19"] = "GRATUITY";
            requestTypeLookup["&UM8"] = "CREDIT";
            requestTypeLookup["&UM13"] = "POST AUTH";
            requestTypeLookup["&UM10"] = "VOID CREDIT";
            requestTypeLookup["&UM50"] = "LOYALTY POINTS INCREMENT";
            requestTypeLookup["&UM51"] = "LOYALTY REDEEM VALUE";
            requestTypeLookup["&UM52"] = "LOYALTY DECREMENT POINTS";
            requestTypeLookup["&UM60"] = "ATOMIC TRANSACTION";
            requestTypeLookup["&UM61"] = "ATOMIC INQUIRY";
            requestTypeLookup["&UM62"] = "ATOMIC VOID";
            requestTypeLookup["&UM80"] = "ISSUE GIFT CARD";
            requestTypeLookup["&UM81"] = "INCREMENT GIFT CARD";
            requestTypeLookup["&UM94"] = "DEBIT REQUEST";
            requestTypeLookup["&UM98"] = "Startup Message";
        }

        /// <summary>
        /// Gives null for an unknown command code rather than throwing.
        /// </summary>
        public static string GetRequestTypeName(string reqtype)
        {
            string rqtype;
            requestTypeLookup.TryGetValue(reqtype, out rqtype);
            return rqtype;
        }

        public IMessageStream GetStream(System.IO.Stream baseStream)
        {
            return new PCCMessageStream(baseStream);
        }

        public IMessageReader GetReader()
        {
            return new PCCMessageReader();
        }
    }
}
