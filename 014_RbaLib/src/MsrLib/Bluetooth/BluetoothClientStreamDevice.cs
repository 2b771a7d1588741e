using InTheHand.Net.Sockets;

namespace MsrLib.Bluetooth
{
    /// <summary>
    /// A terminal connected over Bluetooth RFCOMM (BluetoothGenericDeviceEnumerator): the client's
    /// socket as a stream device.
    /// </summary>
    internal sealed class BluetoothClientStreamDevice : SocketDevice
    {
        private readonly BluetoothClient _client;

        public BluetoothClientStreamDevice(BluetoothClient client)
            : base(client.Client, "bt://" + client.Client.RemoteEndPoint)
        {
            _client = client;
        }

        public override MsrDeviceTransport Transport { get { return MsrDeviceTransport.BT; } }
    }
}
