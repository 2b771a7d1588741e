/*
 * Ties one MsrLib device lane to the transaction layer: each Run method hands a request and this
 * lane to a transaction class, which can reach the lane's payment operation, POI driver and flow
 * manager through internal members. The device attach and remove handlers subscribed in the
 * constructor choose the flow manager and POI driver from the device's driver name, or clear the
 * driver. UI updates go through the dispatcher from SusannaAgent.getDispatcher, and each UI call
 * logs a disposed or aborted channel and carries on instead of throwing. The P2PE failure counter
 * and both EMV tag sets are static, so all lanes share them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Atlas.MsrLibPal;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.PoiDrivers;
using WelsaLor.ResourceStrings;
using WelsaLor.Transactions;
using WelsaLor.Transactions.PaymentFlow;
using WelsaLor.TransFlow;
using WelsaLor.Util;
using WelsaLor.Utilities;

namespace WelsaLor
{
    /// <summary>
    /// Defines a correspondent 1-1 with an instance of MsrLib device.
    /// </summary>
    public class SynolixLane : MsrDeviceLane, IDispatchableLane, IPalUiControl
    {
        /// <summary>
        /// The lock object is created once per lane and never replaced, because its backing field
        /// is readonly.
        /// </summary>
        public SusannaLaneLock Lock { get { return _lock; } }
        readonly SusannaLaneLock _lock = new SusannaLaneLock();

        /// <summary>
        /// Payment operation associated with this lane which is currently running.
        /// </summary>
        IMsrPaymentOperation _curPaymentOperation;

        /// <summary>
        /// Replaced on each device attach: set for the rba, ram and upp drivers and null for any
        /// other. Device removal notifies it but leaves the reference in place.
        /// </summary>
        internal TransactionFlowManager FlowManager { get; private set; }

        /// <summary>
        /// Read once in the constructor from configuration and fixed for the lane's lifetime.
        /// </summary>
        internal ValidationMode ValidationMode { get { return _validationMode; } }

        /// <summary>
        /// Only valid when a device is attached.
        /// </summary>
        internal PoiDriver CurrentPoiDriver { get; private set; }

        /// <summary>
        /// Number of times P2PE Activation failed for this device in this session.
        /// </summary>
        static int _p2peFailureCount;

        // For this device - get card numbers in the clear or not
        private readonly ValidationMode _validationMode;

        /// <summary>
        /// The time in UTC until which the lane is reserved for an attaching device of unknown PID.
        /// Null if not currently reserved.
        /// </summary>
        private DateTime? _awaitingUnknownDevice;

        /// <summary>
        /// True only while a reservation exists and has not yet expired.
        /// </summary>
        public bool AwaitingUnknownDevice
        {
            // Expiry needs no clearing: with a reservation made at time T, this reads true until T
            // plus 30 seconds and false afterwards, although the field still holds a value until a
            // device attaches.
            get { return _awaitingUnknownDevice.HasValue && _awaitingUnknownDevice.Value >= DateTime.UtcNow; }
        }

        /// <summary>
        /// The property initializer runs before the constructor body, so the constructor can
        /// already read the validation mode through it.
        /// </summary>
        public ConfigHelper Config { get; } = new ConfigHelper(new AppSettingsConfigProvider());

        public SynolixLane(MsrDeviceLaneCreateParams cp) : base(cp)
        {
            // The logger is set first because the validation-mode lookup below receives it.
            Logger = new SusannaLaneLogger(cp.LaneId, cp.LogTarget);
            // Because the counter is static, constructing any lane resets the P2PE failure count
            // for every lane.
            Interlocked.Exchange(ref _p2peFailureCount, 0);

            // Note: during development, the below line of code may throw a XmlException resulting
            // from the ValidationMode.xml file not being up to date.
            _validationMode = ValidationModeHelper.GetValidationMode(Logger, Config);

            // These handlers keep FlowManager and CurrentPoiDriver in step with the attached
            // device.
            DeviceAttached += VirtualPos_DeviceAttached;
            DeviceRemoved += VirtualPos_DeviceRemoved;
        }

        /// <summary>
        /// Dumps every public instance property of the event args through reflection, formatting
        /// each value with MsrInputFormatter.
        /// </summary>
        public static void TraceOperationEvent(IMsrLogger logger, IMsrOperation op, MsrOperationEventArgs e)
        {
            // Returning early when Debug is off means the reflection cost is paid only when the
            // output would be logged.
            if (!logger.WillLog(MsrLogLevel.Debug))
                return;

            IFormatProvider formatter = new MsrInputFormatter();
            // The header line uses Verbose while each property line uses Debug.
            logger.LogMessage(MsrLogLevel.Verbose, "{0} operation event received: {1}", op.OperationType.ToString(), e.EventType);
            foreach (var info in e.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                //this should skip the event arg prop with private setter
                if (info.Name == "EventType" || info.GetIndexParameters().Length != 0)
                    continue;

                // Null properties are skipped. Indexed properties were excluded above because
                // GetValue with no index arguments throws for them.
                object val = info.GetValue(e, null);
                if (val != null)
                    logger.LogMessage(MsrLogLevel.Debug, "* {0}: {1}", info.Name, String.Format(formatter, "{0}", val));
            }

        }

        /// <summary>
        /// Reserve the lane for an upcoming unknown device.
        /// </summary>
        public void SetAwaitingUnknownDevice()
        {
            // Reserves the lane for 30 seconds from now; calling again pushes the expiry forward.
            _awaitingUnknownDevice = DateTime.UtcNow.AddSeconds(30);
        }

        public static SynolixLane GetLane(int laneId)
        {
            // A lane of another type makes this cast throw, while a null lane passes through as
            // null.
            return (SynolixLane) MsrLibKernel.GetLaneAndFindDevice(laneId);
        }

        /// <summary>
        /// Sends the DCC information to the UI.
        /// </summary>
        public virtual void UpdateUIDCC(string[] DCCInformation)
        {
            // No dispatcher means no UI is connected, and the DCC data is dropped without an
            // error.
            ISusannaCallBacks CallBack = SusannaAgent.getDispatcher();
            if (CallBack != null)
            {
                try
                {
                    CallBack.DisplayDCC(DCCInformation);
                }
                catch (ObjectDisposedException)
                {
                    base.LogMessage(MsrLogLevel.Error, "Dispatcher was disposed!");
                }
                catch (CommunicationObjectAbortedException cex)
                {
                    // The code 3102 is prefixed directly onto the exception message, with no
                    // separator.
                    base.LogMessage(MsrLogLevel.Error, "3102" + cex.Message);
                }
            }
        }

        /// <summary>
        /// Follows the same dispatcher pattern as UpdateUIDCC; SetDeviceBusy, SetDeviceFree and
        /// GetDeviceDetachedResponse all push their states through here.
        /// </summary>
        public virtual void UpdateUIDeviceState(DeviceState state)
        {
            ISusannaCallBacks CallBack = SusannaAgent.getDispatcher();
            if (CallBack != null)
            {
                try
                {
                    CallBack.UpdateDeviceState(state);
                }
                catch (ObjectDisposedException)
                {
                    base.LogMessage(MsrLogLevel.Error, "Dispatcher was disposed!");
                }
                catch (CommunicationObjectAbortedException cex)
                {
                    base.LogMessage(MsrLogLevel.Error, "3102" + cex.Message);
                }
            }
        }

        public bool WriteUILogEntry(LogLevel logLevel, string message)
        {
            // Stays false unless the dispatcher accepts the entry, so a missing dispatcher and a
            // disposed or aborted channel all return false.
            bool returnValue = false;

            try
            {
                ISusannaCallBacks CallBack = SusannaAgent.getDispatcher();
                if (CallBack == null)
                {
                    base.Logger.LogMessage(MsrLogLevel.Error, "Unable to perform DCC: UI is not available.");
                    return false;
                }
                CallBack.WriteLogEntry(logLevel, message);
                returnValue = true;
            }
            catch (ObjectDisposedException)
            {
                base.LogMessage(MsrLogLevel.Error, "Dispatcher was disposed!");
            }
            catch (CommunicationObjectAbortedException cex)
            {
                base.Logger.LogMessage(MsrLogLevel.Error, "3102" + cex.Message);
            }
            return returnValue;
        }


        #region - Exposed Methods -

        /// <summary>
        /// Each Run method passes the request and this lane to the matching transaction class and
        /// returns that class's response unchanged.
        /// </summary>
        public TransactionResponse RunDccInquiryOnlyTransaction(TransactionRequest request)
        {
            return DccInquiryOnlyTransaction.Run(request, this);
        }

        public TransactionResponse RunInquiryTransaction(TransactionRequest request)
        {
            return InquiryTransaction.Run(request, this);
        }

        public TransactionResponse RunCreateTokenOnlyTransaction(TransactionRequest request)
        {
            return CreateTokenOnlyTransaction.Run(request, this);
        }

        public TransactionResponse RunForceDeviceUpdateTransaction(TransactionRequest request)
        {
            return ForceDeviceUpdateTransaction.Run(request, this);
        }

        public TransactionResponse RunCardTypeIsCheckTransaction(TransactionRequest request)
        {
            return CardTypeIsCheckTransaction.Run(request, this);
        }

        public TransactionResponse RunCardReadTransaction(TransactionRequest request)
        {
            return CardReadTransaction.Run(request, this);
        }

        public TransactionResponse RunGetSignatureTransaction(TransactionRequest request)
        {
            return GetSignatureTransaction.Run(request, this);
        }

        public TransactionResponse RunSupportDeviceInfoTransaction(TransactionRequest request)
        {
            return SupportDeviceInfoTransaction.Run(request, this);
        }

        public TransactionResponse RunSupportDeviceResetTransaction(TransactionRequest request)
        {
            return SupportDeviceResetTransaction.Run(request, this);
        }

        public TransactionResponse RunPaymentFlowTransaction(TransactionRequest request)
        {
            // The payment flow takes a third argument, which this entry point always passes as
            // null.
            return PaymentFlowTransaction.Run(request, this, null);
        }

        public TransactionResponse RunDCCOnDeviceRequest(TransactionRequest request)
        {
            return DCCOnDeviceRequest.Run(request, this);
        }

        /// <summary>
        /// Determines whether the current lane can process the given transaction with the current device.
        /// </summary>
        internal bool IsSupported(TransactionRequestType transactionType)
        {
            switch (transactionType)
            {
                // Signature capture needs an attached device that reports the SigCap feature.
                case TransactionRequestType.GetSignature:
                    var device = GetCurrentDevice();
                    return device != null && device.IsFeatureSupported(MsrDeviceFeature.SigCap);
                case TransactionRequestType.RunDccAndCapture:
                    // Not supported when no device is attached, since CurrentPoiDriver is null then.
                    var poiDriver = CurrentPoiDriver;
                    return poiDriver != null && poiDriver.CanDccPrompt;
                // Every other transaction type is reported as supported, even when no device is
                // attached.
                default:
                    return true;
            }
        }

        internal IMsrPaymentOperation GetPaymentOperation()
        {
            return _curPaymentOperation;
        }

        internal void SetPaymentOperation(IMsrPaymentOperation op)
        {
            // Interlocked.Exchange makes the reference swap atomic with a full memory fence;
            // GetPaymentOperation reads the field without one.
            Interlocked.Exchange(ref _curPaymentOperation, op);
        }

        internal static int IncrementP2PEFailureCount()
        {
            // Returns the count after the increment. The count is shared across lanes and is reset
            // whenever a lane is constructed.
            return Interlocked.Increment(ref _p2peFailureCount);
        }

        internal TransactionResponse GetDeviceDetachedResponse()
        {
            // Pushes NoDevice and then Closed to the UI before building the rejection with code
            // 3120.
            UpdateUIDeviceState(DeviceState.NoDevice);
            UpdateUIDeviceState(DeviceState.Closed);

            return FillErrorResponse("R", "3120", ResourceStrings.ResourceStrings.No_Device_Attached);
        }

        /// <summary>
        /// Tries to send the follow-up if appropriate.
        /// </summary>
        internal void SendFollowup(FollowupData followupData, TransactionRequest request, TransactionResponse response, IAuthorizeProcessor processor)
        {
            // A follow-up is sent only for an approved ("A") response that has follow-up data; any
            // other decision, or null data, sends nothing.
            if (response.Decision == "A" && followupData != null)
            {
                try
                {
                    processor.PerformFollowupRequest(followupData, request.ForceOffline);
                }
                catch (Exception ex)
                {
                    // Exceptions are logged as warnings and not rethrown, so a failed follow-up
                    // leaves the caller's response untouched.
                    base.LogMessage(MsrLogLevel.Warn, "Exception sending followup data: {0}", ex);
                }
            }
        }

        #endregion

        #region - MUST POS Messages -
        internal virtual void UpdateUISignature(ISigCapData data)
        {
            ISusannaCallBacks CallBack = SusannaAgent.getDispatcher();
            if (CallBack != null)
            {
                try
                {
                    // This sits inside the try; a null signature serializes to null, and that null
                    // is what reaches the UI.
                    string rawSigData = SigDataFormatter.SerializeSigCapData(data);
                    CallBack.UpdateSignature(rawSigData);
                }
                catch (ObjectDisposedException)
                {
                    base.LogMessage(MsrLogLevel.Error, "Dispatcher was disposed!");
                }
                catch (CommunicationObjectAbortedException cex)
                {
                    base.LogMessage(MsrLogLevel.Error, "3102" + cex.Message);
                }
            }
        }

        /// <summary>
        /// Fills the given response, or a new one when it is null, and always stamps this lane's ID
        /// on it. The three-argument overload always starts from a new response.
        /// </summary>
        internal TransactionResponse FillErrorResponse(TransactionResponse trsp, string decisionCode, string errorCode, string message)
        {
            if (trsp == null)
            {
                trsp = new TransactionResponse();
            }
            trsp.Decision = decisionCode;
            trsp.ErrorCode = errorCode;
            trsp.Message = message;
            trsp.LaneId = LaneId;
            return trsp;
        }

        internal TransactionResponse FillErrorResponse(string decisionCode, string errorCode, string message)
        {
            return FillErrorResponse(null, decisionCode, errorCode, message);
        }
        #endregion

        //----------------------------------------------------
        // Following is used in the upp/Rba specific port flow
        internal bool StartHybridPosRequest()
        {
            // Forwards the request only while a flow manager exists and reports an active
            // transaction; otherwise it returns false and does nothing.
            if (FlowManager != null && FlowManager.IsTransactionActive)
            {
                FlowManager.StartHybridPosRequest();
                return true;
            }
            return false;
        }

        private void VirtualPos_DeviceAttached(object sender, EventArgs e)
        {
            // Attaching any device ends an unknown-device reservation at once.
            _awaitingUnknownDevice = null;
            // Flow manager and POI driver are chosen separately: "garlerix" and unknown drivers get no
            // flow manager, and unknown drivers get the MsrLib driver.
            var dev = GetCurrentDevice();
            switch (dev.Properties.Driver)
            {
                case "rba":
                    FlowManager = new RbaTransactionFlowManager(true, this);
                    break;

                case "ram":
                    FlowManager = new RamTransactionFlowManager(true, this);
                    break;

                case "upp":
                    FlowManager = new UppTransactionFlowManager(true, this);
                    break;

                default:
                    FlowManager = null;
                    break;
            }

            // Create PoiDriver
            switch (dev.Properties.Driver)
            {
                case "garlerix":
                    CurrentPoiDriver = new GarlerixPoiDriver(dev);
                    break;

                case "rba":
                    CurrentPoiDriver = new RbaPoiDriver(dev);
                    break;

                case "ram":
                    CurrentPoiDriver = new RamPoiDriver(dev);
                    break;

                case "upp":
                    CurrentPoiDriver = new UppPoiDriver(dev);
                    break;

                default:
                    CurrentPoiDriver = new MsrLibPoiDriver(dev);
                    break;
            }

            // Logs the chosen flow manager's type name, or "(none)" when the driver got none.
            LogMessage(MsrLogLevel.Info, "Device attached (driver={0}, hwtype={1}) FlowManager = {2}",
                dev.Properties.Driver, base.GetCurrentDevice().Properties.FirmwareTypeCode, FlowManager != null ? FlowManager.GetType().Name : "(none)");
        }

        private void VirtualPos_DeviceRemoved(object sender, EventArgs e)
        {
            LogMessage(MsrLogLevel.Info, "Device removed");

            // The flow manager is notified but kept, while the POI driver is cleared, so
            // IsSupported reports DCC as unsupported until the next attach.
            FlowManager?.DeviceDisconnected();
            CurrentPoiDriver = null;
        }

        /// <summary>
        /// Static, so every lane shares it. Multi-byte tags are stored as one combined int, so
        /// 0x5F34 is a single entry and not two bytes.
        /// </summary>
        internal static readonly HashSet<int> ApprovedEmvTags = new HashSet<int>()
        {
            0x45,
            0x50,
            0x5F34,
            0x84,
            0x9F06,
            0x8A,
            0x91,
            0x95,
            0x9B,
            0x9F10,
            0x9F26,
            0x9F34,
            0x9F36,
            0x9C,
            0x9F27
        };

        /// <summary>
        /// This set overlaps the approved set, but each has tags the other lacks: 0x91 appears only
        /// above, while 0x5A and 0x82 appear only here.
        /// </summary>
        internal static readonly HashSet<int> DeclinedEmvTags = new HashSet<int>()
        {
            0x45,
            0x50,
            0x5A,
            0x82,
            0x84,
            0x9F06,
            0x8A,
            0x95,
            0x9A,
            0x9B,
            0x9C,
            0x5F2A,
            0x5F34,
            0x9F03,
            0x9F07,
            0x9F0D,
            0x9F0E,
            0x9F0F,
            0x9F10,
            0x9F12,
            0x9F1A,
            0x9F26,
            0x9F27,
            0x9F34,
            0x9F36,
            0x9F37
        };

        /// <summary>
        /// An explicit interface implementation, reachable only through an IDispatchableLane
        /// reference; it forwards to the inherited GetLogger.
        /// </summary>
        IMsrLogger IDispatchableLane.GetLogger()
        {
            return GetLogger();
        }

        /// <summary>
        /// Dispatcher request.
        /// </summary>
        /// <returns><see cref="MsrLib.Rba.IRbaFileWriteEvents"/> implementation.</returns>
        public MsrLib.Rba.IRbaFileWriteEvents GetRbaFileWriteProgressObject()
        {
            // A new progress object is built on each call and shares the lane's logger.
            return new FileWriteProgress(Logger);
        }

        /// <summary>
        /// <see cref="IPalUiControl.SetDeviceBusy"/>
        /// </summary>
        public void SetDeviceBusy()
        {
            // Busy is reported through the same UI channel as the other device states.
            UpdateUIDeviceState(DeviceState.DeviceBusy);
        }

        /// <summary>
        /// <see cref="IPalUiControl.SetDeviceFree"/>
        /// </summary>
        public void SetDeviceFree()
        {
            // A free device maps to Closed, the same state pushed last when a device detaches.
            UpdateUIDeviceState(DeviceState.Closed);
        }
    }
}
