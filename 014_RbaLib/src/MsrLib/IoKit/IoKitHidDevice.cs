using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;

namespace MsrLib.IoKit
{
	// Ideally it would be possible to write a cross platform device layer
	// that works the same way between windows and mac, but differences in
	// existing frameworks make this difficult.
	// For instance, on windows, HidD_GetInputReport allows you to read the last input report for a device.
	// On mac, this doesn't exist.  Instead the process is:
	// 1) register an input report callback
	// 2) wait on runlooprunsingleinmode for the data to arrive.
	// getting that to work with a single interface is hard.
	//
	// But the application probably wants to get away with not caring about that platform difference.


	// The key here is that told the code doesn't care about the teeny tiny subtlety of windows HID_DEVICEs not providing asynchronous calls.
	internal interface IHidDevice : IHidDeviceCommon, IDisposable
	{
		event EventHandler DeviceRemoved;
		int ReadInputReport( byte[] buffer, int offset, int count );
		IAsyncResult BeginReadInputReport( byte[] buffer, int offset, int count, AsyncCallback callback, object state );
		int EndReadInputReport( IAsyncResult asyncResult );

		void WriteOutputReport( byte[] data, int offset, int count );
		byte[] GetFeatureReport( byte reportId );
		bool GetFeatureReport( byte[] buffer, out int nRead );
		bool SetFeatureReport( byte[] buffer );

		void FlushQueue();
	}

	/// <summary>
	/// An opened reader. A background thread runs a Core Foundation run loop that receives input
	/// reports and removal notices, and the reports wait in a bounded queue whose count is tracked
	/// by a semaphore.
	/// </summary>
	class IoKitHidDevice : IoKitHidDeviceCommon, IHidDevice
	{
		public event EventHandler DeviceRemoved;

		#region fields
		/// <summary>
		/// Its count equals the number of queued reports not yet claimed by a reader. A reader must
		/// take one count before dequeuing.
		/// </summary>
		Semaphore _inputQueueSem;

		// I considered using a C# event to raise this, but the cross-thread issues are just too many.

		// There are a lot of ways to implement this I think, so I'll try to be careful to make it obvious wether I'm managing the queue myself, or if I'm getting some fancy API to do it for me.
		Queue<byte[]> _inputQueue;

		/// <summary>
		/// At most 32 reports are kept. When a 33rd arrives, the oldest is dropped and the
		/// semaphore is not released, so the count stays equal to the queue length.
		/// </summary>
		const int INPUT_QUEUE_SIZE = 32;

		// To make things workable I want to have an upper bound on the input queue, in the case that people don't really care about it.

		int _waiters;

		bool _deviceRemoved;
		#endregion

		/// <summary>
		/// Runs once per device. It releases the semaphore once per counted waiter so that blocked
		/// readers wake up instead of waiting forever.
		/// </summary>
		void RaiseDeviceRemoved()
		{
			if ( !_deviceRemoved )
			{
				_deviceRemoved = true;
				runLoop.Stop();
				// release all the waiters
				for ( int i = 0; i < _waiters; i++ )
					_inputQueueSem.Release();
				var evt = DeviceRemoved;
				if ( evt != null )
					evt( this, EventArgs.Empty );
			}
		}

		internal IoKitHidDevice( IOHIDDeviceRef dev ) : base( dev )
		{
			// The maximum is int.MaxValue because releases come from both report arrivals and
			// removal wake-ups.
			_inputQueueSem = new Semaphore( 0, int.MaxValue );

			_inputQueue = new Queue<byte[]>( INPUT_QUEUE_SIZE );

			runLoopThreadReady = new ManualResetEvent( false );

			runLoopThread = new Thread( InputRemovalThreadProc );
			runLoopThread.Name = dev.ToString();
			runLoopThread.IsBackground = true;
			runLoopThread.Start();

			// Blocks until the run-loop thread has set runLoop and registered its callbacks. The
			// thread also signals on failure, so this wait always ends.
			runLoopThreadReady.WaitOne();
			runLoopThreadReady.Close();
		}

		#region getting the Device
		void CheckDisposed()
		{
			if ( _dev == null )
				throw new ObjectDisposedException( "IoKitHidDevice" );
		}

