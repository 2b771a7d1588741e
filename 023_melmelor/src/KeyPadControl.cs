
/*
 * Declares the keypad operations a device class must supply: PIN entry under a TDES block or
 * master/session key scheme, keyed card data, ZIP code, tip amount and a single key press. Each
 * operation takes a DeviceResponseHandler and returns nothing, so results cannot come back as
 * return values. The only state kept here is the PIN type.
 */
namespace melmelor
{
    public abstract class KeyPadControl
    {
        public enum PIN_TYPE { TDES_BLOCK_PIN, MASTER_SESSION_PIN, UNKNOWN };
        /// <summary>
        /// Stays UNKNOWN until setPinType is called; nothing else shown here changes it.
        /// </summary>
        protected PIN_TYPE pinType = KeyPadControl.PIN_TYPE.UNKNOWN;

        public abstract void promptPinTDESBlockWithEncryptedPAN(LanguageCode languageCode, string pinBlockFormat, string keyLocator,
                string cardLast4Digits, string macData, bool clearOnlyLastDigitEntered,
                int interDigitTimeout, DeviceResponseHandler handler);

        /// <summary>
        /// Same as the overload above, with a PinByPassOption added before the handler.
        /// </summary>
        public abstract void promptPinTDESBlockWithEncryptedPAN(LanguageCode languageCode, string pinBlockFormat, string keyLocator,
                string cardLast4Digits, string macData, bool clearOnlyLastDigitEntered,
                int interDigitTimeout, PinByPassOption option, DeviceResponseHandler handler);

        public abstract void promptPinMasterSessionKeyWithEncryptedPAN(LanguageCode languageCode, string pinBlockFormat, string keyLocator,
                string cardLast4Digits, bool clearOnlyLastDigitEntered,
            int interDigitTimeout, DeviceResponseHandler handler);

        public abstract void collectKeyedCardData(DeviceResponseHandler handler);

        public abstract void collectKeyedCardData(KeyedData keyedData, DeviceResponseHandler handler);

        public abstract void collectZipCode(DeviceResponseHandler handler);

        public abstract void collectTipAmount(DeviceResponseHandler handler);

        public abstract void captureKeyPress(int timeout, DeviceResponseHandler handler);

        public KeyPadControl.PIN_TYPE getPinType()
        {
            return this.pinType;
        }

        public void setPinType(PIN_TYPE type) { this.pinType = type; }

    }
}
