using System;
using System.Collections.Generic;

namespace melmelor
{
    /// <summary>
    /// Device operations. Every method reports through a DeviceResponseHandler callback rather than
    /// returning a value.
    /// </summary>
    public interface TransactionManager
    {

        /*
         *  The input parameters of the device depends on the device firmware version and the message types required.
         *  Use the getReaderInfo() function to retrieve the firmware version.
         *
         *  @param input  Input Parameters
         *  @param deviceResponseHandler The callback to be triggered upon receiving output from the device
         */

        /*
         * This is the most common method along with the ProgressHandler interface to use for performing basic payment transaction.
         */
        void sendCommand(Dictionary<Parameter, string> input, DeviceResponseHandler deviceResponseHandler);

        /*
         * This function is used to cancel any previously sent command. Once the cancel command is sent
         * successfully, the application should immediately call waitForCardRemoval()
         *
         * @see waitForCardRemoval()
         */
        void cancelLastCommand();

        /*
         *  This function is used to set the amount of time to wait for card removal.
         *  @param cardRemovalTimeout   The time (in milliseconds) to wait for card removal command
         *  @param deviceResponseHandler The callback to be triggered upon receiving output from the device
         */
        void waitForCardRemoval(int cardRemovalTimeout, DeviceResponseHandler deviceResponseHandler);

        /*
        *  Gets VAS version.
        *  
        *  @RETURN:
        *    - 16 bits VAS version, MSB first (high byte first)
        *  @DATA VASVersion
        *  @PLATFORM(all)
        */
        void getVASVersion(DeviceResponseHandler deviceResponseHandler);

        /*
         *  Gets number of VAS merchant IDs saved.
         *  
         *  @RETURN:
         *    - number unsigned 8-bit
         *  @DATA VASMerchantsCount
         *  @PLATFORM(all)
         */
        void getVASMerchantsCount(DeviceResponseHandler deviceResponseHandler);

        /*
         *  Clears all VAS merchant IDs saved on device.
         *  
         *  @RETURN:
         *    - no data value for this command
         *  @DATA n/a
         *  @PLATFORM(all)
         */
        void clearVASMerchants(DeviceResponseHandler deviceResponseHandler);

        /*
         *  Gets last error message occurred in VAS scenario.
         *  
         *  @RETURN:
         *    - ASCII string
         *  @DATA LastVASErrorMessage
         *  @PLATFORM(all)
         */
        void getVASErrorMessage(DeviceResponseHandler deviceResponseHandler);

        /*
         *  Gets all important messages exchanged with VAS server in the last VAS with log transactions.
         *  
         *  @RETURN:
         *    - String containing the messages, separated with @@ strings
         *  @NOTE: Messages between Reader and device will be truncated by 64 bytes to not disclose GoldPMR
         *  @DATA VASExchangedMessageLog
         *  @PLATFORM(P+, Y)
         */
        void getVASExchangedMessagesLog(DeviceResponseHandler deviceResponseHandler);

        /*
         *  Set VAS mode identified as VAS_MODE_VAS_ONLY/VAS_MODE_DUAL_MODE/VAS_MODE_PAY_ONLY/VAS_MODE_SIGNUP.
         *  
         *  @in: VasMode vasMode
         *  @RETURN:
         *    - VASResult
         *  @DATA ResponseCode
         *  
         */
        void enableVASMode(VasMode vasMode, DeviceResponseHandler deviceResponseHandler);

        /*
         * Enable or disable VAS PLS-E state.
         * 
         * @param "Enable or Disable flag"
         * @return "VASResult"
         */
        void enableVASPLSEState(bool isEnabled, DeviceResponseHandler deviceResponseHandler);
        /*
          *  Gets Mobile data TLV object loaded for VAS merchant.
          *  
          *  @in: byte merchantIndex
          *  @RETURN:
          *    - TLV object string
          *  @DATA ResponseData
          *  @PLATFORM(all)
          */
        void getVASDataforMerchant(int merchantIndex, DeviceResponseHandler deviceResponseHandler);

        /*
         *  Add VAS collector mode.
         *  
         *  @param mode (VasMode) 
         *  @param merchantId (string) merchant identifier, has to be unique, can be empty
         *  @param merchantURL Server URL, required for VAS only and Dual Mode
         *  @param categoryFilter (String)  Category filtering data, up to 16 Hex pairs eg. "A0000000041010"
         */
        void addVASMerchant(VasMode mode, string merchantId, string merchantURL, string categoryFilter, DeviceResponseHandler deviceResponseHandler);

        /*
         * Set default VAS mode
         * @param vasMode <li>0: SDK_VAS_ONLY</li><li>1: SDK_DUAL_MODE</li><li>2: SDK_PAY_ONLY</li><li>3: SDK_SIGNUP</li><li>4: SDK_SINLGE_MODE</li>
         * @param merchantId Optional field. type String, Merchant Identifier (optional field). If emptyMerchant Id will be string.Empty
         */
        void enableVASMode(VasMode vasMode, string merchantId, DeviceResponseHandler deviceResponseHandler);

        /*
         * Call native UI screen. application should always wait for response of sendCommand() or for ProgressHandler and confirm payment transaction.
         * @param screenIndex one of screen constants screen constant
         * @param languageCode  example: en(texts must be available in the requested language), in_hi, fr, etc.
         *                                                   "DSP_EXT_DECLINED"
    "DSP_EXT_DECLINEDRM"
    "DSP_EXT_APPROVED"
    "DSP_EXT_APPROVEDRM"
    "DSP_EXT_COMPLETE"
    "DSP_EXT_PROCESSING"
    "DSP_EXT_PROCESSING2"
    "DSP_EXT_AUTHORISING2"
    "DSP_EXT_NOTSUPPORTED"
    "DSP_EXT_NOTSUPPORTEDRM"
    "DSP_EXT_CARD_ERROR"
    "DSP_EXT_CARD_ERRORRM"
    "DSP_EXT_NOT_ACCEPTED"
    "DSP_EXT_NOT_ACCEPTEDRM"
    "DSP_EXT_CANCELED"
    "DSP_EXT_CANCELEDRM"
         */
        void displayPredefinedScreen(ScreenIndex screenIndex, string languageCode, DeviceResponseHandler deviceResponseHandler);
    }
}
