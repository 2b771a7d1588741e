/*
 * Presents an opened LibUsbDotNet device as a byte stream over one IN/OUT endpoint pair, found by
 * scanning the first configuration for a Data-class interface. Create runs that scan and returns
 * null when no pair exists. Otherwise the constructor claims the device and opens a reader and a
 * writer. Data is consumed either through blocking Read calls or through Pump, which hands
 * repeated reads to a processor on thread-pool threads until the processor declines or an
 * exception ends the pump with a final status call. Dispose closes the device, and the _disposed
 * flag turns the resulting read failure into a quiet end of stream.
 */
using System;

using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.Info;
using LibUsbDotNet.Descriptors;
using System.Threading;

namespace MsrLib
{
	class LibUsbStreamDevice : IGenericStreamDevice, IDisposable, IStreamPump
	{
		/// <summary>
		/// Result of an endpoint scan; the default value has IsValid false, which is what a device
		/// without configurations yields.
		/// </summary>
		public struct StreamEndpointPair
		{
			public readonly ReadEndpointID ReadEndpoint;
			public readonly WriteEndpointID WriteEndpoint;
			public readonly bool IsValid;

			public StreamEndpointPair(ReadEndpointID readEndpoint, WriteEndpointID writeEndpoint, bool isValid)
			{
				ReadEndpoint = readEndpoint;
				WriteEndpoint = writeEndpoint;
				IsValid = isValid;
			}
		}

		private UsbDevice usbdev;
		private UsbEndpointReader reader;
		private UsbEndpointWriter writer;

		private bool _disposed;
		private int _readBufferSize;
		private StreamDataProcessor _pumpTarget;
		private LogShim _pumpLogger;

		public event EventHandler DeviceRemoved;
		protected virtual void OnDeviceRemoved(System.EventArgs e)
		{
			EventHandler handler = DeviceRemoved;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		private byte[] pump_buffer;

		private const int MIN_PACKET_SIZE = 32;
		private const int MAX_PACKET_SIZE = 65536;

		public LibUsbStreamDevice(UsbDevice usbdev, ReadEndpointID readEndpoint, WriteEndpointID writeEndpoint)
		{
			this.usbdev = usbdev;
			
			// Configuration 1 and interface 1 are set only when the device exposes whole-device
			// control through IUsbDevice; otherwise the endpoints are opened directly.
			IUsbDevice wholeUsbDevice = usbdev as IUsbDevice;
			if (wholeUsbDevice != null)
			{
				wholeUsbDevice.SetConfiguration(1);
				wholeUsbDevice.ClaimInterface(1);
			}

			reader = usbdev.OpenEndpointReader(readEndpoint);
			// The IN endpoint's max packet size becomes the preferred receive length and, after
			// clipping, the pump buffer size.
			_readBufferSize = reader.EndpointInfo.Descriptor.MaxPacketSize;
			writer = usbdev.OpenEndpointWriter(writeEndpoint);
		}

		public static LibUsbStreamDevice Create(UsbDevice usbdev)
		{
			StreamEndpointPair pair = FindStreamEndpoints(usbdev);
			if (!pair.IsValid)
			{
				return null;
			}

			return new LibUsbStreamDevice(usbdev, pair.ReadEndpoint, pair.WriteEndpoint);
		}
		
		public static LibUsbStreamDevice.StreamEndpointPair FindStreamEndpoints(UsbDevice device, ReadEndpointID defaultReadEndpoint = 0, WriteEndpointID defaultWriteEndpoint = 0)
		{
			if (device == null || device.Configs == null || device.Configs.Count == 0)
			{
				return default(LibUsbStreamDevice.StreamEndpointPair);
			}

			// Only the first configuration is examined.
			return FindStreamEndpoints( device.Configs[0], defaultReadEndpoint, defaultWriteEndpoint );
		}

		public static LibUsbStreamDevice.StreamEndpointPair FindStreamEndpoints(UsbConfigInfo config, ReadEndpointID read_endpoint, WriteEndpointID write_endpoint)
		{
			bool readOK = false, writeOK = false;
			
			foreach (UsbInterfaceInfo uif in config.InterfaceInfoList)
			{
				if (uif.Descriptor != null && uif.Descriptor.Class == ClassCodeType.Data)
				{
					// An interface needs at least two endpoints to qualify; the first qualifying
					// Data interface ends the scan through the break below, even if it lacked one
					// direction.
					if (uif.EndpointInfoList != null && uif.EndpointInfoList.Count >= 2)
					{
						foreach (UsbEndpointInfo info in uif.EndpointInfoList)
						{
							if (info.Descriptor == null) continue;
							
							// Bit 0x80 of a USB endpoint address marks device-to-host (IN), so it
							// becomes the read endpoint. For example, 0x81 is read and 0x02 is
							// write. A later endpoint of the same direction overwrites an earlier
							// one.
							if ((info.Descriptor.EndpointID & 0x80) == 0x80)
							{
								read_endpoint = (ReadEndpointID) info.Descriptor.EndpointID;
								readOK = true;
							}
							else if ((info.Descriptor.EndpointID & 0x80) == 0)
							{
								write_endpoint = (WriteEndpointID) info.Descriptor.EndpointID;
								writeOK = true;
							}
						}
						break;
					}
				}
			}
			// Both directions must have been found; otherwise the passed-in defaults come back
			// with IsValid false.
			return new StreamEndpointPair(read_endpoint, write_endpoint, readOK && writeOK);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The flag is set before Close so that a read failing with ObjectDisposedException
				// afterwards is recognised as expected in smart_Read.
				_disposed = true;
				usbdev.Close();
			}
		}

