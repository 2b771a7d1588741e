using System;
using System.IO;

namespace WelsaLor.SynolixConn
{
    /// <summary>Reads a fixed-size chunk of bytes from a stream.</summary>
    class FixedSizeReader
    {
        private readonly Stream _s;
        private readonly byte[] _data;
        private int _rxCount;
        private Exception _exception;
        private ReadFinishedCallback _cb;
        public delegate void ReadFinishedCallback(FixedSizeReader r);


        #region Constructors

        public FixedSizeReader(ReadFinishedCallback cb, Stream s, int length)
        {
            _cb = cb;
            _s = s;
            _data = new byte[length];
        }

        #endregion



        #region Functions

        /// <summary>
        /// Reads into the part of the buffer not yet filled, so it also serves to continue the read
        /// after a partial one.
        /// </summary>
        public void StartRead()
        {
            _s.BeginRead(_data, _rxCount, _data.Length - _rxCount, ReadComplete, null);
        }

        #endregion



        #region Readonly Properties

        /// <summary>Gets a value indicating whether the read succeeded.</summary>
        public bool Succeeded { get { return _exception == null && _rxCount == _data.Length; } }

        /// <summary>Gets the read data.</summary>
        public byte[] Data { get { return _data; } }

        /// <summary>Gets the number of bytes received.</summary>
        public int ReceivedLength { get { return _rxCount; } }

        /// <summary>Gets the expected number of bytes.</summary>
        public int ExpectedLength { get { return _data.Length; } }

        /// <summary>Gets the exception which caused the read to stop.</summary>
        public Exception Exception { get { return _exception; } }

        #endregion

        #region Private Functions

        private void ReadComplete(IAsyncResult iar)
        {
            try
            {
                int readLength = _s.EndRead(iar);
                // A zero-byte read is end of stream. The callback still fires, and Succeeded stays
                // false because fewer bytes than expected arrived.
                if (readLength <= 0) // stream was ended
                {
                    ReadFinished();
                    return;
                }
                _rxCount += readLength;
                // Streams may return fewer bytes than asked, so reading repeats until the buffer
                // is full. Example: with a length of 10 and reads of 4 and 6, the callback fires
                // once after the second read.
                if (_data.Length > _rxCount)
                { // more to read
                    StartRead();
                }
                else
                { // finished
                    ReadFinished();
                }
            }
            catch (Exception e)
            {
                // An EndRead failure, or an exception from a continued StartRead, is stored and
                // then passed to the callback, so callers must check Succeeded or Exception.
                _exception = e;
                ReadFinished();
            }
        }

        /// <summary>
        /// Runs on the thread that completed the I/O, not on the thread that called StartRead.
        /// </summary>
        protected void ReadFinished()
        {
            _cb(this);
        }
        #endregion
    }
}
