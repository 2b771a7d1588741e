/*
 * Keypad operations for the MOBY8500, each handed to a LandiReader that this object creates for
 * itself. PIN entry comes in three forms: two TDES overloads, the second adding a PinByPassOption,
 * and a master-session-key prompt. Keyed card data, tip amount, ZIP code and single key presses
 * are collected the same way. Every result comes back through the supplied DeviceResponseHandler
 * rather than a return value.
 */
namespace melmelor
{
    class MOBY8500KeyPadControl : KeyPadControl
    {
        LandiReader landiReader = new LandiReader();

        public override void promptPinTDESBlockWithEncryptedPAN(
            LanguageCode languageCode, string pinBlockFormat,
            string keyLocator, string cardLast4Digits,
             string macData,
             bool clearOnlyLastDigitEntered,
            int interDigitTimeout, DeviceResponseHandler handler)
        {
            // Passes the LanguageCode value through unchanged.
            landiReader.promptPinTDESBlockWithEncryptedPAN(
                    languageCode, pinBlockFormat,
            keyLocator, cardLast4Digits,
             macData,
             clearOnlyLastDigitEntered,
            interDigitTimeout, handler);
        }

        public override void promptPinTDESBlockWithEncryptedPAN(
                   LanguageCode languageCode, string pinBlockFormat,
           string keyLocator, string cardLast4Digits,
            string macData,
            bool clearOnlyLastDigitEntered,
           int interDigitTimeout, PinByPassOption option,
                      DeviceResponseHandler handler)
        {
            // Same call as the overload above, with the PinByPassOption also passed to the reader.
            landiReader.promptPinTDESBlockWithEncryptedPAN(
            languageCode, pinBlockFormat,
    keyLocator, cardLast4Digits,
     macData,
     clearOnlyLastDigitEntered,
    interDigitTimeout, option, handler);
        }

        public override void promptPinMasterSessionKeyWithEncryptedPAN(LanguageCode languageCode, string pinBlockFormat,
        string keyLocator, string cardLast4Digits,
         bool clearOnlyLastDigitEntered,
        int interDigitTimeout, DeviceResponseHandler handler)
        {
            // Unlike the TDES prompts, the language is first converted by
            // RUALanguageCodes.getIsoStringFromLanguageCode.
            landiReader.promptPinMasterSessionKeyWithEncryptedPAN(RUALanguageCodes.getIsoStringFromLanguageCode(languageCode), pinBlockFormat,
        keyLocator, cardLast4Digits,
         clearOnlyLastDigitEntered,
        interDigitTimeout, handler);
        }

        public override void collectKeyedCardData(DeviceResponseHandler handler)
        {
            landiReader.CollectKeyedCardData(handler);
        }

        /// <summary>
        /// This overload also passes KeyedData to the reader; the other overload passes only the
        /// handler.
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

        /// <summary>
        /// The timeout is passed on as given, so its unit and what zero means are set by the
        /// reader.
        /// </summary>
        public override void captureKeyPress(int timeout, DeviceResponseHandler handler)
        {
            landiReader.captureKeyPress(timeout, handler);
        }
    }

}
