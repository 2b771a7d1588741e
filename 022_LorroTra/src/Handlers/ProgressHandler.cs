using MsrLib.Logging;
using melmelor;

namespace LorroTra.Handlers
{
    /// <summary>
    /// Handler for receiving internal MSR library progress callbacks.
    /// </summary>
    public class ProgressHandler : melmelor.ProgressHandler
    {
        private readonly RoamMsrLibDevice _device;

        /// <summary>
        /// Constructor for the MSR library progress handler.
        /// </summary>
        /// <param name="device">The device that logs the progress messages.</param>
        internal ProgressHandler(RoamMsrLibDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Logs only; it releases no wait, since this class has no signal.
        /// </summary>
        public void onProgress(ProgressMessage message, string additionalMessage)
        {
            _device.Log(MsrLogLevel.Debug, message + " :: " + additionalMessage);
        }
    }
}
