using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

using HANDLE = System.IntPtr;
using PVOID  = System.IntPtr;
using EVENT  = System.IntPtr;
using PCWSTR = System.String;
using USHORT = System.UInt16;
using LPVOID = System.IntPtr;
using ULONG  = System.UInt32;
using LPDWORD = System.UIntPtr;
using PULONG = System.UIntPtr;

namespace USB.HID {
    using Interop;

    /// <summary>
    /// HID low-level API.
    /// </summary>
    internal class HidDevice : IDisposable {
        #region Constants
        private const int ERROR_INVALID_FUNCTION = 1;
        private const int ERROR_DEVICE_NOT_CONNECTED = 1167;
        /// <summary>
        /// HRESULT form of ERROR_DEVICE_NOT_CONNECTED: the Win32 facility prefix 0x8007 combined
        /// with 1167 (0x48F) gives 0x8007048F.
        /// </summary>
        public const int HR_DEVICE_NOT_CONNECTED = unchecked((int)0x8007048F);
        private const int IOCTL_HID_GET_FEATURE = 0xB0192;
        #endregion

        #region Private Fields
        private DeviceStream _ds;
            HidDevAttributes    _vendprod;
        bool                _haveCaps;
        bool
            _loaded;

        Interop.HidPreparsedData
            _preparsed;
        HidDevCapabilities
            _devcaps;
        #endregion

        /// <summary>
        /// Gets the GUID of HID devices.
        /// </summary>
        public static Guid HidGuid { get { return Interop.HidDll.HidD_GetHidGuid(); } }

        /// <summary>
        /// Special guid for keyboards
        /// </summary>
        public static readonly Guid GUID_DEVINTERFACE_KEYBOARD = new Guid( "{884b96c3-56ef-11d1-bc8c-00a0c91405dd}" );

        #region Factory Methods
        /// <summary>
        /// Opens the device by locating its interface, hence even if your device has, say, three functions, it'll only expose
        /// one of them as the default interface.<para />
        /// Throws InvalidOperationException if the device doesn't have a HID interface.
        /// </summary>
        public static HidDevice Open( SetupDeviceInstaller.DeviceInfo device, HidDeviceAccess accessMode ) {
            // Only the first interface exposed under the HID GUID is opened. Any further
            // interfaces are ignored.
            var ifs = device.GetInterfaces( HidGuid );
            if ( ifs.Length == 0 )
                throw new InvalidOperationException( "The passed device does not expose a HID interface" );

            return Open( ifs[ 0 ], accessMode );
        }


        /// <summary>
        /// Opens the specified device interface.
        /// </summary>
        public static HidDevice Open( SetupDeviceInstaller.DeviceInterface deviceInterface, HidDeviceAccess accessMode ) {
            if ( deviceInterface.Paths.Length == 0 )
                throw new InvalidOperationException( "The passed device instance does not have any paths to access it from userspace!" );

            // ReadWrite sharing lets other handles to the same device stay open. The last argument
            // requests overlapped I/O.
            return new HidDevice( deviceInterface.Paths[ 0 ], (FileAccess)accessMode, FileShare.ReadWrite, true );
        }

        public static HidDevice Open( PCWSTR path, HidDeviceAccess accessMode ) {
            if ( path == null ) throw new ArgumentNullException( "path" );
            return new HidDevice( path, (FileAccess)accessMode, FileShare.ReadWrite, true );
        }

