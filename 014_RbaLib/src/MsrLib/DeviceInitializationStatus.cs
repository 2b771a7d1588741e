namespace MsrLib
{
    public enum DeviceInitializationStatus : int
    {
        NotInitialized = 0,
        FullyInitialized = 1,
    }
}
