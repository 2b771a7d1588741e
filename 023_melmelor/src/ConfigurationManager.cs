/*
 * Commands that configure and query a card reader: beeps, display, EMV AID and public-key lists,
 * data object lists, contactless and user interface options, keys, logs, firmware information and
 * MAC work. Every member returns void, so results can come back only through a callback argument.
 * Most members take a DeviceResponseHandler for that. setCommandTimeout and the setExpected...DOL
 * members take no handler and so give the caller no result path. performJsonProvisioning also
 * takes an IDownloadCallback for download progress, errors and completion.
 */
using System.Collections.Generic;

namespace melmelor
{
    public interface ConfigurationManager
    { 
        void sendRawCommand(string command, DeviceResponseHandler deviceResponseHandler);
        void generateBeep(DeviceResponseHandler deviceResponseHandler);
        void clearDisplay(DeviceResponseHandler deviceResponseHandler);
        void getDeviceCapabilities(DeviceResponseHandler deviceResponseHandler);
        void clearAIDSList(DeviceResponseHandler deviceResponseHandler);
        void clearPublicKeys(DeviceResponseHandler deviceResponseHandler);
        /// <summary>
        /// The three AID submissions take a HashSet, so identifiers that are equal under
        /// ApplicationIdentifier's Equals and GetHashCode reach the call only once, and the
        /// caller's order is not kept.
        /// </summary>
        void submitAIDList(HashSet<ApplicationIdentifier> applicationIdentifiers, DeviceResponseHandler deviceResponseHandler);
        void submitContactlessAIDList(HashSet<ApplicationIdentifier> applicationIdentifiers, DeviceResponseHandler deviceResponseHandler);
        void submitAIDWithTLVDataList(HashSet<ApplicationIdentifier> applicationIdentifiers, DeviceResponseHandler deviceResponseHandler);
        void submitPublicKey(PublicKey publicKey, DeviceResponseHandler deviceResponseHandler);
        /// <summary>
        /// The set...DOL members take a List, which keeps the caller's parameter order, unlike the
        /// HashSet AID members.
        /// </summary>
        void setAmountDOL(List<Parameter> parameterList, DeviceResponseHandler deviceResponseHandler);
        void setContactlessOnlineDOL(List<Parameter> parameterList, DeviceResponseHandler deviceResponseHandler);
        void setOnlineDOL(List<Parameter> parameterList, DeviceResponseHandler deviceResponseHandler);
        void setResponseDOL(List<Parameter> parameterList, DeviceResponseHandler deviceResponseHandler);
        void setContactlessResponseDOL(List<Parameter> parameterList, DeviceResponseHandler deviceResponseHandler);
        /// <summary>
        /// These five mirror the five set...DOL members above (amount, online, contactless online,
        /// response, contactless response) but take no handler.
        /// </summary>
        void setExpectedAmountDOL(List<Parameter> parameterList);
        void setExpectedOnlineDOL(List<Parameter> parameterList);
        void setExpectedContactlessOnlineDOL(List<Parameter> parameterList);
        void setExpectedResponseDOL(List<Parameter> parameterList);
        void setExpectedContactlessResponseDOL(List<Parameter> parameterList);
        /// <summary>
        /// Eleven bool flags come before the int display time, all passed by position, so swapping
        /// two of them still compiles; named arguments guard the order.
        /// </summary>
        void configureContactlessTransactionsOptions(bool isCVMSupported, bool isAMEXSupported, bool enableCryptogram17, bool enableOnlineCryptogram, bool enableOnline, bool enableMagStripe, bool enableMagChip, bool enableQVSDC, bool enableMSD, bool isDPASEmvSupported, bool isDPASMsrSupported, int contactlessOutcomeDisplayTime, DeviceResponseHandler deviceResponseHandler);
        void enableContactless(DeviceResponseHandler deviceResponseHandler);
        void disableContactless(DeviceResponseHandler deviceResponseHandler);
        void configureUserInterfaceOptions(int cardInsertionTimeout, string merchantLanguageCode, byte pinPadOptions, byte backlightControl, DeviceResponseHandler deviceResponseHandler);
        /// <summary>
        /// This overload adds extended mode, a language count, and a cardholder language menu flag
        /// and list to the shorter overload's four settings.
        /// </summary>
        void configureUserInterfaceOptions(int cardInsertionTimeout, string merchantLanguageCode, byte pinPadOptions, byte backlightControl, bool extendedMode, int numberLanguage, bool cardHolderLanguageMenu, string[] cardHolderLanguageList, DeviceResponseHandler deviceResponseHandler);
        void readVersion(DeviceResponseHandler devResponseHandler);
        void readVersionExt(DeviceResponseHandler devResponseHandler);
        void setCommandTimeout(int timeout);
        void retrieveKSN(DeviceResponseHandler devResp);
        void resetDevice(DeviceResponseHandler devResp);
        void revokePublicKey(PublicKey key, DeviceResponseHandler devResp);
        void loadSessionKey(int keyLength, string sessionKeyLocator, string masterKeyLocator, string encryptedKey, string checkValue, string id, DeviceResponseHandler devResp);
        /// <summary>
        /// Same arguments as the overload above, plus a KeyUsage for the loaded key.
        /// </summary>
        void loadSessionKey(int keyLength, KeyUsage keyUsage, string sessionKeyLocator, string masterKeyLocator, string encryptedKey, string checkValue, string id, DeviceResponseHandler devResp);
        void readKeyMapInfo(DeviceResponseHandler devResponseHandler);
        void setEnergySaverModeTime(int time, DeviceResponseHandler devResp);
        void setShutDownModeTime(int time, DeviceResponseHandler devResp);
        void getDeviceStatistics(DeviceResponseHandler devResp);
        /// <summary>
        /// Version calls pick a part by FirmwareComponentType, which has Overall on top of the two
        /// parts in FirmwareChecksumType used by getFirmwareChecksumInfo.
        /// </summary>
        void setFirmwareVersion(FirmwareComponentType type, string version, DeviceResponseHandler devResp);
        void getFirmwareVersion(FirmwareComponentType type, DeviceResponseHandler handler);
        void getFirmwareChecksumInfo(FirmwareChecksumType type, DeviceResponseHandler handler);
        void configureBeep(bool disableReadMagneticCardBeep, bool disableRemoveCardBeep, bool disableEMVStartTransactionBeep, DeviceResponseHandler handler);
        void setApplicationSelectionFlag(ApplicationSelectionOption option, DeviceResponseHandler handler);
        void changeSystemLanguage(LanguageCode language, DeviceResponseHandler handler);
        void enableRKIMode(DeviceResponseHandler devResp);
        void triggerRKI(string rkmsKey, DeviceResponseHandler devResp);
        void getCardInsertionStatus(DeviceResponseHandler devResp);
        /// <summary>
        /// Overload of retrieveKSN that names a key location index; the other form names none.
        /// </summary>
        void retrieveKSN(int keyLocationIndex, DeviceResponseHandler devResp);
        void setE2EKey(int slot, DeviceResponseHandler devResp);
        /// <summary>
        /// Recording has start and stop pairs for the default path and for USB, and only the
        /// default start takes transactionLogsOnly.
        /// </summary>
        void startLogRecord(bool transactionLogsOnly, DeviceResponseHandler devResp);
        void stopLogRecord(DeviceResponseHandler devResp);
        void startLogRecordViaUSB(DeviceResponseHandler devResp);
        void stopLogRecordViaUSB(DeviceResponseHandler devResp);
        void retrieveLog(DeviceResponseHandler devResp);
        void deleteLog(DeviceResponseHandler devResp);
        void resetLog(DeviceResponseHandler devResp);
        void performJsonProvisioning(string path, DeviceResponseHandler devResp, IDownloadCallback downloadCB);
        /// <summary>
        /// Colors come green, red, blue, so passing an RGB triple in order swaps red and green:
        /// meaning pure red (255, 0, 0) lands as green 255.
        /// </summary>
        void changeBackgroundColor(int greenColor, int redColor, int blueColor, DeviceResponseHandler deviceResponseHandler);
        void selectRsaOaepPublicKey(string keyName, DeviceResponseHandler devResp);
        void deleteRsaOaepPublicKey(string keyName, DeviceResponseHandler devResp);
        void updateRsaOaepPublicKeyDynamically(string keyName, string keyFile, string signature, DeviceResponseHandler devResp);
        void echo(DeviceResponseHandler devResp);
        void computeMacWithMasterSessionEncryption(MacAlgorithm algorithm, string keyLocator, string macData, DeviceResponseHandler devResp);
        /// <summary>
        /// This overload adds whether an encrypted PAN is inside macData, with its offset and
        /// length; the shorter one takes only algorithm, key locator and data.
        /// </summary>
        void computeMacWithMasterSessionEncryption(MacAlgorithm algorithm, string keyLocator, bool isEncryptedPANIncludedInMacData, int encryptedPANOffset, int encryptedPANLength, string macData, DeviceResponseHandler devResp);
        void verifyMacWithMasterSessionEncryption(MacAlgorithm algorithm, string keyLocator, string mac, string macInputData, DeviceResponseHandler devResp);
    }
}
