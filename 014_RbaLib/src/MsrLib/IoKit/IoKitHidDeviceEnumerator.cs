using System.Collections.Generic;
using MsrLib.Logging;

namespace MsrLib.IoKit
{
	/// <summary>
	/// Reports readers through IoHidManager. Start must be called before FindDevices.
	/// </summary>
	class IoKitHidDeviceEnumerator : MsrLib.IMsrDeviceEnumerator
	{
		IMsrDeviceEnumeratorCallbacks _callbacks;
		IoHidManager _manager;
		/// <summary>
		/// Arrivals before the first FindDevices are dropped. The manager also announces readers
		/// already attached at start, and FindDevices returns those itself.
		/// </summary>
		bool _gotFirstFind;

		public void SetCallbackObject( IMsrDeviceEnumeratorCallbacks callbacks )
		{
			// you'd expect to be able to ignore the notificaion events,
			// but that doesn't really make sense in our system anyway - when we start listening, we automatically start receiving device attach events.
			// So, I'll just emulate that behaviourally speaking.
			_callbacks = callbacks;
		}

		public void Start()
		{
			// Repeated Start calls reuse the existing manager.
			if ( _manager == null )
			{
				_manager = new IoHidManager();
				_manager.DeviceArrived += _manager_DeviceArrived;
			}
		}

		// we get initial enumeration too, so this is pretty handy when we are waiting to allow enumeration.
		void _manager_DeviceArrived( object sender, IoKitDeviceArrivalEventArgs e )
		{
			// we probably don't want to report back 'attach' events that
			// we receive - we didn't even enumerate this stuff, so they
			// should be ignored.
			if ( !_gotFirstFind )
				return;

			// The guard avoids reading the name properties when nothing would be logged.
			if ( _callbacks.Logger.WillLog( MsrLogLevel.Debug1 ) )
				_callbacks.Logger.LogMessage( MsrLogLevel.Debug1,
					"IOKit: Device arrived: {0:x4}:{1:x4} ({2} {3})",
					e.Device.VendorId,
					e.Device.ProductId,
					e.Device.GetManufacturerName(),
					e.Device.GetProductName() );

			// let's give the intercepted IOHIDDevice with the device. essentially here we are transforming our device into something that FindDevice would have give us. (and actually throwing away the entire rest of that list)
			_callbacks.DeviceAttached( new EnumeratedHidDevice( e.Device ) );
		}

		/// <summary>
		/// Returns a snapshot of the readers attached now. The manuallyTriggered argument is not
		/// used.
		/// </summary>
		public EnumeratedDeviceCollection FindDevices( bool manuallyTriggered )
		{
			_gotFirstFind = true;

			// this isn't inherently asynchronous in Windows. We'll try to do it ourically...

			IoKitHidDeviceInfo[] devices = _manager.GetCurrentDevices();

			var startDevices = new List<EnumeratedDevice>( devices.Length );
			foreach ( var device in devices )
			{
				// using the bizarre collection hierarchy, this really just needs to be converted to an EnumeratedDevice
				var enumDev = new EnumeratedHidDevice( device );
				startDevices.Add( enumDev );
			}

			return new EnumeratedDeviceCollection( startDevices.ToArray() );
		}

		public void Stop()
		{
			// effectively for this mechanism you'd need to go through the list of known devices and ask them to STOP, and then RemoveDevice for each one of them.

			_manager.Dispose();
			// Clearing the field lets a later Start create a fresh manager.
			_manager = null;
		}
		public override string ToString()
		{
			return GetType().Name;
		}
	}
}
