using System;
using System.ServiceModel;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;

namespace WelsaLor
{
    /// <summary>
    /// Receives the progress of a file written to an RBA device and passes it to the connected UI,
    /// in the same way the lane passes its other UI updates: no UI connected drops the update, a
    /// closed channel is only logged.
    /// </summary>
    internal class FileWriteProgress : IRbaFileWriteEvents
    {
        private readonly IMsrLogger _logger;

        public FileWriteProgress(IMsrLogger logger)
        {
            _logger = logger;
        }

        public void FileWriteStatus(object sender, RbaFileWriteStatusEventArgs e)
        {
            _logger?.LogMessage(MsrLogLevel.Debug, "File write progress: {0} of {1} bytes", e.BytesWritten, e.BytesTotal);
            ISusannaCallBacks CallBack = SusannaAgent.getDispatcher();
            if (CallBack != null)
            {
                try
                {
                    CallBack.DisplayFileWriteProgress(e.BytesTotal, e.BytesWritten);
                }
                catch (ObjectDisposedException)
                {
                    _logger?.LogMessage(MsrLogLevel.Error, "Dispatcher was disposed!");
                }
                catch (CommunicationObjectAbortedException cex)
                {
                    _logger?.LogMessage(MsrLogLevel.Error, "3102" + cex.Message);
                }
            }
        }
    }
}
