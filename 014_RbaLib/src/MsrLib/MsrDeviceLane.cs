namespace MsrLib
{
    using MsrLib.Logging;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Threading;

    #region IMsrDeviceLane
    /// <summary>
    /// An "interface" on the host to an individual MSR device, which must be an implementation of IMsrDeviceDriver.
    /// </summary>
    public class MsrDeviceLane : IMsrDeviceEndpoint
    {
        readonly LogShim logShim;
        readonly int _laneId;
        readonly MsrLibKernelImpl _kernel;
        MsrDeviceInstance _controller;
        bool _laneOpen; // tracks lane's "isOpen" state
        bool? _autoAttachNewDevices;
        readonly object attachLock = new object();
        bool _attaching;
        #region Device attachment

        protected IMsrLibKernel Kernel { get { return _kernel; } }

        HostSupportFactoryInternal _hostSupportFactory;

        protected virtual void OnControllerChanged() { }

        [Obsolete("Use GetCurrentDevice() instead AND READ THE REMARKS", true)]
        public IMsrDeviceInstance Device { get { return _controller; } }

    /// <summary>
    /// Returns the current device.
    /// IMPORTANT: It is not sufficient to call GetCurrentDevice() once and save the result; if the device is removed
    /// and reconnected, then the cached result of a previous call to GetCurrentDevice() will still be attached to the
    /// device instance of the previous attachment and will repeatedly fail with the MsrDeviceDisconnectedException.
    /// Therefore, GetCurrentDevice() should be called every time a new operation is created from the device instance,
    /// to ensure that the result uses the latest attachement of the device.
    /// </summary>
    public IMsrDeviceInstance GetCurrentDevice() { return _controller; }

        public int LaneId { get { return _laneId; } }

        public event EventHandler<DeviceChangeEventArgs> DeviceAttached;
        public event EventHandler<DeviceChangeEventArgs> DeviceRemoved;
        public event EventHandler<MsrEventArgs> AsyncEvent;

        private bool RaiseEvent(string eventName, EventHandler eh)
        {
            try
            {
                if (eh != null)
                {
                    eh(this, EventArgs.Empty);
                }
                return true;
            }
            catch(Exception ex)
            {
                LogMessage(MsrLogLevel.Error, "Handler for {0} event raised an exception: {1}", eventName, ex);
                return false;
            }
        }

        private bool RaiseEvent<TEventArgs>(string eventName, EventHandler<TEventArgs> eh, Func<TEventArgs> argsFactory)
            where TEventArgs : EventArgs
        {
            try
            {
                if (eh != null)
                {
                    eh(this, argsFactory());
                }
                return true;
            }
            catch(Exception ex)
            {
                LogMessage(MsrLogLevel.Error, "Handler for {0} event raised an exception: {1}", eventName, ex);
                return false;
            }
        }

        protected void LogMessage(MsrLogLevel level, string message)
        {
            logShim.LogMessage(level, message);
        }

        protected void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            logShim.LogMessage(level, format, args);
        }

        protected bool WillLog(MsrLogLevel level)
        {
            return logShim.WillLog(level);
        }

        public bool? AutoAttachNewDevices
        {
            get { return _autoAttachNewDevices; }
            set { _autoAttachNewDevices = value; }
        }

        internal bool CanAttachDevice(bool manual)
        {
            if (_controller != null)
            {
                return false;
            }
            return manual ? true : (AutoAttachNewDevices ?? _kernel.AutoAttachNewDevices);
        }

        private void RaiseDeviceAttached()
        {
            RaiseEvent("DeviceAttached", DeviceAttached, (() => CreateDeviceChangeEventArgs(DeviceChangeAction.Attach)));
        }

        private DeviceChangeEventArgs CreateDeviceChangeEventArgs(DeviceChangeAction action)
        {
            // The "current device" as seen by the handler is the one that has just arrived or left.
            // Someone who needs the "current device" at some other time can call GetCurrentDevice(),
            // which might very well return "undefined" by the time they do get around to calling it....
            // Just be sure to design your handlers with that in mind.
            return new DeviceChangeEventArgs(this, GetCurrentDevice(), action);
        }

        static void PokeDevice(object _dev)
        {
            try
            {
                MsrDeviceInstance newdev = (MsrDeviceInstance)_dev;
                if(!newdev.Disconnected)
                {
                    newdev.Poke();
                }
            }
            catch (Exception) { }
        }

        internal IMsrDeviceInstance AttachToDevice(IMsrDeviceDriver newdev, MsrDeviceCreateParams cp)
        {
            lock (attachLock)
            {
                if (_controller != null)
                {
                    // The refused attach still wakes the current device on a pool thread, outside
                    // this lock, so the driver call cannot block other lane work.
                    System.Threading.ThreadPool.QueueUserWorkItem(PokeDevice, _controller);
                    LogMessage(MsrLogLevel.Warning, "Ignoring attempt to attach a new device when we already have one.");
                    return null;
                }
                // The lock is still held at this point, so a second attach that races this one
                // sees _controller set and is turned away here.
                MsrDeviceInstance newinst = new MsrDeviceInstance(this, cp, newdev);
                try
                {
                    newinst.DeviceAttaching();

                    newinst.Initialize(_laneOpen);
                }
                catch (Exception ex)
                {
                    LogMessage(MsrLogLevel.Error, "Initialize() failed: {0}", ex);
                    // On failure _controller stays null and no handler has been hooked, so the
                    // lane stays free for a later attach attempt.
                    return null;
                }

                // While this flag is set, events from the new instance are handed to the thread
                // pool instead of being processed on the attaching thread inside the lock.
                _attaching = true;
                // Whenever a device instance reports that it is becoming invalid,
                // tell all of the operations:
                newinst.AsyncEvent += new EventHandler<MsrEventArgs>(controller_AsyncEvent);
                // _controller is set before the attach notifications run, so handlers that call
                // GetCurrentDevice() see the new instance.
                _controller = newinst;
                OnControllerChanged();

                // Tell each operation type that a device has been attached:
                RaiseDeviceAttached();
                
                // This call (DeviceAttached) might actually query things
                // like available PAN length -- This will cause a resulting
                // button instruction to be sent to the MSR Driver, and therefore we
                // must take care not to switch controllers before we have
                // ran all the notifications.
                newinst.DeviceAttached();
                // If DeviceAttached() throws, this flag stays true, and every later event from
                // this lane is queued to the thread pool.
                _attaching = false;
                return newinst;
            }
        }

        void controller_AsyncEvent(object sender, MsrEventArgs e)
        {
            // For the device removal notification only, we handle things in the
            // receiving object. This way, operations that were created on the device don't
            // have to worry about propagating the event.  This is convenient because
            // the operation objects can be freely swapped out from under them (and in fact are,
            // in some circumstances).  The lane-level device manager always attaches new
            // device instances here to handle the device removal notification.

            // On other event types, however, it's important to propagate the event
            // from the device instance here, but outside the attachLock, because
            // it is unsafe to wait for a device call return (which on Windows will
            // be a DIL/PI method call) within any parts of the lock.
            // If we're currently attaching to a device, and we're not the same thread,
            // then we want to handle this on a new thread. If we're not even in an attach
            // operation, then we want to handle it here.
            if (Monitor.TryEnter(attachLock) == true)
            {
                try
                {
                    if (_attaching == false)
                    {
                        // We weren't in the process of attaching. Process the event, inside the lock:
                        ProcessAsyncEvent(sender, e);
                        return;
                    }
                }
                finally
                {
                    Monitor.Exit(attachLock);
                }
            }
            // We either weren't able to get the lock, or we were in the process of attaching:
            // In either case, we need to thread jump out of this method to avoid a long block.
            System.Threading.ThreadPool.QueueUserWorkItem(ProcessAsyncEvent, new AsyncEventData(sender, e));
        }

        void ProcessAsyncEvent(object o)
        {
            AsyncEventData data = (AsyncEventData)o;
            ProcessAsyncEvent(data.sender, data.e);
        }

        void ProcessAsyncEvent(object sender, MsrEventArgs e)
        {
            // Anytime we want to access the "controller" object, we need this lock.
            lock(attachLock)
            {
                // Since this was processed outside the lock, we need to re-check
                // whether we still have the right controller object:
                if (sender != _controller)
                {
                    return; // Used to attaching to this object, but we don't anymore. Don't process the event.
                }

                // Fold the device removed event up into the controller
                // so that we can null it out for new operations:
                if (e.EventType == MsrEventType.DeviceRemoved)
                {
                    HandleDeviceRemovedEvent();
                }
                else
                {
                    // This runs under our attach lock, so you cannot do anything that
                    // would block on the device while inside this call.
                    // That is why the ProcessAsyncEvent gets called from a different
                    // thread if we're in the middle of attaching a device.
                    OnAsyncEvent(e);
                }
            }
        }

        private void OnAsyncEvent(MsrEventArgs e)
        {
            EventHandler<MsrEventArgs> h = AsyncEvent;
            if (h == null)
            {
                return;
            }
            try
            {
                h(this, e);
            }
            catch (Exception ex)
            {
                LogMessage(MsrLogLevel.Error, "MsrDeviceLane: Unhandled exception during AsyncEvent ({1}) notification: {0}", ex, e);
            }
        }

        void HandleDeviceRemovedEvent()
        {
            // DoDetach takes attachLock again. Monitor is re-entrant, so this is fine when called
            // from ProcessAsyncEvent, which already holds it.
            DoDetach();

            // Now that we're detached, go find a replacement outside the lock:
            System.Threading.ThreadPool.QueueUserWorkItem(TryFindReplacementDevice);
        }

        void TryFindReplacementDevice(object unused)
        {
            _kernel.FindDevice(LaneId, false);
        }

        // Called by controller when a device has been removed.
        // Sets the _controller to null and causes operations to fail.
        private void DoDetach()
        {
            lock (attachLock)
            {
                if(_controller != null)
                {
                    // The kernel is told about the detach first, while _controller is still set,
                    // so handlers of DeviceRemoved still receive the leaving instance.
                    _kernel.DeviceDetached(_controller.DevicePath);
                    // Notify clients:
                    RaiseEvent("DeviceRemoved", DeviceRemoved, (() => CreateDeviceChangeEventArgs(DeviceChangeAction.Detach)));
                    // Remove our hooks:
                    _controller.AsyncEvent -= new EventHandler<MsrEventArgs>(controller_AsyncEvent);
                    // Let the device instance clean up if it needs to.
                    _controller.DeviceDetached();
                    // Clear the device instance pointer so that operations can't find it.
                    _controller = null;
                    OnControllerChanged();
                }
            }
        }

        public void DetachDevice()
        {
            // The field is read once into a local, so a concurrent detach cannot null it between
            // the check and the call.
            MsrDeviceInstance inst = _controller;
            if (inst != null)
            {
                inst.ForceDetach();
            }
        }

        public IMsrLogger Logger { get { return logShim._logTarget; } set { logShim._logTarget = value; } }
        public IMsrLogger GetLogger() { return logShim; }
        #endregion Device attachment

        #region Constructor
        /// <summary>
        /// Initializes a new device lane.
        /// </summary>
        protected internal MsrDeviceLane(MsrDeviceLaneCreateParams cp)
        {
            _laneId = cp.LaneId;
            _kernel = cp.Kernel;
            logShim = new LogShim(cp.LogTarget);
        }
    #endregion Constructor

        #region Devices

        public void SetLaneOpen(bool isOpen)
        {
            lock (attachLock)
            {
                // Repeating the same state does nothing, and the device is not called again.
                if (isOpen == _laneOpen) return;
                _laneOpen = isOpen;
                MsrDeviceInstance inst = _controller;
                if (inst != null)
                {
                    inst.SetLaneOpen(isOpen);
                }
            }
        }

        private HostSupportInternal CreateHostSupportObject(IMsrLogger logger, LocalStorageHelper lsh, MsrDeviceProperties props)
        {
            // Properties override lane, which overrides kernel, which overrides Default:
            HostSupportFactoryInternal factory = _hostSupportFactory;
            if (factory == null) { factory = _kernel.HostSupportFactoryInternal; }
            if (factory == null) { factory = DefaultHostSupport.Factory; }
            return factory.CreateInstance(_kernel, logger, lsh, props);
        }

        public HostSupportFactory HostSupportFactory
        {
            get { return _hostSupportFactory; }
            set { _hostSupportFactory = (HostSupportFactoryInternal)value; }
        }

        // IMsrDeviceEndpoint -- Ioctl() inherited from IMsrDeviceInstance:
        public object Ioctl(int code, object arg)
        {
            // Codes that target the lane itself are refused here. Only codes for the device are
            // forwarded.
            if (Ioctls.GetDeviceType(code) == IoctlObjectType.Lane)
            {
                throw new NotSupportedException();
            }
            // Forward device-specific calls to the device:
            MsrDeviceInstance inst = _controller;
            if (inst == null)
            {
                // With no current device, an Ioctl fails in the same way as a call on a removed
                // device.
                throw new MsrDeviceDisconnectedException();
            }
            return inst.Ioctl(code, arg);
        }

        public IMsrDeviceInstance FindDevice(bool manual)
        {
            // An attached device is returned as is. Only an empty lane asks the kernel to search,
            // and the result may still be null.
            IMsrDeviceInstance currentDevice = GetCurrentDevice();
            if (currentDevice != null)
            {
                return currentDevice;
            }
            _kernel.FindDevice(LaneId, manual);
            return GetCurrentDevice();
        }

        // Represents the managed host side of a device driver on the OS (e.g. MsrLib.Mac) and potentially some device endpoint support in the kernel too (for DIL>PI).
        class MsrDeviceInstance : IMsrDeviceInstance, IMsrDeviceInstanceInternal
        {
            readonly LogShim logShim;
            readonly IMsrDeviceDriver _device;
            readonly MsrDeviceProperties _deviceProperties;
            readonly MsrDeviceLane _owner;
            readonly string _devicePath;

            /// <summary>
            /// removalLock is the per-instance LogShim object, which is never replaced, so it
            /// serves as a stable lock target.
            /// </summary>
            object removalLock { get { return logShim; } }

            // Device instance removal logic:
            // First of all, operation endpoints that are currently open are unaffected
            // by the removal of the device. The device driver is responsible for providing
            // its own failure mechanisms. Therefore, operations do not need to hook into
            // removal notifications from the device instance.
            // They would like to, however, in case there are cleanup issues for them of
            // the aforementioned type that need to occur.  This means they need to listen
            // to removal of the "current device instance", which corresponds to whichever
            // device the lane thinks is "current" at the time (whether plugged-in or not).
            // So the device lane hooks into device removal events and passes them to
            // the "current device instance" periodically. Therefore, device instances SHOULD NOT
            // hook to device removal on the driver. Instead, they should just pass their own
            // API calls to the device, and let the exceptions that result propagate up as expected,
            // and let the lane handle passing the notification of device removal into the exposed
            // (current) device instance object.
            // Finally, if we decide to expose device instances which are not current (and so we have
            // multiple device instances potentially connected at once via the IMsrDeviceInstance API)
            // or if we need to hook into device removal from the device driver, locking will need
            // to be implemented to prevent duplicate removal notifications or become we're calling
            // a driver method.
            bool deviceDisconnected;

            // Reports device removal, prevents any further events after that happens.
            // Ensure that _removalReported and _afterDisconnect are protected by
            // the same lock as the "destructor".  ("The" destructor could be called through various
            // code paths depending upon the thread, so just be sure to only nullify for example
            // the AsyncEvent handler within that same protected region of code.)
            static readonly MsrEventArgs DeviceRemovedEventArgs = MsrEventArgs.Create(new MsrEventFields { EventType = MsrEventType.DeviceRemoved });

            event EventHandler<MsrEventArgs> _asyncEvent;

            readonly IDictionary _userData = Hashtable.Synchronized(new Hashtable());

            public MsrDeviceInstance(MsrDeviceLane owner, MsrDeviceCreateParams cp, IMsrDeviceDriver device)
            {
                if (owner == null)
                {
                    throw new ArgumentNullException("owner");
                }
                if (device == null)
                {
                    throw new ArgumentNullException("device");
                }
                if(cp == null)
                {
                    throw new ArgumentNullException("cp");
                }
                logShim = new LogShim(owner.logShim);
                _deviceProperties = cp.DeviceProperties;
                _devicePath = cp.DevicePath;
                device.LogTarget = logShim;
                _device = device;
                _owner = owner;

                LocalStorageHelper lsh = new LocalStorageHelper(owner._kernel.LocalStorageService, owner, _deviceProperties.ConfigKey);
                HostSupportInternal hs = owner.CreateHostSupportObject(logShim, lsh, _deviceProperties);
                device.LocalStorageHelper = lsh;
                device.HostSupport = hs;
            }

            void AttachToOperation(IMsrOperation operation)
            {
            }

            #region IMsrDeviceInstance Members

            public bool Disconnected
            {
                get { return deviceDisconnected; }
            }

            public void SetLaneOpen(bool status)
            {
                lock (removalLock)
                {
                    if (!deviceDisconnected)
                    {
                        _device.SetLaneOpen(status);
                    }
                }
            }

            void device_DeviceRemoved(object sender, EventArgs e)
            {
                // Mutually exclusive with calls into the device-driver class.
                // Regardless of whether we're a controller, all device instances
                // should prevent calls on their ops while a device driver method is
                // active, because the OS/C++ driver may not be assuming multithreaded operation.
                lock (removalLock)
                {
                    if (deviceDisconnected)
                    {
                        return;
                    }
                    // The flag is set under the lock, so only the first caller goes on. Later
                    // removal reports return at the check above.
                    deviceDisconnected = true;
                }
                try
                {
                    // Not unknown, and not already reported:
                    ReportDeviceRemoval();
                }
                catch (Exception ex)
                {
                    LogMessage(MsrLogLevel.Error, "MsrDeviceInstance: Unhandled exception during DeviceRemoved notification: {0}", ex);
                }
                finally
                {
                    // Clean up no matter if notifications happened or not.
                    try
                    {
                        // Driver cleanup runs after reporting, even if reporting threw. It runs
                        // outside removalLock.
                        _device.Detach();
                        _device.DeviceDetached();
                    }
                    catch (Exception ex)
                    {
                        LogMessage(MsrLogLevel.Critical, "MsrDeviceInstance: Unhandled exception during device.Dispose(): {0}", ex);
                    }
                }
            }

            private void ReportDeviceRemoval()
            {
                // Handlers hear of the removal before _removalReported is set. Callbacks that
                // arrive in this window are queued and fired below.
                OnAsyncEvent(DeviceRemovedEventArgs);
                EventHandler afterDisconnect;
                lock (removalLock)
                {
                    _removalReported = true;
                    afterDisconnect = _afterDisconnect;
                    // The pending callbacks are taken and cleared under the lock, so each one
                    // fires exactly once, outside the lock.
                    _afterDisconnect = null;
                }
                FireAfterDisconnectHandler(afterDisconnect);
            }

            IMsrDeviceDriver GetLaneOpenDevice()
            {
                // This check does not look at deviceDisconnected. A removed device is still handed
                // to the Open* calls.
                if (!_owner._laneOpen)
                {
                    throw new InvalidOperationException("The lane is not open");
                }
                return _device;
            }

            IMsrDeviceDriver GetDeviceOrThrow(bool requireLaneOpen)
            {
                lock (removalLock)
                {
                    if (deviceDisconnected)
                    {
                        throw new MsrDeviceDisconnectedException();
                    }
                    if (requireLaneOpen && !_owner._laneOpen)
                    {
                        throw new InvalidOperationException("The lane is not open");
                    }
                    return _device;
                }
            }

            // The way this is used, it really should NEVER return null.
            // If this is called when the device is physically removed / already notified of, there is a problem
            // because the caller has remembered a stale device instance somewhere, and needs to remember to call
            // GetDeviceInstance() fresh to get the most up-to-date ref. It's a bug.
            IMsrDeviceDriver GetDeviceOrNull()
            {
                lock (removalLock)
                {
                    if (deviceDisconnected)
                    {
                        return null;
                    }
                    return _device;
                }
            }

            private void OnAsyncEvent(MsrEventArgs e)
            {
                EventHandler<MsrEventArgs> h = _asyncEvent;
                if (h == null)
                {
                    return;
                }
                try
                {
                    h(this, e);
                }
                catch (Exception ex)
                {
                    LogMessage(MsrLogLevel.Error, "MsrDeviceInstance: Unhandled exception during AsyncEvent ({1}) notification: {0}", ex, e);
                }
            }

            public IMsrLogger Logger { get { return logShim._logTarget; } set { logShim._logTarget = value; } }
            public IMsrLogger GetLogger() { return logShim; }

            public event EventHandler<MsrEventArgs> AsyncEvent
            {
                add
                {
                    lock(removalLock)
                    {
                        _asyncEvent += value;
                    }
                }
                remove
                {
                    lock(removalLock)
                    {
                        _asyncEvent -= value;
                    }
                }
            }

            public bool KeysRequired
            {
                get
                {
                    lock(removalLock)
                    {
                        if(deviceDisconnected)
                        {
                            return false;
                        }
                        return _device.KeysNeeded;
                    }
                }
            }

            [Obsolete]
            public MsrDeviceIdentity Identity
            {
                get { return new MsrDeviceIdentity(Properties); }
            }

            public MsrDeviceProperties Properties
            {
                get { return _deviceProperties; }
            }

            public string DevicePath
            {
                get { return _devicePath; }
            }

            public bool IsFeatureSupported(MsrDeviceFeature feature)
            {
                IMsrDeviceDriver device = GetDeviceOrNull();
                if(device == null)
                {
                    return false;
                }
                return device.IsFeatureSupported(feature);
            }

            public void DeviceAttaching()
            {
                _device.DeviceAttaching(this);
            }

            public void ForceDetach()
            {
                device_DeviceRemoved(_device, EventArgs.Empty);
            }

            public void DeviceDetached()
            {
                // The removal runs on a pool thread. It is skipped when the device has already
                // been removed.
                if(!deviceDisconnected)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(DeviceDetachAsync);
                }
            }

            void DeviceDetachAsync(object unused)
            {
                lock(removalLock)
                {
                    if (!deviceDisconnected)
                    {
                        device_DeviceRemoved(_device, EventArgs.Empty);
                    }
                }
            }

            public void DeviceAttached()
            {
                // The removal handler is registered only after the lane has published this
                // instance, so a removal can never reach a device that is not yet current.
                _device.SetDeviceRemovedHandler(device_DeviceRemoved, true);
                _device.DeviceAttached();
            }
            #endregion

            #region IMsrDeviceInstance Members

            public MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider formatProvider)
            {
                return GetDeviceAttributes(formatProvider, 0);
            }

            public MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider formatProvider, int diagnosticLevel)
            {
                IMsrDeviceDriver device = GetDeviceOrNull();
                if (device == null)
                {
                    return null;
                }
                return device.GetDeviceAttributes(formatProvider, diagnosticLevel);
            }

            public void Initialize(bool laneOpen)
            {
                _device.Initialize(laneOpen);
            }

            public MsrDeviceLane Lane { get { return _owner; } }

            public IMsrPaymentOperation OpenPaymentOperation(PaymentOptions paymentData)
            {
                IMsrPaymentOperation op = GetLaneOpenDevice().OpenPaymentOperation(paymentData);
                AttachToOperation(op);
                return op;
            }

            public IMsrKeyExchangeOperation OpenKeyExchangeOperation()
            {
                IMsrKeyExchangeOperation op = GetLaneOpenDevice().OpenKeyExchangeOperation();
                AttachToOperation(op);
                return op;
            }

            public object Ioctl(int code, object arg)
            {
                return GetDeviceOrThrow(false).Ioctl(code, arg);
            }

            protected void LogMessage(MsrLogLevel level, string message)
            {
                logShim.LogMessage(level, message);
            }

            protected void LogMessage(MsrLogLevel level, string format, params object[] args)
            {
                logShim.LogMessage(level, format, args);
            }

            public IMsrSigCapOperation OpenSigCapOperation(SigCapOptions options)
            {
                IMsrSigCapOperation op = GetLaneOpenDevice().OpenSigCapOperation(options);
                AttachToOperation(op);
                return op;
            }

            public IMsrCardReadOperation OpenCardReadOperation(CardReadOptions options)
            {
                IMsrCardReadOperation op = GetLaneOpenDevice().OpenCardReadOperation(options);
                AttachToOperation(op);
                return op;
            }

            public IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options)
            {
                IMsrUserInputOperation op = GetLaneOpenDevice().OpenUserInputOperation(options);
                AttachToOperation(op);
                return op;
            }

            public void Reboot()
            {
                GetDeviceOrThrow(false).Reboot();
            }

            internal void Poke()
            {
                IMsrDeviceDriver device = GetDeviceOrNull();
                if(device != null)
                {
                    device.Poke();
                }
            }
            
            EventHandler _afterDisconnect;
            bool _removalReported;
            
            // May be fired synchronously if it is already disconnected.
            public void AfterDisconnect(EventHandler callback)
            {
                lock (removalLock)
                {
                    // The callback is queued until ReportDeviceRemoval has run. After that it
                    // fires at once, on the caller's thread.
                    if (!_removalReported)
                    {
                        logShim.LogMessage(MsrLogLevel.Debug1, "AfterDisconnect(): device not yet (fully) disconnected, scheduling callback for when that happens");
                        _afterDisconnect += callback;
                        return;
                    }
                }
                logShim.LogMessage(MsrLogLevel.Debug1, "AfterDisconnect(): device already disconnected, firing callback immediately");
                // Need to be outside the lock because the kernel can call back into managed code.
                FireAfterDisconnectHandler(callback);
            }

            void FireAfterDisconnectHandler(EventHandler eh)
            {
                if (eh == null)
                {
                    return;
                }
                try
                {
                    eh(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    logShim.LogMessage(MsrLogLevel.Warning, "Unhandled exception invoking AfterDisconnect callback: {0}", ex);
                }
            }

            public IDictionary UserData
            {
                get { return _userData; }
            }
            #endregion

            public void BeginTransaction()
            {
                GetDeviceOrThrow(true).BeginTransaction();
            }

            /// <summary>
            /// A removed device counts as a transaction that ended successfully.
            /// </summary>
            public bool EndTransaction()
            {
                IMsrDeviceDriver device = GetDeviceOrNull();
                if (device == null)
                {
                    return true;
                }
                return device.EndTransaction();
            }

            public virtual IMsrDisplayOperation OpenDisplayOperation(DisplayOptions options)
            {
                IMsrDisplayOperation op = GetLaneOpenDevice().OpenDisplayOperation(options);
                AttachToOperation(op);
                return op;
            }

            public byte[] GetDeviceConfigurationPackage(Util.DeviceConfiguration config)
            {
                return _device.GetDeviceConfigurationPackage(config);
            }

            public byte[] GetDeviceConfigurationPackage(string serializedConfig)
            {
                return _device.GetDeviceConfigurationPackage(serializedConfig);
            }

            public Util.DeviceConfiguration CheckDeviceConfiguration(Util.DeviceConfiguration config)
            {
                return _device.CheckDeviceConfiguration(config);
            }

            public bool IsValidationModeSupported(ValidationMode validationMode)
            {
                return _device.IsValidationModeSupported(validationMode);
            }

            public DeviceInitializationStatus InitializationStatus
            {
                get
                {
                    // This is a fixed value. It is always reported as fully initialized, whatever
                    // the driver's state.
                    return DeviceInitializationStatus.FullyInitialized;
                }
            }
        }
        #endregion

        class AsyncEventData
        {
            public readonly object sender;
            public readonly MsrEventArgs e;
            public AsyncEventData(object sender, MsrEventArgs e)
            {
                this.sender = sender;
                this.e = e;
            }
        }

        delegate void DeviceAttachCallback();
    }
    #endregion
}
