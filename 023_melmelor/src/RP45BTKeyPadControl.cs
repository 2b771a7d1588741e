/*
 * Keypad operations for the RP45 Bluetooth reader: PIN entry, keyed card data, tip amount, ZIP
 * code and key capture, each forwarded with the caller's handler to a LandiReader owned by this
 * control. Only the master-session-key PIN prompt alters an argument, converting the LanguageCode
 * to its ISO string first.
 */
using melmelor;
namespace melmelor
{
    class RP45BTKeyPadControl : KeyPadControl
    {
        /// <summary>
        /// Built with the control, so every control object has a LandiReader of its own.
        /// </summary>
        LandiReader landiReader = new LandiReader();
        public override void promptPinTDESBlockWithEncryptedPAN(LanguageCode languageCode, string pinBlockFormat, string keyLocator, string cardLast4Digits, string macData, bool clearOnlyLastDigitEntered, int interDigitTimeout, DeviceResponseHandler handler)
        {
            landiReader.promptPinTDESBlockWithEncryptedPAN(languageCode, pinBlockFormat, keyLocator, cardLast4Digits, macData, clearOnlyLastDigitEntered, interDigitTimeout, handler);
        }

        /// <summary>
        /// Same as the previous overload, with an added PinByPassOption passed through to
        /// LandiReader.
        /// </summary>
        public override void promptPinTDESBlockWithEncryptedPAN(LanguageCode languageCode, string pinBlockFormat, string keyLocator, string cardLast4Digits, string macData, bool clearOnlyLastDigitEntered, int interDigitTimeout, PinByPassOption option, DeviceResponseHandler handler)
        {
            landiReader.promptPinTDESBlockWithEncryptedPAN(languageCode, pinBlockFormat, keyLocator, cardLast4Digits, macData, clearOnlyLastDigitEntered, interDigitTimeout, option, handler);

        }

        public override void promptPinMasterSessionKeyWithEncryptedPAN(LanguageCode languageCode, string pinBlockFormat, string keyLocator, string cardLast4Digits, bool clearOnlyLastDigitEntered, int interDigitTimeout, DeviceResponseHandler handler)
        {
            // Here LandiReader expects the language as an ISO string, whereas the TDES prompts
            // pass the enum directly.
            landiReader.promptPinMasterSessionKeyWithEncryptedPAN(RUALanguageCodes.getIsoStringFromLanguageCode(languageCode), pinBlockFormat, keyLocator, cardLast4Digits, clearOnlyLastDigitEntered, interDigitTimeout, handler);
        }

        public override void collectKeyedCardData(DeviceResponseHandler handler)
        {
            landiReader.CollectKeyedCardData(handler);
        }

        /// <summary>
        /// Overload that passes caller-supplied KeyedData to LandiReader together with the handler.
        /// </summary>
        public override void collectKeyedCardData(KeyedData keyedData, DeviceResponseHandler handler)
        {
           landiReader.CollectKeyedCardData(keyedData, handler);
            
        }

        public override void collectTipAmount(DeviceResponseHandler handler)
        {
            landiReader.CollectTipAmount(handler);
        }

        public override void collectZipCode(DeviceResponseHandler handler)
        {
            landiReader.CollectZipCode(handler);
        }

        public override void captureKeyPress(int timeout, DeviceResponseHandler handler)
        {
            // The timeout goes through to LandiReader unchecked.
            landiReader.captureKeyPress(timeout, handler);
        }
    }
}
