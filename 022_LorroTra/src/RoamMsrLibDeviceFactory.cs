using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using MsrLib;
using MsrLib.Logging;

namespace LorroTra
{
    /// <summary>
    /// MSR Device Factory for a Roam MsrLibDevice.
    /// </summary>
    public class RoamMsrLibDeviceFactory : IMsrDeviceFactory
    {
        #region Private const string

        private const string RUANative = "RUANative.dll";
        private const string Log4Cpp32 = "log4cplus_x32.dll";
        private const string Log4Cpp64 = "log4cplus_x64.dll";
        private const string Landi32 = "LandiUsbHid_x32.dll";
        private const string Landi64 = "LandiUsbHid_x64.dll";
        private const string BluetoothComm32 = "BluetoothComm_x32.dll";
        private const string BluetoothComm64 = "BluetoothComm_x64.dll";
        private const string melmelor = "melmelor.dll";
        private const string RUALEDPairingView = "RUALEDPairingView.dll";
        private const string x86 = "x86";
        private const string x64 = "x64";
        private const string RoamDllDirectory = "roam";
        private const string NativesDllDirectory = "natives";
        #endregion

        /// <summary>
        /// Create a factory method to instantiate a Roam MSR Lib Device.
        /// </summary>
        /// <param name="cp">The create parameters describing the device.</param>
        /// <param name="logger">An instance of the logger.</param>
        /// <returns>A method to construct a LorroTra MsrDevice, or a null method if the putative device is
        /// not supported.</returns>
        public MsrDeviceFactoryMethod GetFactoryMethod(MsrDeviceCreateParams cp, IMsrLogger logger)
        {
            // A negative return means the reader is not recognised, so the host tries other
            // factories; no device is constructed here.
            if (!IsUsbDeviceSupported(cp))
            {
                return null;
            }

            // The returned method ignores the logger and builds the device only from the create
            // parameters it is later called with.
            return createParams => new RoamMsrLibDevice(createParams);
        }

        /// <summary>
        /// Indicates if the putative reader is supported.  This implementation ignores the
        /// logger, but that should not cause a problem.  This does require that we be able
        /// to get the product id and vendor id in the create parameters.
        /// </summary>
        /// <param name="cp">The create parameters.</param>
        /// 
        /// <returns>True if this is a supported device.</returns>
        protected bool IsUsbDeviceSupported(MsrDeviceCreateParams cp)
        {
            var deviceProperties = cp.DeviceProperties;

            var vendorId = deviceProperties.GetUsbVendorId();
            // A negative id means the property could not be read; such a device is rejected rather
            // than guessed at.
            if (vendorId < 0)
            {
                return false;
            }

            var productId = deviceProperties.GetUsbProductId();
            if (productId < 0)
            {
                return false;
            }

            // Exactly one vendor and product id pair is accepted, and both must match.
            if ((vendorId != 9969) || (productId != 22192))
            {
                return false;
            }

            // Only the device path of the reader's interface MI_00 is accepted.
            var splitString = cp.DevicePath.Split('#');
            // A path without at least one '#' has no hardware-id segment, so it cannot name an
            // interface and is refused.
            if (splitString.Length < 2)
            {
                return false;
            }
            
            // The comparison ignores case, so "MI_00" and "mi_00" both match; any other interface
            // of the same reader is refused.
            return splitString[1].Split('&').Any(x => x.ToLower().Equals("mi_00"));
        }

        #region DLL LoadLibrary

        /// <summary>
        /// Stays false unless every native file exists and every load succeeds in the static
        /// constructor; off Windows, unless the mapped reader library lies beside this assembly.
        /// </summary>
        public static readonly bool IsRoamInstalled;

        /// <summary>
        /// Defaults to x86 and is switched to x64 only for a 64-bit process; it selects both the
        /// native and the managed subfolders.
        /// </summary>
        public static readonly string TargetPlatform = x86;

        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int AddDllDirectory([MarshalAs(UnmanagedType.LPStr)] string lpDirectory);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibraryEx([MarshalAs(UnmanagedType.LPStr)] string lpFileName,
            IntPtr hReservedNull, LoadLibraryFlags dwFlags);

        [Flags]
        private enum LoadLibraryFlags : uint
        {
            None = 0,
            DONT_RESOLVE_DLL_REFERENCES = 0x00000001,
            LOAD_IGNORE_CODE_AUTHZ_LEVEL = 0x00000010,
            LOAD_LIBRARY_AS_DATAFILE = 0x00000002,
            LOAD_LIBRARY_AS_DATAFILE_EXCLUSIVE = 0x00000040,
            LOAD_LIBRARY_AS_IMAGE_RESOURCE = 0x00000020,
            LOAD_LIBRARY_SEARCH_APPLICATION_DIR = 0x00000200,
            LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000,
            LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR = 0x00000100,
            LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800,
            LOAD_LIBRARY_SEARCH_USER_DIRS = 0x00000400,
            LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008
        }

