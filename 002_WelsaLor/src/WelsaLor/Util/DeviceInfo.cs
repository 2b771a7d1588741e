namespace WelsaLor.Util
{
    /// <summary>
    /// One configured lane device as the agent reports it: how it is attached and whether a
    /// device is connected on its lane now.
    /// </summary>
    public class DeviceInfo
    {
        public int LaneId { get; set; }
        public string Enumerator { get; set; }
        public string DeviceType { get; set; }
        public string SerialNumber { get; set; }
        public string IPAddress { get; set; }
        public int Port { get; set; }
        public string MacAddress { get; set; }
        public string WorkstationId { get; set; }
        public bool Connected { get; set; }

        public DeviceInfo()
        {
        }

        public DeviceInfo(int laneId, string enumerator, string deviceType, string serialNumber, string ipAddress, int port, string macAddress, string workstationId)
        {
            LaneId = laneId;
            Enumerator = enumerator;
            DeviceType = deviceType;
            SerialNumber = serialNumber;
            IPAddress = ipAddress;
            Port = port;
            MacAddress = macAddress;
            WorkstationId = workstationId;
        }
    }
}
