using MsrLib;

namespace WelsaLor
{
    /// <summary>
    /// A captured signature as it travels in a response: the format it is encoded in and the
    /// encoded text.
    /// </summary>
    public class SerializedSignatureData
    {
        public SerializedSignatureData(SignatureFormatType format, string data)
        {
            Format = format;
            Data = data;
        }

        /// <summary>
        /// Encodes the device's signature points in the requested format.
        /// </summary>
        public static SerializedSignatureData Create(ISigCapData sigCapData, SignatureFormatType format)
        {
            return new SerializedSignatureData(format, SignatureUtil.SerializeSignature(sigCapData, format));
        }

        public SignatureFormatType Format { get; private set; }

        public string Data { get; private set; }
    }
}
