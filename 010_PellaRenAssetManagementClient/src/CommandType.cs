namespace PellaRen.AssetManagement.Client
{
    /// <summary>
    /// Device command types handled through ProcessDeviceConfigurationCommand (Command.TypeId).
    /// </summary>
    public enum CommandType
    {
        DeviceConfigUpdate = 1,
        DeviceScreenshot = 2,
        DeviceSettingsReport = 3
    }
}
