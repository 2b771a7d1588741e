/*
 * Watches for USB device arrivals through LibUsbDotNet and lists the registered USB devices on
 * request, wrapping each as an EnumeratedLibUsbDevice. The constructor prepares a background
 * thread that Start launches. That thread opens a device notifier and keeps it enabled until Stop
 * sets the kill event. Stop then waits for the thread and shuts the library down. Arrivals go to
 * whatever callback object SetCallbackObject last stored.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.Info;
using LibUsbDotNet.DeviceNotify;

namespace MsrLib
{
	/// <summary>
	/// Enumerates USB devices based on calls to the LibUsbDotNet library.
	/// (Even if used on Windows, this class exists to service Linux/Mac
	/// platforms, and is deployed by itself if DeviceInstaller is absent)
	/// </summary>
	class LibUsbDeviceEnumerator : IMsrDeviceEnumerator
	{
		private IDeviceNotifier devNotifier;
		private IMsrDeviceEnumeratorCallbacks _callbacks;
		private Thread _bgThread;
		/// <summary>
		/// Unsignalled while watching; Set by Stop to release the watcher thread.
		/// </summary>
		private ManualResetEvent _killEvent;

		public void SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks)
		{
			_callbacks = callbacks;
		}
		
		public LibUsbDeviceEnumerator()
		{
			_killEvent = new ManualResetEvent(false);
			_bgThread = new Thread(WatcherThreadProc);
			_bgThread.SetApartmentState(ApartmentState.STA);
			_bgThread.Name = "LibUsbDeviceWatcher";
			_bgThread.IsBackground = true;
		}

		[STAThread]
		private void WatcherThreadProc()
		{
			// The notifier stays disabled while the handler is attached and is enabled only
			// afterwards, so no notification fires before onDevNotify is subscribed.
			devNotifier = DeviceNotifier.OpenDeviceNotifier();
			devNotifier.Enabled = false;
			devNotifier.OnDeviceNotify += new EventHandler<DeviceNotifyEventArgs>(onDevNotify);
			devNotifier.Enabled = true;

			// Blocks until Stop signals; the notifier is live only while this thread waits here.
			_killEvent.WaitOne();

			devNotifier.Enabled = false;
		}

		protected virtual void onDevNotify(object sender, DeviceNotifyEventArgs e)
		{
			try
			{
				// Only interface arrivals are reported; removals and other event kinds fall
				// through, and any exception from wrapping or the callback is swallowed.
				if (e.EventType == EventType.DeviceArrival && e.DeviceType == DeviceType.DeviceInterface)
				{
					// Copied once so a concurrent SetCallbackObject(null) cannot null the
					// reference between the check and the call.
					IMsrDeviceEnumeratorCallbacks cb = _callbacks;
					if (cb != null)
					{
						LibUsbDeviceNotifyWrapper wrapper = new LibUsbDeviceNotifyWrapper(e.Device);
						cb.DeviceAttached(new EnumeratedLibUsbDevice(wrapper));
					}
				}
			}
			catch
			{

			}
		}

		public void Start()
		{
			_killEvent.Reset();
			_bgThread.Start();
		}

		public void Stop()
		{
			_killEvent.Set();
			if (_bgThread.IsAlive)
			{
				_bgThread.Join();
			}
			// Called after the watcher thread has ended, so the library is shut down once the
			// notifier is disabled; it also runs if the thread was never started.
			UsbDevice.Exit();
		}

		public EnumeratedDeviceCollection FindDevices(bool manuallyTriggered)
		{
			// The manuallyTriggered flag has no effect here; every registered device becomes one
			// entry, in registry order.
			UsbRegDeviceList list = UsbDevice.AllDevices;
			List<EnumeratedDevice> ret = new List<EnumeratedDevice>(list.Count);
			foreach (UsbRegistry reg in list)
			{
				LibUsbRegistryWrapper wreg = new LibUsbRegistryWrapper(reg);
				ret.Add(new EnumeratedLibUsbDevice(wreg));
			}

			return new EnumeratedDeviceCollection(ret.ToArray());
		}

		public override string ToString()
		{
			return GetType().Name;
		}
	}
}
