/*
 * Frames and exchanges messages with an RBA terminal over a TeliumStreamBase. WriteMessage wraps a
 * payload in STX/ETX with an XOR LRC and waits for an ACK or NAK. That reply only arrives while
 * another thread is inside ReadMessage, the sole caller of ProcessAckNak; the two share _ackEvent
 * and wasAcked under AckDestructLock. ReadMessage is a byte-level state machine that checks the
 * LRC, answers each frame, drops repeats and keeps leftover bytes in _peekBuf for its next call.
 * Received frames pass the P2PE failsafe scrubbers and response filters before logging, and
 * BeginReadMessage/EndReadMessage run ReadMessage on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using RbaLib.Upp.Messages;
using MsrLib.Logging;
using MsrLib;

namespace RbaLib
{
    // This class is intended as a drop-in replacement for a MLCR CommManager.
    // The corresponding changes in RbaMsrDevice should make most non-RBA-specific
    // code work without modifications.
    //
    // This code MUST exactly conform to MLCR's public API.
    internal class RbaCommManager : IDisposable
    {
        private const byte Stx = 0x02;
        private const byte Etx = 0x03;
        private const byte Ack = 0x06;
        private const byte Nak = 0x15;
        private const byte FS = 0x1C;

        private TeliumStreamBase _is;
        private LogShim logger;
        private bool deviceRemovedHooked;
        private EventHandler deviceRemovedHandlers;
        private bool _responseMessageFiltersUpdated;

        public LogShim Logger
        {
            get { return this.logger; }
            set { this.logger = value; }
        }

        public TeliumStreamBase UnderlyingStream
        {
            get { return _is; }
        }

        /// <summary>
        /// Subscribes to the stream's DeviceRemoved only while at least one handler is attached, so
        /// the stream is hooked once however many handlers are added. Removing the last handler
        /// unhooks it. Both paths lock this.
        /// </summary>
        public event EventHandler DeviceRemoved
        {
            add
            {
                lock (this)
                {
                    deviceRemovedHandlers += value;
                    if (!deviceRemovedHooked)
                    {
                        _is.DeviceRemoved += _is_DeviceRemoved;
                        deviceRemovedHooked = true;
                    }
                }
            }
            remove
            {
                lock (this)
                {
                    deviceRemovedHandlers -= value;
                    if (deviceRemovedHandlers == null)
                    {
                        _is.DeviceRemoved -= _is_DeviceRemoved;
                        deviceRemovedHooked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the delegate before testing it, so a concurrent remove cannot null it between the
        /// check and the call. Handlers receive this manager as the sender.
        /// </summary>
        private void _is_DeviceRemoved(object sender, EventArgs e)
        {
            EventHandler eh = deviceRemovedHandlers;
            if (eh != null)
                eh(this, e);
        }

        public void Dispose()
        {
            _is.Close();
        }

        public RbaCommManager(LogShim logger, TeliumStreamBase stream)
        {
            this.Logger = logger;
            this._is = stream;
        }

        /// <summary>
        /// Queues ReadMessage on the thread pool and returns at once. The returned object is
        /// completed with the message or the exception, and the callback runs on the pool thread.
        /// </summary>
        public IAsyncResult BeginReadMessage(AsyncCallback callback, object state)
        {
            AsyncReadMessageOperation op = new AsyncReadMessageOperation(callback, state, null, false);
            System.Threading.ThreadPool.QueueUserWorkItem(AsyncReadMessage, op);
            return op;
        }

        private void AsyncReadMessage(object data)
        {
            AsyncReadMessageOperation op = (AsyncReadMessageOperation)data;
            try
            {
                byte[] result = ReadMessage();
                op.SetCompleted(result, null);
            }
            catch (Exception ex)
            {
                Logger.LogMessage(MsrLogLevel.Error, "Error in ReadMessage(): {0}", ex);
                op.SetCompleted(null, ex);
            }
        }

        /// <summary>
        /// Blocks until the read finishes and rethrows any exception ReadMessage raised. The
        /// argument must be the object BeginReadMessage returned, or the cast throws.
        /// </summary>
        public byte[] EndReadMessage(IAsyncResult result)
        {
            if (result == null)
                throw new ArgumentNullException("result");
            return ((AsyncReadMessageOperation)result).WaitForResult();
        }

        // Sends one D001 message. These are called in lock() { } sections where the 'this' is
        // the communications object because we are pumping async data at it. To prevent deadlock,
        // we may not hold the 'this' lock while waiting for the (async) result, which just happens
        // to be the point at which this code releases its own lock.

        private object WriteMessageLock = new object();
        private object AckDestructLock = new object();
        private const int AckTimeout = 15000; // WTTS uses a 15-sec timeout rather than 5

        /// <summary>
        /// The frame is STX, count payload bytes, ETX, LRC, so msg is count+3 long. The LRC is ETX
        /// XORed with every payload byte: for a payload of 0x41 alone it is 0x03^0x41 = 0x42.
        /// Returns true on the first ACK, and false after three sends that each end in a NAK or a
        /// 15 second timeout.
        /// </summary>
        public bool WriteMessage(byte[] buffer, int offset, int count, SendMessageOptions opts)
        {
            byte[] msg = new byte[count + 3];
            msg[0] = Stx;
            Array.Copy(buffer, offset, msg, 1, count);
            msg[count + 1] = Etx;

            byte lrc = Etx;
            // Start with one instead of zero to skip the STX
            for (int i = 1; i < count + 1; ++i)
                lrc ^= msg[i];
            msg[count + 2] = lrc;

            // WriteMessageLock lets only one send wait for an acknowledgement at a time, since
            // every send shares the single _ackEvent and wasAcked.
            lock (WriteMessageLock)
                try
                {
                    // The event is created here and closed below under AckDestructLock, the lock
                    // ProcessAckNak takes, so the reading thread never sets an event that has just
                    // been closed.
                    lock (AckDestructLock)
                    {
                        wasAcked = false;
                        _ackEvent = new ManualResetEvent(false);
                    }
                    for (int r = 3; r > 0; --r)
                    {
                        if ((opts & SendMessageOptions.NoTrace) == 0)
                            DebugOut("Tx: {0}", new RbaUtil.PrintableString(msg, 1, msg.Length - 3));

                        // A NAK leaves the event set; it is cleared so each send waits for its own answer.
                        _ackEvent.Reset();
                        _is.Write(msg, 0, msg.Length);

                        // Only ProcessAckNak sets this event, so the wait succeeds only while
                        // ReadMessage runs on another thread; wasAcked then tells an ACK from a
                        // NAK.
                        if (_ackEvent.WaitOne(AckTimeout, false))
                        {
                            if (wasAcked)
                                return true;
                            DebugOut("Got NAK, retransmitting");
                        }
                        else
                            DebugOut("Timeout waiting for ACK, retransmitting");
                    }

                    return false;
                }
                finally
                {
                    lock (AckDestructLock)
                    {
                        _ackEvent.Close();
                        _ackEvent = null;
                    }
                }
        }

        private TextWriter _debugOutput;

        public TextWriter DebugOutput
        { 
            get { return this._debugOutput; }
            // TextWriter.Null is stored as null, so DebugOut skips the write altogether.
            set { this._debugOutput = value == TextWriter.Null ? null : value; }
        }


        // Response message filters are used to apply workarounds to quirky commands before they
        // are handed back to the caller.

        private int _p2peFailsafe = -1;

        private readonly List<IMessageFilter> _responseMessageFilters = new List<IMessageFilter>();

        /// <summary>
        /// Adding a filter that is already listed only logs a warning. Add and remove both set
        /// _responseMessageFiltersUpdated, so the read thread picks up the change at its next
        /// message.
        /// </summary>
        public void AddResponseMessageFilter(IMessageFilter filter)
        {
            if (filter == null)
                throw new ArgumentNullException("filter");
            lock (this._responseMessageFilterLock)
            {
                if (!_responseMessageFilters.Contains(filter))
                {
                    _responseMessageFilters.Add(filter);
                    _responseMessageFiltersUpdated = true;
                }
                else
                    Logger.LogMessage(MsrLogLevel.Warning,
                        "Message filter discontinuity - duplicate filter added: [{0}]",
                        filter.GetType().FullName);
            }
        }

        public void RemoveResponseMessageFilter(IMessageFilter filter)
        {
            if (filter == null)
                throw new ArgumentNullException("filter");
            lock (this._responseMessageFilterLock)
            {
                if (_responseMessageFilters.Remove(filter))
                    _responseMessageFiltersUpdated = true;
            }
        }

        /// <summary>
        /// A private copy used only by the read thread. It is refreshed from
        /// _responseMessageFilters when the updated flag is set, so each message is filtered
        /// without holding the lock.
        /// </summary>
        private readonly List<IMessageFilter> _readThreadMessageFilters = new List<IMessageFilter>();
        private readonly object _responseMessageFilterLock = new object();

        private void DebugOut(string message)
        {
            TextWriter dout = _debugOutput;
            if (dout != null)
                dout.WriteLine(message);
            if (logger != null)
                logger.LogMessage(MsrLogLevel.Debug2, message);
        }

        private void DebugOut(string format, params object[] args)
        {
            TextWriter dout = _debugOutput;
            if (dout != null)
                dout.WriteLine(format, args);
            if (logger != null)
                logger.LogMessage(MsrLogLevel.Debug2, format, args);
        }

        private ManualResetEvent _ackEvent;
        private bool wasAcked;
        private byte[] _lastRxMsg;
        private DateTime _lastRxExpires;

        /// <summary>
        /// Reference-equal arrays, including two nulls, count as equal; a null against a non-null
        /// array does not.
        /// </summary>
        private static bool ArraysEqual(byte[] a, byte[] b)
        {
            if (a == b)
                return true;
            if (a == null || b == null)
                return false;
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; ++i)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Records the result before setting the event, so the writer reads the right wasAcked
        /// after waking. If no send is waiting, _ackEvent is null and the ACK or NAK is only
        /// logged.
        /// </summary>
        private void ProcessAckNak(bool isAck)
        {
            DebugOut("Got {0}", isAck ? "ACK" : "NAK");
            lock (AckDestructLock)
            {
                wasAcked = isAck;
                if (_ackEvent != null)
                    _ackEvent.Set();
            }
        }

        enum ReadMessageState
        {
            WaitSTX,
            WaitETX,
            WaitLRC
        }

        private delegate void ScrubFunc(RbaMessageScrubber scrubber);

        private byte[] _peekBuf;

        private ReadMessageState _readState;
        private List<byte> _curMessage;
        private byte _curMessageLrc;

        private byte[] readbuf;

        private static readonly byte[] NakBuf = { Nak };
        private static readonly byte[] AckBuf = { Ack };

        /// <summary>
        /// Returns one payload with STX, ETX and LRC removed, or null when the stream read returns
        /// zero or fewer bytes. _readState, _curMessage and _curMessageLrc persist between calls,
        /// so a frame split over several reads is assembled across them.
        /// </summary>
        public byte[] ReadMessage()
        {
            if (readbuf == null)
                readbuf = new byte[_is.PreferredReceiveBufferLength];
            while (true)
            {
                byte[] buf;
                int count;
                // Leftover bytes from the previous call are processed before anything new is read
                // from the stream.
                if (_peekBuf != null)
                {
                    buf = _peekBuf;
                    _peekBuf = null;
                    count = buf.Length;
                }
                else
                {
                    buf = readbuf;
                    count = _is.Read(buf, 0, buf.Length);
                    if (count <= 0)
                        return null; // IO error presumably
                }
                for (int i = 0; i < count; ++i)
                {
                    byte b = buf[i];
                    switch (_readState)
                    {
                        // In this state ACK and NAK are consumed as replies to WriteMessage. Any
                        // other byte, not only STX, falls through to the reset below and starts a
                        // new frame.
                        case ReadMessageState.WaitSTX:
                            // A zero byte closes the stream only when the serialOverTcp setting is
                            // on and the stream is a TeliumNetworkStream. Either way the byte
                            // still goes through the checks below.
                            if (b == 0)
                                // when using serial-over-tcp, if the proxy's connection is
                                // shut down, it'll send us a 0-byte without actual STX preamble
                                // that's basically an EOF.
                                if (MsrLibConfig.GetBoolSetting(MsrLibKernelImpl.Instance, "serialOverTcp") == true && _is is TeliumNetworkStream)
                                {
                                    logger.LogMessage(MsrLogLevel.Information, "Serial Over TCP Shutdown Detected, aborting connection");
                                    _is.Close();
                                }
                            if (b == Ack)
                            {
                                ProcessAckNak(true);
                                // An ACK clears the remembered last message, so the next frame is
                                // accepted even if it repeats that message.
                                _lastRxMsg = null;
                                continue;
                            }
                            if (b == Nak)
                            {
                                ProcessAckNak(false);
                                continue;
                            }
                            break;
                        case ReadMessageState.WaitETX:
                            // An STX inside a frame discards the partial message and starts a new
                            // one through the reset below.
                            if (b == Stx)
                            {
                                DebugOut("Got unexpected STX while reading a message ({0} bytes)", _curMessage.Count);
                                break;
                            }
                            // The ETX is XORed into the running LRC but not stored, matching the
                            // sender's LRC, which also covers ETX.
                            _curMessageLrc ^= b;
                            if (b == Etx)
                            {
                                _readState = ReadMessageState.WaitLRC;
                                continue;
                            }
                            _curMessage.Add(b);
                            continue;
                        // XORing in the received LRC gives zero for a valid frame: for payload
                        // 0x41 it is 0x41^0x03^0x42 = 0. A bad frame is NAKed and dropped, and
                        // reading continues with the next byte.
                        case ReadMessageState.WaitLRC:
                            {
                                _readState = ReadMessageState.WaitSTX;
                                _curMessageLrc ^= b;
                                if (_curMessageLrc != 0)
                                {
                                    DebugOut("Received message with invalid LRC");
                                    _is.Write(NakBuf, 0, 1);
                                    continue;
                                }
                                // msgBuf starts as the same array as retBuf. The scrubber clones
                                // before it masks anything, so retBuf keeps the bytes as received.
                                byte[] retBuf = _curMessage.ToArray();
                                byte[] msgBuf = retBuf;
                                if (P2PEFailsafe)
                                    P2PEScrub(ref msgBuf);

                                // update local filter list
                                if (_responseMessageFiltersUpdated)
                                    lock (_responseMessageFilterLock)
                                    {
                                        // The flag is read outside the lock and cleared inside it.
                                        // A change made just after this copy sets the flag again
                                        // and is picked up with the next message.
                                        _readThreadMessageFilters.Clear();
                                        _readThreadMessageFilters.AddRange(_responseMessageFilters);
                                        _responseMessageFiltersUpdated = false;
                                    }

                                // filter the message
                                if (_readThreadMessageFilters.Any())
                                    foreach (IMessageFilter filter in _readThreadMessageFilters)
                                        if (filter.MatchesHeader(msgBuf))
                                        {
                                            // Only the first filter whose MatchesHeader accepts
                                            // the message is applied.
                                            msgBuf = filter.FilterMessage(msgBuf);
                                            break;
                                        }

                                DebugOut("Rx: {0}", new RbaUtil.PrintableString(msgBuf));

                                // The ACK goes out before the duplicate check, so a repeated frame
                                // is still acknowledged.
                                _is.Write(AckBuf, 0, 1);
                                DebugOut("Tx: ACK");

                                // A frame equal to the last accepted one within 30 seconds is
                                // dropped. The comparison uses retBuf, the payload as received,
                                // not the scrubbed or filtered copy.
                                if (ArraysEqual(retBuf, _lastRxMsg) && _lastRxExpires > DateTime.UtcNow)
                                {
                                    DebugOut("Dropping duplicate message");
                                    continue;
                                }
                                byte[] retbuf2 = retBuf;
                                _lastRxMsg = (byte[])retBuf.Clone();
                                _lastRxExpires = DateTime.UtcNow.AddSeconds(30);

                                // Steps past the LRC byte just handled; any bytes after it are
                                // saved in _peekBuf for the next call.
                                ++i;	// handle this in subsequent call
                                if (i < count)
                                {
                                    byte[] peekbuf = new byte[count - i];
                                    Array.Copy(buf, i, peekbuf, 0, count - i);
                                    _peekBuf = peekbuf;
                                }
                                return retbuf2;
                            }
                        default:
                            continue;
                    }
                    // Starts a fresh frame with an empty buffer and an LRC of zero, then waits for
                    // ETX. The byte that opened the frame is not part of the LRC.
                    _curMessage = new List<byte>();
                    _curMessageLrc = 0;
                    _readState = ReadMessageState.WaitETX;
                }
            }
        }

        /// <summary>
        /// _p2peFailsafe starts at -1, so the failsafe is on until it is set to false.
        /// </summary>
        public bool P2PEFailsafe
        {
            get { return _p2peFailsafe != 0; }
            set { _p2peFailsafe = value ? -1 : 0; }
        }

        /// <summary>
        /// Picks a scrubber from the first two ASCII bytes of the payload: "19" and "86", "23" and
        /// "87", "29", "33", "50". Any other header returns null and the message is left alone. A
        /// payload shorter than two bytes throws here, and P2PEScrub catches it.
        /// </summary>
        private static ScrubFunc GetScrubFunc(byte[] msg)
        {
            switch (msg[0])
            {
                case (byte)'1':
                    if (msg[1] == '9')
                        return Scrub19_86;
                    break;
                case (byte)'2':
                    if (msg[1] == '3')
                        return Scrub23_87;
                    else if (msg[1] == '9')
                        return Scrub29;
                    break;
                case (byte)'3':
                    if (msg[1] == '3')
                        return Scrub33;
                    break;
                case (byte)'5':
                    if (msg[1] == '0')
                        return Scrub50;
                    break;
                case (byte)'8':
                    if (msg[1] == '6')
                        return Scrub19_86;
                    else if (msg[1] == '7')
                        return Scrub23_87;
                    break;
            }
            return null;
        }

        /// <summary>
        /// Track 1 starts right after the first FS; with no FS nothing is scrubbed.
        /// </summary>
        private static void Scrub19_86(RbaMessageScrubber scrubber)
        {
            int t1_start = scrubber.IndexOf(FS, 0);
            if (t1_start < 0)
                return;
            DoScrubTrack1FSTrack2(scrubber, t1_start + 1);
        }

        /// <summary>
        /// Messages shorter than 6 bytes are left alone. A payload starting with '8' (0x38) is
        /// scrubbed only if it contains an FS. Track 1 is taken to start at index 5.
        /// </summary>
        private static void Scrub23_87(RbaMessageScrubber scrubber)
        {
            if (scrubber.Length < 6)
                return;
            if (scrubber.ScrubbedMessage[0] == 0x38)	// RF protocol data / track list
                if (scrubber.IndexOf(FS, 0) < 0)
                    return;
            DoScrubTrack1FSTrack2(scrubber, 5);
        }

        /// <summary>
        /// The six bytes at index 5 name the data format, and the data starts at index 11. Example:
        /// a 30-byte message has datalen 19 and is scrubbed, while a 20-byte one (datalen 9) is
        /// not. Track 2 data is scrubbed only while datalen is under 45.
        /// </summary>
        private static void Scrub29(RbaMessageScrubber scrubber)
        {
            byte[] buf = scrubber.ScrubbedMessage;
            int datalen = buf.Length - 11;
            if (datalen < 10)
                return;
            string dataFormat = RbaMsrDevice.RbaEncoding.GetString(buf, 5, 6);
            if (dataFormat == RbaMsrDevice.RbaVar_Track1)
            {
                scrubber.ScrubTrack1(11, buf.Length);
                return;
            }
            if (dataFormat == RbaMsrDevice.RbaVar_Track2)
                if (datalen < 45)
                    scrubber.ScrubTrack2(11, buf.Length);
        }

        /// <summary>
        /// Track 1 runs from t1_start to the next FS or the end, and track 2 from just after that
        /// to the following FS. Example: t1_start 5 with an FS at 40 gives t1_end 40, scrubbed
        /// because it exceeds 15. Track 2 then starts at 41 and is scrubbed only if it ends between
        /// 52 and 86.
        /// </summary>
        private static void DoScrubTrack1FSTrack2(RbaMessageScrubber scrubber, int t1_start)
        {
            int t1_end = scrubber.GetFieldEnd(t1_start);
            if (t1_end > t1_start + 10)
                scrubber.ScrubTrack1(t1_start, t1_end);
            int t2_start = t1_end + 1;
            int t2_end = scrubber.GetFieldEnd(t2_start);
            if (t2_end > t2_start + 10)
                if (t2_end <= t2_start + 45)	// arbitrary
                    scrubber.ScrubTrack2(t2_start, t2_end);
        }

        /// <summary>
        /// The byte after the first '@' chooses the layout; the field starts one byte later and
        /// ends at the next FS. 'H', 'X' or 'h' is scrubbed as track 1, and 'D', 'T' or 'd' as
        /// track 2 if under 45 bytes. Any other code masks the whole field.
        /// </summary>
        private static void Scrub50(RbaMessageScrubber scrubber)
        {
            byte[] buf = scrubber.ScrubbedMessage;
            int trkindex = scrubber.IndexOf((byte)'@', 0);
            if (trkindex < 0)
                return;
            trkindex++;
            int start = trkindex + 1;
            int end = scrubber.GetFieldEnd(start);
            switch (buf[trkindex])
            {
                case (byte)'H':
                case (byte)'X':
                case (byte)'h':
                    scrubber.ScrubTrack1(start, end);
                    return;

                case (byte)'D':
                case (byte)'T':
                case (byte)'d':
                    if (end - start < 45)
                        scrubber.ScrubTrack2(start, end);
                    return;

                default:
                    scrubber.ScrubRange(start, end);
                    return;
            }
        }

        /// <summary>
        /// Skips the first field, then walks each FS-separated field. A field of at least 18 bytes
        /// whose second byte is '5' is scrubbed from just after its first 'h'. A third byte of '7'
        /// scrubs it as track 2 with 'D' as separator, and 'A' scrubs it as a PAN.
        /// </summary>
        private static void Scrub33(RbaMessageScrubber scrubber)
        {
            byte[] buf = scrubber.ScrubbedMessage;
            int start = scrubber.GetFieldEnd(0) + 1;
            int end = buf.Length;
            while (start < buf.Length)
            {
                end = scrubber.GetFieldEnd(start);
                if ((end - start >= 18) && (buf[start + 1] == '5'))
                {
                    int cfg_start = scrubber.IndexOf((byte)'h', start);
                    if (buf[start + 2] == '7')
                        scrubber.ScrubTrack2(cfg_start + 1, end, (byte)'D'); // may fork
                    else if (buf[start + 2] == 'A')
                        scrubber.ScrubPan(cfg_start + 1, end); // may fork
                }
                // end is the next FS or the message length, so the loop always advances and stops
                // at the end of the buffer.
                start = end + 1;
            }    
        }

        /// <summary>
        /// If the scrubber masked anything, msg is replaced with the scrubbed copy and true is
        /// returned; otherwise msg is untouched and false is returned. On an exception the error is
        /// logged and msg becomes a copy with each byte from index 3 on set to '*'. The logged
        /// message then keeps only its first three bytes.
        /// </summary>
        private bool P2PEScrub(ref byte[] msg)
        {
            bool forked = false;
            
            try
            {
                ScrubFunc scrubFunc = GetScrubFunc(msg);
                if (scrubFunc == null)
                    return false;
                RbaMessageScrubber scrubber = new RbaMessageScrubber(msg);
                scrubFunc(scrubber);
                if (scrubber.Forked)
                {
                    msg = scrubber.ScrubbedMessage;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.LogMessage(MsrLogLevel.Critical, "Unhandled exception in P2PE failsafe scrub: {0}", ex);
                if (!forked)
                    msg = (byte[])msg.Clone();
                for (int i = 3; i < msg.Length; ++i)
                    msg[i] = (byte)'*';
                return true;
            }
        }

        /// <summary>
        /// Completion object for BeginReadMessage. Its wait handle is created lazily and starts set
        /// if completion already happened, so a late waiter does not block.
        /// </summary>
        private class AsyncReadMessageOperation : IAsyncResult
        {
            private AsyncCallback _callback;
            private object _asyncState;
            private ManualResetEvent _asyncWaitHandle;
            private bool _completedSynchronously;
            private bool _isCompleted;
            private Exception _exception;
            private byte[] _result;

            public AsyncReadMessageOperation(AsyncCallback callback, object asyncState, byte[] result, bool isCompleted)
            {
                _callback = callback;
                _asyncState = asyncState;
                if (isCompleted)
                {
                    _completedSynchronously = true;
                    SetCompleted(result, null);
                }
            }

            public byte[] Result
            {
                get { return _result; }
            }

            /// <summary>
            /// Stores the result first, then sets any existing handle, marks completion and runs
            /// the callback, all under the lock. This keeps EnsureWaitHandle from creating an unset
            /// handle in between.
            /// </summary>
            public void SetCompleted(byte[] result, Exception ex)
            {
                _result = result;
                _exception = ex;
                lock (this)
                {
                    if (_asyncWaitHandle != null)
                        _asyncWaitHandle.Set();
                    _isCompleted = true;
                    if (_callback != null)
                        _callback(this);
                }
            }

            /// <summary>
            /// Checks again inside the lock so two threads cannot each create a handle.
            /// </summary>
            private WaitHandle EnsureWaitHandle()
            {
                if (_asyncWaitHandle != null)
                    return _asyncWaitHandle;
                lock (this)
                {
                    if (_asyncWaitHandle != null)
                        return _asyncWaitHandle;
                    _asyncWaitHandle = new ManualResetEvent(_isCompleted);
                }
                return _asyncWaitHandle;
            }

            public object AsyncState { get { return _asyncState; } set { _asyncState = value; } }
            public WaitHandle AsyncWaitHandle { get { return EnsureWaitHandle(); } }
            public bool CompletedSynchronously { get { return _completedSynchronously; } set { _completedSynchronously = value; } }
            public bool IsCompleted { get { return _isCompleted; } set { _isCompleted = value; } }
            /// <summary>
            /// Returns at once if already completed. Otherwise it waits on the handle, which
            /// EnsureWaitHandle creates already set if completion happened in the meantime.
            /// </summary>
            private void DoWaitForResult()
            {
                if (_isCompleted)
                    return;
                lock (this)
                {
                    if (_isCompleted)
                        return;
                }
                AsyncWaitHandle.WaitOne();
            }

            public byte[] WaitForResult()
            {
                DoWaitForResult();
                if (_exception != null)
                    throw _exception;
                return Result;
            }
        }
    }
}
