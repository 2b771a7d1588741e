/*
 * Wraps the Win32 file and device calls used for HID handles: opening a path with CreateFile, and
 * reading, writing and sending IOCTLs with overlapped structures. Each read, write or IOCTL blocks
 * until the operation ends, so callers always see a synchronous result. Reads and writes, and
 * IOCTLs on unbound handles, pair the overlapped structure with a private ManualResetEvent and
 * wait in GetOverlappedResult when the call is pending. IOCTLs on handles bound to the thread pool
 * use Overlapped.Pack instead, and the completion callback fills a DeviceIoControlAsyncResult and
 * signals the caller's event. Failures come back as false with the Win32 last error set, or as
 * exceptions from the open helpers.
 */
using System;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

using PVOID  = System.IntPtr;
using LPVOID = System.IntPtr;
using HANDLE = System.IntPtr;
using DWORD = System.UInt32;
using LPDWORD = System.UIntPtr;

namespace USB.HID {
    internal static partial class Win32Api {
        private const short FILE_ATTRIBUTE_NORMAL = 0x80;
        /// <summary>
        /// Cast to HANDLE in OpenDevice, this becomes -1, the handle value CreateFile returns on
        /// failure.
        /// </summary>
        private const short INVALID_HANDLE_VALUE = -1;
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint FILE_SHARE_DELETE = 0x00000004;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;

        /// <summary>
        /// Overlapped calls return this when the request was queued rather than rejected, so every
        /// wrapper below treats it as "wait for completion" and not as an error.
        /// </summary>
        private const int ERROR_IO_PENDING = 997;


        /// <summary>
        /// Declared with SetLastError = true, so after this call the runtime captures the value
        /// passed in, and Marshal.GetLastWin32Error returns it to the caller.
        /// </summary>
        [DllImport("user32", SetLastError = true)]
        public static extern void SetLastError(int error);


        [DllImport("Kernel32", SetLastError = true)]
        public static extern bool CloseHandle(HANDLE hObject);

