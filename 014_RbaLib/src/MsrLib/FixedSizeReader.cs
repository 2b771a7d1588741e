/*
 * Reads exactly a given number of bytes from a socket asynchronously, then reports once through
 * the callback. The report comes when the count is reached, when the peer sends zero bytes, or
 * when an error occurs. StartRead issues one receive into the unfilled part of the buffer, and
 * ReadComplete keeps calling it until done. Afterwards, callers check Succeeded and
 * ReceivedLength, because Data is the working buffer and may hold fewer valid bytes than its
 * length.
 */
using System;
using System.Net.Sockets;

namespace MsrLib
{
    class FixedSizeReader
    {
        public delegate void ReadFinishedCallback(FixedSizeReader r);

        const int InitialBufferSize = 4096;

        readonly Socket _s;
        readonly int _length;
        byte[] _data;

        int _rxCount;

        Exception _exception;

        ReadFinishedCallback _cb;

        public FixedSizeReader(ReadFinishedCallback cb, Socket s, int length)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException("length");

            _cb = cb;
            _s = s;
            _length = length;
            // The buffer starts at no more than 4096 bytes, so a large expected length is not
            // allocated up front.
            _data = new byte[Math.Min(length, InitialBufferSize)];
        }
        public void StartRead()
        {
            // The buffer grows only when it is full and still short of the target: its size
            // doubles, is at least 4096, and is capped at the expected length. For example, a
            // length of 10000 gives 4096, then 8192, then 10000.
            if (_rxCount == _data.Length && _data.Length < _length)
            {
                long newSize = Math.Min((long)_length, Math.Max((long)_data.Length * 2, (long)InitialBufferSize));
                Array.Resize(ref _data, (int)newSize);
            }
            _s.BeginReceive(_data, _rxCount, _data.Length - _rxCount, SocketFlags.None, ReadComplete, null);
        }
        public bool Succeeded
        {
            get
            {
                return _exception == null && _rxCount == _length;
            }
        }

        public byte[] Data
        {
            get
            {
                return _data;
            }
        }

        public int ReceivedLength
        {
            get
            {
                return _rxCount;
            }
        }

        public int ExpectedLength
        {
            get
            {
                return _length;
            }
        }

        public Exception Exception
        {
            get
            {
                return _exception;
            }
        }
        private void ReadComplete(IAsyncResult iar)
        {
            try
            {
                int bytesRx = _s.EndReceive(iar);

                // A zero-byte receive means the peer closed, so the read finishes with Succeeded
                // false.
                if (bytesRx <= 0)
                {
                    ReadFinished();
                    return;
                }

                _rxCount += bytesRx;

                if (_length > _rxCount)
                {
                    StartRead();
                    return;
                }

                ReadFinished();
            }
            catch (Exception e)
            {
                _exception = e;

                ReadFinished();
            }
        }

        /// <summary>
        /// Called when the read completes. Always called from the context of another arbitrary thread.
        /// </summary>
        protected void ReadFinished()
        {
            _cb(this);
        }
    }
}
