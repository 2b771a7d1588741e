/*
 * Exposes a USB CDC terminal, opened through LibUsbDotNet, as a TeliumStreamBase. For an
 * IUsbDevice, the constructor selects configuration 1 and claims interface 1. It then opens a
 * reader and a writer on the endpoints found from Ep01 and Ep02, and the reader's maximum packet
 * size becomes the preferred receive length. Read blocks until data arrives and reports removal
 * when none comes back. Write throws on any USB error or short write. Disposal sets a flag first,
 * so a read cut off by closing the device returns zero instead of throwing.
 */
using System;

using LibUsbDotNet;
using LibUsbDotNet.Main;

using MsrLib;

namespace RbaLib
{
    internal class TeliumWin32CdcStream : TeliumStreamBase
    {
        UsbDevice usbdev;

        private UsbEndpointReader reader;
        private UsbEndpointWriter writer;

        private bool _disposed;
        private int _readBufferSize;

        public TeliumWin32CdcStream(UsbDevice usbdev)
        {
            this.usbdev = usbdev;

            // Only whole-device handles get a configuration set and an interface claimed before
            // their endpoints are opened.
            IUsbDevice wholeUsbDevice = usbdev as IUsbDevice;
            if (wholeUsbDevice != null)
            {
                wholeUsbDevice.SetConfiguration(1);
                wholeUsbDevice.ClaimInterface(1);
            }

            // The endpoints actually opened are the ones in the returned pair.
            LibUsbStreamDevice.StreamEndpointPair ep = LibUsbStreamDevice.FindStreamEndpoints(
                usbdev,
                ReadEndpointID.Ep01, // for COM command channel
                WriteEndpointID.Ep02 // for COM command channel
            );
            this.reader = usbdev.OpenEndpointReader(ep.ReadEndpoint);
            // Preferred read length equals one packet of the read endpoint.
            _readBufferSize = reader.EndpointInfo.Descriptor.MaxPacketSize;
            this.writer = usbdev.OpenEndpointWriter(ep.WriteEndpoint);
        }


        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                // The flag is set before closing, so smart_Read can tell an
                // ObjectDisposedException caused by this disposal from one caused elsewhere.
                _disposed = true;
                IUsbDevice wholeUsbDevice = usbdev as IUsbDevice;
                if (wholeUsbDevice != null)
                {
                    // Whole-device handles are reset before the device is closed.
                    wholeUsbDevice.ResetDevice();
                }

                usbdev.Close();
            }
        }

        #region TeliumStreamBase members

        protected override void HookRemovedEvent()
        {
        }

        protected override void UnhookRemovedEvent()
        {
        }

        #endregion

        public override int PreferredReceiveBufferLength
        {
            get { return _readBufferSize; }
        }

        public override string DevicePath
        {
            get
            {
                if (usbdev.UsbRegistryInfo != null)
                {
                    return usbdev.UsbRegistryInfo.SymbolicName;
                }
                return usbdev.DevicePath;
            }
        }

        public override MsrLib.MsrDeviceTransport Transport
        {
            get { return MsrLib.MsrDeviceTransport.USB; }
        }

        public override void Flush()
        {
            reader.Flush();
            writer.Flush();
        }

        private ErrorCode smart_Read(byte[] buffer, int offset, int count, out int readCount)
        {
            ErrorCode ec;
            try
            {
                do
                {
                    // Timeout -1 waits without limit, and a successful zero-byte read is retried.
                    // The loop therefore returns only with data, with an error, or after disposal.
                    ec = this.reader.Read(buffer, offset, count, -1, out readCount); // wait indefinitely for a read
                }
                while (ec == ErrorCode.None && readCount == 0);
            }
            catch (ObjectDisposedException)
            {
                // A read cut off by Dispose is reported as a clean zero-byte read; any other
                // ObjectDisposedException propagates.
                if (_disposed)
                {
                    readCount = 0;
                    return ErrorCode.None;
                }
                throw;
            }
            return ec;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // smart number of bytes read has to be dealt with outside of this method for
            // clients that use the stream internals - the sredfilter in this case.
            int n;

            ErrorCode ec = smart_Read(buffer, offset, count, out n);
            
            if (n > 0)
            {
                return n;
            }
            else
            {
                // No data means either disposal or a USB error, and both are reported as removal.
                // The result is 0 after disposal and -1 after an error, so callers must treat any
                // value below 1 as the end of the stream.
                OnDeviceRemoved(EventArgs.Empty);

                if (ec == ErrorCode.None)
                    return n;

                return -1;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            int n;

            ErrorCode ec;
            // Locking on the writer serializes concurrent writes, so data from two callers does
            // not interleave.
            lock (writer)
            {
                ec = writer.Write(buffer, offset, count, -1, out n);
            }
            if (ec != ErrorCode.None)
            {
                // Any error code, or writing fewer bytes than asked, surfaces as an exception
                // rather than a partial count.
                throw new Exception("USB Error: " + ec.ToString());
            }
            else if (n != count)
            {
                throw new Exception(string.Format("USB Error: Tried to write {0}, wrote {1} instead", count, n));
            }
        }
    }
}
