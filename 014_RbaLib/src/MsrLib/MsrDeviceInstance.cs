/*
 * Host-facing contract for one attached device. It covers configuration checking and packaging,
 * identity and properties, async events, disconnection notice, key requirements, feature and
 * attribute queries, transactions, and the calls that open each kind of operation. The internal
 * extension adds the lane the instance belongs to, and that extended type is what a driver
 * receives in DeviceAttaching.
 */
using System;
using System.Collections.Generic;
using MsrLib.Util;
using MsrLib.Logging;

namespace MsrLib {
    public interface IMsrDeviceInstance
    {
        byte[] GetDeviceConfigurationPackage(DeviceConfiguration config);
        byte[] GetDeviceConfigurationPackage(string serializedConfig);
        DeviceConfiguration CheckDeviceConfiguration(DeviceConfiguration config);

        DeviceInitializationStatus InitializationStatus { get; }

        /// <summary>
        /// The logger can be reached both through this settable property and through GetLogger.
        /// </summary>
        IMsrLogger Logger { get; set; }
        IMsrLogger GetLogger();

        /// <summary>
        /// Obsolete without a message or error flag only produces a compile warning, so existing
        /// callers still build.
        /// </summary>
        [Obsolete]
        MsrDeviceIdentity Identity { get; }
        MsrDeviceProperties Properties { get; }

        event EventHandler<MsrEventArgs> AsyncEvent;

        bool Disconnected { get; }
        void AfterDisconnect(EventHandler callback);

        Boolean KeysRequired { get; }

        #region Miscellaneous Methods
        object Ioctl(int code, object arg);


        bool IsFeatureSupported(MsrDeviceFeature feature);

        /// <summary>
        /// The one-argument overload leaves out the diagnostic level that the driver's own
        /// GetDeviceAttributes always takes.
        /// </summary>
        MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider formatProvider);
        MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider formatProvider, Int32 diagnosticLevel);

        #endregion

        #region New Operations
        IMsrPaymentOperation OpenPaymentOperation(PaymentOptions paymentData);
        IMsrKeyExchangeOperation OpenKeyExchangeOperation();

        IMsrSigCapOperation OpenSigCapOperation(SigCapOptions options);
        IMsrCardReadOperation OpenCardReadOperation(CardReadOptions options);
        IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options);

        #endregion
        void Reboot();
        /// <summary>
        /// A non-generic dictionary, so hosts can attach arbitrary objects to the instance.
        /// </summary>
        System.Collections.IDictionary UserData { get; }

        void BeginTransaction();
        /// <summary>
        /// Only the end of a transaction reports a bool result; the begin call returns nothing, as
        /// in the driver contract.
        /// </summary>
        bool EndTransaction();

        IMsrDisplayOperation OpenDisplayOperation(DisplayOptions options);

        bool IsValidationModeSupported(ValidationMode validationMode);
    }

    public interface IMsrDeviceInstanceInternal : IMsrDeviceInstance
    {
        MsrDeviceLane Lane { get; }
    }

}
