/*
 * Contract for a hardware driver that sits beneath a device instance. It checks device
 * configurations and builds configuration packages from them. It reports attributes and feature
 * support, raises asynchronous events, and opens the per-task operations: payment, key exchange,
 * signature capture, card read, user input and display. Members are grouped in regions for setup,
 * attach handshaking, operations and miscellaneous calls.
 */
using System;
using MsrLib.Util;
using MsrLib.Logging;

using static MsrLib.MsrDeviceAttributeClass;

namespace MsrLib {
    public interface IMsrDeviceDriver
    {
        #region Device config checker & package creator

        /// <summary>
        /// Both overloads return the package as raw bytes, one from a configuration object and one
        /// from its serialized string form.
        /// </summary>
        byte[] GetDeviceConfigurationPackage(DeviceConfiguration config);

        byte[] GetDeviceConfigurationPackage(string serializedConfig);
        DeviceConfiguration CheckDeviceConfiguration(DeviceConfiguration config);
        #endregion

        #region New device property model

        MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider formatProvider, Int32 diagnosticLevel);

        void SetLaneOpen(bool laneOpen);
        /// <summary>
        /// Returns a bool, and the flag covers the case where the device is already gone when the
        /// handler is registered.
        /// </summary>
        bool SetDeviceRemovedHandler(EventHandler handler, bool callIfAlreadyRemoved);

        event EventHandler<MsrEventArgs> AsyncEvent;

        bool IsFeatureSupported(MsrDeviceFeature feature);

        #endregion

        #region Driver Setup Methods

        IMsrLogger LogTarget { get; set; }
        void PreInitialize();
        void GetIdentity(MsrDeviceProperties identity);

        void Initialize(bool laneOpen);

        bool KeysNeeded { get; }

        #endregion 

        #region Device Instance Handshaking

        IMsrDeviceInstanceInternal DeviceInstance { get; }

        /// <summary>
        /// The driver is handed the internal instance type, which also exposes the lane, and
        /// DeviceInstance returns the same type.
        /// </summary>
        void DeviceAttaching(IMsrDeviceInstanceInternal deviceInstance);
        void DeviceAttached();
        void DeviceDetached();

        #endregion

        #region Driver Operations

        IMsrPaymentOperation OpenPaymentOperation(PaymentOptions paymentInfo);

        IMsrKeyExchangeOperation OpenKeyExchangeOperation();

        IMsrSigCapOperation OpenSigCapOperation(SigCapOptions options);

        IMsrCardReadOperation OpenCardReadOperation(CardReadOptions options);

        IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options);

        HostSupportInternal HostSupport { get; set; }
        LocalStorageHelper LocalStorageHelper { get; set; }
        #endregion

        #region Miscellaneous Methods

        /// <summary>
        /// Code and argument are untyped, so the caller and the driver must agree on what each code
        /// expects and returns.
        /// </summary>
        object Ioctl(int code, object arg);



        void Reboot();
        void Poke();
        string GetMacTerminalId();

        void BeginTransaction();

        bool EndTransaction();

        IMsrDisplayOperation OpenDisplayOperation(DisplayOptions options);

        void Detach();

        bool IsValidationModeSupported(ValidationMode validationMode);
        #endregion
    }

}
