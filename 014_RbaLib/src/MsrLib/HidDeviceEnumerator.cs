/*
 * Finds HID devices and reports newly attached ones. Start launches a background STA thread that
 * registers a window-less notification for HID-class device interfaces. It signals _threadReady so
 * Start returns only once registration is done, then blocks on _shutdown. Stop detaches and sets
 * that event, which makes the thread unregister and dispose the notification. Arrival events open
 * the device and pass it to the callbacks object; FindDevices instead wraps every device present
 * now.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

using USB.HID;
using MsrLib.IoKit;

namespace MsrLib
{
	internal class HidDeviceEnumerator : IMsrDeviceEnumerator
	{
		IUsbUtils uu;

		/// <summary>
		/// Handshake between Start and the pump thread. It exists only while Start is waiting.
		/// </summary>
		ManualResetEvent _threadReady;
		/// <summary>
		/// Non-null while a watcher is running. It serves as both the "already running" marker for
		/// Start and the stop signal.
		/// </summary>
		ManualResetEvent _shutdown;
		IMsrDeviceEnumeratorCallbacks _callbacks;

		public HidDeviceEnumerator()
		{
			this.uu = UsbUtils.GetUtils();
		}

        public void SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks)
        {
            this._callbacks = callbacks;
        }

		public void Start()
		{
			if (_shutdown != null)
				return;		// Already running
			_shutdown = new ManualResetEvent(false);
			_threadReady = new ManualResetEvent(false);
			Thread t = new Thread(new ThreadStart(HidDeviceWatcherMessagePump));
			t.SetApartmentState(ApartmentState.STA);
			t.IsBackground = true;
			t.Name = "HID Device Watcher Message Pump";
			t.Start();
			// Blocks until the pump thread has registered for notifications (or exited), so no
			// arrival is missed after Start returns.
			_threadReady.WaitOne();
			_threadReady.Close();
			_threadReady = null;
			return;
		}

		private void HidDeviceWatcherMessagePump()
		{
			// Taken as a local so that Stop clearing the field does not affect this thread. If
			// Stop already ran, Start is released and the thread exits.
			ManualResetEvent term_event = _shutdown;
			if (term_event == null)
			{
				_threadReady.Set();
				return;
			}
			DeviceNotify dn = DeviceNotify.CreateNoWindow(new DevBroadcastDeviceInterface(USB.HID.HidDevice.HidGuid, null), DeviceNotifyFlags.None);
			dn.EventReceived += new DevBroadcastEventHandler(dn_EventReceived);
			_threadReady.Set();
			try
			{
				term_event.WaitOne();
				term_event.Close();
				dn.EventReceived -= dn_EventReceived;
				dn.Dispose();
			}
			catch
			{
				// NO OP
			}
			finally
			{
				// Clears _shutdown only if it still holds this thread's event, so an event created
				// by a later Start is left in place.
				Interlocked.CompareExchange<ManualResetEvent>(ref _shutdown, null, term_event);
			}
		}

		public void Stop()
		{
			// The atomic swap gives exactly one caller the event, so a repeated Stop finds null
			// and does nothing.
			ManualResetEvent term_event = Interlocked.Exchange<ManualResetEvent>(ref _shutdown, null);
			if (term_event != null)
				term_event.Set();
			return;
		}

		/// <summary>
		/// Rejects interfaces whose first path is already in existingDevices. The device-level
		/// check defers to the supplied predicate.
		/// </summary>
		private class FindDeviceFilter : IUsbDeviceFilter
		{
			readonly ICollection<string> existingDevices;
			readonly Predicate<IHidDevice> supportedCallback;

			public FindDeviceFilter(
				ICollection<string> existingDevices,
				Predicate<IHidDevice> supportedCallback)
			{
				this.existingDevices = existingDevices;
				this.supportedCallback = supportedCallback;
			}

			public bool IsDeviceAcceptable(SetupDeviceInstaller.DeviceInfo deviceInfo,
				SetupDeviceInstaller.DeviceInterface deviceInterface)
			{
				if (existingDevices.Contains(deviceInterface.Paths[0]))
					return false;
				return true;
			}

			public bool IsDeviceAcceptable(IHidDevice device)
			{
				return supportedCallback(device);
			}
		}

		private static bool IsSupportedMsrDevice(IHidDevice dev)
		{
			return true;
		}

		public EnumeratedDeviceCollection FindDevices(bool manual)
		{
			return new EnumeratedDeviceCollection(this.FindHidDevices());
		}

		private EnumeratedDevice[] FindHidDevices()
		{
			// A null filter is passed, and every device returned is wrapped as an
			// EnumeratedHidDevice.
			IHidDevice[] devices = uu.FindDevices(null, UsbDeviceAccess.ReadWrite);
			if (devices == null || devices.Length == 0)
				return new EnumeratedDevice[0];
			List<EnumeratedDevice> enums = new List<EnumeratedDevice>(devices.Length);
			foreach (IHidDevice dev in devices)
				enums.Add(new EnumeratedHidDevice(dev));
			return enums.ToArray();
		}

		void dn_EventReceived(object sender, DevBroadcastEventArgs e)
		{
			// Events are dropped when no callbacks object is set or it reports it is not accepting
			// devices.
			IMsrDeviceEnumeratorCallbacks callbacks = _callbacks;
			if (callbacks == null)
				return;
			if (!callbacks.AcceptingNewDevices)
				return;		// Do not accept new devices while busy.
			if (e.EventType == DeviceEventType.DeviceArrival && e.EventData.Type == DevBroadcastType.DeviceInterface)
			{
				DevBroadcastDeviceInterface info = (DevBroadcastDeviceInterface)e.EventData;
				if (info.ClassGuid == HidDevice.HidGuid)
				{
					// Any exception while opening or reporting the device is caught, and the
					// arrival is ignored.
					try
					{
						IHidDevice hdev = uu.OpenDevice(info.Name, UsbDeviceAccess.ReadWrite);
						if (hdev != null)
							callbacks.DeviceAttached(new EnumeratedHidDevice(hdev));
					}
					catch
					{
						// NO OP
					}
				}
			}
		}

		/// <summary>
		/// This method is not for use by consumers.
		/// </summary>
		/// <returns>string</returns>
		public override string ToString()
		{
			return this.GetType().Name;
		}
	}
}
