/*
 * Keeps a single Bluetooth link to one fixed device address and reports it to a callback object as
 * an enumerated device. Start launches a background thread. While AutoReconnect is on and the
 * callbacks accept new devices, that thread retries the connection once a second. Once a link
 * exists, it blocks until Stop sets the shutdown event or the device's Disconnected event sets the
 * disconnect event, then drops the link and loops. FindDevices connects on demand without
 * notifying the callbacks. The current device is held only through a weak reference, and the
 * connect path, the disconnect handler and thread teardown all lock the same object.
 */
using System;
using System.Text;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using MsrLib.Logging;

namespace MsrLib.Bluetooth
{
    internal sealed class BluetoothGenericDeviceEnumerator : IMsrDeviceEnumerator
    {
        private readonly BluetoothAddress _address;
        private readonly Guid _guid;
        private readonly int _port;
        /// <summary>
        ///   The driver name of the device instance.
        /// </summary>
        private readonly string _deviceType;

        /// <summary>
        /// Must be set through SetCallbackObject before Start, since the reconnect loop reads
        /// AcceptingNewDevices from it without a null check; it also supplies the logger for every
        /// log call.
        /// </summary>
        private IMsrDeviceEnumeratorCallbacks _callbacks;

        /// <summary>
        /// Both sync roots return the same _address object, so ConnectToDevice, the disconnect
        /// handler and thread teardown exclude one another.
        /// </summary>
        private object _connectSyncRoot { get { return this._address; } }
        private object _stopSyncRoot { get { return this._address; } }
        /// <summary>
        /// Created by Start, set by Stop to end the worker loop, and closed and nulled by the
        /// worker as it exits.
        /// </summary>
        private ManualResetEvent _threadShutdown;
        /// <summary>
        /// Created signaled by Start, reset by ConnectToDevice after each new link and set by
        /// sdev_Disconnected; the worker waits on it together with the shutdown event.
        /// </summary>
        private AutoResetEvent _deviceDisconnected;

        private bool _autoReconnect;
        private Thread _thread;

        /// <summary>
        ///   Retrieves the <see cref="IMsrLogger"/> object associated with the callback
        ///   object, if any.
        /// </summary>
        private IMsrLogger getLogger()
        {
            // Reads _callbacks once so the null check and the Logger access see the same object; a
            // missing callback object or logger makes every log call a no-op.
            var cb = _callbacks;
            if (cb != null)
            {
                var logger = cb.Logger;
                if (logger != null)
                {
                    return logger;
                }
            }
            return null;
        }

        /// <summary>
        /// Determines whether or not a log message with the given detail
        /// level would be processed.
        /// </summary>
        /// <param name="level">
        /// The logging detail level of the hypothetical logging event.
        /// </param>
        /// <returns>
        /// <c>true</c> if <paramref name="level"/> is at least as detailed as the
        /// logger's logging level
        /// </returns>
        private bool WillLog(MsrLogLevel level)
        {
            var logger = getLogger();
            return logger != null ? logger.WillLog(level) : false;
        }

        private void LogMessage(MsrLogLevel level, string message)
        {
            var logger = getLogger();
            if (logger != null && logger.WillLog(level))
            {
                logger.LogMessage(level, message);
            }
        }

        private void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            var logger = getLogger();
            if (logger != null && logger.WillLog(level))
            {
                logger.LogMessage(level, format, args);
            }
        }

