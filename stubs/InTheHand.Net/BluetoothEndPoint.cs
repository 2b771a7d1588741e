// Stands in for 32feet.NET (InTheHand.Net): a Bluetooth RFCOMM service on a device.
using System;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net
{
    public sealed class BluetoothEndPoint : EndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service, int port)
        {
            Address = address;
            Service = service;
            Port = port;
        }

        public BluetoothAddress Address { get; private set; }

        public Guid Service { get; private set; }

        /// <summary>
        /// The RFCOMM channel; 0 means look the service up.
        /// </summary>
        public int Port { get; private set; }

        public override AddressFamily AddressFamily { get { return (AddressFamily)32; } }

        public override string ToString()
        {
            return Address.ToString("C") + ":" + (Port != 0 ? Port.ToString() : Service.ToString());
        }
    }
}
