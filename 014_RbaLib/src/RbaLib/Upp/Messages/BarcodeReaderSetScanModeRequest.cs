/*
 * Returns constant scan-mode commands built from "94.10" plus a two-digit mode: "01" for single
 * barcode and "02" for multiple barcode. These are the same mode codes that the 95.10 query reply
 * parser maps.
 */
namespace RbaLib.Upp.Messages
{
    using System.Text;

     /// <summary>
    /// Class serializes barcode single/multiple scan mode requests 94.10
    /// </summary>
    internal static class BarcodeReaderSetScanModeRequest
    {
        private const string SingleBarcodeScanModeMessage = "94.1001";
        private const string MultipleBarcodeScanModeMessage = "94.1002";

        public static byte[] SerializeSingleBarcodeMessage(Encoding messageEncoding)
        {
            return messageEncoding.GetBytes(SingleBarcodeScanModeMessage);
        }

        public static byte[] SerializeMultipleBarcodeMessage(Encoding messageEncoding)
        {
            return messageEncoding.GetBytes(MultipleBarcodeScanModeMessage);
        }
    }
}
