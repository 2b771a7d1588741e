namespace RbaLib.Upp.Messages
{
    using System.Text;

    /// <summary>
    /// Class which serializes barcode reader power request 95.01
    /// </summary>
    internal static class BarcodeReaderGetPowerRequest
    {
        const string DefaultMessage = "95.01";

        public static byte[] Serialize(Encoding messageEncoding)
        {
            return messageEncoding.GetBytes(DefaultMessage);
        }
    }
}