        /// <summary>
        ///   Retrieves the current <see cref="BluetoothClientStreamDevice" /> object,
        ///   if <see cref="_currentDeviceRef" /> is not <c>null</c>; otherwise, <c>null</c>.
        /// </summary>
        private BluetoothClientStreamDevice _socketDevice
        {
            get
            {
                // A null reference means no device; once the referenced device has been
                // garbage-collected, Target yields null too, so the worker loop treats a collected
                // device like a disconnected one.
                if (this._currentDeviceRef == null)
                {
                    return null;
                }
                return (BluetoothClientStreamDevice)this._currentDeviceRef.Target;
            }
            set
            {
                if (value == null)
                {
                    this._currentDeviceRef = null;
                    return;
                }
                // Only a weak reference is kept, so this enumerator does not by itself keep the
                // device object alive.
                this._currentDeviceRef = new WeakReference(value);
            }
        }
        /// <summary>A weak reference to the <see cref="BluetoothClientStreamDevice"/> object
        /// providing access to the currently-attached device.</summary>
        private WeakReference _currentDeviceRef;

        private BluetoothClient OpenConnection(bool quiet)
        {
            try
            {
                var bc = new BluetoothClient();
                bc.Connect(new BluetoothEndPoint(_address, _guid, _port));
                return bc;
            }
            catch (Exception ex)
            {
                // With quiet set, a failed connect logs nothing; otherwise it logs the exception
                // and then a second message with the formatted address, and returns null either
                // way.
                if (!quiet)
                {
                    LogMessage(MsrLogLevel.Error, "Unable to connect to {0}: {1}", _address, ex);
                }
            }

            if (!quiet)
            {
                LogMessage(MsrLogLevel.Error, "Unable to connect to {0}", GetEndpointString());
            }
            return null;
        }

        /// <summary>
        ///   Opens the Bluetooth device and links it to a new
        ///   <see cref="BluetoothClientStreamDevice"/>.
        /// </summary>
        /// <returns>
        ///   The newly-linked <see cref="BluetoothClientStreamDevice"/> if a Bluetooth
        ///   link is successfully established; otherwise, <c>null</c>.
        /// </returns>
        private BluetoothClientStreamDevice ConnectToDevice(bool quiet)
        {
            // The lock spans the already-connected check through publishing the new device, so two
            // concurrent callers cannot both create a link.
            lock (_connectSyncRoot)
            {
                if (this._socketDevice != null)
                {

                    if (!quiet)
                    {
                        LogMessage(MsrLogLevel.Verbose, "ConnectToDevice({0}): already connected!", GetEndpointString());
                    }
                    // An existing link yields null, the same result as a failed connect, so
                    // FindDevices and TryConnectToDevice report no new device in that case.
                    return null;
                }
                BluetoothClient bc;
                BluetoothClientStreamDevice newDevice;
                try
                {
                    bc = OpenConnection(quiet);
                }
                catch (Exception ex)
                {
                    // Anything escaping OpenConnection is logged at Critical regardless of quiet
                    // and counts as a failed connect.
                    LogMessage(MsrLogLevel.Critical, "Unhandled exception in OpenConnection(): {0}", ex);
                    return null;
                }
                if (bc == null)
                {
                    return null;
                }
                newDevice = new BluetoothClientStreamDevice(bc);
                // Subscribing before publishing the device means its disconnection reaches
                // sdev_Disconnected, which unsubscribes itself.
                newDevice.Disconnected += sdev_Disconnected;
                _socketDevice = newDevice;
                // Resetting clears any stale signal, including the signaled state Start creates,
                // so the worker's next wait blocks until this link disconnects; before Start the
                // event is null and nothing is reset.
                if (_deviceDisconnected != null)
                {
                    _deviceDisconnected.Reset();
                }
                return newDevice;
            }
        }

        private MsrDeviceProperties GetDeviceProperties(BluetoothClientStreamDevice dev)
        {
            return new MsrDeviceProperties
            {
                DevicePath = dev.DevicePath,
                Driver = _deviceType,
                Transport = MsrDeviceTransport.BT
            };
        }