		#region IGenericStreamDevice Members

		public int PreferredReceiveBufferLength
		{
			get { return _readBufferSize; }
		}

		public string DevicePath
		{
			get
			{
				// Prefers the registry symbolic name and falls back to the device's own path when
				// no registry info is attached.
				if (usbdev.UsbRegistryInfo != null)
				{
					return usbdev.UsbRegistryInfo.SymbolicName;
				}
				else
				{
					return usbdev.DevicePath;
				}
			}
		}

		public MsrDeviceTransport Transport
		{
			get
			{
				return MsrDeviceTransport.USB;
			}
		}

		public void Flush()
		{
			reader.Flush();
			writer.Flush();
		}

		ErrorCode smart_Read(byte[] buffer, int offset, int count, out int readCount)
		{
			ErrorCode ret;

			// The underlying read API may report success with no data.
			// Retry until we actually receive some data or an error occurs.

			try
			{
				do
				{
					// An infinite timeout (-1) is used, and a successful zero-byte read is
					// retried. A None result with readCount 0 therefore never leaves this loop.
					ret = reader.Read(buffer, offset, count, -1, out readCount);
				} while (ret == ErrorCode.None && readCount == 0);
			}
			catch (ObjectDisposedException)
			{
				// If the device handle is disposed, we expect this error to occur. 
				// Since we don't return any data, old code would mean 
				// that upstream device reader code will log an unwanted error.
				// Mask it here so the client logs won't contain errors due to
				// peer disconnection.
				if (_disposed)
				{
					readCount = 0;
					return ErrorCode.None;
				}
				// Outside disposal the exception propagates to Read and, from there, to
				// PumpWorker's handler.
				throw;
			}
			return ret;
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			int readCount;
			ErrorCode ret = smart_Read(buffer, offset, count, out readCount);

			// Any zero-byte outcome raises DeviceRemoved. It returns 0 only in the disposed case,
			// where smart_Read maps the exception to None. A real USB error returns -1.
			if (readCount > 0)
			{
				return readCount;
			}
			else
			{
				OnDeviceRemoved(System.EventArgs.Empty);
				if ( ret == ErrorCode.None )
				{
					return readCount;
				}
				return -1;
			}
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			int wroteCount;
			ErrorCode ret;

			// Serialises concurrent writers so their buffers are not interleaved on the endpoint.
			lock (writer)
			{
				ret = writer.Write(buffer, offset, count, -1, out wroteCount);
			}

			if (ret != ErrorCode.None)
			{
				throw new Exception("USB Error: " + ret.ToString());
			}
			// A short transfer is an error; for example, count 10 with wroteCount 8 throws.
			if (wroteCount != count)
			{
				throw new Exception(string.Format("USB Error: Tried to write {0}, wrote {1} instead", count, wroteCount));
			}
		}

