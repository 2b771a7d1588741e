/*
 * Presents a HID device as a byte stream. Each HID report carries a one-byte value at offset 1
 * giving its payload length, with the payload starting at offset 2. Writes split the caller's
 * bytes into output reports marked with 2 in byte 0. Reads copy one input report's payload into
 * the caller's buffer. Any payload bytes that do not fit are kept in _overflow, and the next Read
 * or BeginRead serves them first without touching the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MsrLib;
using MsrLib.IoKit;

namespace RbaLib {
    /// <summary>
    ///  Presents a <see cref="UsbReportDevice"/> or <see cref="IHidDevice"/> as a stream to RBA.
    /// </summary>
    internal class TeliumHidStream : TeliumStreamBase {
        private IHidDevice dev;
        /// <summary>
        /// Allocated once at the device's input report size and reused for every device read. Only
        /// one device read can be in flight at a time, or a second read would overwrite it.
        /// </summary>
        private byte[] inputReport;

        #region Stream implementation

        protected override void HookRemovedEvent ()
        {
            this.dev.DeviceRemoved += OnDeviceRemoved;
        }

        protected override void UnhookRemovedEvent ()
        {
            this.dev.DeviceRemoved -= OnDeviceRemoved;
        }

        public override string DevicePath {
            get { return this.dev.DevicePath; }
        }

        public override MsrDeviceTransport Transport {
            get { return MsrDeviceTransport.USB; }
        }

        public override int PreferredReceiveBufferLength {
            get
            {
                return this.dev.InputReportByteLength;
            }
        }

        /// <summary>
        ///  The underlying <see cref="IHidDevice"/>.
        /// </summary>
        public IHidDevice UnderlyingDevice {
            get { return this.dev; }
        }

        #endregion

        /// <summary>
        /// Wraps the device's own async result and remembers the caller's buffer segment, so
        /// EndRead knows where to copy the payload.
        /// </summary>
        private class ReadAsyncResult : IAsyncResult {
            public readonly IAsyncResult Parent;
            public readonly ArraySegment<byte> RealBuffer;

            public ReadAsyncResult (IAsyncResult parent, ArraySegment<byte> realBuffer)
            {
                this.Parent = parent;
                this.RealBuffer = realBuffer;
            }

            public object AsyncState {
                get { return this.Parent.AsyncState; }
            }

            public System.Threading.WaitHandle AsyncWaitHandle {
                get { return this.Parent.AsyncWaitHandle; }
            }

            public bool CompletedSynchronously {
                get { return this.Parent.CompletedSynchronously; }
            }

            public bool IsCompleted {
                get { return this.Parent.IsCompleted; }
            }
        }

        /// <summary>
        /// Result for a read served entirely from _overflow: it is already complete, synchronously,
        /// when returned.
        /// </summary>
        private class ReadInternalAsyncResult : IAsyncResult, IDisposable {
            public readonly ArraySegment<byte> RealBuffer;
            private readonly object _asyncState;
            private System.Threading.WaitHandle _asyncWaitHandle;

            public void Dispose ()
            {
                if (this._asyncWaitHandle != null) {
                    this._asyncWaitHandle.Close ();
                }
            }

            public ReadInternalAsyncResult (object asyncState, ArraySegment<byte> realBuffer)
            {
                this._asyncState = asyncState;
                this.RealBuffer = realBuffer;
            }

            #region IAsyncResult implementation
            public object AsyncState {
                get { return this._asyncState; }
            }
            System.Threading.WaitHandle IAsyncResult.AsyncWaitHandle
            {
                get
                {
                    if (this._asyncWaitHandle != null) {
                        return this._asyncWaitHandle;
                    }

                    // The wait handle is created lazily in the signalled state because the
                    // operation has already finished. EndRead closes it through Dispose.
                    lock (this) {
                        this._asyncWaitHandle = new System.Threading.ManualResetEvent (true);
                        return this._asyncWaitHandle;
                    }
                }
            }
            public bool CompletedSynchronously {
                get { return true; }
            }
            public bool IsCompleted {
                get { return true; }
            }
            #endregion
        }

        /// <summary>
        /// Holds payload bytes left over from an input report larger than the caller's buffer. They
        /// are returned in order before any new report is read.
        /// </summary>
        private List<byte> _overflow = new List<byte> ();

        public TeliumHidStream (IHidDevice dev)
        {
            this.dev = dev;
        }

        protected override void Dispose (bool disposing)
        {
            // After this, dev is null, so later Read, BeginRead and Write calls throw
            // ObjectDisposedException.
            base.Dispose (disposing);
            if (disposing && this.dev != null) {
                this.dev.Dispose ();
                this.dev = null;
            }
        }

        // DO NOT call before calling EndRead!
        public override void Flush()
        {
            this._overflow.Clear ();
        }

        public override IAsyncResult BeginRead (byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            if (this.dev == null)
                throw new ObjectDisposedException ("TeliumHidStream");

            if (this._overflow.Count > 0) {
                // Serves at most the buffered byte count. With 30 bytes buffered and count 20, it
                // copies 20 and leaves 10. The callback runs before BeginRead returns.
                if (count > this._overflow.Count) {
                    count = this._overflow.Count;
                }
                this._overflow.CopyTo (0, buffer, offset, count);
                this._overflow.RemoveRange (0, count);
                var result = new ReadInternalAsyncResult (state, new ArraySegment<byte>(buffer, offset, count));
                if (callback != null) {
                    callback (result);
                }
                return result;
            }

            if (inputReport == null) {
                inputReport = new byte[this.dev.InputReportByteLength];
            }

            return new ReadAsyncResult (
                this.dev.BeginReadInputReport (this.inputReport, 0, this.inputReport.Length, callback, state),
                new ArraySegment<byte>(buffer, offset, count));
        }

        public override int EndRead (IAsyncResult asyncResult)
        {
            var internalResult = asyncResult as ReadInternalAsyncResult;
            if (internalResult != null) {
                internalResult.Dispose ();
                return internalResult.RealBuffer.Count;
            }

            var arr = (ReadAsyncResult)asyncResult;
            // A zero or negative device result is passed straight through as EOF or failure,
            // without copying.
            var eofOrLen = this.dev.EndReadInputReport (arr.Parent);
            if (eofOrLen <= 0) {
                return eofOrLen;
            }

            var dataLen = this.inputReport [1];
            var bufferLen = arr.RealBuffer.Count;
            // Example: a report with length byte 50 and a 20-byte caller segment copies 20 bytes
            // and queues 30 in _overflow, returning 20. A length of 18 copies all 18 and returns
            // 18.
            if (dataLen <= bufferLen) {
                Array.Copy (this.inputReport, 2, arr.RealBuffer.Array, arr.RealBuffer.Offset, dataLen);
                return dataLen;
            }

            Array.Copy (this.inputReport, 2, arr.RealBuffer.Array, arr.RealBuffer.Offset, bufferLen);

            var extraLen = dataLen - bufferLen;
            var buf = new byte[extraLen];
            Array.Copy (this.inputReport, 2 + bufferLen, buf, 0, extraLen);
            this._overflow.AddRange (buf);

            return bufferLen;
        }

        public override int Read (byte[] buffer, int offset, int count)
        {
            if (this.dev == null)
                throw new ObjectDisposedException ("TeliumHidStream");
            if (this._overflow.Count > 0) {
                if (count > this._overflow.Count) {
                    count = this._overflow.Count;
                }
                this._overflow.CopyTo (0, buffer, offset, count);
                this._overflow.RemoveRange (0, count);
                return count;
            }

            // With no buffered bytes, a synchronous read blocks in EndRead until one report
            // arrives.
            var iar = BeginRead (buffer, offset, count, null, null);
            return EndRead (iar);
        }

        private static IEnumerable<byte[]> SplitToReports(byte[] data, int offset, int count, int outputReportByteLength)
        {
            if (count <= 0)
                throw new ArgumentException ("Count must be greater than zero!", "count");

            var reportbuf = new byte[outputReportByteLength];
            // Two bytes of each report go to the marker and the length. Example: a 64-byte report
            // carries 62 payload bytes, so count 100 yields a 62-byte report and then a 38-byte
            // one.
            var usefulDataLength = outputReportByteLength - 2;
            while (count > 0) {
                reportbuf [0] = 2;
                if (usefulDataLength > count) {
                    usefulDataLength = count;
                }
                reportbuf[1] = (byte)usefulDataLength;
                Array.Copy (data, offset, reportbuf, 2, usefulDataLength);
                // The same array is reused for every report. This works because Write sends each
                // report before the iterator continues.
                yield return reportbuf;
                offset += usefulDataLength;
                count -= usefulDataLength;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (this.dev == null)
                throw new ObjectDisposedException ("TeliumHidStream");

            foreach (var reports in SplitToReports (buffer, offset, count, this.dev.OutputReportByteLength)) {
                // Each write sends the full output report length, whatever length byte the report
                // carries.
                this.dev.WriteOutputReport (reports, 0, reports.Length);
            }
        }
    }
}
