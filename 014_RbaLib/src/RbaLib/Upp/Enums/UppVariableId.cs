namespace RbaLib.Upp.Enums
{
    /// <summary>
    /// Terminal variable ids read with "29." and written with "28.", sent as six decimal digits.
    /// The display lines 111-119 are sent by number; the signature blocks 700-709 are addressed
    /// by adding the block offset to SIGNATURE_BLOCK1.
    /// </summary>
    internal enum UppVariableId
    {
        SCROLLING_LINE_DISPLAY = 104,
        ORIGINAL_VERSION_NUMBER = 254,
        SERVICE_CODE = 394,
        ACCOUNT_NUMBER = 398,
        ACCOUNT_NAME = 399,
        DEFAULT_LANGUAGE = 409,
        CURRENT_LANGUAGE = 410,
        ESSP_ID = 461,
        MSD_CLESS_DEVICE_TYPE = 606,
        CARD_READ_MOD10 = 613,
        SIGNATURE_BLOCK1 = 700,
        SIGNATURE_BLOCK10 = 709,
        SIGNATURE_BLOCK_SIZE = 712,
        SMID = 810,
        FULL_HARDWARE_SERIAL_NUMBER = 811
    }
}