        /// <summary>
        /// Scans the system for devices which match the filter.<para />
        /// If classGuid is Guid.Empty, then the default interface is looked for.
        /// </summary>
        public static HidDevice[] FindDevices( IHidDeviceFilter deviceFilter, Guid classGuid, HidDeviceAccess accessMode ) {
            List<HidDevice> devices = new List<HidDevice>();

            // Guid.Empty selects the HID interface class GUID.
            Guid myClassGuid = classGuid == Guid.Empty ? HidGuid : classGuid;
            foreach ( SetupDeviceInstaller.DeviceInfo di in SetupDeviceInstaller.DeviceInfoSet.GetClassDevices( myClassGuid, null, IntPtr.Zero, SetupDeviceInstaller.GetClassDevsFlags.Present | SetupDeviceInstaller.GetClassDevsFlags.DeviceInterface ) ) {
                HidDevice dev = null;
                try {
                    var ifs = di.GetInterfaces( myClassGuid );
                    if ( ifs.Length == 0 ) continue;

                    SetupDeviceInstaller.DeviceInterface iface = ifs[ 0 ];

                    // The filter is asked twice. First it sees only the setup information, so
                    // rejected devices are never opened. Later it sees the opened device.
                    if ( deviceFilter != null && !deviceFilter.IsDeviceAcceptable( di, iface ) )
                        continue;

                    DeviceStream ds;
                    // A device whose handle cannot be opened is skipped, and the scan goes on.
                    if ( !DeviceStream.TryCreateDeviceStream( iface.Paths[ 0 ], (FileAccess)accessMode, FileShare.ReadWrite, true, out ds ) )
                        continue;
                    dev = new HidDevice( ds );

                    if ( deviceFilter == null || deviceFilter.IsDeviceAcceptable( dev ) )
                        devices.Add( dev );
                    else
                        dev.Dispose();
                    // Cleared once the device is either owned by the result list or already
                    // disposed. The catch below then disposes only a device that this iteration
                    // still holds.
                    dev = null;
                } catch {
                    if ( dev != null )
                        dev.Dispose();
                }
            }

            return devices.ToArray();

        }

        /// <summary>
        /// A null list is a no-op and null entries are skipped. An exception from one Dispose is
        /// swallowed so the remaining devices are still disposed.
        /// </summary>
        public static void DisposeDevices( IEnumerable<HidDevice> deviceList ) {
            if ( deviceList != null )
                foreach ( var device in deviceList )
                    try { if ( device != null ) device.Dispose(); } catch { }
        }
        #endregion

        #region Properties
        public string GetManufacturerName() {
            return Interop.HidDll.HidD_GetManufacturerString( this );
        }

        public string GetProductName() {
            return Interop.HidDll.HidD_GetProductString( this );
        }

        public string GetSerialNumber() {
            return Interop.HidDll.HidD_GetSerialNumberString( this );
        }

        public string Path { get { return _ds.Path; } }
        #endregion

        /// <summary>
        /// Fired when the device is removed from the system.
        /// </summary>
        public event HidDeviceRemovedHandler DeviceRemoved;
        public void OnDeviceRemoved() {
            // Copying the delegate to a local means an unsubscribe between the null check and the
            // call cannot cause a NullReferenceException.
            HidDeviceRemovedHandler temp = DeviceRemoved;
            if ( temp != null ) temp( this, EventArgs.Empty );
        }

        public DeviceStream Stream { get { return _ds; } }
        HANDLE DeviceHandle { get { return _ds.Handle; } }
        public Interop.HidPreparsedData PreparsedData {
            get {
                // Preparsed data is fetched lazily on first access.
                if ( _preparsed == null )
                    load();

                return _preparsed;
            }
        }
        public HidDevAttributes VendorAndProduct { get { return _vendprod; } }

        public HidDevice( string path, FileAccess access, FileShare share, bool async )
            : this( new DeviceStream( path, access, share, async ) ) {
        }

        /// <summary>
        /// The device takes ownership of ds. If construction fails, the stream is disposed before
        /// the exception is rethrown.
        /// </summary>
        public HidDevice( DeviceStream ds ) {
            _ds = ds;

            try {
                if ( !HidDll.HidD_GetAttributes( _ds.Handle, out _vendprod ) ) {
                    int e = Marshal.GetLastWin32Error();
                    // ERROR_INVALID_FUNCTION is tolerated. The attributes stay zeroed instead of
                    // failing the open.
                    if ( e == ERROR_INVALID_FUNCTION ) {
                        _vendprod = new HidDevAttributes();
                    } else {
                        throw new HidDeviceException( "HidD_GetAttributes failed", new Win32Exception( e ) );
                    }
                }
            } catch {
                _ds.Dispose();
                throw;
            }
        }

        #region Report IO
        private void load() {
            // The lock together with _loaded makes the native fetch happen at most once per
            // instance.
            lock ( this )
                if ( !_loaded ) {
                    HANDLE preparsed;
                    if ( !Interop.HidDll.HidD_GetPreparsedData( DeviceHandle, out preparsed ) )
                        throw new HidDeviceException( "HidD_GetPreparsedData failed!", new Win32Exception() );
                    _preparsed = new Interop.HidPreparsedData( preparsed );

                    _loaded = true;
                }
        }