		void CheckDeviceConnected()
		{
			CheckDisposed();
			if ( _deviceRemoved )
				throw new IOException( "Device has been removed", HR_DEVICE_NOT_CONNECTED );
		}

		void EnsureDeviceOpen()
		{
			// maybe it doesn't make sense to open immediately...  and instead to only open when these member functions are invoked by the user.
			// though I really have no need to use these APIs in anything more than a one shot way.
			CheckDeviceConnected();
		}
		#endregion

		/// <summary>
		/// The caller must already hold a semaphore count, so the queue is not empty. Byte 0 of
		/// each report is its ID. At most count bytes are copied: a 9-byte report read with count
		/// 64 returns 9.
		/// </summary>
		int FinishReadInputReport( byte[] buffer, int offset, int count )
		{
			byte[] data;
			lock ( _inputQueue )
				data = _inputQueue.Dequeue();

			if ( data.Length < count )
				count = data.Length;
			Buffer.BlockCopy( data, 0, buffer, offset, count );
			return count;
		}

		public int ReadInputReport( byte[] buffer, int offset, int count )
		{
			EnsureDeviceOpen();

			// atomic queue is more important than wait, best to start off the procedure...
			Interlocked.Increment( ref _waiters );
			
			try
			{
				CheckDeviceConnected();

				if ( !_inputQueueSem.WaitOne() )
					throw new Exception( "_inputQueueSem.WaitOne() returned false!" );

				CheckDeviceConnected();
			}
			finally
			{
				Interlocked.Decrement( ref _waiters );
			}
			
			return FinishReadInputReport( buffer, offset, count );
		}

		/// <summary>
		/// Runs on a thread-pool thread after a report arrives or after a removal releases the
		/// semaphore. A removed device completes the read with -1.
		/// </summary>
		void InputReportReady( object arg, bool timedOut )
		{
			Interlocked.Decrement( ref _waiters );
			// I have a bunch of fields associated with the
			// asyncresult, so it doesn't make sense to fake register
			// the callback.
			ReadInputReportAsyncResult asyncResult = (ReadInputReportAsyncResult)arg;

			int nread;

			if (_deviceRemoved)
				nread = -1;
			else
				nread = FinishReadInputReport(
						asyncResult.buffer,
						asyncResult.offset,
						asyncResult.count );
			
			asyncResult.SetCompleted( nread );
		}

		class ReadInputReportAsyncResult : IAsyncResult
		{
			AsyncCallback _callback;
			int _result;
			object _asyncState;
			ManualResetEvent _asyncWaitHandle;
			bool _completedSynchronously;
			bool _isCompleted;

			// these don't really make sense to make Interfacey as they aren't ever going to return the same value.

			// to make subclassing this easier, I'll stash some members as 'public' 
			public byte[] buffer;
			public int offset;
			public int count;

			public ReadInputReportAsyncResult( AsyncCallback callback, object asyncState, int result, bool isCompleted )
			{
				_callback = callback;
				_asyncState = asyncState;

				if ( isCompleted )
				{
					_completedSynchronously = true;

					SetCompleted( result );
				}
			}

			public int Result { get { return _result; } }

			/// <summary>
			/// The handle is signalled and the callback invoked under the lock that
			/// EnsureWaitHandle uses. A handle created concurrently is therefore never left
			/// unsignalled.
			/// </summary>
			public void SetCompleted( int result )
			{
				_result = result;

				lock ( this )
				{
					if ( _asyncWaitHandle != null )
						_asyncWaitHandle.Set();
					_isCompleted = true;
					if ( _callback != null )
						_callback.Invoke( this );
				}
			}

			WaitHandle EnsureWaitHandle()
			{
				if ( _asyncWaitHandle != null )
					return _asyncWaitHandle;

				lock ( this )
				{
					// thanks "lock" for being so awesome!
					if ( _asyncWaitHandle != null )
						return _asyncWaitHandle;

					// The handle starts signalled if the operation has already completed.
					_asyncWaitHandle = new ManualResetEvent( _isCompleted );
				}
				return _asyncWaitHandle;
			}


