using System;

namespace MsrLib
{
	/// <summary>
	/// A byte stream to a device (USB bulk pipe, TCP socket, Bluetooth RFCOMM). Read returns the
	/// number of bytes read, 0 when the peer closed, -1 on an error; Disconnected is raised when
	/// the device goes away.
	/// </summary>
	internal interface IGenericStreamDevice : IDisposable
	{
		string DevicePath { get; }

		MsrDeviceTransport Transport { get; }

		int PreferredReceiveBufferLength { get; }

		int Read(byte[] buffer, int offset, int count);

		void Write(byte[] buffer, int offset, int count);

		void Flush();

		event EventHandler Disconnected;

		IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state);

		int EndRead(IAsyncResult asyncResult);
	}
}
