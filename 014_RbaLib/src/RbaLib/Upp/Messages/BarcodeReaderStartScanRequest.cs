/*
 * Returns the constant scan commands "94.02" plus "01" to start scanning or "00" to stop. They are
 * encoded with the caller's encoding, so for a given encoding the output never varies.
 */
namespace RbaLib.Upp.Messages
{
    using System.Text;

     /// <summary>
    /// Class serializes barcode start/stop scan requests 94.02
    /// </summary>
    internal static class BarcodeReaderStartScanRequest
    {
        private const string StopScanMessage = "94.0200";
        private const string StartScanMessage = "94.0201";

        public static byte[] SerializeStopScanMessage(Encoding messageEncoding)
        {
            return messageEncoding.GetBytes(StopScanMessage);
        }

        public static byte[] SerializeStartScanMessage(Encoding messageEncoding)
        {
            return messageEncoding.GetBytes(StartScanMessage);
        }
    }
}