        [DllImport("Kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern HANDLE CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, HANDLE lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, HANDLE hTemplateFile);

        /// <summary>
        /// The ref overload serves the simple path, which passes a pinned array element; the
        /// pointer overload below takes the NativeOverlapped* produced by Overlapped.Pack.
        /// </summary>
        [DllImport("Kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        unsafe private static extern bool DeviceIoControl(HANDLE hDevice, DWORD dwIoControlCode, [In] byte* inBuffer /*LPVOID*/, int nInBufferSize, [Out] byte* outBuffer /*LPVOID*/, int nOutBufferSize, out int pBytesReturned, [In, Out] ref NativeOverlapped lpOverlapped);

        [DllImport("Kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        unsafe private static extern bool DeviceIoControl(HANDLE hDevice, DWORD dwIoControlCode, [In] byte* inBuffer /*LPVOID*/, int nInBufferSize, [Out] byte* outBuffer /*LPVOID*/, int nOutBufferSize, out int pBytesReturned, NativeOverlapped* lpOverlapped);

        [DllImport("Kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        unsafe public static extern bool ReadFile(HANDLE hFile, [Out] byte* buffer, int numberOfBytesToRead, out int numberOfBytesRead, [In, Out] ref NativeOverlapped lpOverlapped);

        [DllImport("Kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        unsafe private static extern bool WriteFile(HANDLE hFile, byte* lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, [In, Out] ref NativeOverlapped lpOverlapped);


        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetOverlappedResult(HANDLE hFile, [In] ref NativeOverlapped lpOverlapped, out int lpNumberOfBytesTransferred, bool bWait);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool GetOverlappedResult(HANDLE hFile, NativeOverlapped* lpOverlapped, out int lpNumberOfBytesTransferred, bool bWait);

        public static Exception GetExceptionForLastError() {
            return Marshal.GetExceptionForHR( Marshal.GetHRForLastWin32Error() );
        }

        /// <summary>
        /// Opens with fixed sharing (read and write), no security attributes and no template;
        /// accessMode is passed straight through as GENERIC_* bits.
        /// </summary>
        public static SafeFileHandle OpenDevice( String path, uint accessMode, bool overlapped ) {
            uint flags = 0;
            if ( overlapped ) flags |= FILE_FLAG_OVERLAPPED;
            // This local shadows the class constant of the same value, so OpenDevice uses this
            // one.
            const uint OPEN_EXISTING = 3; //from WINAPI docs

            var h = CreateFile( path, accessMode, FILE_SHARE_READ | FILE_SHARE_WRITE, HANDLE.Zero, OPEN_EXISTING, flags, HANDLE.Zero );

            // Both 0 and -1 are treated as failure, and the HRESULT built from the last error
            // becomes the thrown exception.
            if ( h == HANDLE.Zero || h == (HANDLE)INVALID_HANDLE_VALUE )
                throw Marshal.GetExceptionForHR( Marshal.GetHRForLastWin32Error() );

            return new SafeFileHandle( h, true );
        }

        /// <summary>
        /// Converts .NET FileAccess and FileShare values into CreateFile arguments;
        /// FileAccess.ReadWrite sets both GENERIC_READ and GENERIC_WRITE.
        /// </summary>
        public static bool TryOpenDevice( String path, FileAccess access, FileShare share, bool overlapped, out SafeFileHandle sfh ) {
            uint nAccess = 0;
            uint nShare = 0;
            uint nOverlap = 0;

            if ( ( access & FileAccess.Read ) != 0 )
                nAccess |= GENERIC_READ;
            if ( ( access & FileAccess.Write ) != 0 )
                nAccess |= GENERIC_WRITE;


            // No security attributes are passed to CreateFile, so an inheritable handle cannot be
            // produced; the request throws instead of returning false.
            if ( (share & FileShare.Inheritable ) != 0 ) {
                share &= ~FileShare.Inheritable;
                throw new NotImplementedException( "Inheritable handles are not implemented" );
            }
            // FileShare Read, Write and Delete have the same bit values as FILE_SHARE_READ, WRITE
            // and DELETE, so masking with 7 converts them directly; for example
            // FileShare.ReadWrite (3) becomes FILE_SHARE_READ | FILE_SHARE_WRITE.
            nShare = ( (uint)share ) & 7;

            if ( overlapped )
                nOverlap |= FILE_FLAG_OVERLAPPED;

            var h = CreateFile( path, nAccess, nShare, HANDLE.Zero, OPEN_EXISTING, nOverlap, HANDLE.Zero );

            // The handle is wrapped even on failure; SafeFileHandle treats 0 and -1 as invalid, so
            // the caller receives an invalid handle along with false.
            sfh = new SafeFileHandle( h, true );
            return !sfh.IsInvalid;
        }

        public static SafeFileHandle OpenDevice( String path, FileAccess access, FileShare share, bool overlapped ) {
            SafeFileHandle ret;
            if ( TryOpenDevice( path, access, share, overlapped, out ret ) )
                return ret;
            // The parameterless Win32Exception reads the last Win32 error, which here still comes
            // from the CreateFile call.
            throw new Win32Exception();
        }

        /// <summary>
        /// Only the upper bound is checked: with a 64-byte buffer, offset 1 and count 64 give 63
        /// &lt; 64 and throw.
        /// </summary>
        unsafe public static bool ReadFileNative( HANDLE hFile, [Out] byte[] buffer, int offset, int count, out int nread ) {
            if ( buffer.Length - offset < count )
                throw new IndexOutOfRangeException();

            using ( var mre = new ManualResetEvent( false ) ) {
                var ov = new NativeOverlapped();
                // The event lives until the using block ends, which is after GetOverlappedResult
                // has waited, so the kernel never signals a disposed event.
                ov.EventHandle = mre.SafeWaitHandle.DangerousGetHandle();

                // The buffer stays pinned through the blocking wait, so a pending read writes into
                // memory that cannot move.
                fixed ( byte* p = buffer ) {
                    if ( ReadFile( hFile, p + offset, count, out nread, ref ov ) )
                        return true;
                    // Any other error returns false and leaves the last error for the caller to
                    // read.
                    if ( Marshal.GetLastWin32Error() != ERROR_IO_PENDING ) //Not Pending
                        return false;

                    //read is pending
                    return GetOverlappedResult( hFile, ref ov, out nread, true );
                }
            }
        }

        /// <summary>
        /// Like ReadFileNative, but also returns the Win32 error; error stays 0 when the write
        /// completes at once and when it completes after pending.
        /// </summary>
        unsafe public static bool WriteFileNative( HANDLE hFile, byte[] buffer, int offset, int count, out int nwritten, out int error ) {
            if ( buffer.Length - offset < count )
                throw new IndexOutOfRangeException();

            error = 0;
            using ( var mre = new ManualResetEvent( false ) ) {
                var ov = new NativeOverlapped();
                ov.EventHandle = mre.SafeWaitHandle.DangerousGetHandle();

                fixed ( byte* p = buffer ) {
                    if ( WriteFile( hFile, p + offset, count, out nwritten, ref ov ) )
                        return true;

                    error = Marshal.GetLastWin32Error();

                    if ( error != ERROR_IO_PENDING ) //Not Pending
                        return false;

                    //write is pending
                    return GetOverlappedResult( hFile, ref ov, out nwritten, true );
                }
            }
        }

        /// <summary>
        /// For a handle bound to the thread pool, completions are delivered to an
        /// IOCompletionCallback, so its overlapped structure must come from Overlapped.Pack;
        /// boundHandle selects that path.
        /// </summary>
        public static bool DeviceIoControlNative( HANDLE device, int ioctl, byte[] inBuffer, int inOffset, int inCount, byte[] outBuffer, int outOffset, int outSize, out int nTransferred, bool boundHandle ) {
            if ( boundHandle )
                return DeviceIoControl_IoCompletionPort( device, ioctl, inBuffer, inOffset, inCount, outBuffer, outOffset, outSize, out nTransferred );
            else
                return DeviceIoControl_Simple( device, ioctl, inBuffer, inOffset, inCount, outBuffer, outOffset, outSize, out nTransferred );
        }

        #region Simple
        unsafe private static bool DeviceIoControl_Simple( HANDLE device, int ioctl, byte[] inBuffer, int inOffset, int inCount, byte[] outBuffer, int outOffset, int outSize, out int nTransferred ) {
            // A null buffer is allowed only with zero offset and count, because fixed on a null
            // array gives a null pointer.
            if ( inBuffer == null ) {
                if ( inOffset > 0 || inCount > 0 )
                    throw new ArgumentException( "inBuffer is null but inOffset or inCount is nonzero" );
            } else {
                if ( inBuffer.Length - inOffset < inCount )
                    throw new IndexOutOfRangeException();
            }

            if ( outBuffer == null ) {
                if ( outOffset > 0 || outSize > 0 )
                    throw new ArgumentException( "outBuffer is null but outOffset or outCount is nonzero" );
            } else {
                if ( outBuffer.Length - outOffset < outSize )
                    throw new IndexOutOfRangeException();
            }

            using ( var mre = new ManualResetEvent( false ) ) {
                // The structure is kept in a one-element array pinned by a GCHandle, so the
                // address given to the kernel stays fixed while the call is pending.
                var ov = new NativeOverlapped[1]; ov[ 0 ] = new NativeOverlapped();

                var boxedOverlapped = System.Runtime.InteropServices.GCHandle.Alloc( ov, System.Runtime.InteropServices.GCHandleType.Pinned );
                try {
                    ov[ 0 ].EventHandle = mre.SafeWaitHandle.DangerousGetHandle();

                    fixed ( byte* pin = inBuffer, pout = outBuffer ) {
                        //Prior to Windows Vista, the overlapped pointer had to be non-null even if hEvent was.
                        if ( DeviceIoControl( device, unchecked((uint)ioctl), pin + inOffset, inCount, pout + outOffset, outSize, out nTransferred, ref ov[ 0 ] ) )
                            return true;
                        if ( Marshal.GetLastWin32Error() != ERROR_IO_PENDING ) //Error
                            return false;

                        //Operation is incomplete.
                        //This allows us to free the memory safely
                        //despite of what DeviceIoControl might have written.
                        return GetOverlappedResult( device, ref ov[ 0 ], out nTransferred, true );
                    }
                } finally {
                    // Freed only after GetOverlappedResult has waited, when the kernel no longer
                    // references the structure.
                    boxedOverlapped.Free();
                }
            }
        }
        #endregion Simple

        #region IoCompletionPort
        /// <summary>
        /// For a handle bound to the thread pool's completion port: the result comes back through
        /// _DeviceIoControl_IoCompletionCallback, and the caller blocks until it has.
        /// </summary>
        unsafe private static bool DeviceIoControl_IoCompletionPort( HANDLE device, int ioctl, byte[] inBuffer, int inOffset, int inCount, byte[] outBuffer, int outOffset, int outSize, out int nTransferred ) {
            if ( inBuffer == null ) {
                if ( inOffset > 0 || inCount > 0 )
                    throw new ArgumentException( "inBuffer is null but inOffset or inCount is nonzero" );
            } else if ( inBuffer.Length - inOffset < inCount )
                throw new IndexOutOfRangeException();
            if ( outBuffer == null ) {
                if ( outOffset > 0 || outSize > 0 )
                    throw new ArgumentException( "outBuffer is null but outOffset or outCount is nonzero" );
            } else if ( outBuffer.Length - outOffset < outSize )
                throw new IndexOutOfRangeException();

            using ( var mre = new ManualResetEvent( false ) ) {
                // The result object carries the same event this method waits on; the completion
                // callback records the outcome in it.
                var result = new DeviceIoControlAsyncResult( mre );
                // Pack pins both buffers until the overlapped structure is freed.
                NativeOverlapped* pov = new Overlapped( 0, 0, IntPtr.Zero, result ).Pack( _DeviceIoControl_IoCompletionCallback, new object[] { inBuffer, outBuffer } );
                try {
                    fixed ( byte* pin = inBuffer, pout = outBuffer ) {
                        // When the call succeeds at once, execution falls through to the wait,
                        // because the completion port still receives a packet.
                        if ( !DeviceIoControl( device, unchecked((uint)ioctl), pin + inOffset, inCount, pout + outOffset, outSize, out nTransferred, pov ) ) {
                            int error = Marshal.GetLastWin32Error();
                            if ( error != ERROR_IO_PENDING )
                                return false;
                        }
                    }
                    // A call that completed at once is also reported to the completion port.
                    mre.WaitOne();
                    // The byte count reported by the callback replaces the one returned by the
                    // synchronous call.
                    nTransferred = result.Result.BytesTransferred;
                    if ( result.Result.ErrorCode != 0 ) {
                        // Copies the completion's error into the last error, so callers see it
                        // through Marshal.GetLastWin32Error just as on the simple path.
                        SetLastError( result.Result.ErrorCode );
                        return false;
                    }
                    return true;
                } finally {
                    // Runs after the wait, releasing the pinned buffers and the structure only
                    // once the callback has fired; on an early false return no completion is
                    // waited for.
                    Overlapped.Free( pov );
                }
            }
        }

        /// <summary>
        /// A struct which represents the result of the device I/O control operation.
        /// </summary>
        public struct DeviceIoControlResult {
            /// <summary>
            /// The error code of the I/O operation.
            /// </summary>
            public int ErrorCode;
            /// <summary>
            /// The number of bytes transferred during the I/O operation.
            /// </summary>
            public int BytesTransferred;

            /// <summary>
            /// Constructs this object using the provided parameters.
            /// </summary>
            /// <param name="errorCode">The error code for the I/O operation.</param>
            /// <param name="bytesTransferred">The number of bytes transferred during the I/O operation.</param>
            public DeviceIoControlResult( int errorCode, int bytesTransferred ) {
                this.ErrorCode = errorCode;
                this.BytesTransferred = bytesTransferred;
            }
        }

        /// <summary>
        /// A class which represents the overlapped result of a device I/O operation.
        /// </summary>
        private class DeviceIoControlAsyncResult : MsrLib.AsyncResultBase {
            /// <summary>
            /// The I/O result of the device I/O operation.
            /// </summary>
            public DeviceIoControlResult Result;

            /// <summary>
            /// Constructs this object with the specified options.
            /// Waits using the provided readySignal.
            /// </summary>
            /// <param name="readySignal">The ready signals to wait on.</param>
            public DeviceIoControlAsyncResult( ManualResetEvent readySignal )
                : base( null, null ) {
                this.waitHandle = readySignal;
            }

            /// <summary>
            /// Sets the result of this asynchronous operation.
            /// This causes the waiting thread or callback to continue execution.
            /// </summary>
            /// <param name="errorCode">The error code for the I/O operation.</param>
            /// <param name="numBytesTransferred">The number of bytes transferred.</param>
            public void SetCompleted( uint errorCode, uint numBytesTransferred ) {
                // The fields are written before base.SetCompleted, so the waiting thread reads
                // complete values after it wakes.
                this.Result.ErrorCode = (int)errorCode;
                this.Result.BytesTransferred = (int)numBytesTransferred;
                base.SetCompleted( false );
            }
        }

        /// <summary>
        /// Runs on a thread-pool I/O thread; Unpack recovers the DeviceIoControlAsyncResult passed
        /// to the Overlapped constructor, and the as-cast skips packets whose result is some other
        /// type.
        /// </summary>
        private static unsafe void DeviceIoControl_IoCompletionCallback( uint errorCode, uint numBytes, NativeOverlapped* pOVERLAP ) {
            DeviceIoControlAsyncResult result = Overlapped.Unpack( pOVERLAP ).AsyncResult as DeviceIoControlAsyncResult;
            if ( result != null ) {
                result.SetCompleted( errorCode, numBytes );
            }
        }

        /// <summary>
        /// Held in a static field so the same delegate instance is passed to every Pack call.
        /// </summary>
        private static readonly unsafe IOCompletionCallback _DeviceIoControl_IoCompletionCallback = DeviceIoControl_IoCompletionCallback;
        #endregion IoCompletionPort
    }
}
