namespace MsrLib
{
    /// <summary>
    /// wParam of a Win32 WM_DEVICECHANGE message (dbt.h).
    /// </summary>
    public enum DeviceEventType : int
    {
        QueryChangeConfig = 0x0017,
        DeviceArrival = 0x8000,
        DeviceQueryRemove = 0x8001,
        DeviceRemoveComplete = 0x8004,
    }
}
