/*
 * Adapts a UPP payment terminal to the MsrDeviceDriverBase contract. Identity, feature and
 * attribute queries talk to the terminal through ConfigurationManager and CommManager. Payment,
 * card-read, cancel and host-response calls are handed to StateMachine, which runs them on the
 * MessageQueue dispatch thread. SeizeDispatchThread guards calls that need exclusive use of the
 * terminal: it refuses whenever CurrentOperation is set. Failures in receiving or handling
 * messages end in the AbortOperationInDispatch overloads, which post a failure event to the
 * operation and move the state machine to the Abort state. If the abort itself throws, a reboot
 * request is sent.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Schema;
using JetBrains.Annotations;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;
using RbaLib.Upp.Barcode;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using FindFileRequest = RbaLib.Upp.Messages.FindFileRequest;

namespace RbaLib.Upp
{
    using DispatchType = MsrDeviceDriverBase.DispatchType;

    internal partial class UppMsrDevice : MsrDeviceDriverBase
    {
        /// <summary>
        /// Fills the identity from the unit data response and the device variables. There is no
        /// lock and no busy check, so it talks to the terminal whenever it is called.
        /// </summary>
        public override void GetIdentity([NotNull] MsrDeviceProperties identity)
        {
            // After disposal, nothing is queried and the caller's identity object is returned
            // unchanged.
            if (_isDisposed)
            {
                LogMessage(MsrLogLevel.Warning, "UppMsrDevice.GetIdentity() called after disposal");
                return;
            }

            UnitDataResponse response = ConfigurationManager.GetUnitData();
            // The version update runs before the SupportsEsspId check below, so that check sees
            // the version the terminal has just reported.
            Compatibility.UpdateVersion(response.GetUppVersion());

            identity.Driver = "upp";

            identity.AppManufacturer = response.ManufacturerId;
            
            // The first two characters of the application product passed along to MPP are the terminal family.
            identity.AppProduct = response.TerminalId;

            identity.AppSerialNumber = response.ManufacturingSerialNumber;
            identity.AppSerialNumber2 = response.UnitSerialNumber;
            // An empty product leaves FirmwareTypeCode as it was. Otherwise the terminal id gets a
            // prefix, so a TerminalId of "XY12" gives "upp-XY12".
            if (identity.AppProduct.Length > 0)
            {
                identity.FirmwareTypeCode = "upp-" + identity.AppProduct;
            }

            if (response.ApplicationVersion.Length > 0)
            {
                identity.FirmwareVersion = Utils.FormatApplicationVersion(response.ApplicationVersion);
            }

            // A failed read sets the full hardware serial number to null explicitly, so a value
            // from an earlier call does not survive.
            GetVariableResponse fullHardwareSerialInformation = ConfigurationManager.GetVariable(UppVariableId.FULL_HARDWARE_SERIAL_NUMBER);
            if (fullHardwareSerialInformation.Status == GetVariableResponse.ResponseStatus.Success)
            {
                identity.FullHardwareSerialNumber = fullHardwareSerialInformation.Value;
                LogMessage(MsrLogLevel.Debug4, "Full hardware serial number: {0}", identity.FullHardwareSerialNumber);
            }
            else
            {
                identity.FullHardwareSerialNumber = null;
                LogMessage(MsrLogLevel.Error, "Error: could not retrieve the full hardware serial number from the device");
            }
            // On older versions the ESSP id is never requested. On a failed read, ProfileId keeps
            // whatever value it already had.
            if (Compatibility.SupportsEsspId)
            {
                GetVariableResponse profileInformation = ConfigurationManager.GetVariable(UppVariableId.ESSP_ID);
                if (profileInformation.Status == GetVariableResponse.ResponseStatus.Success)
                {
                    identity.ProfileId = profileInformation.Value;
                    LogMessage(MsrLogLevel.Debug4, "Profile Id: {0}", identity.ProfileId);
                }
                else
                {
                    LogMessage(MsrLogLevel.Error, "Error: could not retrieve the profile id from the device");
                }
            }
        }

        /// <summary>
        /// LineItemDisplay, CardRead and ReferralEvent are always Supported, and UnsolicitedReads
        /// is always NotSupported. SigCap and BarcodeScanner depend on the current configuration or
        /// scanner state. Any feature not listed here reports Unknown rather than NotSupported.
        /// </summary>
        public override MsrDeviceFeatureStatus GetFeatureStatus(MsrDeviceFeature feature)
        {
            switch (feature)
            {
                case MsrDeviceFeature.LineItemDisplay:
                    return MsrDeviceFeatureStatus.Supported;

                case MsrDeviceFeature.SigCap:
                    return ConfigurationManager.IsSigCapSupported
                        ? MsrDeviceFeatureStatus.Supported
                        : MsrDeviceFeatureStatus.NotSupported;

                case MsrDeviceFeature.UnsolicitedReads:
                    return MsrDeviceFeatureStatus.NotSupported;

                case MsrDeviceFeature.CardRead:
                    return MsrDeviceFeatureStatus.Supported;

                case MsrDeviceFeature.ReferralEvent:
                    return MsrDeviceFeatureStatus.Supported;

                case MsrDeviceFeature.BarcodeScanner:
                    return _barcodeScanner.CanUseBarcodeScanner()
                        ? MsrDeviceFeatureStatus.Supported
                        : MsrDeviceFeatureStatus.NotSupported;
                default:
                    return MsrDeviceFeatureStatus.Unknown;
            }
        }
        
        /// <summary>
        /// Holds the dispatch lock for the whole method, so the health request and any per-file
        /// queries cannot interleave with an operation started meanwhile.
        /// </summary>
        public override MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider formatProvider, int diagnosticLevel)
        {
            using (EventQueue.Lock @lock = SeizeDispatchThread())
            {
                // The lock also counts as not acquired when an operation is running (see
                // SeizeDispatchThread), so this throws in both cases.
                if (!@lock.IsLockAcquired)
                {
                    throw new MsrDeviceBusyException("Cannot retrieve device attributes while an operation is executing");
                }

                // The terminal reports "0000" for a version field it does not have. Those fields
                // are left out of the list instead of being shown as version 0000.
                const string noneValue = "0000";
                UnitDataResponse unitDataResult = ConfigurationManager.GetUnitData(true);

                var response = CommManager.SendAndReceive<HealthStatusResponse>(
                    HealthStatusRequest.Serialize(
                        ConfigurationManager.DeviceEncoding,
                        HealthStatusRequest.RequestType.Retrieve),
                    HealthStatusResponse.Filter,
                    HealthStatusResponse.Parse);

                List<MsrDeviceAttribute> attributes = new List<MsrDeviceAttribute>
                {
                    new MsrDeviceAttribute(MsrDeviceAttribute.SwipeCount, response.MagstripeSwipeCount),
                    new MsrDeviceAttribute(MsrDeviceAttribute.Track1FailCount, response.BadTrack1Reads),
                    new MsrDeviceAttribute(MsrDeviceAttribute.Track2FailCount, response.BadTrack2Reads),
                    new MsrDeviceAttribute(MsrDeviceAttribute.Track3FailCount, response.BadTrack3Reads),
                    new MsrDeviceAttribute(MsrDeviceAttribute.SignatureTotalCount, response.SignatureCount),
                    new MsrDeviceAttribute(MsrDeviceAttribute.RebootCount, response.RebootCount),
                    new MsrDeviceAttribute(MsrDeviceAttribute.ProductId, response.DeviceName),
                    new MsrDeviceAttribute(MsrDeviceAttribute.SerialNumber, response.SerialNumber)
                };

                if (response.OsVersion != noneValue)
                {
                    attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.OsVersion, Utils.FormatDeviceAttributeVersion(response.OsVersion)));
                }

                // The original version number variable takes priority. The health-status
                // ApplicationVersion is used only when reading that variable fails, and then only
                // if it is not "0000".
                GetVariableResponse originalVersionNumberResult = ConfigurationManager.GetVariable(UppVariableId.ORIGINAL_VERSION_NUMBER);
                if (originalVersionNumberResult.Status == GetVariableResponse.ResponseStatus.Success)
                {
                    attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.AppVersion, originalVersionNumberResult.Value));
                }
                else
                {
                    // If we couldn't get the original version number, fall back on the version reported by HealthStatusRequest.
                    LogMessage(MsrLogLevel.Warning, "Unable to read OriginalVersionNumber variable: {0}",
                        originalVersionNumberResult.Status);

                    if (response.ApplicationVersion != noneValue)
                    {
                        attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.AppVersion,
                            Utils.FormatDeviceAttributeVersion(response.ApplicationVersion)));
                    }
                }

                if (response.SecurityLibVersion != noneValue)
                {
                    attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.SecurityModuleVersion,
                        Utils.FormatDeviceAttributeVersion(response.SecurityLibVersion)));
                }
                if (response.TdaVersion != noneValue)
                {
                    attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.TdaVersion,
                        Utils.FormatDeviceAttributeVersion(response.TdaVersion)));
                }
                if (response.EftlVersion != noneValue)
                {
                    attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.EftlVersion,
                        Utils.FormatDeviceAttributeVersion(response.EftlVersion)));
                }
                if (response.EftpVersion != noneValue)
                {
                    attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.EftpVersion,
                        Utils.FormatDeviceAttributeVersion(response.EftpVersion)));
                }

                // Each size is given both as its raw number and as display text. For example, a
                // RamSize of 65536 with an en-US provider gives "65,536 KB".
                attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.RamSize,
                    response.RamSize, string.Format(formatProvider, "{0:N0} KB", response.RamSize)));
                attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.RomSize,
                    response.FlashSize, string.Format(formatProvider, "{0:N0} KB", response.FlashSize)));
                attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.ManufactureDate, response.ManufactureDate));
                // Terminals without a pen report the literal "UNSUPPORTED_DEVICE", and in that
                // case no PenStatus attribute is added.
                if (response.PenStatus != "UNSUPPORTED_DEVICE")
                {
                    attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.PenStatus, response.PenStatus));
                }

                attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.AppName, response.ApplicationName));
                attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.ManufacturerName, response.ManufacturerId));
                if (response.DigitizerVersion != noneValue)
                {
                    attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.DigitizerVersion, Utils.FormatDeviceAttributeVersion(response.DigitizerVersion)));
                }

                // These values come from configuration and unit data already known to
                // ConfigurationManager; no further health fields are involved.
                attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.EmvEnabled, ConfigurationManager.IsEmvSupported ? "1" : "0"));
                attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.BatteryLevel, unitDataResult.MobileDevBatteryLevel));
                attributes.Add(new MsrDeviceAttribute(MsrDeviceAttribute.BatteryStatus, unitDataResult.MobileDevBatteryChargeStatus));
                // DigitizerSNumber is currently unsupported in RBA 64

                if (diagnosticLevel > 0)
                {
                    attributes.Add(MsrDeviceAttribute.CreateDynamicAttribute(
                        MsrDeviceAttributeClass.Configuration,
                        $"C_{UppConfigurationIds.ContactlessSupportedMode}",
                        ConfigurationManager.IsContactlessSupported ? "1" : "0"));
                    attributes.Add(MsrDeviceAttribute.CreateDynamicAttribute(
                        MsrDeviceAttributeClass.Configuration,
                        $"C_{UppConfigurationIds.DisplayEnterCard}",
                        (int)ConfigurationManager.DisplayEnterCard));
                    attributes.Add(MsrDeviceAttribute.CreateDynamicAttribute(
                        MsrDeviceAttributeClass.Configuration,
                        $"C_{UppConfigurationIds.OnDemandEnabled}",
                        ConfigurationManager.IsOnDemandModeEnabled ? "1" : "0"));
                    attributes.Add(MsrDeviceAttribute.CreateDynamicAttribute(
                        MsrDeviceAttributeClass.Configuration,
                        $"C_{UppConfigurationIds.DefaultContactConfigFile}",
                        ConfigurationManager.DefaultContactConfigFile));
                    attributes.Add(MsrDeviceAttribute.CreateDynamicAttribute(
                        MsrDeviceAttributeClass.Configuration,
                        $"C_{UppConfigurationIds.DefaultContactlessConfigFile}",
                        ConfigurationManager.DefaultContactlessConfigFile));
                    attributes.Add(MsrDeviceAttribute.CreateDynamicAttribute(
                        MsrDeviceAttributeClass.Configuration,
                        $"C_{UppConfigurationIds.MainFlowDisplayEnterCardForMaxBadSwipe}",
                        ConfigurationManager.GetConfigurationValue(UppConfigurationIds.MainFlowDisplayEnterCardForMaxBadSwipe)));

                    // The SMID variable holds one key=value pair per line. For example, "A=1\nB=2"
                    // adds SMID_A with value 1 and SMID_B with value 2.
                    GetVariableResponse result = ConfigurationManager.GetVariable(UppVariableId.SMID);
                    if (result.Status == GetVariableResponse.ResponseStatus.Success)
                    {
                        // The line delimiter is technically "\r\n" in TG45.1 but \r is deprecated
#pragma warning disable CA1307 // Specify IFormatProvider
                        // ReSharper disable once StringLiteralTypo
                        string[] split = result.Value.Split(new []{ '\n' });
#pragma warning restore CA1307 // Specify IFormatProvider

                        foreach (string curr in split)
                        {
                            // Blank lines, such as the one after a trailing newline, are skipped.
                            // So are lines with no '=' in them.
                            if (string.IsNullOrEmpty(curr))
                                continue;
                            string[] ss = curr.Split('=');
                            if (ss.Length < 2)
                                continue;

                            attributes.Add(MsrDeviceAttribute.CreateDynamicAttribute(
                                MsrDeviceAttributeClass.Configuration,
                                $"SMID_{ss[0]}",
                                ss[1]));
                        }
                    }

                    // The two default configuration files are named by the current configuration,
                    // so the set of queried files can differ between terminals.
                    var filesOfInterest = new[]
                    {
                        "CASHBACK.DAT",
                        "MSR.DAT",
                        "STB.DAT",
                        "MAINFLOW.DAT",
                        "CLESS.DAT",
                        "SIG.DAT",
                        "ADS.DAT",
                        "CARDS.DAT",
                        "COMPAT.DAT",
                        "VAR.DAT",
                        "BARCODE.DAT",
                        "EMV.DAT",
                        "EMVAID.DAT",
                        "SECURITY.DAT",
                        "SECBIN.DAT",
                        "ALLBINS.DAT",
                        ConfigurationManager.DefaultContactConfigFile,
                        ConfigurationManager.DefaultContactlessConfigFile
                    };

                    foreach (string curr in filesOfInterest)
                    {
                        // The name is upper-cased only for the request. The attribute name below
                        // uses the original casing, so "msr.dat" is queried as "MSR.DAT" but
                        // reported as "msr_crc32".
                        var req = FindFileRequest.Serialize(ConfigurationManager.DeviceEncoding, curr.ToUpperInvariant(),
                            FindFileRequest.HashAlgorithm.Crc32);

                        var resp = CommManager.SendAndReceive<FindFileResponse>(req,
                            FindFileResponse.Filter, FindFileResponse.Parse);

                        // Files the terminal does not have are silently skipped, so the number of
                        // "_crc32" attributes depends on what is installed.
                        if (resp.Found)
                        {
                            attributes.Add(MsrDeviceAttribute.CreateDynamicAttribute(
                                MsrDeviceAttributeClass.Configuration,
                                Path.GetFileNameWithoutExtension(curr) + "_crc32",
                                resp.FileHash));
                        }
                    }
                }

                return attributes.ToArray();
            }
        }

        /// <summary>
        /// The reboot request is queued on the message queue and sent without waiting for a reply.
        /// The method returns before the request has been sent.
        /// </summary>
        public override void Reboot()
        {
            LogMessage(MsrLogLevel.Debug1, "Reboot requested");
            MessageQueue.Invoke(delegate
            {
                CommManager.SendMessage(RebootRequest.Serialize(ConfigurationManager.DeviceEncoding));
            });
        }

        /// <summary>
        /// A running display operation is told it has been displaced before the base class opens
        /// the payment operation.
        /// </summary>
        public override IMsrPaymentOperation OpenPaymentOperation(PaymentOptions mpp)
        {
            if (CurrentOperation is UppDisplayOperation displayOperation)
            {
                displayOperation.KilledByPaymentOperation();
            }
            return base.OpenPaymentOperation(mpp);
        }

        protected override void VerifyRunningFromDispatchThread()
        {
            MessageQueue.VerifyRunningFromDispatchThread();
        }

        /// <summary>
        /// Every dispatch type goes through the same message queue; dt is not used to choose a
        /// route.
        /// </summary>
        protected override void PostToDispatchThread([NotNull] DispatchType dt, [NotNull] Action a)
        {
            MessageQueue.Invoke(a, @"PostToDispatchThread() called");
        }

        /// <summary>
        /// Only Interac session keys are handled. If Interac is disabled or no key manager exists,
        /// NotSupportedException is thrown. If the host result is missing or is anything other than
        /// an online approval, false is returned without touching the keys.
        /// </summary>
        protected override bool LoadKeys(HostResponseData result)
        {
            if (ConfigurationManager.IsInteracEnabled && _interacSessionKeyManager != null)
            {
                if ((result == null) || (result.AuthorizationResult != AuthorizationStatus.OnlineApproval))
                    return false;

                return _interacSessionKeyManager.LoadKeys(result, CurrentOperation);
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Opening the lane subscribes to terminal messages and starts the state machine in Idle.
        /// Closing unsubscribes and stops it. If the dispatch thread cannot be taken or an
        /// operation is running, the terminal is rebooted and the lane state is not changed.
        /// </summary>
        protected override void OnLaneOpenChanged(bool isOpen)
        {
            if (_isDisposed)
            {
                LogMessage(MsrLogLevel.Warning, "UppMsrDevice.OnLaneOpenChanged() called after disposal");
                return;
            }

            LogMessage(MsrLogLevel.Debug1, "UPP Lane {0}", isOpen ? "Open" : "Closed");
            using (EventQueue.Lock @lock = SeizeDispatchThread())
            {
                if (!@lock.IsLockAcquired || CurrentOperation != null)
                {
                    LogMessage(MsrLogLevel.Warning, "UPP Lane {0} requested while an operation is running - rebooting the device", isOpen ? "open" : "close");

                    Reboot();
                    return;
                }
                
                if (isOpen)
                {
                    // The handler is attached before the state machine starts, so messages
                    // arriving as Idle begins are passed to it.
                    CommManager.MessageReceived += OnMessageReceived;

                    EnterAdvertisingMode();
                    StateMachine.StartInDispatch(UppStateId.Idle);
                }
                else
                {
                    CommManager.MessageReceived -= OnMessageReceived;

                    StateMachine.StopInDispatch();

                    // With offline advertising, the terminal is already offline or advertising
                    // from EnterAdvertisingMode, so it is left alone. Otherwise it is explicitly
                    // taken offline when the lane closes.
                    if (!ConfigurationManager.OfflineAdvertisingEnabled)
                    {
                        SetDeviceOffline();
                    }
                }
            }
        }

        /// <summary>
        /// Retries SeizeDispatchThread every 100 ms until timeoutTicks milliseconds have passed. A
        /// timeout of 0 returns a failed lock without any attempt, and the ushort type caps the
        /// wait at 65535 ms.
        /// </summary>
        private MsrLib.EventQueue.Lock TrySeizeDispatchThread(ushort timeoutTicks)
        {
            DateTime start = DateTime.Now;
            while ((DateTime.Now.Subtract(start).TotalMilliseconds < timeoutTicks))
            {
                var result = SeizeDispatchThread();
                if (result.IsLockAcquired)
                {
                    return result;
                }
                System.Threading.Thread.Sleep(100);
            }
            return EventQueue.CreateFailedLock();
        }

        /// <summary>
        /// A queue lock alone is not enough. If an operation is in progress, the acquired lock is
        /// disposed so the queue is released, and a failed lock is returned instead.
        /// </summary>
        private MsrLib.EventQueue.Lock SeizeDispatchThread()
        {
            EventQueue.Lock @lock = MessageQueue.SeizeDispatchThread();             
            if (@lock.IsLockAcquired && CurrentOperation != null)
            {
                @lock.Dispose();

                return EventQueue.CreateFailedLock();
            }
            return @lock;
        }

        /// <summary>
        /// Returns at once with a PaymentState, while the payment itself runs in the state machine.
        /// The same PaymentState instance is captured by the start delegate, so updates made during
        /// the payment are visible through the returned object.
        /// </summary>
        protected override PaymentState BeginPayment([NotNull] PaymentOptions trans)
        {
            if (_isDisposed)
            {
                LogMessage(MsrLogLevel.Warning, "UppMsrDevice.BeginPayment() called after disposal");
                // A blank PaymentState is returned so callers still get a non-null result after
                // disposal.
                return new PaymentState();
            }

            if (trans == null) throw new ArgumentNullException(nameof(trans));

            // A missing amount becomes 0 for OriginalPaymentAmount, but FinalPaymentAmount keeps
            // the null.
            var paymentState = new PaymentState
            {
                OriginalPaymentAmount = trans.Amount ?? 0,
                PaymentMode = trans.PaymentMode,
                FinalPaymentAmount = trans.Amount
            };

            UppStateId paymentState1;
            // Only the exact lowercase string "scanned" chooses the barcode start state. Every
            // other entry mode, including "keyed" and "swiped", starts with a card read.
            if (trans.ForcedEntryMode == "scanned")
            {
                LogMessage(MsrLogLevel.Debug4, "Forced entry mode set to barcode, starting payment operation in {0} state", UppStateId.PaymentStartBarcodeScan);
                paymentState1 = UppStateId.PaymentStartBarcodeScan;
            }
            else
            {
                paymentState1 = UppStateId.PaymentStartCardRead;
            }
            StateMachine.StartOperationInDispatch(paymentState1, delegate (UppTransactionContext transactionContext) { return StartPaymentInDispatch(transactionContext, trans, paymentState); });

            return paymentState;
        }

        /// <summary>
        /// Same start-state rule as BeginPayment: "scanned" starts a barcode scan, and anything
        /// else starts a card read. No state object is returned.
        /// </summary>
        protected override void RequestRead([NotNull] CardReadOptions options)
        {
            if (_isDisposed)
            {
                LogMessage(MsrLogLevel.Warning, "UppMsrDevice.RequestRead() called after disposal");
                return;
            }

            if (options == null) throw new ArgumentNullException(nameof(options));

            UppStateId cardReadState;
            if (options.ForcedEntryMode == "scanned")
            {
                cardReadState = UppStateId.CardReadStartBarcodeScan;
            }
            else
            {
                cardReadState = UppStateId.CardReadStartCardRead;
            }
            StateMachine.StartOperationInDispatch(cardReadState, delegate (UppTransactionContext transactionContext) { return StartCardReadInDispatch(transactionContext, options); });
        }

        protected override void OnBeginTransaction ()
        {
            if (_isDisposed)
            {
                LogMessage(MsrLogLevel.Warning, "UppMsrDevice.OnBeginTransaction() called after disposal");
                return;
            }

            base.OnBeginTransaction ();
        }

        /// <summary>
        /// Returns the terminal to its idle presentation after a transaction: advertising or
        /// offline, an empty line display, and default text elements.
        /// </summary>
        protected override void OnEndTransaction()
        {
            if (_isDisposed)
            {
                LogMessage(MsrLogLevel.Warning, "UppMsrDevice.OnEndTransaction() called after disposal");
                return;
            }

            LogMessage(MsrLogLevel.Verbose, @"OnEndTransaction(): Entering advertising mode");
            EnterAdvertisingMode();

            LogMessage(MsrLogLevel.Debug4, @"Clearing line display");
            ClearLineDisplay();
            ResetModifiedTextElements();
        }

        /// <summary>
        /// Aborts whatever operation is current by posting a DriverError with the message "Abort
        /// requested" and moving to the Abort state. With no current operation, it only logs.
        /// </summary>
        protected override void CancelPayment()
        {
            if (_isDisposed)
            {
                LogMessage(MsrLogLevel.Warning, "UppMsrDevice.CancelPayment() called after disposal");
                return;
            }

            if (CurrentOperation == null)
            {
                LogMessage(MsrLogLevel.Critical,  "DoCancelPayment: No operation in progress!");
                return;
            }


            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Abort requested"));
        }

        /// <summary>
        /// A card read is cancelled through the same abort path as a payment.
        /// </summary>
        protected override void CancelRequestRead()
        {
            if (_isDisposed)
            {
                LogMessage(MsrLogLevel.Warning, "UppMsrDevice.CancelRequestRead() called after disposal");
                return;
            }

            LogMessage(MsrLogLevel.Debug1, @"CancelRequestRead called");
            CancelPayment(); // note: there's no *CardRead((
        }

        /// <summary>
        /// Only hands the response to the state machine. The caller is always told Pending, and the
        /// real outcome comes later from the state machine.
        /// </summary>
        protected override HostResponseStatus ProcessHostResponse(PaymentAuthorizeResponseData responseData)
        {
            if (_isDisposed)
            {
                LogMessage(MsrLogLevel.Warning, "UppMsrDevice.ProcessHostResponse() called after disposal");
                return HostResponseStatus.OtherError;
            }

            LogMessage(MsrLogLevel.Verbose, @"Process host response: {0}: Processor response code = [{1}]",
                responseData.HostResponseData.AuthorizationResult, responseData.HostResponseData.ProcessorResponseCode);

            StateMachine.OnHostResponseReceivedInDispatch(responseData);

            return HostResponseStatus.Pending;
        }

        /// <summary>
        /// Referral results take the same state machine entry point as normal host responses.
        /// </summary>
        protected override void ProcessReferralResult(PaymentAuthorizeResponseData pard)
        {
            if (_isDisposed)
            {
                LogMessage(MsrLogLevel.Warning, "UppMsrDevice.ProcessReferralResult() called after disposal");
                return;
            }

            LogMessage(MsrLogLevel.Verbose, @"Referral response: {0}: Processor response code = [{1}]", 
                pard.HostResponseData.AuthorizationResult, pard.HostResponseData.ProcessorResponseCode);

            StateMachine.OnHostResponseReceivedInDispatch(pard);
        }

        /// <summary>
        /// A null or empty mode means no forcing and is accepted. Matching is case-sensitive, so
        /// "Keyed" is rejected. "scanned" needs a UPP version with barcode reader messages and a
        /// laser or imager scanner configured.
        /// </summary>
        protected override bool IsForcedEntryModeSupported([NotNull]string entryMode)
        {
            if (string.IsNullOrEmpty(entryMode))
                return true;
            switch (entryMode)
            {
                case "keyed":
                    return true;
                case "scanned":
                    if (Compatibility.SupportsBarcodeReaderMessages)
                    {
                        if (ConfigurationManager.BarcodeDeviceType == BarcodeDeviceType.Laser ||
                            ConfigurationManager.BarcodeDeviceType == BarcodeDeviceType.Imager)
                        {
                            return true;
                        }

                        LogMessage(MsrLogLevel.Warning, @"Barcode scanning is not enabled for this device.");
                        return false;
                    }

                    // Reading the version for this log line sends an extra unit data request.
                    LogMessage(MsrLogLevel.Error, @"UPP version {0} does not support barcode scanning",
                        ConfigurationManager.GetUnitData().ApplicationVersion);
                    return false;
                case "swiped":
                    return true;
                default:
                    return false;
            }
        }

        #region Private methods

        /// <summary>
        /// Skipped once the device has been removed. An ObjectDisposedException during the abort is
        /// swallowed as shutdown. Any other failure sends the reboot request directly through
        /// CommManager rather than queuing it.
        /// </summary>
        private void OnMessageQueueFatalError(object sender, EventArgs e)
        {
            if (WasDeviceRemoved) return;
            try
            {
                LogMessage(MsrLogLevel.Error, "Fatal error in message queue - attempting to abort operation");
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError,
                    "Fatal operation error"));
            }
            catch (ObjectDisposedException)
            {
                // we are shutting down, ignore error
            }
            catch (Exception ex)
            {
                LogMessage(MsrLogLevel.Error, "Exception thrown while aborting from a fatal error - rebooting: {0}", ex);
                CommManager.SendMessage(RebootRequest.Serialize(ConfigurationManager.DeviceEncoding));
            }
        }

        /// <summary>
        /// The fatal-error handler is detached before the removal is processed, so queue failures
        /// caused by the removal do not start an abort.
        /// </summary>
        private void DeviceRemovedHandler(object sender, EventArgs e)
        {
            LogMessage(MsrLogLevel.Information, "DeviceRemoved event triggered");
            MessageQueue.FatalReceiveError -= OnMessageQueueFatalError;
            OnDeviceRemoved();
        }

        /// <summary>
        /// Runs outside the dispatch thread. A handler exception is therefore turned into an abort
        /// that is queued through AbortOperation rather than run here.
        /// </summary>
        private void OnMessageReceived(byte[] message)
        {
            try
            {
                StateMachine.OnMessageReceived(message);
            }
            catch (Exception ex)
            {
                LogMessage(MsrLogLevel.Error, "Error: Unexpected exception thrown by the message receiver: {0}", ex);
                AbortOperation(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Error handling message"));
            }
        }

        private void AbortOperation([NotNull] MsrOperationEventFields fields)
        {
            if (fields == null) throw new ArgumentNullException(nameof(fields));
            MessageQueue.Invoke(delegate
            {
                AbortOperationInDispatch(fields);
            });
        }

        private void AbortOperationInDispatch([NotNull] MsrOperationEventFields fields)
        {
            if (fields == null) throw new ArgumentNullException(nameof(fields));
            // The cast gives null when no operation is current, and the final overload then only
            // logs a warning.
            AbortOperationInDispatch((MsrOperation) CurrentOperation, fields);
        }

        private void AbortOperationInDispatch([NotNull] MsrOperation abortingOperation,
            [NotNull] MsrOperationEventFields fields)
        {
            if (fields == null) throw new ArgumentNullException(nameof(fields));
            // Abort is the default state to move to; the third overload lets a caller choose
            // another.
            AbortOperationInDispatch(abortingOperation, fields, UppStateId.Abort);
        }

        private void AbortOperationInDispatch([NotNull] MsrOperation abortingOperation,
            [NotNull] MsrOperationEventFields fields, UppStateId abortState)
        {
            if (fields == null) throw new ArgumentNullException(nameof(fields));

            LogMessage(MsrLogLevel.Warning, (fields.ErrorMessage ?? "Unspecified error") + ", aborting transaction");
            
            // Aborting a nested operation completes only that nested operation, and the outer
            // operation keeps its state. Any other operation gets the failure event and the state
            // machine moves to abortState.
            if (CurrentOperation != null && CurrentOperation.NestedOperation != null && 
                ReferenceEquals(abortingOperation, CurrentOperation.NestedOperation))
            {                
                // The failure is marked as completing the nested operation before it is posted, so
                // its receiver sees a final event.
                fields.OperationComplete = true;
                abortingOperation.PostAsyncEvent(fields);
                StateMachine.CompleteNestedOperationInDispatch();
            }
            else if (abortingOperation != null)
            {
                abortingOperation.PostAsyncEvent(fields);
                StateMachine.SetStateInDispatch(abortState);
            }
            else
            {
                LogMessage(MsrLogLevel.Warning, @"Warning: AbortInDispatch called with null aborting operation");
                return;
            }
        }

        /// <summary>
        /// Depending on configuration, the terminal is either taken offline or shown the
        /// advertising form.
        /// </summary>
        private void EnterAdvertisingMode()
        {
            if (ConfigurationManager.OfflineAdvertisingEnabled)
            {
                SetDeviceOffline();
            }
            else
            {
                DisplayForm(@"AD1.K3Z");
            }
        }

        /// <summary>
        /// Sends the offline request and blocks until the matching response arrives. The reason
        /// code is returned, although the callers here ignore it.
        /// </summary>
        private OfflineResponse.ReasonCode SetDeviceOffline()
        {
            LogMessage(MsrLogLevel.Debug1, @"Setting UPP device offline");
            OfflineResponse response = CommManager.SendAndReceive<OfflineResponse>(OfflineRequest.Serialize(ConfigurationManager.DeviceEncoding), OfflineResponse.Filter, OfflineResponse.Parse);
            return response.Reason;
        }

        #endregion
    }
}
