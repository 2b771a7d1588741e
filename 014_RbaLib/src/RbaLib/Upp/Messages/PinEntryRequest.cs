using System.Text;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Requests the customer to enter their PIN.
    /// </summary>
    internal static class PinEntryRequest {
        #region Constants and Data

        /// <summary>
        /// Default key index to use if not provided
        /// </summary>
        public const char DefaultKeyIndex = '*';

        /// <summary>
        /// Prompt index for the UPP variable "ENTER_PIN_OR_PRESS_GREEN"
        /// </summary>
        public const string PromptEnterPinOrPressGreen = "17";

        /// <summary>
        /// Prompt index for the UPP variable "PAYPAL_PIN"
        /// </summary>
        public const string PromptPaypalPin = "31";

        /// <summary>
        /// Key serialization types
        /// </summary>
        public enum KeyType {
            /// <summary>
            /// Master
            /// </summary>
            Master = 'M',
            /// <summary>
            /// DUKPT
            /// </summary>
            Dukpt = 'D',
            /// <summary>
            /// Default
            /// </summary>
            Default = '*'
        }        

        #endregion

        #region Internal Functions

        /// <summary>
        /// Serialize the PIN entry request message.
        /// </summary>
        /// <param name="messageEncoding">Message encoding</param>
        /// <param name="setKeyType">Set the manual PIN entry key to master or DUKPT</param>
        /// <param name="encryptionConfiguration">Set the encryption mode</param>
        /// <param name="promptIndex">Prompt index number</param>
        /// <param name="customerAccountNumber">Customer account number (last 4), or empty string for unknown</param>
        /// <param name="formName">Form name, or empty string if no form exists</param>
        /// <returns>Encrypted data</returns>
        public static byte[] Serialize(Encoding messageEncoding, KeyType setKeyType, char encryptionConfiguration, 
                                         string promptIndex, string customerAccountNumber, string formName) {
            // The builder encodes with the caller's encoding, so the prompt index and form name go
            // out as that encoding's bytes.
            var builder = new MsrLib.ByteArrayBuilder(messageEncoding);

            // Layout is "31." + key type char + encryption char + prompt index, then the account
            // number and form name, each led by a 0x1C separator. Empty strings still emit their
            // separators, so fields keep their positions; e.g. Dukpt, '*', "17", "1234", "" gives
            // "31.D*17<FS>1234<FS>".
            builder.Append("31.").Append((char)setKeyType).Append(encryptionConfiguration).Append(promptIndex).
                Append('\u001C').Append(customerAccountNumber).Append('\u001C').Append(formName);

            return builder.ToByteArray();
        }
    }

        #endregion
}
