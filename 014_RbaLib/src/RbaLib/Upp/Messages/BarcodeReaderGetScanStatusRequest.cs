namespace RbaLib.Upp.Messages
{
    using System.Text;

    /// <summary>
    /// Class which serializes barcode reader scan status request 95.02
    /// </summary>
    internal static class BarcodeReaderGetScanStatusRequest
    {
        const string DefaultMessage = "95.02";

        public static byte[] Serialize(Encoding messageEncoding)
        {
            return messageEncoding.GetBytes(DefaultMessage);
        }
    }
}
