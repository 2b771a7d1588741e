/*
 * Builds the byte message that asks the device to compute a MAC. The layout is "80." + one-digit
 * master key index + key-length flag + encrypted MAC key, then a fixed key check value for a
 * 32-character key, then the MAC data. All arguments are checked before anything is written, and
 * the buffer is presized from the key length and the data length.
 */
using System;
using System.Text;
using MsrLib;

namespace RbaLib.Upp.Messages
{
    internal static class MacCalculationRequest
    {
        /// <summary>
        /// Default master key index
        /// </summary>
        public const int DefaultMasterKeyIndex = 1;

        // Header is the message id, the master key index and the key flag
        private const int HeaderLength = 5;
        private const int SessionKeyLengthSingle = 16;
        private const int SessionKeyLengthDouble = 32;
        private const int KeyCheckValueLength = 8;
        private const string KeyCheckValue = "00000000";

        public static byte[] Serialize(Encoding messageEncoding, int masterKeyIndex, string encryptedMacKey, string macData)
        {
            // The index is written as a single character, which is why it is limited to 0 through
            // 9.
            if (masterKeyIndex < 0 || masterKeyIndex > 9)
            {
                throw new ArgumentOutOfRangeException("masterKeyIndex", "Master key index must be in the range of 0 to 9");
            }

            if (string.IsNullOrEmpty(encryptedMacKey))
            {
                throw new ArgumentNullException("encryptedMacKey");
            }

            // Length is counted in characters of the key string; 16 selects the single-length form
            // and 32 the double-length form.
            if (encryptedMacKey.Length != SessionKeyLengthSingle && encryptedMacKey.Length != SessionKeyLengthDouble)
            {
                throw new ArgumentOutOfRangeException("encryptedMacKey", "MAC key must be either 16 or 32 bytes");
            }

            if (macData == null)
            {
                throw new ArgumentNullException("macData");
            }

            int bufferSize;
            char keyflag;
            // Example: a 32-character key with 10 characters of MAC data gives flag '2' and a size
            // of 5 + 32 + 8 + 10 = 55. A 16-character key with the same data gives flag '1' and 5
            // + 16 + 10 = 31.
            if (encryptedMacKey.Length == SessionKeyLengthDouble)
            {
                keyflag = '2';
                // Header + MacKey + Key check value + MAC Data
                bufferSize = (HeaderLength + SessionKeyLengthDouble + KeyCheckValueLength) + macData.Length;
            }
            else
            {
                keyflag = '1';
                // Header + MacKey + MAC Data
                bufferSize = (HeaderLength + SessionKeyLengthSingle) + macData.Length;
            }

            ByteArrayBuilder builder = new ByteArrayBuilder(messageEncoding, bufferSize);
            builder.Append("80.").Append(masterKeyIndex.ToString()).Append(keyflag).Append(encryptedMacKey);

            // if double length key then append key check value bytes
            if (encryptedMacKey.Length == SessionKeyLengthDouble)
            {
                builder.Append(KeyCheckValue);
            }

            // Empty MAC data is allowed; the message then ends right after the key or the key
            // check value.
            if (macData!=String.Empty)
            {
                builder.Append(macData);
            }

            return builder.ToByteArray();
        }
    }
}
