namespace WelsaLor.Utilities
{
    /// <summary>
    /// One listening or connected port of a netstat row: the owning process, and the protocol
    /// ("TCPv4", "UDPv6", ...) and port number.
    /// </summary>
    public class NetstatPort
    {
        public NetstatPort(string processName, int processId, string protocol, int portNumber)
        {
            ProcessName = processName;
            ProcessId = processId;
            Protocol = protocol;
            PortNumber = portNumber;
        }

        public string ProcessName { get; private set; }
        public int ProcessId { get; private set; }
        public string Protocol { get; private set; }
        public int PortNumber { get; private set; }
    }
}
