/*
 * Reports download progress as current of total, an int error, and completion.
 */
namespace melmelor
{
    public interface IDownloadCallback
    {
        void onDownloadProgress(int current, int total);
        void onDownloadError(int err);
        void onDownloadComplete();
    }
}
