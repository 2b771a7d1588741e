using System;

using MsrLib;

namespace RbaLib {
    /// <summary>
    ///  <see cref="TeliumStreamBase"/> wrapper around an <see cref="IGenericStreamDevice"/>.
    /// </summary>
    internal class TeliumGenericStream : TeliumStreamBase {
        private IGenericStreamDevice dev;
        private readonly MsrDeviceTransport _transport;
        private readonly string _devicePath;


        protected override void HookRemovedEvent ()
        {
            this.dev.Disconnected += OnDeviceRemoved;
        }

        protected override void UnhookRemovedEvent ()
        {
            this.dev.Disconnected -= OnDeviceRemoved;
        }

        /// <summary>
        ///  Initializes a new instance of the <see cref="TeliumGenericStream"/> class that will
        ///  wrap reads and writes to an underlying <see cref="IGenericStreamDevice"/>.
        /// </summary>
        /// <param name="gsd">Underlying device.</param>
        /// <param name="devicePath">Device path to report.</param>
        /// <param name="transport">Device type to report.</param>
        public TeliumGenericStream (IGenericStreamDevice gsd, string devicePath, MsrDeviceTransport transport)
        {
            if (gsd == null)
                throw new ArgumentNullException ("gsd");

            if (devicePath == null)
                throw new ArgumentNullException ("devicePath");

            this._devicePath = devicePath;
            this.dev = gsd;
            this._transport = transport;
        }

        /// <summary>
        ///  Initializes a new instance of the <see cref="TeliumGenericStream"/> class that will
        ///  wrap reads and writes to an underlying <see cref="IGenericStreamDevice"/>.
        /// </summary>
        /// <remarks>
        ///  Calls <see cref="TeliumGenericStream(IGenericStreamDevice, string, MsrDeviceTransport)"/>
        ///  with the value of <see cref="IGenericStreamDevice.Transport"/>.
        /// </remarks>
        /// <param name="gsd">Underlying device.</param>
        /// <param name="devicePath">Device path to report.</param>
        public TeliumGenericStream (IGenericStreamDevice gsd, string devicePath)
            : this (gsd, devicePath, gsd.Transport)
        {
        }

        /// <summary>
        ///  Initializes a new instance of the <see cref="TeliumGenericStream"/> class that will
        ///  wrap reads and writes to an underlying <see cref="IGenericStreamDevice"/>.
        /// </summary>
        /// <remarks>
        ///  Calls <see cref="TeliumGenericStream(IGenericStreamDevice, string, MsrDeviceTransport)"/>
        ///  with the path from <see cref="IGenericStreamDevice.DevicePath"/> and the value of
        ///  <see cref="IGenericStreamDevice.Transport"/>.
        /// </remarks>
        /// <param name="gsd">Underlying device.</param>
        public TeliumGenericStream (IGenericStreamDevice gsd)
            : this (gsd, gsd.DevicePath, gsd.Transport)
        {
        }

        /// <summary>
        ///  The device path to report.
        /// </summary>
        public override string DevicePath {
            get { return this._devicePath; }
        }

        /// <summary>
        ///  The device type to report.
        /// </summary>
        public override MsrDeviceTransport Transport {
            get { return this._transport; }
        }

        /// <summary>
        ///  The underlying device to receive reads/writes.
        /// </summary>
        public IGenericStreamDevice UnderlyingDevice {
            get { return this.dev; }
        }

        /// <summary>
        ///  Returns the value of <see cref="IGenericStreamDevice.PreferredReceiveBufferLength"/>.
        /// </summary>
        public override int PreferredReceiveBufferLength {
            get { return this.dev.PreferredReceiveBufferLength; }
        }

        /// <summary>
        /// Close the underlying <see cref="UnderlyingDevice"/> if
        /// <paramref name="disposing"/> is set.
        /// </summary>
        /// <param name="disposing"><c>true</c> to close the underlying device.</param>
        protected override void Dispose (bool disposing)
        {
            if (disposing) {
                this.dev.Dispose ();
            }
        }

        /// <summary>Not implemented.</summary>
        public override void Flush ()
        {
        }

        public override int Read (byte[] buffer, int offset, int count)
        {
            try {
                // Will return 0 at EOF.
                var ret = this.dev.Read (buffer, offset, count);
                // A zero or negative count is treated as disconnection and raises the removed
                // event before returning.
                if (ret <= 0) {
                    this.OnDeviceRemoved (EventArgs.Empty);
                }
                return ret;
            }
            catch {
                // Any read failure also counts as removal; the exception still goes to the caller.
                this.OnDeviceRemoved (EventArgs.Empty);
                throw;
            }
        }

        public override void Write (byte[] buffer, int offset, int count)
        {
            try
            {
                this.dev.Write (buffer, offset, count);
            }
            catch
            {
                throw;
            }
        }
    }
}
