/*
 * Adapts a System.IO.Ports.SerialPort to TeliumStreamBase for serially attached terminals. Reads
 * and writes go straight to the port after a disposed check. The removal hooks are empty, so this
 * class never raises DeviceRemoved itself. Disposing disposes the port once and nulls the field,
 * and CheckDisposed tests that null afterwards.
 */
using System;
using System.IO.Ports;

namespace RbaLib
{
    internal class TeliumSerialStream : TeliumStreamBase
    {
        SerialPort port;

        protected override void HookRemovedEvent()
        {
        }

        protected override void UnhookRemovedEvent()
        {
        }

        public TeliumSerialStream(SerialPort port)
        {
            this.port = port;
        }


        public override string DevicePath
        {
            get { CheckDisposed(); return port.PortName; }
        }

        public override MsrLib.MsrDeviceTransport Transport
        {
            get { return MsrLib.MsrDeviceTransport.Unspecified; }
        }


        public SerialPort UnderlyingDevice
        {
            get { return port; }
        }

        public override int PreferredReceiveBufferLength
        {
            // Small fixed receive length used for the serial link.
            get { return 32; }
        }

        #region IDisposable Members

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                if (port != null)
                {
                    try
                    {
                        // Exceptions from disposing the port are swallowed, so disposal always
                        // completes and the field is still cleared.
                        port.Dispose();
                    }
                    catch { }
                    port = null;
                }
            }
        }

        private void CheckDisposed()
        {
            if (port == null)
            {
                throw new ObjectDisposedException("TeliumSerialStream");
            }
        }
        #endregion

        public override void Flush()
        {
            // Flush here throws away bytes already received but not read; it does not push out
            // pending writes.
            port.DiscardInBuffer();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckDisposed();
            // SerialPort.Read blocks until at least one byte arrives or the port's ReadTimeout
            // elapses, and it may return fewer than count bytes.
            return port.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckDisposed();
            port.Write(buffer, offset, count);
        }
    }
}
