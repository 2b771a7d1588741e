namespace MsrLib
{
    public enum DeviceChangeAction : int
    {
        Attach = 1,
        Detach = 2,
    }
}