			#region IAsyncResult Members

			public object AsyncState
			{
				get
				{
					return _asyncState;
				}
				set
				{
					_asyncState = value;
				}
			}

			public WaitHandle AsyncWaitHandle
			{
				get { return EnsureWaitHandle(); }
			}

			public bool CompletedSynchronously
			{
				get
				{
					return _completedSynchronously;
				}
				set
				{
					_completedSynchronously = value;
				}
			}

			public bool IsCompleted
			{
				get
				{
					return _isCompleted;
				}
				set
				{
					_isCompleted = value;
				}
			}

			#endregion
		}

		/// <summary>
		/// If a report is already queued, this completes synchronously and the callback runs before
		/// this method returns. Otherwise a one-shot wait with no timeout is registered on the
		/// semaphore. The pending wait stays counted in _waiters, so a removal releases it.
		/// </summary>
		public IAsyncResult BeginReadInputReport( byte[] buffer, int offset, int count, AsyncCallback callback, object state )
		{
			EnsureDeviceOpen();

			bool needsAdditionalDecrement = false;

			Interlocked.Increment( ref _waiters );
			try
			{
				CheckDeviceConnected();

				if ( _inputQueueSem.WaitOne( 0 ) )
				{
					// use the complete synchronously approach to get the data. finish up synchronously in this method.
					int nread = FinishReadInputReport( buffer, offset, count );
					return new ReadInputReportAsyncResult( callback, state, nread, true );
				}
				// increment this again since we are holding two decrement calls on it.
				Interlocked.Increment( ref _waiters );

				ReadInputReportAsyncResult sres = new ReadInputReportAsyncResult( callback, state, 0, false );
				sres.buffer = buffer;
				sres.offset = offset;
				sres.count = count;

				needsAdditionalDecrement = true; // this is the way I want to clean up the thing.
				ThreadPool.RegisterWaitForSingleObject( _inputQueueSem, InputReportReady, sres, -1, true );

				return sres;
			}
			finally
			{
				if ( !needsAdditionalDecrement )
					Interlocked.Decrement( ref _waiters );
			}
		}

		public int EndReadInputReport( IAsyncResult asyncResult )
		{
			ReadInputReportAsyncResult res = (ReadInputReportAsyncResult)asyncResult;
			if ( !res.IsCompleted )
				res.AsyncWaitHandle.WaitOne();

			// Throws IOException after a removal even when a result is available.
			CheckDeviceConnected();

			return res.Result;
		}

		public void WriteOutputReport( byte[] data, int offset, int count )
		{
			EnsureDeviceOpen();
			_dev.SetReport( IOHIDReportType.kIOHIDReportTypeOutput, data, offset, count );
		}

		public byte[] GetFeatureReport( byte reportId )
		{
			EnsureDeviceOpen();

			// The buffer is the maximum feature report size plus one, and byte 0 carries the
			// report ID. The read length excludes the ID byte, hence the increment. Example: max 8
			// gives a 9-byte buffer, and a 5-byte reply returns 6 bytes.
			byte[] data = new byte[FeatureReportByteLength];
			data[0] = reportId;

			int nread;
			if ( !GetFeatureReport( data, out nread ) )
				return null;

			nread++;

			if ( nread == data.Length )
				return data;
			else
			{
				byte[] data2 = new byte[nread];
				Array.Copy( data, data2, nread );
				return data2;
			}
		}

		public bool GetFeatureReport( byte[] buffer, out int nRead )
		{
			EnsureDeviceOpen();

			// Requests one byte less than the buffer length, which matches the +1 in
			// FeatureReportByteLength. Returns true only when the status is 0.
			nRead = buffer.Length - 1;
			return _dev.GetReport( IOHIDReportType.kIOHIDReportTypeFeature, buffer, 0, ref nRead ) == 0;
		}

		public bool SetFeatureReport( byte[] buffer )
		{
			EnsureDeviceOpen();
			return _dev.SetReport( IOHIDReportType.kIOHIDReportTypeFeature, buffer, 0, buffer.Length ) == 0;
		}

