using System;
using System.ComponentModel;

namespace MsrLib.Rba
{
    /// <summary>
    /// Represents the arguments of the <see cref="TetraDevice.BytesWritten"/> event.
    /// </summary>
    [Serializable]
    public class RbaFileWriteStatusEventArgs : CancelEventArgs
    {
        private int _bytesWritten;
        private int _bytesTotal;

        /// <summary>
        /// Gets the total number of bytes written to a file being written to a device.
        /// </summary>
        public int BytesWritten
        {
            get { return _bytesWritten; }
            protected internal set { _bytesWritten = value; }
        }

        /// <summary>
        /// Gets the total number of bytes to be written to a file on a device.
        /// </summary>
        public int BytesTotal
        {
            get { return _bytesTotal; }
            protected internal set { _bytesTotal = value; }
        }

        /// <summary>
        /// Initializes a new instance of <see cref="RbaFileWriteStatusEventArgs"/>.
        /// </summary>
        public RbaFileWriteStatusEventArgs(int bytesWritten, int bytesTotal)
        {
            _bytesWritten = bytesWritten;
            _bytesTotal = bytesTotal;
        }
    }
}
