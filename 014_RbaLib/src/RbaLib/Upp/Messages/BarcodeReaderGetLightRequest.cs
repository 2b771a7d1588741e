namespace RbaLib.Upp.Messages
{
    using System.Text;

    /// <summary>
    /// Asks whether the barcode reader light is on.
    /// </summary>
    internal static class BarcodeReaderGetLightRequest
    {
        private const string DefaultMessage = "95.12";

        public static byte[] Serialize(Encoding messageEncoding)
        {
            return messageEncoding.GetBytes(DefaultMessage);
        }
    }
}