		/// <summary>
		/// Alias of DeviceRemoved, so subscribers of either receive the same notifications.
		/// </summary>
		public event EventHandler Disconnected
		{
			add { DeviceRemoved += value; }
			remove { DeviceRemoved -= value; }
		}

		#endregion
		
		#region IStreamDevice Members

		/// <summary>
		/// Asynchronous reads are not offered; callers use Read or Pump instead.
		/// </summary>
		public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			throw new NotSupportedException();
		}

		public int EndRead(IAsyncResult asyncResult)
		{
			throw new NotSupportedException();
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			// Dispose of the managed and unmanaged resources
			Dispose(true);
		}

		#endregion

		#region IStreamPump Members

		public void Pump(LogShim pumpLogger, StreamDataProcessor processor)
		{
			_pumpLogger = pumpLogger ?? new LogShim();
			// Only one pump may be active. The atomic swap stores the processor only when none is
			// set, and PumpTerminated clears it again.
			if (Interlocked.CompareExchange(ref _pumpTarget, processor, null) != null)
			{
				throw new InvalidOperationException("A pump operation is already in progress on this thread");
			}

			StartPumping();
		}

		/// <summary>
		/// Clears the pump state before notifying, so the processor may start a new Pump from
		/// inside this call. The final call passes a null buffer with the status code.
		/// </summary>
		private void PumpTerminated(int status_code)
		{
			StreamDataProcessor processor = _pumpTarget;
			LogShim logger = _pumpLogger;

			_pumpTarget = null;
			_pumpLogger = null;

			try
			{
				processor(null, 0, status_code);
			}
			catch (Exception ex)
			{
				logger.LogMessage(Logging.MsrLogLevel.Critical, "An exception occured while reporting device disconnection: {0}", ex);
			}
		}

		private void StartPumping()
		{
			if (pump_buffer == null)
			{
				// The buffer is allocated once and reused by every read. The max packet size is
				// kept within 32 to 65536; for example, 64 stays 64 and 8 becomes 32.
				int bufferSize = MsrLibUtil.ClipToRange(_readBufferSize, MIN_PACKET_SIZE, MAX_PACKET_SIZE);
				pump_buffer = new byte[bufferSize];
			}
			// Each read runs on a thread-pool thread, and the next is queued only after the
			// processor accepts the current data.
			ThreadPool.QueueUserWorkItem(PumpWorker);
		}
		
		private void PumpWorker(object unused)
		{
			try
			{
				// A zero or -1 result from Read is passed to the processor like data; only an
				// exception leads to PumpTerminated.
				int readSize = Read(pump_buffer, 0, pump_buffer.Length);
				StreamDataProcessor target = _pumpTarget;
				if (target(pump_buffer, 0, readSize))
				{
					StartPumping();
				}
			}
			catch (Exception readRequestError)
			{
				if (readRequestError is ObjectDisposedException)
				{
					_pumpLogger.LogMessage(Logging.MsrLogLevel.Error, "Read terminated due to handle close");
				}
				else
				{
					_pumpLogger.LogMessage(Logging.MsrLogLevel.Error, "Error issuing read request: {0}", readRequestError);
				}
				// The "status_code" values actually have no supported meaning at the upper (API) level.
				// Callbacks are counting on the parameter as +1 for a successful read then terminate on 0.
				// Parameters like the response are only valid on a successful read, followed by -1 on a failure.
				PumpTerminated(-1);
			}
		}
		#endregion
	}
}
