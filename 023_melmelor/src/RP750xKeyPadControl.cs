/*
 * Overrides KeyPadControl for the RP750x by forwarding each request (PIN prompts, keyed card data,
 * tip, zip code and key press capture) to its own LandiReader together with the caller's handler.
 * The one change on the way is the master session PIN prompt, which turns the LanguageCode into an
 * ISO string before forwarding. The other methods pass their arguments through as given.
 */
namespace melmelor
{
    internal class RP750xKeyPadControl : KeyPadControl
    {
        /// <summary>
        /// A separate instance from the one RP750xDisplayControl creates.
        /// </summary>
        LandiReader landiReader = new LandiReader();
        public override void promptPinTDESBlockWithEncryptedPAN(LanguageCode languageCode, string pinBlockFormat, string keyLocator, string cardLast4Digits, string macData, bool clearOnlyLastDigitEntered, int interDigitTimeout, DeviceResponseHandler handler)
        {
            landiReader.promptPinTDESBlockWithEncryptedPAN(languageCode, pinBlockFormat, keyLocator, cardLast4Digits, macData, clearOnlyLastDigitEntered, interDigitTimeout, handler);
        }

        /// <summary>
        /// Same as the overload above, but adds a PinByPassOption to the forwarded call.
        /// </summary>
        public override void promptPinTDESBlockWithEncryptedPAN(LanguageCode languageCode, string pinBlockFormat, string keyLocator, string cardLast4Digits, string macData, bool clearOnlyLastDigitEntered, int interDigitTimeout, PinByPassOption option, DeviceResponseHandler handler)
        {
            landiReader.promptPinTDESBlockWithEncryptedPAN(languageCode, pinBlockFormat, keyLocator, cardLast4Digits, macData, clearOnlyLastDigitEntered, interDigitTimeout, option, handler);
        }

        public override void promptPinMasterSessionKeyWithEncryptedPAN(LanguageCode languageCode, string pinBlockFormat, string keyLocator, string cardLast4Digits, bool clearOnlyLastDigitEntered, int interDigitTimeout, DeviceResponseHandler handler)
        {
            // Unlike the TDES prompts, which pass LanguageCode through, this converts it with
            // RUALanguageCodes.getIsoStringFromLanguageCode first, because LandiReader's master
            // session method takes the string form.
            landiReader.promptPinMasterSessionKeyWithEncryptedPAN(RUALanguageCodes.getIsoStringFromLanguageCode(languageCode), pinBlockFormat, keyLocator, cardLast4Digits, clearOnlyLastDigitEntered,  interDigitTimeout, handler);
        }

        public override void collectKeyedCardData(DeviceResponseHandler handler)
        {
            landiReader.CollectKeyedCardData(handler);
        }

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
            landiReader.captureKeyPress(timeout, handler);
        }
    }
}
