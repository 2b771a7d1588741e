namespace PellaRen.AssetManagement.Client
{
    /// <summary>
    /// Ecosystem event types, sent as eventTypeId. 1 to 4 match the EventType table of the queue
    /// database.
    /// </summary>
    public enum EcosystemEvent
    {
        ServiceStart = 1,
        ServiceStop = 2,
        DeviceAttach = 3,
        DeviceDetach = 4,
        RemoteUpdateServiceStarted = 5,
        RemoteUpdateServiceStopped = 6,
        ApplicationStarted = 7,
        ApplicationStopped = 8,
        DeviceConnectSucceeded = 9,
        DeviceDisconnectSucceeded = 10,
        FCCAppActivated = 11,
        FCCAppDeactivated = 12,
        PackageDeliverySucceeded = 13
    }
}
