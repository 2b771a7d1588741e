namespace melmelor
{
    /// <summary>
    /// Implemented by the application to receive progress callbacks.
    /// </summary>
    public interface ProgressHandler
    {
        /*
         *  Callback method invoked by the SDK to report the progress of a command.
         *    @param message The progress message reported by the device.
         *    @param additionalMessage Additional information for the progress message.
         */
        void onProgress(ProgressMessage message, string additionalMessage);
    }
}
