/*
 * Exposes a card reader's commands to managed code by forwarding each call through P/Invoke to
 * functions in a native library. Most public methods follow one path. They wrap the caller's
 * DeviceResponseHandler in a proxy from nativeDeviceResponseHandler.Attach, then start the
 * matching native function on a thread-pool task with the proxy's progress and response delegates,
 * so the method returns at once and results arrive only through those delegates. Lists of
 * identifiers, keys and command pairs are first turned into JSON or plain strings and copied into
 * unmanaged ANSI memory, and arrays of those pointers are handed over. Firmware update and JSON
 * provisioning report through a DownloadCallback kept in the shared static
 * DeviceManager.nativeDownloadCallbackStatic. The expected-DOL setters and isReady run
 * synchronously on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
namespace melmelor
{
/// <summary>
/// Derives from DeviceManager and implements the other two types. getConfigurationManager and
/// getTransactionManager both return this same instance, so every role ends in the same set of
/// native calls.
/// </summary>
internal class LandiReader : DeviceManager, ConfigurationManager, TransactionManager
{

/// <summary>
/// Every import uses StdCall and the default DllImport character set, which is ANSI. Each string
/// parameter therefore crosses as a pointer to an ANSI copy that lives for the duration of the
/// call. The two delegate parameters cross as function pointers that the native side calls for
/// progress and for the final response.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeGenerateBeep(
    DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeChangeBackgroundColor(int greenColor, int redColor, int blueColor, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
/// <summary>
/// This import returns an int, unlike its neighbours. getDeviceCapabilities keeps that value inside
/// its task, so callers learn the outcome only through the two delegates.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern int nativeGetDeviceCapabilities(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSendRawCommand(string command, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeClearAIDSList(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeClearPublicKeys(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
/// <summary>
/// Takes an array of pointers to unmanaged ANSI strings plus their count. Each string is one
/// JSON-serialized ApplicationIdentifier built by submitAIDList. The contactless and TLV imports
/// below take the same layout.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSubmitAIDList(IntPtr[] AIDList, Int32 AIDListSize, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSubmitContactlessAIDList(IntPtr[] AIDList, Int32 AIDListSize, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSubmitAIDWithTLVDataList(IntPtr[] AIDList, Int32 AIDListSize, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSubmitPublicKey(IntPtr key, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
/// <summary>
/// The Parameter values go as a managed array that the marshaler converts for the call, paired with
/// its length. The other progress-reporting DOL setters use the same layout.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSetAmountDOL(Parameter[] parameterList, Int32 parameterListSize, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSetContactlessOnlineDOL(Parameter[] parameterList, Int32 parameterListSize, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSetOnlineDOL(Parameter[] parameterList, Int32 parameterListSize, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSetResponseDOL(Parameter[] parameterList, Int32 parameterListSize, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSetContactlessResponseDOL(Parameter[] parameterList, Int32 parameterListSize, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
/// <summary>
/// The five Expected-DOL imports take no delegates. Their wrappers call them directly, and the
/// caller's thread waits until the native function returns.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSetExpectedAmountDOL(Parameter[] parameterList, Int32 parameterListSize);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSetExpectedOnlineDOL(Parameter[] parameterList, Int32 parameterListSize);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSetExpectedContactlessOnlineDOL(Parameter[] parameterList, Int32 parameterListSize);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSetExpectedResponseDOL(Parameter[] parameterList, Int32 parameterListSize);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSetExpectedContactlessResponseDOL(Parameter[] parameterList, Int32 parameterListSize);
/// <summary>
/// Receives a flat array in which even indices hold parameter names and odd indices hold their
/// values. The count argument is the total number of elements, not the number of pairs.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSendCommand(IntPtr[] parameterList, Int32 parameterListSize, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
/// <summary>
/// None of these Boolean parameters has a MarshalAs attribute, so each is marshalled with the
/// P/Invoke default for bool, a four-byte Win32 BOOL. nativeConfigureBeep is the one import here
/// that forces one-byte values.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeConfigureContactlessTransactionsOptions(Boolean isCVMSupported,
                    Boolean isAMEXSupported,
                    Boolean enableCryptogram17,
                    Boolean enableOnlineCryptogram,
                    Boolean enableOnline,
                    Boolean enableMagStripe,
                    Boolean enableMagChip,
                    Boolean enableQVSDC,
                    Boolean enableMSD,
                    Boolean isDPASEmvSupported,
                    Boolean isDPASMsrSupported,
                    int contactlessOutcomeDisplayTime, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeEnableContactless(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeDisableContactless(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
/// <summary>
/// cardHolderLanguageList is a native array of pointers to unmanaged strings and carries no length
/// of its own. numberLanguage travels as a separate argument.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
 protected static extern void nativeConfigureUserInterfaceOptions(int cardInsertionTimeout,
                    string merchantLanguageCode,
                    byte pinPadOptions,
                    byte backLightControl,Boolean extendedMode,Int32 numberLanguage,
                    Boolean cardHolderLanguageMenu,
                    IntPtr[] cardHolderLanguageList, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
/// <summary>
/// Both promptPinTDESBlockWithEncryptedPAN overloads end in this entry point, so a bypass option is
/// always supplied.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativepromptPinTDESBlockWithEncryptedPANwithPinByPass(LanguageCode languageCode, string pinBlockFormat, string keyLocator, string cardLast4Digits, string macData, Boolean clearOnlyLastDigitEntered,
                    int interDigitTimeout, PinByPassOption option, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeReadVersion(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeReadVersionExt(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
/// <summary>
/// The cancel and timeout imports take no delegates. Their wrappers only fire them and report
/// nothing back.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeCancelLastCommand();
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSetCommandTimeout(int timeout);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeRetrieveKSN(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeReadKeyMapInfo(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeResetDevice(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

/// <summary>
/// Receives the public key as a pointer to its JSON text in unmanaged memory, the same form
/// nativeSubmitPublicKey takes.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeRevokePublicKey(IntPtr key, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
/// <summary>
/// keyUsage is an enum and is marshalled as its underlying integer. keyLength is passed as given,
/// with no check on the managed side.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeLoadSessionKey(int keyLength, KeyUsage keyUsage, string sessionKeyLocator, string masterKeyLocator,
                   string encryptedKey, string checkValue, string id,
                   DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeCollectKeyedCardData(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeCollectZipCode(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeCollectTipAmount(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeCollectKeyedCardDataWithKeyedData(KeyedData keyedData, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeEnergySaverModeTimeCommand(int time, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeShutDownModeTimeCommand(int time, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeWriteText(int row, int column, DisplayTextCharset charset, string text, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
/// <summary>
/// menuOptions arrives as a marshalled string array with an explicit size. The size is needed
/// because a native array doesn't carry its own length.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeShowMenuOptions(string menuTitle, string[] menuOptions, DisplayTextCharset charset, int size, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeEnableFirmwareUpdateMode(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
/// <summary>
/// Firmware update reports through three download delegates instead of the progress and response
/// pair. It takes the reader's version information as JSON text.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
 protected static extern void nativeUpdateFirmware(
                    String filePath,
                    DeviceManager.onDownloadProgressCallbackDel downloadProgressCBFunction, DeviceManager.onDownloadErrorCallbackDel downloadErrorCBFunction, DeviceManager.onDownloadCompleteCallbackDel downloadCompleteCBFunction, Boolean bSmartUpdate, String readerVersionInfo, Boolean bRepackageOnly);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeCancelFirmwareUpdate();
/// <summary>
/// Returns a status code directly rather than through a delegate. isReady maps that code to a
/// DeviceStatus on the caller's thread.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern int nativeIsReady();

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeGetDeviceStatistics(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeWaitForCardRemoval(int timeInMilliSec, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativepromptPinMasterSessionKeyWithEncryptedPAN(string languageCode, string pinBlockFormat, string keyLocator, string cardLast4Digits, Boolean clearOnlyLastDigitEntered, int interDigitTimeout, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeEnableBackLight(Boolean enable, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeClearDisplay(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeReturnToHomeScreen(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSetFirmwareVersion(FirmwareComponentType type, string version, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeGetFirmwareVersion(FirmwareComponentType type, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeGetFirmwareChecksumInfo(FirmwareChecksumType type, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

/// <summary>
/// Each flag is forced to a one-byte value with UnmanagedType.U1, unlike the four-byte default used
/// by the other Boolean imports.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeConfigureBeep([MarshalAs(UnmanagedType.U1)] Boolean disableReadMagneticCardBeep, [MarshalAs(UnmanagedType.U1)] Boolean disableRemoveCardBeep,
                   [MarshalAs(UnmanagedType.U1)] Boolean disableEMVStartTransactionBeep, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSetApplicationSelectionFlag(ApplicationSelectionOption applicationSelectionOption, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeChangeSystemLanguage(LanguageCode languageCode, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeEnableRKIMode(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
 protected static extern void nativeTriggerRKI(
                    String rkmsKey, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeCaptureKeyPress(int timeout, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeGetCardInsertionStatus(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSetE2EKey(int slot, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeRetrieveKSNExt(int keyLocationIndex, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeStartLogRecord(Boolean transactionLogsOnly, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeStopLogRecord(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeStartLogRecordViaUSB(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeStopLogRecordViaUSB(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeRetrieveLog(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeDeleteLog(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeResetLog(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

/// <summary>
/// The VAS imports take only the response delegate. For these calls the proxy's progress delegate
/// is never handed to the native side.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeGetVASVersion(DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeGetVASMerchantsCount(DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeClearVASMerchants(DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeGetVASErrorMessage(DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeGetVASExchangedMessagesLog(DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeEnableVASMode(VasMode vasMode, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeEnableVASPLSEState(bool isEnabled, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeGetVASDataforMerchant(int merchantIndex, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeAddVASMerchant(VasMode mode, string merchantId, string merchantURL, string categoryFilter, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeEnableVASModeForMerchant(VasMode vasMode, string merchantId, DeviceManager.onResponseCallbackDel cbFunction1);
/// <summary>
/// Provisioning takes both sets of delegates: the progress and response pair from the proxy, and
/// the three download delegates from the shared DownloadCallback.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
 protected static extern void nativePerformJsonProvisioning(
                    String path, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1,
                    DeviceManager.onDownloadProgressCallbackDel downloadProgressCBFunction, DeviceManager.onDownloadErrorCallbackDel downloadErrorCBFunction, DeviceManager.onDownloadCompleteCallbackDel downloadCompleteCBFunction);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeSelectRsaOaepPublicKey(string keyName, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeDeleteRsaOaepPublicKey(string keyName, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeUpdateRsaOaepPublicKeyDynamically(string keyName, string keyFile, string signature, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeEcho(DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeComputeMacWithMasterSessionEncryption(MacAlgorithm algorithm, string keyLocator, string macData, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

/// <summary>
/// Adds a flag for whether an encrypted PAN is inside macData, plus its offset and length. Only the
/// longer computeMacWithMasterSessionEncryption overload reaches this entry point.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeComputeMacWithMasterSessionEncryptionP106(
                    MacAlgorithm algorithm, string keyLocator, Boolean isEncryptedPANIncludedInMacData,
                    int encryptedPANOffset, int encryptedPANLength, string macData, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeVerifyMacWithMasterSessionEncryption(MacAlgorithm algorithm, string keyLocator,
                    string mac, string macInputData, DeviceManager.onProgressCallbackDel cbFunction, DeviceManager.onResponseCallbackDel cbFunction1);

/// <summary>
/// Like the VAS imports, this takes only a response delegate.
/// </summary>
[DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
protected static extern void nativeDisplayPredefinedScreen(ScreenIndex screenIndex, string languageCode, DeviceManager.onResponseCallbackDel cbResponse);

/* Delegate */
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
protected delegate void CallbackDelegate(IntPtr response);

