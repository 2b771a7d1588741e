/*
 * Writes a Windows minidump of the current process through the dbghelp MiniDumpWriteDump function.
 * OnUnhandledException matches the AppDomain.UnhandledException handler signature and calls
 * CreateDumpFile, which does nothing unless the static GenerateDumpFileOnCrash flag is set. When
 * the flag is set, it builds a file name from the entry assembly name and the UTC time, creates
 * DumpDirectoryPath if needed, and calls Write with full memory and exception information. Write
 * fills the native exception structure with the calling thread id and the current exception
 * pointers, then picks the P/Invoke overload that fits. Both static settings are shared by the
 * whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace PellaRen.Windows
{
    public static class CrashDumpGenerator
    {
        /// <summary>
        /// When false, the public CreateDumpFile() returns at once and no file is written.
        /// </summary>
        internal static bool GenerateDumpFileOnCrash { get; set; }

        /// <summary>
        /// Created on demand by CreateDumpFile(string); a null value makes CreateDirectory throw,
        /// and that exception is caught and printed there.
        /// </summary>
        internal static string DumpDirectoryPath { get; set; }

        /// <summary>
        /// Overload used when exception pointers are available; the structure is passed by
        /// reference as the native exception parameter.
        /// </summary>
        [DllImport("dbghelp.dll", EntryPoint = "MiniDumpWriteDump", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern Boolean MiniDumpWriteDump(IntPtr hProcess, UInt32 processId, SafeHandle hFile, UInt32 dumpType, ref MiniDumpExceptionInformation expParam, IntPtr userStreamParam, IntPtr callbackParam);

        /// <summary>
        /// Overload with an IntPtr exception parameter, so IntPtr.Zero can be passed as a null
        /// pointer when there is no exception context.
        /// </summary>
        [DllImport("dbghelp.dll", EntryPoint = "MiniDumpWriteDump", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern Boolean MiniDumpWriteDump(IntPtr hProcess, UInt32 processId, SafeHandle hFile, UInt32 dumpType, IntPtr expParam, IntPtr userStreamParam, IntPtr callbackParam);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId", ExactSpelling = true)]
        private static extern UInt32 GetCurrentThreadId();

        [HandleProcessCorruptedStateExceptions]
        public static void OnUnhandledException(object sender, UnhandledExceptionEventArgs eventArgs)
        {
            // The event arguments are ignored; the dump captures the process state at the moment
            // the handler runs.
            CreateDumpFile();
        }

        /// <summary>
        /// Returns the native result, true when the dump was written; options is cast to uint
        /// unchanged and used as the native dump type flags.
        /// </summary>
        public static Boolean Write(SafeHandle fileHandle, Option options, ExceptionInfo exceptionInfo)
        {
            Process processHandle = Process.GetCurrentProcess();
            IntPtr processHandleLocal = processHandle.Handle;
            UInt32 processIdLocal = (UInt32)processHandle.Id;

            MiniDumpExceptionInformation exp;
            // The thread id tells the dump which thread the exception pointers belong to.
            exp.ThreadId = GetCurrentThreadId();
            exp.ClientPointers = false;
            exp.ExceptionPointers = IntPtr.Zero;
            if (exceptionInfo == ExceptionInfo.Present)
            {
                // This can still return IntPtr.Zero, so the check below decides between the two
                // overloads.
                exp.ExceptionPointers = Marshal.GetExceptionPointers();
            }

            // With no pointers, a null exception parameter is passed instead of a structure
            // holding a zero pointer.
            return exp.ExceptionPointers == IntPtr.Zero
                ? MiniDumpWriteDump(processHandleLocal, processIdLocal, fileHandle, (UInt32)options, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero)
                : MiniDumpWriteDump(processHandleLocal, processIdLocal, fileHandle, (UInt32)options, ref exp, IntPtr.Zero, IntPtr.Zero);
        }

        public static void CreateDumpFile()
        {
            if (GenerateDumpFileOnCrash)
            {
                CreateDumpFile(DumpDirectoryPath);
            }
        }

        private static void CreateDumpFile(string path)
        {
            try
            {
                // Name is the entry assembly name, a dash and the UTC time to the second, so two
                // dumps in the same second get the same name.
                string dumpFileName = $"{Assembly.GetEntryAssembly().GetName().Name}-{DateTime.UtcNow:yyyy-MM-dd-HH-mm-ss}.dmp";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                string fullFilePath = Path.Combine(path, dumpFileName);
                // FileMode.CreateNew throws if the name already exists, and that IOException lands
                // in the catch below; FileShare.None keeps other openers out while the dump is
                // written.
                using (FileStream fileStream = new FileStream(fullFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 0x8))
                {
                    Write(fileStream.SafeFileHandle, Option.WithFullMemory, ExceptionInfo.Present);
                    Console.WriteLine($"Wrote dump file to {fullFilePath}");
                }
            }
            catch (Exception ex)
            {
                // Any failure is printed rather than rethrown, so the crash handler itself does
                // not raise a second exception.
                Console.WriteLine($"Error writing dump file: {ex}");
            }
        }

        /// <summary>
        /// Present makes Write attach the current exception pointers; None writes the dump with no
        /// exception context.
        /// </summary>
        public enum ExceptionInfo
        {
            None,
            Present,
        }

        /// <summary>
        /// Flag values can be combined with bitwise OR, and Write hands the combined value to
        /// MiniDumpWriteDump unchanged.
        /// </summary>
        [Flags]
        public enum Option : uint
        {
            // From DbgHelp.h
            Normal = 0x00000000,
            WithDataSegs = 0x00000001,
            WithFullMemory = 0x00000002,
            WithHandleData = 0x00000004,
            FilterMemory = 0x00000008,
            ScanMemory = 0x00000010,
            WithUnloadedModules = 0x00000020,
            WithIndirectlyReferencedMemory = 0x00000040,
            FilterModulePaths = 0x00000080,
            WithProcessThreadData = 0x00000100,
            WithPrivateReadWriteMemory = 0x00000200,
            WithoutOptionalData = 0x00000400,
            WithFullMemoryInfo = 0x00000800,
            WithThreadInfo = 0x00001000,
            WithCodeSegs = 0x00002000,
            WithoutAuxiliaryState = 0x00004000,
            WithFullAuxiliaryState = 0x00008000,
            WithPrivateWriteCopyMemory = 0x00010000,
            IgnoreInaccessibleMemory = 0x00020000,
            /// <summary>
            /// Mask covering every flag bit defined above, 0x1 through 0x20000.
            /// </summary>
            ValidTypeFlags = 0x0003ffff,
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]  // Pack=4 is important! So it works also for x64!
        private struct MiniDumpExceptionInformation
        {
            public uint ThreadId;
            public IntPtr ExceptionPointers;
            /// <summary>
            /// Marshalled as a 4-byte Win32 BOOL rather than a 1-byte value.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool ClientPointers;
        }
    }
}
