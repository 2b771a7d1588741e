namespace melmelor
{
    /// <summary>
    /// Response data type
    /// </summary>
    public enum ResponseType
    {
        //Only Amount, since it could be either numeric or binary, so specify the exact type explicitly.
        CONTACT_AMOUNT_DOL,
        /// <summary>
        /// Each contact/contactless pair is adjacent, so the contactless value is always one more
        /// than its contact counterpart.
        /// </summary>
        CONTACTLESS_AMOUNT_DOL,
        //Amount, AmountOther, TransactionDate/LastPublicTransactionDate, TransactionType/LastPublicTransactionType, Currency Code, Terminal country code
        CONTACT_RESPONSE_DOL,
        /// <summary>
        /// Contactless variant of CONTACT_RESPONSE_DOL.
        /// </summary>
        CONTACTLESS_RESPONSE_DOL,
        //Amount, AmountOther, Currency Code, Terminal country code, TransactionDate(If PUN not selected), LastPublicTransactionDate(If PUN selected)
        CONTACT_ONLINE_DOL,
        /// <summary>
        /// Contactless variant of CONTACT_ONLINE_DOL.
        /// </summary>
        CONTACTLESS_ONLINE_DOL,
        //Used when AIDs are requested from the reader to help in selecting the correct AID of card that has multiple AIDs
        LIST_OF_AIDS,
        //Data Encrypted/unencrypted with PAN maybe
        MAGNETIC_CARD_DATA,
        /// <summary>
        /// Response carrying Apple VAS data.
        /// </summary>
        APPLE_VAS_RESPONSE,
        //null or unknown
        UNKNOWN,
        // Names the LorroTra driver uses that this library had not held yet.
        SELECT_APPLICATION_ID,
        SWIPE_PENDING,
        STEP1_CHIP_PENDING,
        CHIP_DECLINE_CONTACT,
        CTLS_AUTH_CONFIRM,
        APPROVED,
        PENDING
    }
}