        public HidDevCapabilities Capabilities {
            get {
                lock ( this ) {
                    // Capabilities are computed once from the preparsed data and then cached. A
                    // parser failure throws before _haveCaps is set, so the next access tries
                    // again.
                    if ( !_haveCaps ) {
                        HidPStatus result;
                        result = Interop.HidDll.HidP_GetCaps( (HANDLE)PreparsedData, out _devcaps );
                        if ( result != HidPStatus.Success )
                            throw new HidParserException( result );
                        _haveCaps = true;
                    }

                    return _devcaps;
                }
            }
        }
        #endregion
        #region Disposable
        public void Dispose() {
            lock ( this )
                DoDispose();
        }

        private void DoDispose() {
            // Handlers are dropped first so subscribers are released, then the stream is disposed.
            DeviceRemoved = null;
            _ds.Dispose();
        }
        #endregion

        public int ReadInput( byte[] buffer, int offset, int count ) {
            return _ds.Read( buffer, offset, count );
        }
        public IAsyncResult BeginRead( byte[] array, int offset, int numBytes, AsyncCallback userCallback, Object stateObject ) {
            return _ds.BeginRead( array, offset, numBytes, userCallback, stateObject );
        }
        #region Input
        public int WriteOutput( byte[] buffer, int offset, int count ) {
            // Stream.Write reports no byte count, so the requested count is returned as given.
            _ds.Write( buffer, offset, count );
            return count;
        }
        public int EndRead( IAsyncResult asyncResult ) {
            return _ds.EndRead( asyncResult );
        }
        /// <summary>
        /// Lets a HidDevice be passed wherever a native handle is expected, as the HidDll string
        /// calls above do with this.
        /// </summary>
        public static implicit operator HANDLE( HidDevice dev ) { return dev.DeviceHandle; }
        #endregion

        /// <summary>
		/// Polls a particular feature report. This might, for example, be an image, fingerprint, device statistics, or anything else.
		/// </summary>
		/// <param name="reportId">The reportID of the report being retrieved.  Set to 0 of the device does not define multiple reports.</param>
		/// <returns>Raw report data from the device.</returns>
        public byte[] GetFeatureReport( byte reportId ) {
			int read;
			// The buffer is sized to the device's longest feature report, and byte 0 carries the
			// report ID.
			byte[] buffer = new byte[Capabilities.FeatureReportByteLength];
			buffer[0] = reportId;
			// A failed request yields null rather than an exception.
			if ( !GetFeatureReport( buffer, out read ) ) return null;
			// The result is trimmed to read + 1 bytes, counting the report-ID byte, unless that would
			// reach the whole buffer. For example, a 65-byte buffer with read = 10 returns 11 bytes.
			if ( read + 1 < buffer.Length ) {
				byte[] newBuf = new byte[read + 1];
				Array.Copy( buffer, 0, newBuf, 0, read + 1 );
				return newBuf;
			}
			return buffer;
		}

		/// <summary>
		/// Retrieves a feature report. This might, for example, be an image, fingerprint, device statistics, or anything else.
		/// </summary>
		/// <param name="buffer">On entry, contains report ID, on return the report data.</param>
		/// <param name="nBytesRead">Number of bytes read.</param>
		/// <returns>True if successful</returns>
		public bool GetFeatureReport( byte[] buffer, out int nBytesRead ) {
			// The whole buffer is passed as the output buffer with no input buffer. Its first byte
			// holds the report ID on entry.
			return _ds.IoControl( IOCTL_HID_GET_FEATURE, null, 0, 0, buffer, 0, buffer.Length, out nBytesRead );
		}

        /// <summary>
        /// Frees the internal buffer reserved for reading HID input reports. The buffer is
        /// reserved when a driver's Hid client calls IoReadReport or IoInitializeReadReport.
        /// The flush operation nonblocking and is used to flush the buffer contents of previous input reports. (from hidclass.sys help)
        /// </summary>
        public bool FlushQueue() {
            return Interop.HidDll.HidD_FlushQueue( DeviceHandle );
        }

        /// <summary>
        /// This routine sends a set feature report to a top-level collection
        /// </summary>
        /// <param name="buffer"></param>
        public bool SetFeatureReport( byte[] buffer ) {
            return HidDll.HidD_SetFeature( DeviceHandle, buffer );
        }
    }
}
