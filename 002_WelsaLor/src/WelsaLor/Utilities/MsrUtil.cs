/*
 * Static helpers over MsrLib data: one builds a device identifier string, the other tests one chip
 * data element.
 */
using MsrLib;

namespace WelsaLor.Utilities
{
    class MsrUtil
    {
        public static string GetPoiDeviceIdentifier(MsrDeviceProperties libprops)
        {
            if (libprops == null)
                return (null);

            // Joins the firmware type code and app serial number with a colon; a null properties
            // object yields null.
            return (libprops.FirmwareTypeCode + ":" + libprops.AppSerialNumber);
        }

        public static bool IsChipTC(ChipData chipData)
        {
            // Transaction result (tag 9F27 / 40743)
            ChipDataElement transactionResultData = chipData[40743];

            // True only for a single-byte value with bit 0x40 set: 0x40 or 0x41 give true, 0x80
            // gives false, and a missing element or any other length gives false.
            if (transactionResultData == null || transactionResultData.Value == null || transactionResultData.Value.Length != 1)
            {
                return (false);
            }
            if ((transactionResultData.Value[0] & 0x40) == 0)
            {
                return (false);
            }
            return (true);
        }
    }
}