// Default Constructor
public LandiReader() { }

/* Configuration related methods */
public override ConfigurationManager getConfigurationManager() { return this; }

/* Transaction related methods */
public override TransactionManager getTransactionManager() { return this; }

/// <summary>
/// Reports no device type, so every caller of getType must handle null.
/// </summary>
public override DeviceType? getType() {return null;}

/// <summary>
/// No keypad control object is offered. Callers get null.
/// </summary>
public override KeyPadControl getKeyPadControl() { return null; }

/// <summary>
/// Display control also returns null. writeText, clearDisplay and showMenuOptions on this class
/// drive the display directly instead.
/// </summary>
public override DisplayControl getDisplayControl() {return null; }

/// <summary>
/// Pattern for the wrappers that follow. Attach turns the caller's handler into a proxy whose
/// delegates the native side can call. Task.Run moves the blocking native call onto a thread-pool
/// thread, so this method returns before the beep sounds and devResp hears about it only through
/// the proxy.
/// </summary>
public void generateBeep(DeviceResponseHandler devResp)
{
         // The lambda captures proxy, so the proxy and its delegates stay reachable for as long as
         // the task runs.
         nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
         // The Task sits only in a local variable and nothing waits on it. An exception thrown by
         // the native call stays inside the task and does not reach the caller of generateBeep.
         Task task = Task.Run( ()=> nativeGenerateBeep(proxy.onProgressCallbackDel,proxy.onResponseCallbackDel));
}