        /// <summary>
        ///   Attempts to open the Bluetooth device and link it to a new
        ///   <see cref="BluetoothClientStreamDevice"/>.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if a Bluetooth link is successfully established, and
        ///   is linked to an instance of <see cref="BluetoothClientStreamDevice"/>.
        /// </returns>
        /// <remarks>
        ///   <para>
        ///     This method functions similarly to <see cref="ConnectToDevice"/>,
        ///     except that it performs the additional step of notifying interested
        ///     parties of the existence of the newly-established Bluetooth
        ///     device connection.
        ///   </para>
        /// </remarks>
        private bool TryConnectToDevice(bool quiet, bool activeSearch)
        {
            // Unlike FindDevices, a successful link is announced through DeviceAttached, so
            // _callbacks must be set; a failure or an existing link returns false without a
            // callback.
            var device = ConnectToDevice(quiet);
            if (device == null)
            {
                return false;
            }
            var ed = new EnumeratedDevice(GetDeviceProperties(device), device);
            _callbacks.DeviceAttached(ed);
            return true;
        }

        /// <summary>
        /// Unsubscribes first so this device cannot signal again, ignores a device that is no
        /// longer current (including when the weak reference was collected), and sets the
        /// disconnect event under the shared lock so it cannot race NDEThreadProc closing and
        /// nulling that event.
        /// </summary>
        private void sdev_Disconnected(object _sender, EventArgs e)
        {
            var sender = (BluetoothClientStreamDevice)_sender;
            var currentDevice = _socketDevice;
            sender.Disconnected -= sdev_Disconnected;
            if (!ReferenceEquals(currentDevice, sender))
            {
                LogMessage(MsrLogLevel.Critical, "Unexpected 'Disconnected' event from an old BluetoothClientStreamDevice");
                return;
            }
            lock (this._stopSyncRoot)
            {
                if (_deviceDisconnected != null)
                {
                    _deviceDisconnected.Set();
                }
            }
        }


        public BluetoothGenericDeviceEnumerator(string address, Guid serviceGuid, string deviceType)
            : this(address, serviceGuid, 0, deviceType)
        {
        }

        public BluetoothGenericDeviceEnumerator(string address, Guid serviceGuid, int port, string deviceType)
        {
            // An address string that BluetoothAddress.Parse rejects fails construction rather than
            // a later connect.
            _address = BluetoothAddress.Parse(address);
            _guid = serviceGuid;
            _port = port;
            _deviceType = deviceType;
        }

        #region IMsrDeviceEnumerator Members

