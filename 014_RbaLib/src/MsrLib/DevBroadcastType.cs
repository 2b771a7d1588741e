namespace MsrLib
{
    /// <summary>
    /// dbch_devicetype of a Win32 DEV_BROADCAST_HDR (dbt.h).
    /// </summary>
    public enum DevBroadcastType : int
    {
        Port = 0x00000003,
        DeviceInterface = 0x00000005,
        UserDefined = 0x0000FFFF,
    }
}
