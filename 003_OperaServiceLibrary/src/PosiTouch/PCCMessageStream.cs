using WelsaLor;
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using WelsaLor.Utilities;
namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// Blocking, message-at-a-time wrapper over a raw stream for this protocol; no acknowledgements
    /// are used.
    /// </summary>
    public class PCCMessageStream : IMessageStream
    {
        private string _remoteHost;
        Stream _stream;

        static readonly int Timeout15Min = (Int32)TimeSpan.FromMinutes(15).TotalMilliseconds;
        static readonly int Timeout5Sec = (Int32)TimeSpan.FromSeconds(5).TotalMilliseconds;

        public PCCMessageStream(Stream stream)
        {
            this._stream = stream;
            this.rdr = new PCCMessageReader();
            this.rdr.EventReceived += new ISLMessageEventHandler(this.rdr_EventReceived);
        }

        void rdr_EventReceived(object sender, ISLMessageEventArgs e)
        {
            this.lastRdrEvent = e;
            if (e.EventType == ISLMessageEventType.NewMessage)
                this.readyEvents.Enqueue(e);
        }

        private ISLMessageEventArgs lastRdrEvent = null;
        private readonly Queue<ISLMessageEventArgs> readyEvents = new Queue<ISLMessageEventArgs>();
        private IAsyncResult pendingRead = null;
        private byte[] msgbuf = new byte[512];
        #region IMessageStream Members

        public string RemoteHost
        {
            get
            {
                return this._remoteHost;
            }
            set
            {
                this._remoteHost = value;
            }
        }
        public Stream Stream
        {
            get
            {
                return this._stream;
            }
        }

        public bool SendAcks
        {
            get
            {
                return false;
            }
            set
            {
                //We never send/acknowledgements
            }
        }

        public static PCCMessage CreateIncompleteMessage()
        {
            return new PCCMessage(null);
        }

        /// <summary>
        /// Reads until the reader reports a whole message. Returns null on abort, end of stream, or
        /// an idle timeout. A timeout in the middle of a message returns an incomplete message with
        /// null fields.
        /// </summary>
        public IStreamMessage GetMessage(WaitHandle abortSignal)
        {
            this.lastRdrEvent = null;
            while (this.readyEvents.Count == 0)
            {
                IAsyncResult iar_read = this.pendingRead ?? this._stream.BeginRead(this.msgbuf, 0, this.msgbuf.Length, null, this);
                this.pendingRead = iar_read;
                WaitHandle[] wh;
                if (abortSignal == null)
                    wh = new WaitHandle[] { iar_read.AsyncWaitHandle };
                else
                    wh = new WaitHandle[] { iar_read.AsyncWaitHandle, abortSignal };

                // Idle waits may last 15 minutes, but once a message has started, the rest must
                // arrive within 5 seconds.
                this._stream.ReadTimeout = this.rdr.IsMidMessage ? Timeout5Sec : Timeout15Min;

                int nwh = WaitHandle.WaitAny(wh, this._stream.ReadTimeout);
                if (nwh == WaitHandle.WaitTimeout)
                {
                    lock (Console.Out)
                    {
                        Console.WriteLine("GetMessage(): PCC message timed out in state {0}", this.rdr.ReadState);
                    }
                    if (!this.rdr.IsMidMessage)
                    {
                        return null;
                    }
                    return CreateIncompleteMessage();
                }
                if (nwh != 0)
                {
                    return null;
                }
                this.pendingRead = null;
                int len = this._stream.EndRead(iar_read);
                if (len == 0)
                {
                    return null;
                }
                this.rdr.PumpData(this, this.msgbuf, 0, len);
            }
            IStreamMessage msg = this.readyEvents.Dequeue().Message;
            msg.SourceStream = this;
            return msg;
        }

        PCCMessageReader rdr;

        public bool SendMessage(IMessage _msg)
        {
            PCCMessage msg = (PCCMessage)_msg;
            var pkt = msg.GetPacket();
            // Writes are locked so replies from several threads do not mix on the wire.
            lock (this)
            {
                this._stream.Write(pkt, 0, pkt.Length);
            }
            return true;
        }

        public void SendAck()
        {
            //We don't send/expect acknowledgements
        }

        public bool WaitAck()
        {
            //We dont need to wait. We always return success.
            return true;
        }

        #endregion
    }
}
