namespace RbaLib
{
    /// <summary>
    /// Reason byte of an EMV kernel service message: the outcome the kernel reports, or (from the
    /// host) the argument of the service. 0xFF is sent when no reason applies.
    /// </summary>
    internal enum VegaEmvReason : byte
    {
        EMV_OK = 0,
        EMV_UNDEF = 1,
        APPLICATION_SELECTED = 2,
        EMV_APPROVED = 3,
        EMV_DECLINED = 4,
        EMV_CARD_REMOVED = 5,
        EMV_CARD_OR_APP_BLOCKED = 6,
        EMV_AID_BLOCKED = 7,
        EMV_NO_AID_MATCH = 8,
        EMV_CHIP_DATA_INACCESSIBLE = 9,
        EMV_HOST_NOT_AVAILABLE = 10,
        EMV_INVALID_PIN = 11,
        EMV_LAST_PIN_TRY = 12,
        EMV_END_OF_EMV_DIALOG = 13,
    }
}
