/*
 * Routes native log callbacks to a managed LoggerInterface. The constructor binds three delegates
 * to this object's methods, and each method turns the native tag and message pointers into strings
 * and calls the matching d, i or e.
 */
using System;
using System.Runtime.InteropServices;

namespace melmelor
{
    public class NativeLoggerInterface
    {
        private LoggerInterface loggerInterface;

        /// <summary>
        /// Held in fields so each delegate stays reachable as long as this object is, since a
        /// delegate handed to native code must not be collected while it can still be called.
        /// </summary>
        public MelmeLor.DebugLogMessageHandlerDel delDebugLogMessage;
        public MelmeLor.InfoLogMessageHandlerDel delInfoLogMessage;
        public MelmeLor.ErrorLogMessageHandlerDel delErrorLogMessage;

        public NativeLoggerInterface(LoggerInterface loggerInterface)
        {
            this.loggerInterface = loggerInterface;

            delDebugLogMessage = onNativeDebugLogMessageCalled;
            delInfoLogMessage = onNativeInfoLogMessageCalled;
            delErrorLogMessage = onNativeErrorLogMessageCalled;
        }

        public void onNativeDebugLogMessageCalled(IntPtr tag, IntPtr msg)
        {
            // PtrToStringAnsi copies a null-terminated ANSI string, and a zero pointer yields
            // null, which is passed on as is.
            String tagMsg = Marshal.PtrToStringAnsi(tag);
            String debugMsg = Marshal.PtrToStringAnsi(msg);
            loggerInterface.d(tagMsg, debugMsg);
        }

        public void onNativeInfoLogMessageCalled(IntPtr tag, IntPtr msg)
        {
            String tagMsg = Marshal.PtrToStringAnsi(tag);
            String infoMsg = Marshal.PtrToStringAnsi(msg);
            loggerInterface.i(tagMsg, infoMsg);
        }

        public void onNativeErrorLogMessageCalled(IntPtr tag, IntPtr msg)
        {
            String tagMsg = Marshal.PtrToStringAnsi(tag);
            String errorMsg = Marshal.PtrToStringAnsi(msg);
            loggerInterface.e(tagMsg, errorMsg);
        }
    }
}