        void IMsrDeviceEnumerator.SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks)
        {
            this._callbacks = callbacks;
        }

        void IMsrDeviceEnumerator.Start()
        {
            // A second Start while the thread exists is ignored; Stop clears _thread so the
            // enumerator can be started again.
            if (this._thread != null)
            {
                return;
            }
            // Fresh events each run, because the worker closes both on exit. The disconnect event
            // starts signaled: a device linked before Start, for example by FindDevices, had no
            // reset, so the loop's first wait returns at once, drops it and connects anew.
            _threadShutdown = new ManualResetEvent(false);
            _deviceDisconnected = new AutoResetEvent(true);
            var t = new Thread(NDEThreadProc);
            t.Name = this.ToString();
            // Background, so an enumerator that is never stopped does not keep the process
            // running.
            t.IsBackground = true;
            t.Start();
            this._thread = t;
        }

        private void NDEThreadProcLoop(ManualResetEvent shutdown, AutoResetEvent deviceDisconnected)
        {
            // Index 0 is shutdown and index 1 the disconnect event; the index WaitAny returns is
            // compared with 0 below.
            WaitHandle[] waitables = { shutdown, deviceDisconnected };

            while (true)
            {
                // Only the first attempt of every ten logs failures: attempt 1 runs loud
                // (failCount 0), attempts 2 to 10 run quiet, and the tenth failure wraps failCount
                // to 0 so attempt 11 logs again.
                int failCount = 0;
                while (this._socketDevice == null)
                {
                    int waitTime;
                    // Both flags are re-read on every pass, so turning either on takes effect
                    // within the current wait of at most 60 s.
                    if (AutoReconnect && _callbacks.AcceptingNewDevices)
                    {
                        bool quietConnect = failCount != 0;
                        if (TryConnectToDevice(quietConnect, false))
                        {
                            break;
                        }
                        if (++failCount == 10)
                        {
                            failCount = 0;
                        }
                        // Retry once a second while reconnecting, otherwise poll the flags once a
                        // minute; either wait ends early when shutdown is set.
                        waitTime = 1000;
                    }
                    else
                    {
                        waitTime = 60000;
                    }

                    if (shutdown.WaitOne(waitTime, false))
                    {
                        return;
                    }
                }
                LogMessage(MsrLogLevel.Debug4, "[NDEThreadProcLoop] Waiting for device disconnection");
                // Returns on shutdown; on disconnect the AutoResetEvent clears itself as it
                // releases this wait.
                if (WaitHandle.WaitAny(waitables) == 0)
                {
                    return;
                }
                LogMessage(MsrLogLevel.Debug4, "[NDEThreadProcLoop] Detected device disconnection");
                // Clearing the device makes the inner loop condition true again, so the next pass
                // reconnects.
                this._socketDevice = null;
            } // while (true)
        }

        private void NDEThreadProc()
        {
            // Local copies keep the loop on the handles created by this Start even though teardown
            // nulls the fields.
            ManualResetEvent shutdown = _threadShutdown;
            AutoResetEvent deviceDisconnected = _deviceDisconnected;
            try
            {
                NDEThreadProcLoop(shutdown, deviceDisconnected);
                // After shutdown the current device is unsubscribed and forgotten, so a later
                // Disconnected from it no longer reaches the handler.
                var currentDevice = _socketDevice;
                if (currentDevice != null)
                {
                    currentDevice.Disconnected -= sdev_Disconnected;
                }
                this._socketDevice = null;
                // Closing under the shared lock pairs with sdev_Disconnected, which checks the
                // event for null under the same lock before setting it.
                lock (this._stopSyncRoot)
                {
                    _threadShutdown.Close();
                    _threadShutdown = null;
                    _deviceDisconnected.Close();
                    _deviceDisconnected = null;
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the thread; it is logged only when a logger is available.
                LogMessage(MsrLogLevel.Critical, "Unhandled exception in NDEThreadProc: {0}", ex);
                return;
            }
        }

        EnumeratedDeviceCollection IMsrDeviceEnumerator.FindDevices(bool manuallyTriggered)
        {
            // Connects on the caller's thread and returns a one-element collection without calling
            // DeviceAttached; returns null when already linked or when the connect fails, logging
            // failures.
            var device = ConnectToDevice(false);
            if (device == null)
            {
                return null;
            }
            return new EnumeratedDeviceCollection(new[] {
                new EnumeratedDevice(GetDeviceProperties(device), device)
            });
        }

        void IMsrDeviceEnumerator.Stop()
        {
            if (this._thread != null)
            {
                // Signals the worker and waits for its teardown before clearing _thread; calling
                // Stop when not started does nothing.
                _threadShutdown.Set();
                this._thread.Join();
                this._thread = null;
            }
        }

        #endregion


        /// <summary>
        /// Read by the worker on each pass without locking; when off, the worker only wakes every
        /// 60 s or on shutdown.
        /// </summary>
        public bool AutoReconnect
        {
            get { return this._autoReconnect; }
            set { this._autoReconnect = value; }
        }

        System.Text.StringBuilder GetEndpointString(System.Text.StringBuilder sb)
        {
            return sb.Append(_address.ToString("C"));
        }

        string GetEndpointString()
        {
            var sb = new System.Text.StringBuilder();
            return GetEndpointString(sb).ToString();
        }

        /// <summary>
        /// Also names the worker thread, in the form BluetoothGenericDeviceEnumerator(address).
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("BluetoothGenericDeviceEnumerator(");
            GetEndpointString(sb).Append(')');
            return sb.ToString();
        }
    }
}
