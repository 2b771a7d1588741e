namespace melmelor
{
    /// <summary>
    /// Implemented by the application to receive reader discovery events.
    /// </summary>
    public interface SearchListener
    {
        /*
         *  Callback method invoked by the SDK when a specific type of reader gets detected.
         *    @param devObj Represents the discovered reader.
         */
        void onDeviceDiscovered(Device devObj);

        /*
         *  Callback method invoked by the SDK when the searching of a reader stops.
         *    This method does not indicate a timeout.
         */
        void onDiscoveryComplete();
    }
}
