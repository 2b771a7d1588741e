/*
 * Wraps a Windows device handle in a Stream and adds HID data types for talking to the device.
 * DeviceStream gets its handle from Win32Api and builds a FileStream for reads and writes only
 * when an access mode is requested. Device I/O control requests always go through
 * Win32Api.DeviceIoControlNative on the raw handle. The asynchronous form runs the synchronous
 * IoControl through a delegate's BeginInvoke and hands back a wrapper that EndIoControl must
 * receive. HidFeatureReport keeps the report ID in byte 0 of its buffer and exposes the rest as
 * the payload.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using SetupDeviceInstaller;

namespace USB.HID
{
	/// <summary>
	/// A Stream over a device handle; opened with NoAccess it holds only the handle for IoControl,
	/// its Can* properties report false and its read, write and seek members throw
	/// NotSupportedException.
	/// </summary>
	internal class DeviceStream : Stream
	{
		/// <summary>
		/// Casting zero to FileAccess gives a value that is not a named member; passing it to the
		/// constructor stops a FileStream from being created.
		/// </summary>
		public const FileAccess NoAccess = (FileAccess)0;

		/// <summary>
		/// Try to create a device stream handle to the given path.
		/// </summary>
		/// <param name="path">Full device path.</param>
		/// <param name="access">Access requested.</param>
		/// <param name="share">Share mode requested.</param>
		/// <param name="async">Whether to open the stream for asynchronous I/O</param>
		/// <param name="ds">The resulting <see cref="DeviceStream"/>.</param>
		/// <returns>True if successful.</returns>
		public static bool TryCreateDeviceStream(string path, FileAccess access, FileShare share, bool async, out DeviceStream ds)
		{
			ds = null;
			SafeFileHandle h;
			// On failure ds stays null and false is returned instead of an exception; the public
			// constructor calls OpenDevice instead of TryOpenDevice.
			if (!Win32Api.TryOpenDevice(path, access, share, async, out h))
				return false;
			ds = new DeviceStream(path, access, share, async, h);
			return true;
		}

		/// <summary>
		/// Create a new <see cref="DeviceStream"/> talking to the given
		/// device path.
		/// </summary>
		/// <param name="path">Full device path.</param>
		/// <param name="access">Access needed.</param>
		/// <param name="share">Share mode to allow.</param>
		public DeviceStream(string path, FileAccess access, FileShare share, bool async)
			: this(path, access, share, async, Win32Api.OpenDevice(path, access, share, async))
		{
		}

		private DeviceStream(string path, FileAccess access, FileShare share, bool async, SafeFileHandle handle)
		{
			_path = path;
			_handle = handle;
			// With NoAccess, _stream stays null, so HasIO is false and _threadBound keeps its
			// default of false.
			if (access != NoAccess)
			{
				_threadBound = async;
				// A buffer size of 1 keeps FileStream from doing real buffering, so reads and
				// writes reach the device in the sizes the caller gives.
				_stream = new FileStream(_handle, access, 1, async);
			}
		}

		/// <summary>
		/// Set from the async flag and passed as the last argument of every DeviceIoControlNative
		/// call.
		/// </summary>
		private bool _threadBound;

		private bool HasIO { get { return _stream != null; } }

		private FileStream _stream;
		private SafeFileHandle _handle;
		private string _path;

		public string Path { get { return _path; } }
		/// <summary>
		/// The raw handle is returned without adding a reference, so it is usable only while this
		/// stream is undisposed; CheckDisposed throws ObjectDisposedException once the
		/// SafeFileHandle is closed or invalid.
		/// </summary>
		public IntPtr Handle { get { CheckDisposed(); return _handle.DangerousGetHandle(); } }

		public override bool CanRead { get { return HasIO && _stream.CanRead; } }
		public override bool CanSeek { get { return HasIO && _stream.CanSeek; } }
		public override bool CanWrite { get { return HasIO && _stream.CanWrite; } }
		public override void Flush()
		{ if (HasIO) _stream.Flush(); }

		void ThrowIfNoIO()
		{
			if (!HasIO)
				throw new NotSupportedException("No I/O access");
		}

		public override long Length { get { ThrowIfNoIO(); return _stream.Length; } }
		public override long Position
		{
			get { ThrowIfNoIO(); return _stream.Position; }
			set { ThrowIfNoIO(); _stream.Position = value; }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{ ThrowIfNoIO(); return _stream.Read(buffer, offset, count); }

		public override long Seek(long offset, SeekOrigin origin)
		{ ThrowIfNoIO(); return _stream.Seek(offset, origin); }

		public override void SetLength(long value)
		{ ThrowIfNoIO(); _stream.SetLength(value); }

		public override void Write(byte[] buffer, int offset, int count)
		{ ThrowIfNoIO(); _stream.Write(buffer, offset, count); }

		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{ ThrowIfNoIO(); return _stream.BeginRead(buffer, offset, count, callback, state); }

		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{ ThrowIfNoIO(); return _stream.BeginWrite(buffer, offset, count, callback, state); }

		/// <summary>
		/// BeginRead has already required I/O, so the matching End calls pass straight through to
		/// the FileStream.
		/// </summary>
		public override int EndRead(IAsyncResult asyncResult)
		{ return _stream.EndRead(asyncResult); }

		public override void EndWrite(IAsyncResult asyncResult)
		{ _stream.EndWrite(asyncResult); }

		/// <summary>
		/// The FileStream wraps the same SafeFileHandle; the explicit handle Dispose also covers a
		/// NoAccess stream, where no FileStream exists to close it.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
			{
				if (HasIO)
					_stream.Dispose();
				_handle.Dispose();
			}
		}

		public override int ReadByte()
		{ ThrowIfNoIO(); return _stream.ReadByte(); }

		public override void WriteByte(byte value)
		{ ThrowIfNoIO(); _stream.WriteByte(value); }

		void CheckDisposed()
		{
			if (_handle.IsClosed || _handle.IsInvalid)
				throw new ObjectDisposedException("DriverStream[" + Path + "]");
		}

		/// <summary>
		/// Matches the protected IoControl overload so the delegate's BeginInvoke and EndInvoke can
		/// carry the byte count and error code out.
		/// </summary>
		protected delegate bool IoControlProc(int ioctl,
				byte[] inBuffer, int inOffset, int inCount,
				byte[] outBuffer, int outOffset, int outSize,
				out int nTransferred,
				out int lastError);

		protected virtual bool IoControl(int ioctl,
			byte[] inBuffer, int inOffset, int inCount,
			byte[] outBuffer, int outOffset, int outSize,
			out int nTransferred,
			out int lastError)
		{
			// The error code is read immediately after the native call so that no later call can
			// overwrite the thread's last Win32 error.
			bool ret = Win32Api.DeviceIoControlNative(this.Handle, ioctl, inBuffer, inOffset, inCount, outBuffer, outOffset, outSize, out nTransferred, _threadBound);
			lastError = Marshal.GetLastWin32Error();
			return ret;
		}

		public virtual bool IoControl(int ioctl,
			byte[] inBuffer, int inOffset, int inCount,
			byte[] outBuffer, int outOffset, int outSize,
			out int nTransferred)
		{
			int err;
			return IoControl(ioctl, inBuffer, inOffset, inCount, outBuffer, outOffset, outSize, out nTransferred, out err);
		}

		/// <summary>
		/// Turns a failed request into a Win32Exception built from the captured error; on success
		/// it returns the number of bytes transferred.
		/// </summary>
		public virtual int IoControl(int ioctl,
			byte[] inBuffer, int inOffset, int inCount,
			byte[] outBuffer, int outOffset, int outSize)
		{
			int nXfer, err;
			if (!IoControl(ioctl, inBuffer, inOffset, inCount, outBuffer, outOffset, outSize, out nXfer, out err))
				throw new System.ComponentModel.Win32Exception(err);
			return nXfer;
		}

		/// <summary>
		/// Pairs the delegate that started an asynchronous call with that call's IAsyncResult,
		/// because EndInvoke must run on the same delegate instance; the IAsyncResult members just
		/// forward.
		/// </summary>
		protected class AsyncResultWrapper<T> : IAsyncResult
		{
			private readonly T obj;
			private readonly IAsyncResult iar;

			public AsyncResultWrapper(T obj, IAsyncResult iar)
			{
				this.obj = obj;
				this.iar = iar;
			}

			public T Obj { get { return obj; } }
			public IAsyncResult ObjAsyncResult { get { return iar; } }

			public object AsyncState { get { return iar.AsyncState; } }
			public System.Threading.WaitHandle AsyncWaitHandle { get { return iar.AsyncWaitHandle; } }
			public bool CompletedSynchronously { get { return iar.CompletedSynchronously; } }
			public bool IsCompleted { get { return iar.IsCompleted; } }
		}

		public virtual IAsyncResult BeginIoControl(int ioctl,
			byte[] inBuffer, int inOffset, int inCount,
			byte[] outBuffer, int outOffset, int outSize,
			AsyncCallback callback, object state)
		{
			IoControlProc proc = IoControl;
			int err;
			// The callback is wrapped so the caller receives an AsyncResultWrapper, the only type
			// EndIoControl can cast; handing over the raw delegate result would fail there.
			AsyncCallback cb = callback == null ? null : (AsyncCallback)(ar => callback(new AsyncResultWrapper<IoControlProc>(proc, ar)));
			// Both out arguments share one unused local; their real values are only available from
			// EndInvoke.
			IAsyncResult iar = proc.BeginInvoke(ioctl, inBuffer, inOffset, inCount, outBuffer, outOffset, outSize, out err, out err, cb, state);
			return new AsyncResultWrapper<IoControlProc>(proc, iar);
		}


		public virtual int EndIoControl(IAsyncResult result)
		{
			if (result == null)
				throw new ArgumentNullException("result");
			int nXfer, err;
			// Any IAsyncResult not produced by BeginIoControl fails this cast with
			// InvalidCastException.
			AsyncResultWrapper<IoControlProc> arw = (AsyncResultWrapper<IoControlProc>)result;
			if (!arw.Obj.EndInvoke(out nXfer, out err, arw.ObjAsyncResult))
				throw new System.ComponentModel.Win32Exception(err);
			return nXfer;
		}

		public virtual bool EndIoControl(out int nBytesTransferred, IAsyncResult result)
		{
			if (result == null)
				throw new ArgumentNullException("result");
			int err;
			AsyncResultWrapper<IoControlProc> arw = (AsyncResultWrapper<IoControlProc>)result;
			bool ret = arw.Obj.EndInvoke(out nBytesTransferred, out err, arw.ObjAsyncResult);
			// This overload does not throw; it returns false and stores the error through
			// Win32Api.SetLastError.
			if (!ret)
				Win32Api.SetLastError(err);
			return ret;
		}
	}

	/// <summary>
	/// Vendor, product and version information of a HID device.
	/// </summary>
	internal struct HidDevAttributes
	{
		/// <summary>
		/// This is the expected size of the structure according to the spec.
		///   <code>typedef struct _HIDP_ATTRIBUTES { ... ) HIDP_ATTRIBUTES,
		/// *PHIDP_ATTRIBUTES;</code>
		/// </summary>
		public const uint StructureSize = 12;

		/// <summary>
		/// This should always be <c>StructureSize</c>.
		/// </summary>
		public uint Size;
		/// <summary>
		/// VendorID for the HID device.
		/// </summary>
		public ushort VendorId;
		/// <summary>
		/// ProductID for the HID device.
		/// </summary>
		public ushort ProductId;
		/// <summary>
		/// The Device's version number.
		/// </summary>
		public ushort Revision;

		/// <summary>
		/// Packing, will be 0.
		/// </summary>
		private ushort _padding;

		/// <summary>
		/// Vendor in the high 16 bits, product in the low 16: VendorId 0x1234 and ProductId 0x5678
		/// give 0x12345678. A VendorId of 0x8000 or more makes the result negative.
		/// </summary>
		public int VendProd { get { return ((int)VendorId << 16) | ProductId; } }

		public override string ToString()
		{
			return string.Format("VID={0:x4} PID={1:x4} Revision={2}",
				VendorId, ProductId, Revision);
		}

	}

	/// <summary>
	/// Each item is a Min/Max pair; for a single value the code reads only the Min fields.
	/// </summary>
	internal struct HidReportItemRangeInfo
	{
		private ushort _UsageMin;
		private ushort _UsageMax;
		private ushort _StringMin;
		private ushort _StringMax;
		private ushort _DesignatorMin;
		private ushort _DesignatorMax;
		private ushort _DataIndexMin;
		private ushort _DataIndexMax;

		public ushort UsageMin { get { return _UsageMin; } }
		public ushort UsageMax { get { return _UsageMax; } }
		public ushort StringMin { get { return _StringMin; } }
		public ushort StringMax { get { return _StringMax; } }
		public ushort DesignatorMin { get { return _DesignatorMin; } }
		public ushort DesignatorMax { get { return _DesignatorMax; } }
		public ushort DataIndexMin { get { return _DataIndexMin; } }
		public ushort DataIndexMax { get { return _DataIndexMax; } }

		/// <summary>
		/// The single-value accessors return the Min member of each pair.
		/// </summary>
		public ushort Usage { get { return _UsageMin; } }
		public ushort StringIndex { get { return _StringMin; } }
		public ushort DesignatorIndex { get { return _DesignatorMin; } }
		public ushort DataIndex { get { return _DataIndexMin; } }
	}

	internal struct HidReportData
	{
		public ushort DataIndex;
		private ushort Reserved;
		private uint _RawValue;
		public uint RawValue { get { return _RawValue; } }
		/// <summary>
		/// Any nonzero raw value counts as on, not only 1.
		/// </summary>
		public bool On { get { return _RawValue != 0; } }
	} // struct

	/// <summary>
	/// Carries the HidPStatus of a failed HID parser call next to the usual message and inner
	/// exception.
	/// </summary>
	[Serializable]
	public class HidParserException : ApplicationException
	{
		private HidPStatus _status;
		public HidPStatus StatusCode
		{
			get { return _status; }
		}

		public HidParserException(HidPStatus status)
		{
			_status = status;
		}

		public HidParserException(HidPStatus status, string message)
			: base(message)
		{
			_status = status;
		}

		public HidParserException(HidPStatus status, string message, Exception inner)
			: base(message, inner)
		{
			_status = status;
		}
	}
	#region HidFeatureReport - A helper class

	/// <summary>
	/// This is a helper class to deal with HID report buffers
	/// </summary>
	internal class HidFeatureReport
	{
		/// <summary>
		/// Byte 0 holds the report ID and the payload starts at byte 1.
		/// </summary>
		private byte[] _buffer;
		/// <summary>
		/// Covers the whole buffer except the report ID byte.
		/// </summary>
		private ArraySegment<byte> _bufseg;

		/// <summary>Constructs a report buffer of given length.</summary>
		/// <param name="reportLength">Length of the device's report
		/// including the ReportID prefix byte.</param>
		/// <param name="lengthIncludesReportIdByte"></param>
		/// <remarks>Required for using with
		/// <see cref="HidDevice.ExchangeFeatureReport">HidDevice.ExchangeFeatureReport</see>
		/// </remarks>
		public HidFeatureReport(int reportLength, bool lengthIncludesReportIdByte)
		{
			// Reserves room for the report ID: reportLength 8 with the flag false gives a 9-byte
			// buffer and a segment of offset 1, count 8.
			if (!lengthIncludesReportIdByte)
				++reportLength;
			_buffer = new byte[reportLength];
			_bufseg = new ArraySegment<byte>(_buffer, 1, reportLength - 1);
		}

		/// <summary>The ReportID byte. This is set if you call GET and filled in on SET.</summary>
		public byte ReportId { get { return _buffer[0]; } set { _buffer[0] = value; } }
		/// <summary>This is the payload portion of the report buffer that is
		/// ready for passing to HidDevice.ExchangeFeatureReport.
		/// </summary>
		public ArraySegment<byte> BufferSegment { get { return _bufseg; } }
		/// <summary>Direct indexing of the buffer (excluding the ReportID byte)
		/// </summary>
		public byte this[int idx] { get { return _buffer[idx + 1]; } set { _buffer[idx + 1] = value; } }

		/// <summary>
		/// destIndex counts payload bytes, so 0 writes just after the report ID; Array.Copy throws
		/// if the range runs past the buffer.
		/// </summary>
		public void CopyFrom(byte[] source, int sourceIndex, int destIndex, int length)
		{
			Array.Copy(source, sourceIndex, _buffer, destIndex + 1, length);
		}
		public void CopyTo(int sourceIndex, byte[] dest, int destIndex, int length)
		{
			Array.Copy(_buffer, sourceIndex + 1, dest, destIndex, length);
		}
		/// <summary>
		/// Copies the whole payload, buffer length minus one bytes, leaving out the report ID.
		/// </summary>
		public void CopyTo(byte[] dest, int dextIndex)
		{
			CopyTo(0, dest, dextIndex, _buffer.Length - 1);
		}
	}

	#endregion
} // namespace
