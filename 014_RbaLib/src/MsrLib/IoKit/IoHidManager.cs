/*
 * Wraps an IOKit HID manager that reports devices matched without a filter dictionary. The
 * constructor creates the manager and starts a background thread. That thread records its own run
 * loop, schedules the manager on it, registers DeviceMatched and signals _eventThreadReady, and
 * the constructor blocks until that signal. Matched devices then arrive as IoKitHidDeviceInfo
 * wrappers through DeviceArrived on that thread. Dispose stops the loop and waits for the thread
 * to unregister and close the manager, then disposes the handle.
 */
using System;
using System.Threading;

namespace MsrLib.IoKit
{
    internal class IoKitDeviceArrivalEventArgs : EventArgs
    {
        private readonly IoKitHidDeviceInfo _device;

        public IoKitDeviceArrivalEventArgs(IoKitHidDeviceInfo device)
        {
            _device = device;
        }

        public IoKitHidDeviceInfo Device
        {
            get { return _device; }
        }
    }

    internal sealed class IoHidManager : IDisposable
    {
        //////////////////////////////////////////////////////////////////////

        // [Managed]

        //////////////////////////////////////////////////////////////////////
        #region IOHIDManager class instance wrapper

        private IOHIDManagerRef _handle;

        #endregion

        //////////////////////////////////////////////////////////////////////

        // Instance data/props

        //////////////////////////////////////////////////////////////////////

        private CFRunLoopRef _eventThreadRunLoop;
        /// <summary>
        /// Lets the constructor wait until the event thread has saved its run loop and registered
        /// the callback; it is set in a finally, so a failed setup still releases the wait.
        /// </summary>
        private ManualResetEvent _eventThreadReady;

        /// <summary>
        /// Handlers run synchronously on the run-loop thread inside the IOKit callback, not on the
        /// thread that built the manager.
        /// </summary>
        public event EventHandler<IoKitDeviceArrivalEventArgs> DeviceArrived;

        private void OnDeviceArrived(IoKitDeviceArrivalEventArgs e)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null invocation.
            var handler = DeviceArrived;
            if (handler != null)
                handler(this, e);
        }

        public IOHIDManagerRef Handle
        {
            get { return _handle; }
        }

        //////////////////////////////////////////////////////////////////////

        // Instance (de)initializer

        //////////////////////////////////////////////////////////////////////

        public IoHidManager() : this(IOHIDManagerOptions.kIOHIDManagerOptionNone)
        {
        }

        public IoHidManager(IOHIDManagerOptions options)
        {
            _handle = IOHIDManagerRef.IOHIDManagerCreate(IntPtr.Zero, options);
            if (_handle == null || _handle.IsInvalid)
                throw new Exception("Unable to create IOHIDManager instance!");
            _eventThreadReady = new ManualResetEvent(false);
            _eventThread = new Thread(EventThreadProc);
            _eventThread.IsBackground = true;
            _eventThread.Name = "IoHidManager RunLoop Thread";
            _eventThread.Start();
            _eventThreadReady.WaitOne();
        }

        public void Dispose()
        {
            // Swapping in null makes the teardown run at most once, even when Dispose is called
            // again or from two threads.
            var runLoop = Interlocked.Exchange(ref _eventThreadRunLoop, null);
            if (runLoop != null)
            {
                runLoop.Stop();
                // Joining first lets the thread unregister the callback and close the manager
                // before the handle is disposed. The stop is repeated until the thread exits,
                // since a stop issued before the run loop is running has no effect.
                while (!_eventThread.Join(1))
                    runLoop.Stop();

                // Close and dispose of the underlying OS reference
                _handle.Dispose();
            }
        }

        //////////////////////////////////////////////////////////////////////

        // Customized callbacks

        //////////////////////////////////////////////////////////////////////
        #region CFRunLoop-compatible device matching callback

        private IOHIDDeviceCallback _deviceMatchedDelegate;
        private Thread _eventThread;

        /// <summary>
        /// The context and result arguments are ignored; the device pointer is wrapped with the
        /// same false flag that WrapDeviceHandle uses.
        /// </summary>
        private void DeviceMatched(IntPtr context, int result, IntPtr sender, IntPtr device)
        {
            var info = new IoKitHidDeviceInfo(new IOHIDDeviceRef(device, false));
            OnDeviceArrived(new IoKitDeviceArrivalEventArgs(info));
        }

        #endregion
        #region Internal Iterator Converter

        private static IoKitHidDeviceInfo WrapDeviceHandle(IntPtr p)
        {
            return new IoKitHidDeviceInfo(new IOHIDDeviceRef(p, false));
        }

        #endregion

        //////////////////////////////////////////////////////////////////////

        // Instance methods

        //////////////////////////////////////////////////////////////////////
        #region IOHIDManagerRef wrappers

        public IoKitHidDeviceInfo[] GetCurrentDevices()
        {
            // The device set is disposed as soon as the array is built, and each element passes
            // through WrapDeviceHandle.
            using (var deviceSetRef = _handle.GetDeviceList())
                return deviceSetRef.ToArray(WrapDeviceHandle);
        }

        #endregion
        #region Thread helpers

        private void EventThreadProc()
        {
            try
            {
                // Setup sits in its own try so that _eventThreadReady is set even when a step
                // throws; otherwise the constructor's WaitOne would block forever.
                try
                {
                    // Save our runloop instance
                    _eventThreadRunLoop = CFRunLoopRef.Current;

                    // Configure the HID manager
                    _handle.SetDeviceMatching(IntPtr.Zero);
                    // Scheduling on this thread's loop is what makes IOKit deliver the matching
                    // callback here once RunCurrent starts.
                    _handle.ScheduleWithRunLoop(_eventThreadRunLoop, CoreFoundationLibrary.kCFRunLoopDefaultMode);
                    // The delegate is held in a field so it stays reachable for as long as native
                    // code keeps its function pointer.
                    _deviceMatchedDelegate = DeviceMatched;
                    _handle.RegisterDeviceMatchingCallback(_deviceMatchedDelegate, IntPtr.Zero);
                }
                finally
                {
                    _eventThreadReady.Set();
                }

                // Run until the runloop is stopped
                CFRunLoopRef.RunCurrent();

                // Unregister the callback
                _handle.RegisterDeviceMatchingCallback(null, IntPtr.Zero);
            }
            finally
            {
                // Closing in the outer finally runs even if the run or the unregister step throws,
                // and it happens before Dispose goes on to dispose the handle.
                _handle.CloseManager();
            }
        }

        #endregion
    }
}
