/*
 * Static entry point for the native RUANative library. It tells native code which reader family is
 * in use and returns the matching device manager singleton. It also offers helpers for logging,
 * UNS firmware files and the API version. getDeviceManager must succeed in native code before any
 * managed manager is returned, and getUnsFileVersionInfo turns native JSON into FileVersionInfo
 * entries that isUpdateRequired compares with a ReaderVersionInfo.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading.Tasks;

namespace melmelor
{
    public class MelmeLor
    {
        /// <summary>
        /// Delegate types for native log callbacks; the StdCall attribute lets the marshaller turn
        /// each into a native function pointer, and both arguments arrive as raw pointers to the
        /// tag and message text.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DebugLogMessageHandlerDel(IntPtr tag, IntPtr msg);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ErrorLogMessageHandlerDel(IntPtr tag, IntPtr msg);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void InfoLogMessageHandlerDel(IntPtr tag, IntPtr msg);
        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern bool nativeGetDeviceManager(DeviceType deviceType);

        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern void nativeEnableLogging(bool enableLogging);

        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern IntPtr nativeGetUnsFileVersionInfo(string path);

        /// <summary>
        /// Reads the native return value as a single byte, while the other bool imports use the
        /// default four-byte Win32 BOOL marshalling.
        /// </summary>
        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool nativeCheckValidUNSFile(string path);

        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern void nativeSetCustomLogger(DebugLogMessageHandlerDel debug, InfoLogMessageHandlerDel info, ErrorLogMessageHandlerDel error);

       protected event DebugLogMessageHandlerDel onDebugLogMessageCallbackEvent;
        protected event InfoLogMessageHandlerDel onInfoLogMessageCallbackEvent;
        protected event ErrorLogMessageHandlerDel onErrorLogMessageCallbackEvent;
        /// <summary>
        /// Held in a static field so the wrapper whose delegates are handed to native code stays
        /// reachable after setCustomLogger returns; each later call replaces it.
        /// </summary>
        private static NativeLoggerInterface loggerInterface = null;
        public static DeviceManager getDeviceManager(DeviceType deviceType)
        {
            // Returns null when native setup fails or the type has no case below; RUAParameter is
            // initialized on every success, before the singleton is fetched.
            if (nativeGetDeviceManager(deviceType))
            {
                RUAParameter.initialize();
                switch (deviceType)
                {
                    case DeviceType.RP750x:
                        return RP750XDeviceManager.getInstance();
                    case DeviceType.RP450c:
                        return RP450CDeviceManager.getInstance();
                    case DeviceType.MOBY3000:
                        return MOBY3000DeviceManager.getInstance();
                    case DeviceType.MOBY8500:
                        return MOBY8500DeviceManager.getInstance();
                    case DeviceType.RP45BT:
                        return RP45BTDeviceManager.getInstance();
                    case DeviceType.RP45USB:
                        return RP45USBDeviceManager.getInstance();
                    case DeviceType.MOBY5500:
                        return MOBY5500DeviceManager.getInstance();
                    case DeviceType.MOBY6500:
                        return MOBY6500DeviceManager.getInstance();
                    case DeviceType.APPLICATION_PROCESSOR:
                        return ApplicationProcessorDeviceManager.getInstance();
                    default:
                        break;
                }

            }
            return null;
        }


        public static void enableLogging(bool enableLogging)
        {
            nativeEnableLogging(enableLogging);
        }

        public static List<FileVersionInfo> getUnsFileVersionInfo(String filePath)
        {
            IntPtr unsJsonPtr = nativeGetUnsFileVersionInfo(filePath);
            // The native result is read as an ANSI C string holding JSON, which is then parsed
            // into the list.
            string uns = Marshal.PtrToStringAnsi(unsJsonPtr);
            List<FileVersionInfo> unsList = FileVersionInfo.getFileVersionInfoFrmJson(uns);
            return unsList;
        }

        public static bool isUNSFileValid(string filePath)
        {
            return nativeCheckValidUNSFile(filePath);
        }

        public static bool isUpdateRequired(List<FileVersionInfo> unsInfoList, ReaderVersionInfo readerInfo)
        {
            // Returns true at the first UNS entry newer than the reader file it matches by name;
            // entries with no matching reader file are skipped, so an empty list or no matches
            // give false.
            foreach (FileVersionInfo unsInfo in unsInfoList)
            { 
                FileVersionInfo fileVersionInfo = readerInfo.getFileVersionInfoFor(unsInfo);
                if (fileVersionInfo != null)
                {
                    if (unsInfo.isNewerThan(fileVersionInfo))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static string getApiVersion()
        {
            Assembly asm = typeof(MelmeLor).GetTypeInfo().Assembly;
            AssemblyName asmName = new AssemblyName(asm.FullName);
            return asmName.Version.Major + "." + asmName.Version.Minor + "." + asmName.Version.Build + "." + asmName.Version.Revision;
        }

        private MelmeLor()
        {
            
        }

        public static void setCustomLogger(LoggerInterface customLogger)
        {
            loggerInterface = new NativeLoggerInterface(customLogger);
            // Registration runs on a thread-pool task that is not awaited, so this method can
            // return before native code holds the new callbacks.
            System.Threading.Tasks.Task taskLogger = Task.Run(() =>
               nativeSetCustomLogger(loggerInterface.delDebugLogMessage, loggerInterface.delInfoLogMessage, loggerInterface.delErrorLogMessage));
        }
    }
}
