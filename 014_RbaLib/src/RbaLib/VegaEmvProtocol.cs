/*
 * Defines byte-sized codes for EMV service requests and for the steps of an EMV transaction.
 */
namespace RbaLib
{
    internal enum VegaEmvService : byte
    {
        /// <summary>
        /// 255 is the top of the byte range and stays clear of the services counted up from zero,
        /// but the zero default is EMV_INIT, so an unset field reads as a real service rather than
        /// EMV_SERVICE_NONE.
        /// </summary>
        EMV_SERVICE_NONE = 255, // 0xFF
        EMV_INIT = 0,
        EMV_INQUIRE_EMV = 1,
        EMV_START = 2,
        EMV_SELECT_APPLICATION = 3,
        EMV_SELECT_ACCOUNT = 4,
        EMV_SELECT_LANGUAGE = 5,
        EMV_GET_AMOUNT = 6,
        EMV_CONFIRM = 7,
        EMV_GET_ONLINE_PIN = 8,
        EMV_RELEASE_SSA = 9,
        EMV_GET_PREVIOUS_AMOUNT = 10, // 0x0A
        EMV_PROMPT_FORCE_ONLINE = 11, // 0x0B
        EMV_CHECK_HOT_LIST = 12, // 0x0C
        EMV_PROMPT_PIN_BYPASS = 13, // 0x0D
        EMV_GO_ONLINE = 14, // 0x0E
        EMV_AS_REQUESTED = 15, // 0x0F
        EMV_GET_TLV = 16, // 0x10
        EMV_STOP_TRANSACTION = 17, // 0x11
        EMV_CALL_BACK = 18, // 0x12
        EMV_GET_VERSIONS = 19, // 0x13
        EMV_PASS_ICC_CVM_LIST = 20, // 0x14
        EMV_UPDATE_DATA_ITEM = 21, // 0x15
        EMV_GET_SW = 22, // 0x16
        EMV_DO_PROPRIETARY_CVM = 23, // 0x17
        EMV_PREPARE_CONTACTLESS = 24, // 0x18
        EMV_START_CONTACTLESS = 25, // 0x19
        EMV_GET_EXT_READER_FIRMWARE_VERSION = 26, // 0x1A
        EMV_GET_INITDATA_SHA1 = 27, // 0x1B
        EMV_GET_OFFLINE_PIN = 28, // 0x1C
        EMV_CLESS_PROCESS_SCRIPTS = 29, // 0x1D
        /// <summary>
        /// Service codes run 0 to 30 without gaps, so the next free code is 31, with 255 already
        /// taken.
        /// </summary>
        EMV_INIT_PAYWAVE_DRL = 30, // 0x1E
    }

    /// <summary>
    /// Steps run 0 to 9 in declaration order, ending with EMV_CANCELLED; the zero default is
    /// EMV_LANGUAGE_SELECTION.
    /// </summary>
    internal enum VegaEmvStep : byte
    {
        EMV_LANGUAGE_SELECTION = 0,
        EMV_APP_SELECTION = 1,
        EMV_INIT_CONTEXT = 2,
        EMV_TRANSACTION_PREPARATION = 3,
        EMV_DATA_AUTHENTICATION = 4,
        EMV_CARDHOLDER_VERIFICATION = 5,
        EMV_TRANSACTION_VALIDATION = 6,
        EMV_ACTION_ANALYSIS = 7,
        EMV_TRANSACTION_COMPLETION = 8,
        EMV_CANCELLED = 9,
    }
}