/// <summary>
/// The colour components are forwarded in green, red, blue order, matching the native signature.
/// Reordering one side without the other would change the colour shown.
/// </summary>
public void changeBackgroundColor(int greenColor, int redColor, int blueColor, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeChangeBackgroundColor(greenColor, redColor, blueColor, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}
/// <summary>
/// Returns nothing to its caller. Whatever the device reports arrives through the proxy's
/// delegates.
/// </summary>
public void getDeviceCapabilities(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task<int> task = Task.Run( ()=>
    nativeGetDeviceCapabilities(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// command is forwarded exactly as given. Nothing on the managed side formats it or checks it.
/// </summary>
public void sendRawCommand(string command, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeSendRawCommand(command, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));

}

/// <summary>
/// Calling clearAIDSList and then submitAIDList back to back starts two independent tasks, and
/// nothing here makes the clear reach the native side first. Wait for this call's response callback
/// before submitting a new list if the order matters.
/// </summary>
public void clearAIDSList(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeClearAIDSList(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));

}

/// <summary>
/// The same ordering rule applies before submitPublicKey: wait for this response before sending new
/// keys.
/// </summary>
public void clearPublicKeys(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeClearPublicKeys(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// Flattens the set into unmanaged JSON strings. For a set of 3 identifiers it builds a 3-element
/// pointer array, serializes each entry with Json.NET, copies each text with StringToHGlobalAnsi,
/// and passes the array with count 3.
/// </summary>
public void submitAIDList(HashSet<ApplicationIdentifier> aidList, DeviceResponseHandler devResp)
{
    // A HashSet has no index, so it is copied to an array first, in whatever enumeration order the
    // set gives. A null set throws NullReferenceException here on the caller's thread, before any
    // task starts.
    ApplicationIdentifier[] aidListArray = new ApplicationIdentifier[aidList.Count];
    aidList.CopyTo(aidListArray);
    IntPtr[] s_array = new IntPtr[aidList.Count];
    // An empty set gives zero-length arrays, so the loop is skipped and the native call still runs
    // with count 0.
    for (int i = 0; i < aidListArray.Length; i++) {
        // Each identifier becomes Json.NET text, so the native side parses JSON rather than
        // reading a binary structure.
        String json = JsonConvert.SerializeObject(aidListArray[i]);
        s_array[i] = Marshal.StringToHGlobalAnsi(json);

    }
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeSubmitAIDList(s_array, aidList.Count, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// Builds the same JSON pointer array as submitAIDList and sends it to the contactless AID entry
/// point.
/// </summary>
public void submitContactlessAIDList(HashSet<ApplicationIdentifier> aidList, DeviceResponseHandler devResp)
{
    ApplicationIdentifier[] aidListArray = new ApplicationIdentifier[aidList.Count];
    aidList.CopyTo(aidListArray);
    IntPtr[] s_array = new IntPtr[aidList.Count];
    for (int i = 0; i < aidListArray.Length; i++) {
        String json = JsonConvert.SerializeObject(aidListArray[i]);
        s_array[i] = Marshal.StringToHGlobalAnsi(json);
    }
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeSubmitContactlessAIDList(s_array, aidList.Count, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));

}

/// <summary>
/// Builds the same JSON pointer array as submitAIDList, but here the task also releases the
/// unmanaged strings once the native call has returned.
/// </summary>
public void submitAIDWithTLVDataList(HashSet<ApplicationIdentifier> aidList, DeviceResponseHandler devResp)
{
    ApplicationIdentifier[] aidListArray = new ApplicationIdentifier[aidList.Count];
    aidList.CopyTo(aidListArray);
    IntPtr[] s_array = new IntPtr[aidList.Count];
    for (int i = 0; i < aidListArray.Length; i++) {
        String json = JsonConvert.SerializeObject(aidListArray[i]);
        s_array[i] = Marshal.StringToHGlobalAnsi(json);
    }

    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    // The free loop is inside the same task and runs after the native call, because the native
    // side reads the strings while it works. Freeing them any earlier would leave it reading
    // released memory.
    Task task = Task.Run( ()=>{
        nativeSubmitAIDWithTLVDataList(s_array, aidList.Count, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel);
        // aidListArray.Length equals s_array's length, so each allocated pointer is freed exactly
        // once.
        for(int i = 0; i < aidListArray.Length; i++)
        {
            // Memory from StringToHGlobalAnsi lies outside the garbage collector. FreeHGlobal is
            // the only thing that gives each entry back.
            Marshal.FreeHGlobal(s_array[i]);
        }
    });

}

/// <summary>
/// Serializes the whole PublicKey to JSON and passes the native side a pointer to an unmanaged ANSI
/// copy of that text.
/// </summary>
public void submitPublicKey(PublicKey key, DeviceResponseHandler devResp)
{
    String json = JsonConvert.SerializeObject(key);
    // The lambda captures keyPnt, so it is the pointer, not the managed string, that reaches the
    // native function.
    IntPtr keyPnt = Marshal.StringToHGlobalAnsi(json);
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeSubmitPublicKey(keyPnt, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// Unlike the AID methods, this converts the list inside the lambda, so ToArray and Count run on
/// the thread-pool thread when the task starts. Changing parameterList after this method returns
/// can change what is sent.
/// </summary>
public void setAmountDOL(List<Parameter> parameterList, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    // A null list throws inside the task, not in this method, so the caller sees no exception.
    Task task = Task.Run( ()=>
    nativeSetAmountDOL(parameterList.ToArray(), parameterList.Count, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// Uses the same deferred conversion as setAmountDOL; only the native entry point differs.
/// </summary>
public void setContactlessOnlineDOL(List<Parameter> parameterList, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeSetContactlessOnlineDOL(parameterList.ToArray(), parameterList.Count, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// Also follows setAmountDOL, so the list must stay unchanged until the task has read it.
/// </summary>
public void setOnlineDOL(List<Parameter> parameterList, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeSetOnlineDOL(parameterList.ToArray(), parameterList.Count, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void setResponseDOL(List<Parameter> parameterList, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeSetResponseDOL(parameterList.ToArray(), parameterList.Count, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void setContactlessResponseDOL(List<Parameter> parameterList, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeSetContactlessResponseDOL(parameterList.ToArray(), parameterList.Count, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// Runs synchronously on the caller's thread, with no handler and no task. It returns only when the
/// native function does, and any exception surfaces right here.
/// </summary>
public void setExpectedAmountDOL(List<Parameter> parameterList) {
    nativeSetExpectedAmountDOL(parameterList.ToArray(), parameterList.Count);
}

/// <summary>
/// Makes the same direct call as setExpectedAmountDOL. An empty list passes a zero-length array and
/// count 0.
/// </summary>
public void setExpectedOnlineDOL(List<Parameter> parameterList) {
    nativeSetExpectedOnlineDOL(parameterList.ToArray(), parameterList.Count);
}

public void setExpectedContactlessOnlineDOL(List<Parameter> parameterList) {
    nativeSetExpectedContactlessOnlineDOL(parameterList.ToArray(), parameterList.Count);
}

public void setExpectedResponseDOL(List<Parameter> parameterList) {
    nativeSetExpectedResponseDOL(parameterList.ToArray(), parameterList.Count);
}

public void setExpectedContactlessResponseDOL(List<Parameter> parameterList) {
    nativeSetExpectedContactlessResponseDOL(parameterList.ToArray(), parameterList.Count);
}

/// <summary>
/// Flattens the dictionary into name/value pairs. With input {A: "1", B: "2"}, s_array becomes
/// [name of A, "1", name of B, "2"] and the native call receives 4, twice the pair count.
/// </summary>
public void sendCommand(Dictionary<Parameter,String> input, DeviceResponseHandler devResp) {
    int parameterListCount = 0;
    // Sized at two slots per entry, so every key and its value have a place and no slot stays
    // empty after the loop.
    IntPtr[] s_array = new IntPtr[input.Count*2];
    // Dictionary enumeration order decides the order of the pairs, but each key is always followed
    // directly by its own value.
    foreach(KeyValuePair<Parameter,String> kvp in input)
    {
        // RUAParameter.getStringFromParameter turns the key into its string form before copying.
        // The value string is copied unchanged.
        s_array[parameterListCount] = Marshal.StringToHGlobalAnsi(RUAParameter.getStringFromParameter(kvp.Key));
        // parameterListCount advances once per string, so after the loop it equals input.Count * 2
        // and bounds the free loop below.
        parameterListCount++;
        // StringToHGlobalAnsi returns IntPtr.Zero for a null value, so a null value reaches the
        // native side as a null pointer.
        s_array[parameterListCount] = Marshal.StringToHGlobalAnsi(kvp.Value);
        parameterListCount++;
    }
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>{
    // The strings are freed only after nativeSendCommand returns, in the same task, so they stay
    // valid for the whole native call.
    nativeSendCommand(s_array, input.Count*2, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel);
    for( int i = 0; i < parameterListCount; i++)
        {
            Marshal.FreeHGlobal(s_array[i]);
        }
    });


}


/// <summary>
/// Passes the eleven flags and the display time straight through in declared order. The native
/// signature uses the same order, so reordering either side alone would swap settings without any
/// error.
/// </summary>
public void configureContactlessTransactionsOptions(Boolean isCVMSupported,
                    Boolean isAMEXSupported,
                    Boolean enableCryptogram17,
                    Boolean enableOnlineCryptogram,
                    Boolean enableOnline,
                    Boolean enableMagStripe,
                    Boolean enableMagChip,
                    Boolean enableQVSDC,
                    Boolean enableMSD,
                    Boolean isDPASEmvSupported,
                    Boolean isDPASMsrSupported,
                    int contactlessOutcomeDisplayTime, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeConfigureContactlessTransactionsOptions(isCVMSupported, isAMEXSupported, enableCryptogram17, enableOnlineCryptogram,
                                                  enableOnline, enableMagStripe, enableMagChip, enableQVSDC, enableMSD, isDPASEmvSupported,
                                                  isDPASMsrSupported, contactlessOutcomeDisplayTime, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// enableContactless and disableContactless each start their own task. Issued back to back, they
/// don't settle which one reaches the device first.
/// </summary>
public void enableContactless(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeEnableContactless(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void disableContactless(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeDisableContactless(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// Shorter overload. It sets extendedMode to false, numberLanguage to 0, the menu flag to false and
/// the language list to null; the full overload turns that null list into an empty array.
/// </summary>
public void configureUserInterfaceOptions(int cardInsertionTimeout,
                                            string merchantLanguageCode,
                                            byte pinPadOptions,
                                            byte backLightControl, DeviceResponseHandler devResp)
    {
        this.configureUserInterfaceOptions(cardInsertionTimeout, merchantLanguageCode, pinPadOptions, backLightControl, false, 0, false, null, devResp);
    }

public void configureUserInterfaceOptions(int cardInsertionTimeout,
                    string merchantLanguageCode,
                    byte pinPadOptions,
                    byte backLightControl, Boolean extendedMode, int numberLanguage,
                    Boolean cardHolderLanguageMenu,
                    String[] cardHolderLanguageList, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    // A null list becomes an empty array, so the loop is skipped and an empty pointer array goes
    // to the native side. Otherwise ToArray makes a copy, so later edits to the caller's array
    // don't affect what is sent.
    String[] cardHolderLanguageNames = cardHolderLanguageList != null ? cardHolderLanguageList.ToArray() : new string[0];
    IntPtr[] cardHolderLanguageArray = new IntPtr[cardHolderLanguageNames.Count()];
    for( int i = 0; i < cardHolderLanguageNames.Length; i++)
    {
        // Each name is JSON-serialized, so the name en becomes "en" including its two quote
        // characters, and that quoted text is what the native side receives.
        String iso = JsonConvert.SerializeObject(cardHolderLanguageNames[i]);
        cardHolderLanguageArray[i] = Marshal.StringToHGlobalAnsi(iso);
    }
    // numberLanguage is forwarded as given and is not derived from the list's length. The caller
    // must keep the two consistent.
    Task task = Task.Run( ()=>
    nativeConfigureUserInterfaceOptions(cardInsertionTimeout, merchantLanguageCode, pinPadOptions, backLightControl, extendedMode, numberLanguage,
                                        cardHolderLanguageMenu, cardHolderLanguageArray, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}
public void promptPinTDESBlockWithEncryptedPAN(LanguageCode languageCode, string pinBlockFormat, string keyLocator, string cardLast4Digits, string macData,
                                                Boolean clearOnlyLastDigitEntered, int interDigitTimeout , DeviceResponseHandler devResp)
{
    this.promptPinTDESBlockWithEncryptedPAN(languageCode, pinBlockFormat, keyLocator, cardLast4Digits, macData, clearOnlyLastDigitEntered, interDigitTimeout, PinByPassOption.PinByPassOptionDefault, devResp);
}

/// <summary>
/// languageCode is an enum and crosses as its integer value. cardLast4Digits and macData go as
/// plain strings with no managed-side checks.
/// </summary>
public void promptPinTDESBlockWithEncryptedPAN(LanguageCode languageCode, string pinBlockFormat, string keyLocator, string cardLast4Digits, string macData,
                    Boolean clearOnlyLastDigitEntered, int interDigitTimeout, PinByPassOption option , DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativepromptPinTDESBlockWithEncryptedPANwithPinByPass(languageCode, pinBlockFormat, keyLocator, cardLast4Digits, macData, clearOnlyLastDigitEntered, interDigitTimeout, option, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void readVersion(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeReadVersion(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void readVersionExt(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeReadVersionExt(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// Sends the cancel on a thread-pool task and returns at once. There is no handler, so nothing here
/// confirms that anything was cancelled.
/// </summary>
public void cancelLastCommand()
{
    Task task = Task.Run( ()=>
    nativeCancelLastCommand());
}

/// <summary>
/// timeout is forwarded unchanged. Because the call runs on its own task, a command issued right
/// after setCommandTimeout can reach the native side before the new timeout does.
/// </summary>
public void setCommandTimeout(int timeout)
{
    Task task = Task.Run( ()=>
    nativeSetCommandTimeout(timeout));
}

/// <summary>
/// The overload that takes a key location index calls nativeRetrieveKSNExt instead of this entry
/// point.
/// </summary>
public void retrieveKSN(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeRetrieveKSN(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void readKeyMapInfo(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeReadKeyMapInfo(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void resetDevice(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeResetDevice(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// The native side receives the key in the same JSON form that submitPublicKey sends.
/// </summary>
public void revokePublicKey(PublicKey key, DeviceResponseHandler devResp)
{
    String json = JsonConvert.SerializeObject(key);
    IntPtr keyPnt = Marshal.StringToHGlobalAnsi(json);
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeRevokePublicKey(keyPnt, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// Overload without a keyUsage argument; it sends KeyUsage.Unused in its place.
/// </summary>
public void loadSessionKey(int keyLength, string sessionKeyLocator, string masterKeyLocator,
                            string encryptedKey, string checkValue,  string id, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeLoadSessionKey(keyLength, KeyUsage.Unused, sessionKeyLocator, masterKeyLocator, encryptedKey, checkValue,  id, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void loadSessionKey(int keyLength, KeyUsage keyUsage, string sessionKeyLocator, string masterKeyLocator,
                           string encryptedKey, string checkValue,  string id, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeLoadSessionKey(keyLength, keyUsage, sessionKeyLocator, masterKeyLocator, encryptedKey, checkValue,  id, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// The two CollectKeyedCardData overloads reach different entry points. This one sends no input;
/// the other also passes a KeyedData.
/// </summary>
public void CollectKeyedCardData(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeCollectKeyedCardData(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void CollectZipCode(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeCollectZipCode(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void CollectTipAmount(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeCollectTipAmount(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void CollectKeyedCardData(KeyedData keyedData, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeCollectKeyedCardDataWithKeyedData(keyedData, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// time is forwarded unchanged, with no range check on this side.
/// </summary>
public void setEnergySaverModeTime(int time, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeEnergySaverModeTimeCommand(time, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// Forwards time unchanged to a separate shutdown entry point, the same way setEnergySaverModeTime
/// does.
/// </summary>
public void setShutDownModeTime(int time, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeShutDownModeTimeCommand(time, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// row, column and charset are forwarded unchanged. Nothing here checks them against the size of
/// the display.
/// </summary>
public void writeText(int row, int column, DisplayTextCharset charset, string text, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeWriteText(row, column, charset, text, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// menuOptions.ToArray and Count run inside the lambda, so the list is read when the task starts.
/// Count is sent as the size the native side uses to walk the array.
/// </summary>
public void showMenuOptions(string menuTitle, List<string> menuOptions, DisplayTextCharset charset, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeShowMenuOptions(menuTitle, menuOptions.ToArray(), charset, menuOptions.Count, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// Uses the usual proxy path, unlike UpdateFirmware, which reports through download delegates.
/// </summary>
public override void enableFirmwareUpdateMode(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeEnableFirmwareUpdateMode(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// When path is null or empty, nothing happens and no callback is ever called.
/// </summary>
public override void UpdateFirmware(String path, IDownloadCallback downloadCB, Boolean bSmartUpdate, ReaderVersionInfo readerInfo, bool bRepackageOnly)
    {
    if (!string.IsNullOrEmpty(path))
    {
        // Stores the new DownloadCallback in a static field shared with performJsonProvisioning.
        // This replaces whatever callback an earlier update or provisioning left there.
        DeviceManager.nativeDownloadCallbackStatic = new DownloadCallback(downloadCB, true);
        // toJson runs on the caller's thread. A null readerInfo throws here, after the static
        // callback has already been replaced but before any native call starts.
        String readerVersionInfo = readerInfo.toJson();
        // The lambda reads DeviceManager.nativeDownloadCallbackStatic when it runs, not when it is
        // created. A call that reassigns the field before this task starts would hand its own
        // delegates to this update.
        Task task = Task.Run(() =>
        nativeUpdateFirmware(path, DeviceManager.nativeDownloadCallbackStatic.onDownloadProgressCallbackDel,
                                DeviceManager.nativeDownloadCallbackStatic.onDownloadErrorCallbackDel,
                                DeviceManager.nativeDownloadCallbackStatic.onDownloadCompleteCallbackDel, bSmartUpdate, readerVersionInfo, bRepackageOnly));
    }
}

/// <summary>
/// Cancels on its own task and has no callback of its own.
/// </summary>
public override void cancelFirmwareUpdate()
{
    Task task = Task.Run( ()=>
    nativeCancelFirmwareUpdate());
}

/// <summary>
/// Runs synchronously. It blocks on nativeIsReady and maps the raw code through
/// RUADeviceStatus.getDeviceStatusFromCode, and the nullable result can be null.
/// </summary>
public override DeviceStatus? isReady()
{
    int ready = nativeIsReady();
    return RUADeviceStatus.getDeviceStatusFromCode(ready);
}

public void getDeviceStatistics(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeGetDeviceStatistics(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// timeInMilliSec is forwarded unchanged. The wait happens inside the task, so this method returns
/// before the card is removed.
/// </summary>
public void waitForCardRemoval(int timeInMilliSec, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeWaitForCardRemoval(timeInMilliSec, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// Unlike the TDES variant, languageCode here is a plain string rather than a LanguageCode enum,
/// and no MAC data or bypass option is sent.
/// </summary>
public void promptPinMasterSessionKeyWithEncryptedPAN(string languageCode, string pinBlockFormat, string keyLocator, string cardLast4Digits,
                                                        Boolean clearOnlyLastDigitEntered, int interDigitTimeout, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativepromptPinMasterSessionKeyWithEncryptedPAN(languageCode, pinBlockFormat, keyLocator, cardLast4Digits, clearOnlyLastDigitEntered, interDigitTimeout, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// enable goes through the default four-byte Boolean marshalling, not the one-byte form used by
/// configureBeep.
/// </summary>
public void enableBackLight(Boolean enable, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeEnableBackLight(enable, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void clearDisplay(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeClearDisplay(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void returnToHomeScreen(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeReturnToHomeScreen(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// setFirmwareVersion and getFirmwareVersion take the same FirmwareComponentType, which crosses as
/// its integer value.
/// </summary>
public void setFirmwareVersion(FirmwareComponentType type, string version, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeSetFirmwareVersion(type, version, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void getFirmwareVersion(FirmwareComponentType type, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeGetFirmwareVersion(type, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void getFirmwareChecksumInfo(FirmwareChecksumType type, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeGetFirmwareChecksumInfo(type, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// The three flags go to the import that marshals them as single bytes, in the order declared here.
/// </summary>
public void configureBeep(Boolean disableReadMagneticCardBeep, Boolean disableRemoveCardBeep, Boolean disableEMVStartTransactionBeep, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeConfigureBeep(disableReadMagneticCardBeep, disableRemoveCardBeep, disableEMVStartTransactionBeep, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void setApplicationSelectionFlag(ApplicationSelectionOption applicationSelectionOption, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeSetApplicationSelectionFlag(applicationSelectionOption, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void changeSystemLanguage(LanguageCode language, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeChangeSystemLanguage(language, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// enableRKIMode and triggerRKI start separate tasks. If the mode has to be on before the trigger,
/// wait for this call's response first.
/// </summary>
public void enableRKIMode(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeEnableRKIMode(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// rkmsKey is forwarded as an ANSI string with no check on this side.
/// </summary>
public void triggerRKI(string rkmsKey, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeTriggerRKI(rkmsKey, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// timeout is forwarded unchanged to the native key-press wait, which runs inside the task.
/// </summary>
public void captureKeyPress(int timeout, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeCaptureKeyPress(timeout, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void getCardInsertionStatus(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeGetCardInsertionStatus(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// slot is forwarded as given, with no range check here.
/// </summary>
public void setE2EKey(int slot, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeSetE2EKey(slot, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// Overload of retrieveKSN that adds a key location index and calls nativeRetrieveKSNExt.
/// </summary>
public void retrieveKSN(int keyLocationIndex, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeRetrieveKSNExt(keyLocationIndex, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// transactionLogsOnly is forwarded unchanged. Stopping is a separate call, stopLogRecord, which
/// runs on its own task.
/// </summary>
public void startLogRecord(Boolean transactionLogsOnly, DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeStartLogRecord(transactionLogsOnly, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void stopLogRecord(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeStopLogRecord(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// The USB start and stop calls reach their own entry points, separate from startLogRecord and
/// stopLogRecord.
/// </summary>
public void startLogRecordViaUSB(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeStartLogRecordViaUSB(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void stopLogRecordViaUSB(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeStopLogRecordViaUSB(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void retrieveLog(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeRetrieveLog(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// deleteLog and resetLog are separate native calls. Neither wrapper adds a confirmation step; the
/// result arrives through devResp.
/// </summary>
public void deleteLog(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeDeleteLog(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

public void resetLog(DeviceResponseHandler devResp)
{
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeResetLog(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// The VAS wrappers still call Attach, but they hand only the proxy's response delegate to the
/// native side.
/// </summary>
public void getVASVersion(DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeGetVASVersion(proxy.onResponseCallbackDel));
}

public void getVASMerchantsCount(DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeGetVASMerchantsCount(proxy.onResponseCallbackDel));
}

public void clearVASMerchants(DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeClearVASMerchants(proxy.onResponseCallbackDel));
}

public void getVASErrorMessage(DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeGetVASErrorMessage(proxy.onResponseCallbackDel));
}

public void getVASExchangedMessagesLog(DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeGetVASExchangedMessagesLog(proxy.onResponseCallbackDel));
}

public void enableVASMode(VasMode vasMode, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeEnableVASMode(vasMode, proxy.onResponseCallbackDel));    
}

public void enableVASPLSEState(bool isEnabled, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeEnableVASPLSEState(isEnabled, proxy.onResponseCallbackDel));    
}

/// <summary>
/// merchantIndex is forwarded unchanged. Nothing here checks it against the count returned by
/// getVASMerchantsCount.
/// </summary>
public void getVASDataforMerchant(int merchantIndex, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeGetVASDataforMerchant(merchantIndex, proxy.onResponseCallbackDel));
}

/// <summary>
/// mode crosses as its integer value. merchantId, merchantURL and categoryFilter are forwarded as
/// given.
/// </summary>
public void addVASMerchant(VasMode mode, string merchantId, string merchantURL, string categoryFilter, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeAddVASMerchant(mode, merchantId, merchantURL, categoryFilter, proxy.onResponseCallbackDel));
}

/// <summary>
/// Overload that adds merchantId and calls nativeEnableVASModeForMerchant instead of
/// nativeEnableVASMode.
/// </summary>
public void enableVASMode(VasMode vasMode, string merchantId, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeEnableVASModeForMerchant(vasMode, merchantId, proxy.onResponseCallbackDel));
}

/// <summary>
/// Replaces the shared static DownloadCallback, as UpdateFirmware does, but builds it with false as
/// the second argument and also attaches the response handler.
/// </summary>
public void performJsonProvisioning(String path, DeviceResponseHandler devResp, IDownloadCallback downloadCB)
{
    DeviceManager.nativeDownloadCallbackStatic = new DownloadCallback(downloadCB, false);
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    // Unlike UpdateFirmware, no empty-path check guards this call, so the native function runs for
    // any path. The lambda reads the static callback field when the task starts.
    Task task = Task.Run( ()=>
    nativePerformJsonProvisioning(path, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel, DeviceManager.nativeDownloadCallbackStatic.onDownloadProgressCallbackDel, DeviceManager.nativeDownloadCallbackStatic.onDownloadErrorCallbackDel, DeviceManager.nativeDownloadCallbackStatic.onDownloadCompleteCallbackDel));
}

public void selectRsaOaepPublicKey(string keyName, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeSelectRsaOaepPublicKey(keyName, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));  
}

public void deleteRsaOaepPublicKey(string keyName, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeDeleteRsaOaepPublicKey(keyName, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));  
}

/// <summary>
/// keyName, keyFile and signature are forwarded as strings. Nothing on this side opens, reads or
/// checks keyFile.
/// </summary>
public void updateRsaOaepPublicKeyDynamically(string keyName, string keyFile, string signature, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeUpdateRsaOaepPublicKeyDynamically(keyName, keyFile, signature, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));  
}

/// <summary>
/// Takes no input beyond the handler; the only outcome comes through the proxy's delegates.
/// </summary>
public void echo(DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeEcho(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));  
}

public void computeMacWithMasterSessionEncryption( MacAlgorithm algorithm, string keyLocator, string macData, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeComputeMacWithMasterSessionEncryption(algorithm, keyLocator, macData, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// encryptedPANOffset and encryptedPANLength are forwarded unchanged. Nothing here checks that they
/// fall inside macData.
/// </summary>
public void computeMacWithMasterSessionEncryption( MacAlgorithm algorithm, string keyLocator, bool isEncryptedPANIncludedInMacData,
                                        int encryptedPANOffset, int encryptedPANLength, string macData, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeComputeMacWithMasterSessionEncryptionP106(algorithm, keyLocator, isEncryptedPANIncludedInMacData,
                                                    encryptedPANOffset, encryptedPANLength, macData, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// mac and macInputData are sent as separate strings. No managed code compares them, so the
/// verification itself happens on the native side.
/// </summary>
public void verifyMacWithMasterSessionEncryption( MacAlgorithm algorithm, string keyLocator, string mac, string macInputData, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeVerifyMacWithMasterSessionEncryption(algorithm, keyLocator, mac, macInputData, proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
}

/// <summary>
/// Only the response delegate is passed, so this screen call gets no progress events through the
/// proxy.
/// </summary>
public void displayPredefinedScreen(ScreenIndex screenIndex, string languageCode, DeviceResponseHandler devResp) {
    nativeDeviceResponseHandler proxy = nativeDeviceResponseHandler.Attach(devResp);
    Task task = Task.Run( ()=>
    nativeDisplayPredefinedScreen(screenIndex, languageCode, proxy.onResponseCallbackDel));
}

}
}
