namespace PellaRen.RemoteUpdateCore.Commands
{
    /// <summary>
    /// Command types as numbered in Command.TypeId (commandType).
    /// </summary>
    public enum CommandType
    {
        Unknown = 0,
        GetMiddlewareLogFiles = 1,
        UpdateRus = 2,
        UpdatePal = 3,
        UpdateMW = 4,
        UpdateConfig = 5,
        GetDeviceConfig = 6
    }
}
