/*
 * Supplies the fixed barcode light commands: "94.12" followed by "01" to turn the light on or "00"
 * to turn it off, encoded with the caller's encoding.
 */
namespace RbaLib.Upp.Messages
{
    using System.Text;

    internal static class BarcodeReaderSetLightRequest
    {
        private const string LightsOn = "94.1201";
        private const string LightsOff = "94.1200";

        public static byte[] SerializeLightsOn(Encoding messageEncoding)
        {
            return messageEncoding.GetBytes(LightsOn);
        }

        public static byte[] SerializeLightsOff(Encoding messageEncoding)
        {
            return messageEncoding.GetBytes(LightsOff);
        }
    }
}
