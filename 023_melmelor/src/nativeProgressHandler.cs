using System;
using System.Runtime.InteropServices;

namespace melmelor
{
   /// <summary>
   /// The<code>nativeProgressHandler</code> instance will get responses from native implementation
   /// as a result of <code>enablePairing</code> of <code>DeviceManager</code> class.
   /// The application can show the appropriate messages through the instance of implementing
   /// <code>ProgressHandler</code>.
   /// </summary>

   public class nativeProgressHandler
    {
        /// <summary>
        /// Receives pairing progress forwarded from native code.
        /// </summary>
        private ProgressHandler progressHandler;

        /// <summary>
        /// Held in a field so the delegate stays alive while native code holds it.
        /// </summary>
        public DeviceManager.onProgressHandlerDel delProgress;

        public nativeProgressHandler(ProgressHandler progressHandler)
        {
            this.progressHandler = progressHandler;

            delProgress = onNativeProgress;
        }

        /// <summary>
        /// The additional message is an ANSI C string owned by native code; a null pointer gives a
        /// null string.
        /// </summary>
        public void onNativeProgress(ProgressMessage msg, IntPtr additonalMsg)
        {
            String addmsg = Marshal.PtrToStringAnsi(additonalMsg);
            progressHandler.onProgress(msg, addmsg);
        }

        public ProgressHandler getProgressHandlerObject()
        {
            return progressHandler;
        }
    }

}
