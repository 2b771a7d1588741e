/*
 * Returns constant commands whose last two characters pick the state, "00" for off and "01" for
 * on. The commands are encoded with whichever encoding the caller passes.
 */
namespace RbaLib.Upp.Messages
{
    using System.Text;

    /// <summary>
    /// Class serializes barcode turn power on/off requests 94.01
    /// </summary>
    internal static class BarcodeReaderSetPowerRequest
    {
        private const string SetPowerOffMessage = "94.0100";
        private const string SetPowerOnMessage = "94.0101";

        public static byte[] SerializeSetPowerOff(Encoding messageEncoding)
        {
            return messageEncoding.GetBytes(SetPowerOffMessage);
        }

        public static byte[] SerializeSetPowerOn(Encoding messageEncoding)
        {
            return messageEncoding.GetBytes(SetPowerOnMessage);
        }
    }
}