        /// <summary>
        /// Runs once per AppDomain before first use. Any missing file or failed load leaves
        /// IsRoamInstalled false without throwing.
        /// </summary>
        static RoamMsrLibDeviceFactory()
        {
            // The resolver is hooked before any check, so the managed API assemblies in the roam
            // subfolder can be found even when the native load later fails.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolveFailed;
            string log4cppLib;
            string landiLib;
            string btLib;
            string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Off Windows, melmelor.dll lies beside this assembly and its dllmap (melmelor.dll.config)
            // names the reader library, which the runtime loads on first call.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                IsRoamInstalled = File.Exists(Path.Combine(dllDir, "libRUANative.so"));
                return;
            }

            if (Environment.Is64BitProcess)
            {
                TargetPlatform = x64;
                log4cppLib = Path.Combine(dllDir, RoamDllDirectory, NativesDllDirectory, TargetPlatform, Log4Cpp64);
                landiLib = Path.Combine(dllDir, RoamDllDirectory, NativesDllDirectory, TargetPlatform, Landi64);
                btLib = Path.Combine(dllDir, RoamDllDirectory, NativesDllDirectory, TargetPlatform, BluetoothComm64);
            }
            else
            {
                log4cppLib = Path.Combine(dllDir, RoamDllDirectory, NativesDllDirectory, TargetPlatform, Log4Cpp32);
                landiLib = Path.Combine(dllDir, RoamDllDirectory, NativesDllDirectory, TargetPlatform, Landi32);
                btLib = Path.Combine(dllDir, RoamDllDirectory, NativesDllDirectory, TargetPlatform, BluetoothComm32);
            }

            string UsbLib = Path.Combine(dllDir, RoamDllDirectory, TargetPlatform, melmelor);
            string ruaLedLib = Path.Combine(dllDir, RoamDllDirectory, TargetPlatform, RUALEDPairingView);
            string nativeLib = Path.Combine(dllDir, RoamDllDirectory, NativesDllDirectory, TargetPlatform, RUANative);
            
            //Check if all files exist
            if (!File.Exists(UsbLib) || !File.Exists(ruaLedLib))
            {
                return;
            }

            if (!File.Exists(nativeLib) || !File.Exists(log4cppLib) || !File.Exists(landiLib) || !File.Exists(btLib))
            {
                return;
            }

            try
            {
                // The natives folder is added to the DLL search path so that dependencies of the
                // loaded libraries can be found there.
                AddDllDirectory(Path.Combine(dllDir, RoamDllDirectory, NativesDllDirectory, TargetPlatform));
                
                // Load order matters: logging, USB HID and Bluetooth come before RUANative, so its
                // imports are already in memory when it loads.
                TryLoadLibrary(log4cppLib);
                TryLoadLibrary(landiLib);
                TryLoadLibrary(btLib);
                TryLoadLibrary(nativeLib);

                // Set only after all four loads succeed; the first failure throws into the catch
                // below.
                IsRoamInstalled = true;
            }
            catch (Exception)
            {
                return;
            }
        }

        private static Assembly OnAssemblyResolveFailed(object sender, ResolveEventArgs args)
        {
            // The simple name is everything before the first comma of the full assembly name, for
            // example "melmelor, Version=..." gives "melmelor.dll".
            string assemblyName = args.Name.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0] + ".dll";
            string path = null;
            string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Only the two API assemblies are redirected to the platform folder; every other name
            // leaves path null.
            path = assemblyName == melmelor ? Path.Combine(dllDir, RoamDllDirectory, TargetPlatform, melmelor) : assemblyName == RUALEDPairingView ? Path.Combine(dllDir, RoamDllDirectory, TargetPlatform, RUALEDPairingView) : path;

            if (string.IsNullOrEmpty(path))
            {
                // Returning null lets the runtime keep looking elsewhere for assemblies this
                // resolver does not handle.
                return null;
            }

            return Assembly.LoadFrom(path);
        }

        /// <summary>
        /// Attempts to load the specified DLL.
        /// </summary>
        /// <param name="libPath">The full path to the library being loaded.</param>
        /// <returns>The handle of the loaded module.</returns>
        private static IntPtr TryLoadLibrary(string libPath)
        {
            if (String.IsNullOrEmpty(libPath))
            {
                throw new ArgumentNullException("libPath");
            }

            // With this flag, the DLL's own directory is searched for its dependencies instead of
            // the application directory.
            IntPtr hModule = LoadLibraryEx(libPath, IntPtr.Zero, LoadLibraryFlags.LOAD_WITH_ALTERED_SEARCH_PATH);
            if (hModule == IntPtr.Zero)
            {
                // The Win32 error is read at once, before any other call can overwrite it, and is
                // kept both in the inner exception and in its Data entry.
                int errorCode = Marshal.GetLastWin32Error();
                Win32Exception innerException = new Win32Exception(errorCode);
                innerException.Data.Add("LastWin32Error", errorCode);
                throw new Exception("can't load DLL " + libPath, innerException);
            }

            return hModule;
        }
        #endregion
    }

}
