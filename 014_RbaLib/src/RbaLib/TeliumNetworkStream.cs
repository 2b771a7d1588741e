/*
 * Adapts a SocketDevice to the TeliumStreamBase contract for TCP-attached terminals. Reads and
 * writes pass straight to the socket. The base class's DeviceRemoved event is raised when the
 * socket reports Disconnected, and also when a read returns zero or fewer bytes or throws.
 * Subscribing to Disconnected waits until someone first subscribes to DeviceRemoved, through the
 * Hook/Unhook overrides.
 */
using System;
using System.Net.Sockets;

using MsrLib;

namespace RbaLib
{
    // Wraps a SocketDevice as a TeliumStream

    internal class TeliumNetworkStream : TeliumStreamBase
    {
        private SocketDevice dev;

        protected override void HookRemovedEvent()
        {
            // The base class's (object, EventArgs) overload of OnDeviceRemoved has the
            // event-handler shape, so the socket's event forwards into the base class's handler
            // list.
            dev.Disconnected += OnDeviceRemoved;
        }

        protected override void UnhookRemovedEvent()
        {
            dev.Disconnected -= OnDeviceRemoved;
        }
        
        public TeliumNetworkStream(SocketDevice dev)
        {
            this.dev = dev;
        }

        public override string DevicePath
        {
            get { return dev.DevicePath; }
        }

        public override MsrDeviceTransport Transport
        {
            get { return MsrDeviceTransport.TCP; }
        }

        public SocketDevice UnderlyingDevice
        {
            get { return dev; }
        }

        public override int PreferredReceiveBufferLength
        {
            // Fixed receive length offered to callers, independent of the socket itself.
            get { return 576; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                dev.Dispose();
            }
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                int n = dev.Read(buffer, offset, count);
                // A read of zero or fewer bytes is treated as the connection ending, so removal
                // listeners are told before the count is returned.
                if (n <= 0)
                {
                    OnDeviceRemoved(EventArgs.Empty);
                }
                return n;

            }
            catch (Exception)
            {
                // Any exception from the socket is reported as removal first, then rethrown
                // unchanged.
                OnDeviceRemoved(EventArgs.Empty);
                throw;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                dev.Write(buffer, offset, count);
            }
            catch 
            {
                throw;
            }
        }
    }
}