		public void FlushQueue()
		{
			// Claims a semaphore count before each dequeue to keep the semaphore and the queue in
			// step.
			while ( _inputQueueSem.WaitOne( 0 ) )
			{
				lock ( _inputQueue )
					_inputQueue.Dequeue();
			}
		}
		
		#region IDisposable Members

		public void Dispose()
		{
			// Takes the same lock the thread uses when it clears runLoop, so Stop is never called
			// on a cleared reference. Stopping the loop lets the thread unregister, dispose _dev
			// and exit, which Join waits for.
			lock ( this )
			{
				if ( runLoop != null )
					runLoop.Stop();
			}
			// the "Large" unmanaged handler thing. can't do that here due to runloops.

			// join the run loop thread
			runLoopThread.Join();
		}

		#endregion


		// mac specific
		CFRunLoopRef runLoop;
		ManualResetEvent runLoopThreadReady;
		/// <summary>
		/// These are held in fields so the delegates stay alive while native code holds pointers to
		/// them.
		/// </summary>
		IOHIDReportCallback _reportCallbackDelegate;
		IOHIDCallback _removalCallbackDelegate;

		Thread runLoopThread;

		/// <summary>
		/// Runs on the run-loop thread. The report ID is prepended: ID 2 with 10 bytes of data
		/// becomes an 11-byte array.
		/// </summary>
		void HandleInputReport( IntPtr context, int result, IntPtr sender, IOHIDReportType type, int reportID, IntPtr report, CFIndex reportLength )
		{
			byte[] data = new byte[1 + (int)reportLength];
			data[0] = (byte)reportID;

			Marshal.Copy( report, data, 1, data.Length - 1 );

			bool dataAdded = false;
			lock ( _inputQueue )
			{
				_inputQueue.Enqueue( data );

				if ( _inputQueue.Count > INPUT_QUEUE_SIZE )
					_inputQueue.Dequeue();
				else
					dataAdded = true;
			}

			if ( dataAdded )
				_inputQueueSem.Release();
		}

		void HandleDeviceRemoval( IntPtr context, int result, IntPtr sender )
		{
			RaiseDeviceRemoved();
		}

		const int ERROR_INVALID_FUNCTION = 1;
		const int ERROR_DEVICE_NOT_CONNECTED = 1167;

		/// <summary>
		/// Win32 error 1167 (0x48F) wrapped as an HRESULT with facility Win32.
		/// </summary>
		public const int HR_DEVICE_NOT_CONNECTED = unchecked((int)0x8007048F);
        


		void InputRemovalThreadProc()
		{
			IntPtr ptr = IntPtr.Zero;
			try
			{
				try
				{
					this.runLoop = CFRunLoopRef.Current;

					// The native receive buffer is the maximum input report size. The ID byte is
					// not included.
					int len = InputReportByteLength - 1;
					ptr = Marshal.AllocCoTaskMem( len );

					_reportCallbackDelegate = HandleInputReport;
					_dev.RegisterInputReportCallback( ptr, (CFIndex)len, _reportCallbackDelegate, IntPtr.Zero );

					_removalCallbackDelegate = HandleDeviceRemoval;
					_dev.RegisterRemovalCallback( _removalCallbackDelegate, IntPtr.Zero );

					this._dev.ScheduleWithRunLoop( this.runLoop, CoreFoundationLibrary.kCFRunLoopDefaultMode );
				}
				finally
				{
					//	Signal that initialisation has finished, also
					//	if we return early due to an error
					runLoopThreadReady.Set();
				}
				CFRunLoopRef.RunCurrent();

				// cleanup goes here.
				this._dev.UnscheduleFromRunLoop( this.runLoop, CoreFoundationLibrary.kCFRunLoopDefaultMode );

				// Callbacks are unregistered before the buffer they write into is freed below.
				_dev.RegisterRemovalCallback( null, IntPtr.Zero );
				_dev.RegisterInputReportCallback( IntPtr.Zero, (CFIndex)0, null, IntPtr.Zero );
			}
			finally
			{
				lock ( this )
					runLoop = null;
				_dev.Dispose();

				if ( ptr != IntPtr.Zero )
					Marshal.FreeCoTaskMem( ptr );
			}
		}
	}
}
