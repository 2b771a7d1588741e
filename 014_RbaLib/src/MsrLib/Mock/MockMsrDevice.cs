/*
 * Emulates a card-reader device for tests. CreateInternal registers a private driver subclass with
 * a kernel through AttachToMockMsrDevice and then points the driver back at the outer object. When
 * the kernel calls the driver's overrides, such as beginning a payment, requesting a read,
 * handling a host response or cancelling, the driver raises public events here. Tests answer by
 * calling the Raise methods, which the driver turns into MsrOperationEventFields posted through
 * the base OnOperationEvent. Shared state is the driver's payment state, set when a payment begins
 * and cleared on idle, and the feature-status dictionary that the driver reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MsrLib.Logging;
using MsrLib.SigCap;

namespace MsrLib.Mock
{
    /// <summary>
    /// Implements standard events to simplify emulating MSR device behavior.
    /// </summary>
    /// <remarks>
    /// After initializing a MockMsrDevice object, set up event handlers to listed to BeginPayment, ContinuePayment, etc.
    /// Typical behavior for entry modes is:
    /// 1) When a card is inserted/swiped/tapped, the handler for ContinuePayment is invoked.
    ///     To emulate a chip read, call RaiseCardReadEvent with an appropriate MockOperationEventData object
    /// 2) When the BeginPayment(contact chip), BeginPayment(contactless chip), or BeginCardRead(keyed) events are received, call
    ///     RaiseCardReadEvent passing an appropriate MockOperationEventData object (containing opcode, emvdata, cardinfo, etc.)
    /// 3) When the BeginCardRead(magstripe or fallback) events are received, call RaiseCardReadEvent, passing an appropriate
    ///     MockOperationEventData object (describing the input data, e.g., is it track 1 or 2, contactless or contact, etc.).
    /// 4) When AuthorizeCompleted is raised, call RaiseAuthorizeEvent to emulate successful approval from the host.
    /// 5) When SignatureVerifyCompleted is raised, call RaiseSignatureEvent to pass/fail the signature
    /// 6) Call RaisePaymentCompleteEvent after balance inquire, void, or partial auth data is received (operation complete callback)
    /// 7) Call FailOperation to emulate a bad card read, timeout, etc.
    /// </remarks>
    public class MockMsrDevice
    {
        /// <summary>
        /// Has no hardware: each override either forwards to an event or delegate on _owner or
        /// returns a fixed value.
        /// </summary>
        private class MockMsrDeviceDriver : MsrDeviceDriverBase
        {
            /// <summary>
            /// Every owner callback goes through this reference, which CreateInternal assigns right
            /// after the kernel attach returns.
            /// </summary>
            public MockMsrDevice _owner;
            /// <summary>
            /// Non-null from BeginPayment until the next idle transition. It is exposed through
            /// both CurrentPaymentState and PaymentState.
            /// </summary>
            public PaymentState _paymentState;

            public MockMsrDeviceDriver(MsrDeviceCreateParams cp)
                : base(cp)
            {
            }

            /// <summary>
            /// Exposes the protected base removal hook to the outer class and to Reboot.
            /// </summary>
            public void SetDeviceRemoved()
            {
                OnDeviceRemoved();
            }

            public void SetDeviceIdle()
            {
                GotoIdleState();
            }

            /// <summary>
            /// Clears the payment state first and only then reports the operation complete to the
            /// base class.
            /// </summary>
            private void GotoIdleState()
            {
                _paymentState = null;
                SetOperationComplete();
            }

            /// <summary>
            /// A DeviceIdle event is never posted; it becomes an idle transition instead. An
            /// Unknown notification type is defaulted to Informational, so FailOperation with an
            /// Unknown type posts as Informational. Callers that set OneWay or ResponseRequired
            /// keep that type.
            /// </summary>
            private void PostEvent(MsrOperationEventFields f)
            {
                if (f.EventType == MsrEventType.DeviceIdle)
                {
                    GotoIdleState();
                    return;
                }
                if (f.NotificationType == MsrEventNotificationType.Unknown)
                    f.NotificationType = MsrEventNotificationType.Informational;
                OnOperationEvent(f);
            }

            /// <summary>
            /// EventType and NotificationType are always overwritten. The callbacks are bound to
            /// the current operation, and their completion leads to cardReadEvent_EventComplete.
            /// </summary>
            public void RaiseCardReadEvent(MsrOperationEventFields eventData)
            {
                eventData.NotificationType = MsrEventNotificationType.Informational;

                CardReadEventCallbacks callbacks = new CardReadEventCallbacks(CurrentOperation, logShim);
                callbacks.EventComplete += cardReadEvent_EventComplete;
                eventData.EventType = MsrEventType.CardRead;
                eventData.EventCallbacks = callbacks;
                PostEvent(eventData);
            }

            /// <summary>
            /// Runs when the client completes the card-read event. Unless the event was aborted, it
            /// raises ContinuePayment with the new payment options.
            /// </summary>
            private void cardReadEvent_EventComplete(MsrEventInternalCallbacks obj)
            {
                try
                {
                    var callbacks = (CardReadEventCallbacks)obj;
                    if (callbacks.EventState != MsrEventState.Aborted)
                        _owner.OnContinuePayment(new MockPaymentEventArgs(callbacks.NewPaymentOptions));
                }
                catch(MsrFailureException ex)
                {
                    MsrOperationEventFields ef = new MsrOperationEventFields()
                    {
                        EventType = MsrEventType.OperationFailed,
                        NotificationType = MsrEventNotificationType.OneWay,
                        Result = ex.OperationResult,
                        ErrorMessage = ex.Message
                    };
                    FailOperation(ef);
                    CancelPayment();
                }
            }

            /// <summary>
            /// ResponseRequired means the client should reply. That reply reaches the test as
            /// AuthorizeCompleted through ProcessHostResponse.
            /// </summary>
            public void RaiseAuthorizeEvent(MsrOperationEventFields eventData)
            {
                eventData.EventType = MsrEventType.Authorize;
                eventData.NotificationType = MsrEventNotificationType.ResponseRequired;
                PostEvent(eventData);
            }

            public void RaisePaymentCompleteEvent(MsrOperationEventFields eventData)
            {
                eventData.EventType = MsrEventType.PaymentComplete;
                eventData.NotificationType = MsrEventNotificationType.OneWay;
                PostEvent(eventData);
            }

            /// <summary>
            /// NotificationType is left as the caller set it, or becomes Informational in
            /// PostEvent. Only when verification is enabled are callbacks attached, so that the
            /// client's verdict comes back as SignatureVerifyCompleted.
            /// </summary>
            public void RaiseSignatureEvent(MsrOperationEventFields eventData, bool enableVerifySignature)
            {
                eventData.EventType = MsrEventType.SignatureData;
                if (enableVerifySignature)
                {
                    VerifySignatureEventCallbacks callbacks = new VerifySignatureEventCallbacks(
                        CurrentOperation,
                        logShim);
                    callbacks.EventComplete += verifySignature_EventComplete;
                    eventData.EventCallbacks = callbacks;
                }
                PostEvent(eventData);
            }

            private void verifySignature_EventComplete(MsrEventInternalCallbacks obj)
            {
                // An aborted verification raises no event.
                if (obj.EventState == MsrEventState.Aborted)
                    return;

                var callbacks = (VerifySignatureEventCallbacks)obj;
                _owner.OnVerifySignatureCompleted(new MockVerifySignatureResultEventArgs(callbacks.Result));
            }

            /// <summary>
            /// Only EventType is forced. The caller's notification type, result and message pass
            /// through as given.
            /// </summary>
            public void FailOperation(MsrOperationEventFields eventData)
            {
                eventData.EventType = MsrEventType.OperationFailed;
                PostEvent(eventData);
            }

            protected override PaymentState BeginPayment(PaymentOptions trans)
            {
                // The state is created before the event is raised, so BeginPayment handlers can
                // already read it through PaymentState. The same object is returned to the base
                // class.
                _paymentState = new PaymentState();
                _owner.OnBeginPayment(new MockPaymentEventArgs(trans));
                return _paymentState;
            }

            /// <summary>
            /// Cancelling a payment and cancelling a read behave the same way: the test sees
            /// OperationAborted and the driver goes idle.
            /// </summary>
            protected override void CancelPayment()
            {
                _owner.OnOperationAborted();
                GotoIdleState();
            }

            protected override void RequestRead(CardReadOptions options)
            {
                _owner.OnBeginCardRead(new MockCardReadEventArgs(options));
            }

            protected override void CancelRequestRead()
            {
                _owner.OnOperationAborted();
                GotoIdleState();
            }

            /// <summary>
            /// Always returns Pending. The test decides what follows by calling the Raise methods
            /// after it sees AuthorizeCompleted.
            /// </summary>
            protected override HostResponseStatus ProcessHostResponse(MsrDeviceDriverBase.PaymentAuthorizeResponseData responseData)
            {
                _owner.OnAuthorizeCompleted(new MockAuthorizeResultEventArgs(responseData.HostResponseData));
                return HostResponseStatus.Pending;
            }

            public override MsrDeviceFeatureStatus GetFeatureStatus(MsrDeviceFeature feature)
            {
                MsrDeviceFeatureStatus status;
                // A feature never set through SetFeatureStatus reports Unknown.
                if (!_owner._featureStatus.TryGetValue(feature, out status))
                    status = MsrDeviceFeatureStatus.Unknown;
                return status;
            }

            public override string DevicePath
            {
                get { return "MOCKDEVICE"; }
            }

            /// <summary>
            /// PreInitialize, GetIdentity and Initialize have no device to talk to, so they do
            /// nothing.
            /// </summary>
            public override void PreInitialize()
            {
            }

            public override void GetIdentity(MsrDeviceProperties identity)
            {
            }

            public override void Initialize(bool laneOpen)
            {
            }

            /// <summary>
            /// No keys are ever needed. LoadKeys and BeginKeyExchange both return false, so no key
            /// exchange takes place.
            /// </summary>
            public override bool KeysNeeded
            {
                get { return false; }
            }

            protected override bool LoadKeys(HostResponseData result)
            {
                // This call is only used to process "key exchange complete" responses,
                // and a mock driver doesn't do key exchange.
                return false;
            }

            protected override bool BeginKeyExchange(bool force)
            {
                return false;
            }

            /// <summary>
            /// Runs the action at once on the calling thread, ignoring the dispatch type, so driver
            /// work happens inline with the call that posted it.
            /// </summary>
            protected override void PostToDispatchThread(DispatchType dt, Action a)
            {
                a();
            }

            /// <summary>
            /// Driver-specific ioctls (file writes and the like) go to the test's OnIoctl when set.
            /// </summary>
            public override object Ioctl(int code, object arg)
            {
                // When set, OnIoctl fully replaces the base handling and its return value is
                // passed back.
                if (_owner.OnIoctl != null)
                    return _owner.OnIoctl(code, arg);
                return base.Ioctl(code, arg);
            }

            public override void Reboot()
            {
                // A reboot is emulated as device removal.
                SetDeviceRemoved();
            }

            public override IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options)
            {
                // The handler may replace Options and set EventData. Whatever it leaves in args is
                // used to build the operation.
                var args = new MockUserInputEventArgs() { Options = options };
                if (_owner.GetUserInput != null)
                    _owner.GetUserInput(this, args);
                return new MockUserInputOperation(this, args.Options, args.EventData);
            }

            protected override MsrDeviceDisplayOperation CreateDisplayOperation(DisplayOptions options)
            {
                return new MockDisplayOperation(this, options);
            }

            public override IMsrDisplayOperation OpenDisplayOperation(DisplayOptions options)
            {
                // The base opens the operation first, so the OnDisplay handler receives both the
                // options and the opened operation. That same operation is returned.
                var disp = base.OpenDisplayOperation(options);
                var e = new MockDisplayEventArgs() { Options = options, Op = disp };
                if (_owner.OnDisplay != null)
                    _owner.OnDisplay(this, e);
                return disp;
            }

            public override IMsrSigCapOperation OpenSigCapOperation(SigCapOptions scrd)
            {
                MockSigCapEventArgs e = new MockSigCapEventArgs();
                // The handler fills e. MockSigCapOperation supplies a default EventData when the
                // handler leaves it null.
                if (_owner.GetSignatureResult != null)
                    _owner.GetSignatureResult(this, e);
                return new MockSigCapOperation(this, e);
            }

            protected override bool IsForcedEntryModeSupported(string entryMode)
            {
                // Null or empty, meaning no forced mode, and "keyed" are supported. Any other
                // value, such as "swipe", returns false.
                if (string.IsNullOrEmpty(entryMode))
                    return true;
                if (entryMode == "keyed")
                    return true;
                return false;
            }
        }

        private readonly MockMsrDeviceDriver _driver;
        private readonly IMsrDeviceEndpoint _deviceEndpoint;
        private readonly IMsrDeviceInstance _deviceInstance;

        /// <summary>
        /// Optional. When it is set and InvokeRequired is true, events are marshaled with
        /// BeginInvoke and the raise returns without waiting.
        /// </summary>
        private ISynchronizeInvoke _synchronizeInvoke;
        private bool InvokeRequired { get { return _synchronizeInvoke != null && _synchronizeInvoke.InvokeRequired; } }

        /// <summary>
        /// Public delegate fields rather than events, so tests assign them directly. Null leaves
        /// the default driver behavior.
        /// </summary>
        public EventHandler<MockUserInputEventArgs> GetUserInput;
        public EventHandler<MockDisplayEventArgs> OnDisplay;
        public EventHandler<MockSigCapEventArgs> GetSignatureResult;
        public Func<int, object, object> OnIoctl;

        /// <summary>
        /// Written by SetFeatureStatus and read by the driver's GetFeatureStatus. A second set for
        /// the same feature replaces the first.
        /// </summary>
        private Dictionary<MsrDeviceFeature,MsrDeviceFeatureStatus> _featureStatus = new Dictionary<MsrDeviceFeature,MsrDeviceFeatureStatus>();
        private MockMsrDevice(MockMsrDeviceDriver driver, IMsrDeviceInstance deviceInstance, IMsrDeviceEndpoint deviceEndpoint)
        {
            _driver = driver;
            _deviceInstance = deviceInstance;
            _deviceEndpoint = deviceEndpoint;
        }

        /// <summary>
        /// Construct a new instance of MockMsrDevice that attaches to the global MsrLibKernel object. This is used by
        /// the MockMsrDevice implementation to support integration testing within PayAPI.
        /// </summary>
        /// <param name="lane"></param>
        /// <param name="devprops"></param>
        /// <returns></returns>
        public static MockMsrDevice CreateIntegrated(int lane, MsrDeviceProperties devprops)
        {
            // Attaches to the shared kernel singleton, so this device shares lanes with other code
            // using that kernel.
            return CreateInternal(lane, devprops, MsrLibKernelImpl.Instance);
        }

        /// <summary>
        /// Constructs a new instance of MockMsrDevice that attaches to a dedicated, private instance of MsrLibKernel.
        /// This is used by Freeway tests to ensure they are independent from other code in PayAPI.
        /// </summary>
        /// <param name="lane"></param>
        /// <param name="devprops"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static MockMsrDevice Create(int lane, MsrDeviceProperties devprops, IMsrLogger logger)
        {
            // A fresh kernel with the given logger. The lane is created and opened before the
            // device attaches.
            var kernel = new MsrLibKernelImpl();
            kernel.Logger = logger;
            kernel.GetLane(lane, true).SetLaneOpen(true);
            return CreateInternal(lane, devprops, kernel);
        }

        public static MockMsrDevice CreateInternal(int lane, MsrDeviceProperties devprops, MsrLibKernelImpl kernel)
        {
            MockMsrDeviceDriver driver = null;
            IMsrDeviceEndpoint mockEndpoint;
            // The local factory captures the driver the kernel constructs, so the concrete type is
            // available afterwards. If the kernel never calls it, driver stays null and creation
            // throws.
            IMsrDeviceDriver createMockDevice(MsrDeviceCreateParams cp)
            {
                driver = new MockMsrDeviceDriver(cp);
                return driver;
            }

            //  Invoke AttachToMockMsrDevice to create the proper class instances within the registry.
            IMsrDeviceInstance mockDevice = kernel.AttachToMockMsrDevice(lane, createMockDevice, devprops, out mockEndpoint);
            if (driver == null)
                throw new Exception("Create failed!");
            var mock = new MockMsrDevice(driver, mockDevice, mockEndpoint);
            driver._owner = mock;    // hook driver -> mock for event delegation
            return mock;
        }

        public ISynchronizeInvoke SynchronizeInvoke { get { return _synchronizeInvoke; } set { _synchronizeInvoke = value; } }

        public void SetFeatureStatus(MsrDeviceFeature feature, MsrDeviceFeatureStatus status)
        {
            _featureStatus[feature] = status;
        }

        /// <summary>
        /// This is the IMsrDeviceInstance associated with the exposed IMsrDeviceEndpoint. NOTE: the actual returned
        /// class implements both of these interfaces.
        /// </summary>
        public IMsrDeviceInstance DeviceInstance { get { return _deviceInstance; } }

        public IMsrDeviceEndpoint DeviceEndpoint { get { return _deviceEndpoint; } }

        public void SetDeviceRemoved()
        {
            _driver.SetDeviceRemoved();
        }

        public void SetDeviceIdle()
        {
            _driver.SetDeviceIdle();
        }

        public PaymentState CurrentPaymentState
        {
            get { return _driver._paymentState; }
        }

        #region Events sent to all clients and tests
        public event EventHandler<MockPaymentEventArgs> BeginPayment;
        public event EventHandler<MockCardReadEventArgs> BeginCardRead;
        public event EventHandler<MockPaymentEventArgs> ContinuePayment;
        public event EventHandler<MockAuthorizeResultEventArgs> AuthorizeCompleted;
        public event EventHandler<MockVerifySignatureResultEventArgs> SignatureVerifyCompleted;
        public event EventHandler OperationAborted;

        public PaymentState PaymentState { get { return _driver._paymentState; } }

        /// <summary>
        /// The caller passes the delegate value it read from the event, and nothing is raised when
        /// it is null. Without marshaling, handlers run synchronously on the current thread.
        /// </summary>
        private void RaiseEvent<T>(EventHandler<T> eh, T e) where T : EventArgs
        {
            if (eh == null)
                return;
            if (InvokeRequired)
                _synchronizeInvoke.BeginInvoke(eh, new object[] { this, e });
            else
                eh(this, e);
        }

        /// <summary>
        /// Same as the generic overload but for plain EventHandler events, which always receive
        /// EventArgs.Empty.
        /// </summary>
        private void RaiseEvent(EventHandler eh)
        {
            if (eh == null)
                return;
            if (InvokeRequired)
                _synchronizeInvoke.BeginInvoke(eh, new object[] { this, EventArgs.Empty });
            else
                eh(this, EventArgs.Empty);
        }

        private void OnBeginPayment(MockPaymentEventArgs e)
        {
            RaiseEvent(BeginPayment, e);
        }

        private void OnBeginCardRead(MockCardReadEventArgs e)
        {
            RaiseEvent(BeginCardRead, e);
        }

        private void OnContinuePayment(MockPaymentEventArgs e)
        {
            RaiseEvent(ContinuePayment, e);
        }

        private void OnAuthorizeCompleted(MockAuthorizeResultEventArgs e)
        {
            RaiseEvent(AuthorizeCompleted, e);
        }

        private void OnVerifySignatureCompleted(MockVerifySignatureResultEventArgs e)
        {
            RaiseEvent(SignatureVerifyCompleted, e);
        }

        private void OnOperationAborted()
        {
            RaiseEvent(OperationAborted);
        }

        #endregion

        #region Methods to trigger different IMsrDeviceDriver events
        /// <summary>
        /// Each Raise method forwards the wrapped fields to the driver. The driver sets the event
        /// type, and for some events the notification type, before posting.
        /// </summary>
        public void RaiseCardReadEvent(MockOperationEventData eventData)
        {
            _driver.RaiseCardReadEvent(eventData._data);
        }

        public void RaiseAuthorizeEvent(MockOperationEventData eventData)
        {
            _driver.RaiseAuthorizeEvent(eventData._data);
        }

        public void RaiseSignatureEvent(MockOperationEventData eventData, bool enableVerifySignature)
        {
            _driver.RaiseSignatureEvent(eventData._data, enableVerifySignature);
        }

        public void RaisePaymentCompleteEvent(MockOperationEventData eventData)
        {
            _driver.RaisePaymentCompleteEvent(eventData._data);
        }

        public void FailOperation(MockOperationEventData eventData)
        {
            _driver.FailOperation(eventData._data);
        }

        #endregion
    }
}
