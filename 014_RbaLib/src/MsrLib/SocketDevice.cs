using System;
using System.Net.Sockets;
using System.Threading;

namespace MsrLib
{
	/// <summary>
	/// A terminal connected over TCP (accepted by NetworkDeviceListener or PoiProxyDeviceListener),
	/// as a stream device that can also pump its own reads.
	/// </summary>
	internal class SocketDevice : IGenericStreamDevice, IStreamPump, IDisposable
	{
		private const int ReceiveBufferLength = 4096;

		private readonly Socket _socket;
		private readonly string _devicePath;
		private bool _disposed;
		private int _disconnected;
		private StreamDataProcessor _pumpTarget;
		private LogShim _pumpLogger;
		private byte[] _pumpBuffer;

		public SocketDevice(Socket socket)
			: this(socket, socket == null ? null : "tcp://" + socket.RemoteEndPoint)
		{
		}

		protected SocketDevice(Socket socket, string devicePath)
		{
			if (socket == null)
				throw new ArgumentNullException("socket");
			_socket = socket;
			_devicePath = devicePath;
		}

		public event EventHandler Disconnected;

		private void OnDisconnected()
		{
			// Raised once, whichever of Read, Write or the pump sees the connection end first.
			if (Interlocked.Exchange(ref _disconnected, 1) != 0)
				return;
			EventHandler handler = Disconnected;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		public Socket Socket { get { return _socket; } }

		public string DevicePath { get { return _devicePath; } }

		public virtual MsrDeviceTransport Transport { get { return MsrDeviceTransport.TCP; } }

		public int PreferredReceiveBufferLength { get { return ReceiveBufferLength; } }

		public int Read(byte[] buffer, int offset, int count)
		{
			int n;
			try
			{
				n = _socket.Receive(buffer, offset, count, SocketFlags.None);
			}
			catch (ObjectDisposedException)
			{
				// A read that fails because Dispose closed the socket is an expected end.
				if (_disposed)
				{
					OnDisconnected();
					return 0;
				}
				throw;
			}
			catch (SocketException)
			{
				OnDisconnected();
				return -1;
			}
			if (n == 0)
				OnDisconnected();
			return n;
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			try
			{
				while (count > 0)
				{
					int n = _socket.Send(buffer, offset, count, SocketFlags.None);
					offset += n;
					count -= n;
				}
			}
			catch (SocketException)
			{
				OnDisconnected();
				throw;
			}
		}

		public void Flush()
		{
		}

		public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return _socket.BeginReceive(buffer, offset, count, SocketFlags.None, callback, state);
		}

		public int EndRead(IAsyncResult asyncResult)
		{
			int n = _socket.EndReceive(asyncResult);
			if (n == 0)
				OnDisconnected();
			return n;
		}

		/// <summary>
		/// Reads on the thread pool and hands each chunk to the processor until it returns false;
		/// the end of the connection is reported as a null buffer with count 0 (closed) or -1
		/// (error).
		/// </summary>
		public void Pump(LogShim logger, StreamDataProcessor processor)
		{
			_pumpLogger = logger ?? new LogShim();
			if (Interlocked.CompareExchange(ref _pumpTarget, processor, null) != null)
				throw new InvalidOperationException("A pump operation is already in progress on this device");
			if (_pumpBuffer == null)
				_pumpBuffer = new byte[ReceiveBufferLength];
			ThreadPool.QueueUserWorkItem(PumpWorker);
		}

		private void PumpWorker(object unused)
		{
			try
			{
				for (;;)
				{
					int n = Read(_pumpBuffer, 0, _pumpBuffer.Length);
					if (n <= 0)
					{
						PumpTerminated(n);
						return;
					}
					if (!_pumpTarget(_pumpBuffer, 0, n))
					{
						_pumpTarget = null;
						return;
					}
				}
			}
			catch (Exception ex)
			{
				_pumpLogger.LogMessage(Logging.MsrLogLevel.Error, "Error reading from {0}: {1}", _devicePath, ex);
				PumpTerminated(-1);
			}
		}

		private void PumpTerminated(int statusCode)
		{
			StreamDataProcessor processor = _pumpTarget;
			LogShim logger = _pumpLogger;
			_pumpTarget = null;
			_pumpLogger = null;
			try
			{
				processor(null, 0, statusCode);
			}
			catch (Exception ex)
			{
				logger.LogMessage(Logging.MsrLogLevel.Critical, "An exception occured while reporting device disconnection: {0}", ex);
			}
		}

		public void Dispose()
		{
			_disposed = true;
			try
			{
				_socket.Shutdown(SocketShutdown.Both);
			}
			catch (SocketException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			_socket.Close();
		}

		public override string ToString()
		{
			return _devicePath;
		}
	}
}
