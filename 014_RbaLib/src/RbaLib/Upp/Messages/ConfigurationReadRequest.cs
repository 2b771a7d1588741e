using System.Text;
using MsrLib;

namespace RbaLib.Upp.Messages
{
    // Configuration Read Request - builds a request for configuration
    // 	parameters from the Pinpad device.
    internal static class ConfigurationReadRequest
    {
        private const string MessageHeader = "61.";

        /// <summary>
        /// Builds "61." followed by fileId GS index pairs separated by FS, e.g. ids (7,1) and (7,2)
        /// give "61.7" GS "1" FS "7" GS "2". With no ids only the header is sent.
        /// </summary>
        public static byte[] Serialize(Encoding messageEncoding, params ConfigurationId[] configs)
        {
            var appendList = new ByteArrayBuilder(messageEncoding);
            appendList.Append(MessageHeader);

            foreach (var config in configs)
            {
                // The separator is skipped for any entry equal to the first one, so a repeated
                // first id is appended without a leading FS.
                if (config != configs[0])
                {
                    appendList.Append('\u001C');
                }

                appendList.Append(config.ConfigFileId.ToString());
                appendList.Append('\u001D');
                appendList.Append(config.ConfigIndex.ToString());
            }

            return appendList.ToByteArray();
        }
    }
}
