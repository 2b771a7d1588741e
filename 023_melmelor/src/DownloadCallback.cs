/*
 * Adapts a caller's IDownloadCallback to DeviceManager's delegate types. The constructor wraps
 * this object's three handlers in delegates, and each handler passes its event on to the wrapped
 * callback. On completion it can also tell every registered native status handler that the device
 * disconnected.
 */
using System.Linq;

namespace melmelor
{
    public class DownloadCallback : IDownloadCallback
    {
        private IDownloadCallback downloadCallback;

        public DeviceManager.onDownloadProgressCallbackDel onDownloadProgressCallbackDel;
        public DeviceManager.onDownloadErrorCallbackDel onDownloadErrorCallbackDel;
        public DeviceManager.onDownloadCompleteCallbackDel onDownloadCompleteCallbackDel;
        bool disonnectedOnFinished = true;

        /// <summary>
        /// A null callback leaves the field null, so the first event that a handler forwards then
        /// throws NullReferenceException.
        /// </summary>
        public DownloadCallback(IDownloadCallback callback, bool disonnectedOnFinished = true)
        {
            if (callback != null)
            downloadCallback = callback;

            onDownloadProgressCallbackDel = new DeviceManager.onDownloadProgressCallbackDel(onDownloadProgress);
            onDownloadErrorCallbackDel = new DeviceManager.onDownloadErrorCallbackDel(onDownloadError);
            onDownloadCompleteCallbackDel = new DeviceManager.onDownloadCompleteCallbackDel(onDownloadComplete);
            this.disonnectedOnFinished = disonnectedOnFinished;
        }

        public void onDownloadProgress(int current, int total)
        {
            this.downloadCallback.onDownloadProgress(current, total);
        }

        public void onDownloadError(int err)
        {

            this.downloadCallback.onDownloadError(err);
            
       
        }

        public void onDownloadComplete()
        {

            // The client hears of completion before any disconnect notice goes out.
            this.downloadCallback.onDownloadComplete();

            if (disonnectedOnFinished)
            {
                // ToList copies the handler list first, so a handler that unregisters itself
                // during the loop does not break the enumeration.
                foreach (var i in DeviceManager.getNativeDevicestatusHandlerList().ToList())
                {
                    i.onNativeDisconnected();
                }
            }
        }



    }
}
