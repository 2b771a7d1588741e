/*
 * Callbacks for connection, disconnection and errors carrying a message.
 */
namespace melmelor
{
    public interface DeviceStatusHandler
    { 
        void onConnected();
        void onDisconnected();
        void onError(string errorMessage);
    }
}
