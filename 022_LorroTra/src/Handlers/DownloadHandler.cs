using MsrLib.Logging;
using melmelor;
using System;

namespace LorroTra.Handlers
{
    /// <summary>
    /// Handler for receiving data from downloads.
    /// </summary>
    public class DownloadHandler : BaseHandler, IDownloadCallback
    {
        private RoamMsrLibDevice _device;

        /// <summary>
        /// Constructor for Download Handler.
        /// </summary>
        /// <param name="device">MSR Device pointer that will handle the downloaded data.</param>
        internal DownloadHandler(RoamMsrLibDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Call back on download progress.
        /// </summary>
        /// <param name="current">Downloaded amount so far.</param>
        /// <param name="total">Total amount to download.</param>
        public void onDownloadProgress(int current, int total)
        {
            _device.Log(MsrLogLevel.Debug, $"Current progress: {current}/{total}");
        }

        /// <summary>
        /// Call back on download error.
        /// </summary>
        /// <param name="err">Error code.</param>
        public void onDownloadError(int err)
        {
            _device.Log(MsrLogLevel.Error, "Download Error - Error code: " + Convert.ToString(err));
        }

        /// <summary>
        /// Call back on download complete.
        /// </summary>
        public void onDownloadComplete()
        {
            _device.Log(MsrLogLevel.Debug, "Download Complete");
            // Only completion releases the wait; download errors are just logged, so a failed
            // download leaves the waiter to time out.
            _responseSignal.Set();
        }
    }
}
