using System;

using MsrLib;

namespace RamLib
{
	/// <summary>
	/// A RAM terminal dialled in over TCP: the stream and pump of the kernel's SocketDevice, owned
	/// by this stream and disposed with it.
	/// </summary>
	internal class RamNetworkStream2 : IGenericStreamDevice, IStreamPump
	{
		private readonly SocketDevice _dev;

		public RamNetworkStream2(SocketDevice dev)
		{
			if (dev == null) throw new ArgumentNullException(nameof(dev));
			_dev = dev;
		}

		public SocketDevice UnderlyingDevice { get { return _dev; } }

		public string DevicePath { get { return _dev.DevicePath; } }

		public MsrDeviceTransport Transport { get { return MsrDeviceTransport.TCP; } }

		public int PreferredReceiveBufferLength { get { return _dev.PreferredReceiveBufferLength; } }

		public event EventHandler Disconnected
		{
			add { _dev.Disconnected += value; }
			remove { _dev.Disconnected -= value; }
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			return _dev.Read(buffer, offset, count);
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			_dev.Write(buffer, offset, count);
		}

		public void Flush()
		{
			_dev.Flush();
		}

		public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return _dev.BeginRead(buffer, offset, count, callback, state);
		}

		public int EndRead(IAsyncResult asyncResult)
		{
			return _dev.EndRead(asyncResult);
		}

		public void Pump(LogShim logger, StreamDataProcessor processor)
		{
			_dev.Pump(logger, processor);
		}

		public void Dispose()
		{
			_dev.Dispose();
		}

		public override string ToString()
		{
			return _dev.ToString();
		}
	}
}
