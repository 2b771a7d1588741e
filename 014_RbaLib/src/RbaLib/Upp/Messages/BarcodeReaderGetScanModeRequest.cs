namespace RbaLib.Upp.Messages
{
    using System.Text;

    /// <summary>
    /// Class which serializes barcode reader scan mode request 95.10
    /// </summary>
    internal static class BarcodeReaderGetScanModeRequest
    {
        const string DefaultMessage = "95.10";

        public static byte[] Serialize(Encoding messageEncoding)
        {
            return messageEncoding.GetBytes(DefaultMessage);
        }
    }
}
