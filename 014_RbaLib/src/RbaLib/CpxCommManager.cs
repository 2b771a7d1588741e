/*
 * Sends framed messages to a device and parses its replies from a TeliumStreamBase. WriteMessage
 * wraps the payload in STX, ETX and an LRC byte, then waits up to three times for an ACK.
 * PumpInput runs a byte-level state machine: it answers ENQ, checks each frame's LRC, sends ACK or
 * NAK, drops repeats within 30 seconds and passes new frames to MessageReceived. The two sides
 * share _ackEvent and wasAcked. Only PumpInput calls ProcessAckNak, so a WriteMessage waiting for
 * its ACK needs PumpInput running on another thread. Frames that start with the fixed header built
 * by WriteF0Message carry a two-byte length, so their payload may contain ETX.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using MsrLib.Logging;
using System.IO;

namespace RbaLib
{
	/// <summary>
	/// CpxCommManager encapsulates the logic for communicating with a Telium device at
	/// a message/frame level.
	/// </summary>
    internal class CpxCommManager
    {
    	private TeliumStreamBase _is;
    	/// <summary>
    	/// Set from another thread. PumpInput checks it only before each read, so a read that is
    	/// already blocking finishes first.
    	/// </summary>
    	private volatile bool _abortReadPump = false;
		private IMsrLogger logger;

        /// <summary>
        /// Application-supplied logger for recording events
        /// </summary>
        public IMsrLogger Logger
        {
            get { return logger; }
            set { logger = value; }
        }

		public TeliumStreamBase UnderlyingStream
		{
			get {
				return _is;
			}
		}
		
        public void AbortReadPumpAfterNextRead()
        {
			_abortReadPump = true;
        }

		private void WriteToStream(byte[] buffer, int offset, int count)
		{
			_is.Write(buffer, offset, count);
		}

		private int ReadFromStream(byte[] buffer, int offset, int count)
		{
			return _is.Read(buffer, offset, count);
		}
		
		#region Device Removed

		/// <summary>
		/// Records whether _is.DeviceRemoved is hooked, so the stream gets at most one subscription
		/// whatever the number of handlers here.
		/// </summary>
		private bool deviceRemovedHooked = false;
		private EventHandler deviceRemovedHandlers;

		/// <summary>
		/// The stream's event is hooked on the first add and unhooked when the last handler is
		/// removed. Removing with a new delegate works because delegates with the same target and
		/// method compare equal.
		/// </summary>
		public event EventHandler DeviceRemoved
		{
			add {
				lock (this) {
					deviceRemovedHandlers += value;
					if (!deviceRemovedHooked) {
						_is.DeviceRemoved += new EventHandler(_is_DeviceRemoved);
						deviceRemovedHooked = true;
					}
				}
			}
			remove {
				lock (this) {
					deviceRemovedHandlers -= value;
					if (deviceRemovedHandlers == null) {
						_is.DeviceRemoved -= new EventHandler(_is_DeviceRemoved);
						deviceRemovedHooked = false;
					}
				}
			}
		}

		void _is_DeviceRemoved(object sender, EventArgs e)
		{
			// The local copy prevents a concurrent remove from leaving the field null between the
			// check and the call.
			EventHandler deviceRemovedHandlers = this.deviceRemovedHandlers;
			if (deviceRemovedHandlers != null) {
				deviceRemovedHandlers(this, e);
			}
		}

		public void Dispose()
		{
            _is.Close();
		}

		#endregion

        #region Constants

        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const byte CAN = 0x18;
        private const byte ENQ = 0x05;

        /// <summary>
        /// Milliseconds allowed between reads while a length-prefixed frame is still incomplete.
        /// </summary>
        private const int MidMessageTimeout = 1000;
        /// <summary>
        /// Milliseconds WriteMessage waits for an answer on each of its attempts.
        /// </summary>
        private const int AckTimeout = 750;

        protected const int EmvAckTimeout = 1250;

        public const int CommandTimeout = 1500;
        public const int EmvCommandTimeout = 3500;

        #endregion

        #region Transmit

        public enum F0MessageType : byte
        {
            Msr = 4,
            MsrSmartCard = 5,
            SmartCard = 7,
        }

        private readonly Object WriteMessageLock = new Object();
        /// <summary>
        /// The first lock serialises senders. The second guards the event's creation, Set and Close
        /// across the writer and reader threads.
        /// </summary>
        private readonly Object AckDestructLock = new Object();	// hold this lock before calling ResetEvent.Close

        /// <summary>
        /// Written by ProcessAckNak on the reader thread and read by WriteMessage once its wait
        /// ends: true for ACK or CAN, false for NAK.
        /// </summary>
        private bool wasAcked = false;
        private ManualResetEvent _ackEvent;

        private byte _lastSmartCardCommand;

        public CpxCommManager(IMsrLogger logger, TeliumStreamBase stream)
        {
            Logger = logger;
            _is = stream;
        }

        /// <summary>
        /// Gets the last command sent to the contact smart card reader using WriteF0Message
        /// </summary>
        public byte LastSmartCardCommand
        {
            get { return _lastSmartCardCommand; }
        }

        /// <summary>
        /// Layout: three fixed header bytes, a two-byte big-endian length, the type, a two-byte
        /// big-endian timeout, cmd, then the data. The length counts type, timeout, cmd and data.
        /// For example, two data bytes give an 11-byte message with length 0x00 0x06, and timeout
        /// 1500 becomes 0x05 0xDC.
        /// </summary>
        public bool WriteF0Message(F0MessageType msgType, int timeout, byte cmd, byte[] data_e = null)
        {
            if (data_e == null)
                data_e = new byte[] { };

            byte[] msg = new byte[9 + data_e.Length];
            int msgPayloadLength = 4 + data_e.Length;
            msg[0] = 0x46;
            msg[1] = 0x30;
            msg[2] = 0x2E;
            msg[3] = (byte)(msgPayloadLength >> 8);
            msg[4] = (byte)(msgPayloadLength & 0xFF);
            msg[5] = (byte)msgType;
            msg[6] = (byte)(timeout >> 8);
            msg[7] = (byte)(timeout & 0xFF);
            msg[8] = cmd;
            data_e.CopyTo(msg, 9);

            if (msgType == F0MessageType.SmartCard)
            {
                _lastSmartCardCommand = cmd;
            }

            return WriteMessage(msg, 0, msg.Length);
        }

		public bool WriteMessage(string message)
		{
			byte[] msg_buf = CpxEncoding.Instance.GetBytes(message);
            return WriteMessage(msg_buf, 0, msg_buf.Length);
		}

        public bool WriteMessage(byte[] buf)
        {
            return WriteMessage(buf, 0, buf.Length);
        }
        
        /// <summary>
        /// Output is STX, payload, ETX, LRC. The LRC starts at ETX and XORs every payload byte, so
        /// STX is excluded. For example, payload 0x41 gives LRC 0x03 ^ 0x41 = 0x42, and XORing the
        /// payload, ETX and LRC on receipt yields 0.
        /// </summary>
        protected static byte[] CreateFramedMessage(byte[] buffer, int offset, int count)
        {
            byte[] buf = new byte[count + 3];
            buf[0] = STX;
            Array.Copy(buffer, offset, buf, 1, count);
            buf[count + 1] = ETX;
            byte lrc = ETX;
            for (int i = 1; i < count + 1; i++)
            {
                lrc = (byte)(buf[i] ^ lrc);
            }
            buf[count + 2] = lrc;

            return buf;
        }

        private string FormatTxMessage(byte[] message, int offset, int count)
        {
            // For a framed buffer, only the payload is printed; STX and the trailing ETX and LRC
            // are left out.
            if (count < 3 || message[offset] != STX)
            {
                return RbaUtil.PrintableString2.CreatePrintableString(message, offset, count, true);
            }

            return RbaUtil.PrintableString2.CreatePrintableString(message, offset + 1, count - 3, true);
        }

        private string FormatRxMessage(byte[] message, int offset, int count)
        {
            // Drops a leading STX and the last two bytes only when the buffer starts with STX and
            // is longer than 3 bytes.
            if (count > 3 && message[offset] == STX)
            {
                offset++;
                count -= 3;
            }

            return RbaUtil.PrintableString2.CreatePrintableString(message, offset, count, true);
        }

        /// <summary>
        /// The caller must already hold WriteMessageLock, as WriteRawMessage and WriteMessage do.
        /// </summary>
        private void WriteRawMessageUnlocked(byte[] message)
        {
            DebugOut("{0,8} Tx: {1}", "", FormatTxMessage(message, 0, message.Length));
            WriteToStream(message, 0, message.Length);
        }

        protected void WriteRawMessage(byte[] message)
        {
            lock (WriteMessageLock)
            {
                WriteRawMessageUnlocked(message);
            }
        }
        
        /// <summary>
        /// Sends a framed message once without waiting for any answer.
        /// </summary>
        protected void WriteMessageNoAck(byte[] buffer, int offset, int count)
        {
            byte[] buf = CreateFramedMessage(buffer, offset, count);
            WriteRawMessage(buf);
        }

        /// <summary>
        /// Returns true once an ACK (or CAN) arrives. It returns false after three attempts that
        /// each ended in a NAK or in 750 ms of silence, up to about 2.25 s in all.
        /// </summary>
        public bool WriteMessage(byte[] buffer, int offset, int count)
        {
            byte[] buf = CreateFramedMessage(buffer, offset, count);

            lock (WriteMessageLock)
            {
                try
                {
                    // The event is created under AckDestructLock, so ProcessAckNak sees either
                    // null or a ready event.
                    lock (AckDestructLock)
                    {
                        wasAcked = false;
                        _ackEvent = new ManualResetEvent(false);
                    }

                    for (int retransmitCount = 3; retransmitCount > 0; retransmitCount--)
                    {
                        // A NAK leaves the event set; it is cleared so each send waits for its own answer.
                        _ackEvent.Reset();
                        WriteRawMessageUnlocked(buf);

                        if (_ackEvent.WaitOne(AckTimeout, false))
                        {
                            // A signal with wasAcked false came from a NAK, so the frame is sent
                            // again.
                            if (wasAcked)
                                return true;

                            DebugOut("Got NAK, retransmitting");
                        }
                        else
                        {
                            DebugOut("Timeout waiting for ACK, retransmitting");
                        }
                    }
                }
                finally
                {
                    // The event is closed under the same lock ProcessAckNak holds while calling
                    // Set, so Set never reaches a closed handle. Later ACKs only update wasAcked.
                    lock (AckDestructLock)
                    {
                        _ackEvent.Close();
                        _ackEvent = null;
                    }
                }
            }

            return false;
        }

        #endregion

        #region Receive

        /// <summary>
        /// The order matters: PumpInput treats every state from WaitFxLength1 onwards as inside a
        /// length-prefixed frame, using &gt;=.
        /// </summary>
        private enum ReadMessageState
        {
            WaitSTX,
            WaitETX,
            WaitLRC,
            WaitETX_F,
            WaitETX_01,
            WaitETX_Dot,
            WaitFxLength1,
            WaitFxLength2,
            WaitFxPayload,
        }

        protected enum ReadMessageType
	    {
	        Normal,
	        SingleByte,
	        F0,
	        F1,
	    }

        private ReadMessageState _readState = ReadMessageState.WaitSTX;

        /// <summary>
        /// Environment.TickCount deadline for the next read while inside a length-prefixed frame.
        /// </summary>
        private int _fxTimeoutTime;
        private int _fxPayloadLeft;
        private List<byte> _curMessage;
        private byte _curMessageLrc;
        /// <summary>
        /// Allocated on first use with the stream's preferred size, then reused for every read.
        /// </summary>
        private byte[] readbuf = null;
        private ReadMessageType _msgType = ReadMessageType.Normal;

		private TeliumMessageReceivedCallback _messageReceived;

        private bool _enableDebugOutput = true;
        public bool EnableDebugOutput
        {
            get { return _enableDebugOutput; }
            set { _enableDebugOutput = value; }
        }

        private TextWriter _debugOutput;
        public TextWriter DebugOutput
        {
            get { return _debugOutput; }
            // TextWriter.Null is stored as null, so DebugOut falls back to the logger instead of
            // discarding output.
            set { _debugOutput = (value == TextWriter.Null) ? null : value; }
        }

        /// <summary>
        /// A set DebugOutput writer takes precedence. Otherwise the message goes to the logger only
        /// when it logs at Debug4, and nothing is written when EnableDebugOutput is false.
        /// </summary>
        protected void DebugOut(string message)
        {
            if (!EnableDebugOutput)
            {
                return;
            }

            TextWriter dbgout = _debugOutput;
            if (dbgout != null)
            {
                dbgout.WriteLine(message);
            }
            else if (logger != null && logger.WillLog(MsrLogLevel.Debug4))
            {
                logger.LogMessage(MsrLogLevel.Debug4, message);
            }
        }

        protected void DebugOut(string format, params Object[] args)
        {
            if (!EnableDebugOutput)
            {
                return;
            }

            TextWriter dbgout = _debugOutput;
            if (dbgout != null)
            {
                string message = String.Format(format, args);
                dbgout.WriteLine(message);
            }
            else if (logger != null && logger.WillLog(MsrLogLevel.Debug4))
            {
                // The format and arguments go to the logger unformatted.
                logger.LogMessage(MsrLogLevel.Debug4, format, args);
            }
        }

        public enum PumpInputResult
        {
            EOF = 1,
            Aborted = 2,
            IOError = 3,
        }

        /// <summary>
        /// Byte-by-byte comparison. Two nulls or the same array count as equal; one null does not.
        /// </summary>
        private static bool ArraysEqual(byte[] a, byte[] b)
        {
            if (a == b)
            {
                return true;
            }
            if (a == null || b == null)
            {
                return false;
            }
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only records and signals the answer when no send is waiting (_ackEvent null), so a stray
        /// ACK wakes nobody.
        /// </summary>
        private void ProcessAckNak(bool isAck)
        {
            lock (AckDestructLock)
            {
                wasAcked = isAck;
                if (_ackEvent != null)
                {
                    _ackEvent.Set();
                }
            }
        }

        /// <summary>
        /// Subclasses may override; by default the repeat is only logged and not delivered.
        /// </summary>
        protected virtual void OnDuplicateMessageReceived(ReadMessageType msgType, byte[] message)
        {
            DebugOut("Dropping duplicate message");
        }

        protected virtual void OnMessageReceived(ReadMessageType msgType, byte[] message)
        {
			TeliumMessageReceivedCallback callback = MessageReceived;
			if (callback != null) {
				callback(this, message);
			}
        }

		public TeliumMessageReceivedCallback MessageReceived
		{
			get
			{
				return _messageReceived;
			}
			set
			{
				_messageReceived = value;
			}
		}

        // Ignore any duplicated message that arrives within 30 seconds of the previous message.

        private byte[] _lastRxMsg;
        private DateTime _lastRxExpires;

        /// <summary>
        /// A frame counts as a repeat only if it matches the last delivered frame byte for byte
        /// within 30 seconds. An ACK or CAN from the device clears the stored frame and ends the
        /// window early.
        /// </summary>
        protected virtual bool IsDuplicateMessage(ReadMessageType msgType, byte[] message)
        {
            return
                ArraysEqual(message, _lastRxMsg) &&
                _lastRxExpires > DateTime.UtcNow;
        }

        private static readonly byte[] AckBuf = new byte[] { ACK };

        private void SendStandardAck()
        {
            WriteToStream(AckBuf, 0, 1);
            DebugOut("{0,8} Tx: {1}", "", FormatTxMessage(AckBuf, 0, 1));
        }

        protected virtual void SendAck(ReadMessageType msgType, byte[] message)
        {
            SendStandardAck();
        }

        private static readonly byte[] NakBuf = new byte[] { NAK };

        protected virtual void SendNak(ReadMessageType msgType, byte[] message)
        {
            WriteToStream(NakBuf, 0, 1);
            DebugOut("{0,8} Tx: {1}", "", FormatTxMessage(NakBuf, 0, 1));
        }

        /// <summary>
        /// Blocks reading and parsing until the abort flag is seen, a read returns 0 (EOF) or a
        /// read returns a negative count (IOError). It keeps parser state in fields between calls.
        /// </summary>
        public PumpInputResult PumpInput()
        {
            if (readbuf == null)
            {
                readbuf = new byte[_is.PreferredReceiveBufferLength];
            }

            while (true)
            {
            	int read_count;

	            if (_abortReadPump) {
	                return PumpInputResult.Aborted;
	            }

	            byte[] lbuf = readbuf;
	            read_count = ReadFromStream(lbuf, 0, lbuf.Length);

                if (read_count == 0) {
                    return PumpInputResult.EOF;
                } else if (read_count < 0) {
                	return PumpInputResult.IOError;
                }
                
	            // The deadline is checked once per read, before the new bytes are parsed. A late
	            // read discards the partial frame, and its bytes are then parsed from WaitSTX.
	            if (_readState >= ReadMessageState.WaitFxLength1)
	            {
	                // Subtracting before comparing keeps the test correct when TickCount wraps
	                // around.
	                int diff = Environment.TickCount - _fxTimeoutTime;
	                if (diff >= 0)
	                {
	                    if (logger != null)
	                    {
	                        logger.LogMessage(MsrLogLevel.Information, "Timeout mid-message in state {0} / payloadLeft {1}", _readState, _fxPayloadLeft);
	                    }
	                    _readState = ReadMessageState.WaitSTX;
	                    _curMessage = null;
	                }
	                else
	                {
	                    _fxTimeoutTime = Environment.TickCount + MidMessageTimeout;
	                }
	            }

	            for (int i = 0; i < read_count; i++)
                {
                    byte ch = readbuf[i];
                    // Every byte is XORed in, but the total is reset when a frame starts, so it
                    // covers the payload, ETX and LRC and must end at 0.
                    _curMessageLrc ^= ch;

                    switch (_readState)
                    {
                        case ReadMessageState.WaitSTX:
                            switch (ch)
                            {
                                // ENQ is answered with an ACK at once and opens no frame.
                                case ENQ:
                                    DebugOut("{0,8} Rx: [ENQ]", "");
                                    SendStandardAck();
                                    continue;
                                case CAN:
                                    DebugOut("{0,8} Rx: [CAN]", "");
                                    // CAN completes a waiting send as if acknowledged, clears the
                                    // repeat memory and is delivered as a one-byte SingleByte
                                    // message.
                                    ProcessAckNak(true);
                                    _lastRxMsg = null;
                                    OnMessageReceived(ReadMessageType.SingleByte, new byte[] { ch });
                                    continue;
                                case ACK:
                                    DebugOut("{0,8} Rx: [ACK]", "");
                                    ProcessAckNak(true);
                                    _lastRxMsg = null;
                                    continue;
                                case NAK:
                                    DebugOut("{0,8} Rx: [NAK]", "");
                                    ProcessAckNak(false);
                                    continue;
                            }
                            // Every other byte opens a frame and is not stored. The next byte is
                            // tested against the fixed header.
                            _curMessage = new List<byte>(32);
                            _curMessageLrc = 0;
                            _readState = ReadMessageState.WaitETX_F;
                            _msgType = ReadMessageType.Normal;
                            continue;

                        case ReadMessageState.WaitETX_F:
                            if (ch == 0x46)
                            {
                                _readState = ReadMessageState.WaitETX_01;
                                _curMessage.Add(ch);
                                continue;
                            }
                            else
                            {
                                _readState = ReadMessageState.WaitETX;
                                // A byte that does not match the header is handled as ordinary
                                // frame data.
                                goto case ReadMessageState.WaitETX;     // fall through
                            }

                        case ReadMessageState.WaitETX_01:
                            if (ch == 0x30 || ch == 0x31)
                            {
                                if (ch == 0x30)
                                {
                                    _msgType = ReadMessageType.F0;
                                }
                                else
                                {
                                    _msgType = ReadMessageType.F1;
                                }
                                _readState = ReadMessageState.WaitETX_Dot;
                                _curMessage.Add(ch);
                                continue;
                            }
                            else
                            {
                                _readState = ReadMessageState.WaitETX;
                                goto case ReadMessageState.WaitETX;     // fall through
                            }

                        case ReadMessageState.WaitETX_Dot:
                            if (ch == 0x2E)
                            {
                                _readState = ReadMessageState.WaitFxLength1;
                                // The mid-message deadline starts once the whole header has
                                // arrived.
                                _fxTimeoutTime = Environment.TickCount + MidMessageTimeout;
                                _curMessage.Add(ch);
                                continue;
                            }
                            else
                            {
                                _msgType = ReadMessageType.Normal;
                                _readState = ReadMessageState.WaitETX;
                                goto case ReadMessageState.WaitETX;     // fall through
                            }

                        case ReadMessageState.WaitFxLength1:
                            // The length is big-endian: bytes 0x00 0x05 announce 5 payload bytes.
                            _fxPayloadLeft = ch << 8;
                            _readState = ReadMessageState.WaitFxLength2;
                            _curMessage.Add(ch);
                            continue;

                        case ReadMessageState.WaitFxLength2:
                            _fxPayloadLeft |= ch;
                            _readState = ReadMessageState.WaitFxPayload;
                            // Reserves room for the announced payload so the list does not grow
                            // byte by byte.
                            if (_curMessage.Capacity < (_curMessage.Count + _fxPayloadLeft))
                            {
                                _curMessage.Capacity = _curMessage.Count + _fxPayloadLeft;
                            }
                            _curMessage.Add(ch);
                            continue;

	                    case ReadMessageState.WaitFxPayload:
                            // Payload bytes are stored unchecked, so an ETX or STX inside the
                            // payload does not end the frame. ETX is only looked for after the
                            // count runs out.
                            if (--_fxPayloadLeft <= 0)
                            {
                                _readState = ReadMessageState.WaitETX;
                            }
                            _curMessage.Add(ch);
                            continue;

                        case ReadMessageState.WaitETX:
                            switch (ch)
                            {
                                // A new STX before ETX discards the partial frame and starts over.
                                case STX:
                                    DebugOut("Got unexpected STX while reading a message ({0} bytes)", _curMessage.Count);
                                    _curMessage = new List<byte>(32);
                                    _curMessageLrc = 0;
                                    _readState = ReadMessageState.WaitETX_F;
                                    _msgType = ReadMessageType.Normal;
                                    break;
                                case ETX:
                                    _readState = ReadMessageState.WaitLRC;
                                    break;
                                default:
                                    _curMessage.Add(ch);
                                    break;
                            }
                            continue;

                        case ReadMessageState.WaitLRC:
	                    	_readState = ReadMessageState.WaitSTX;
                            byte[] message = _curMessage.ToArray();
                            // A bad LRC drops the frame and answers NAK, leaving the device to
                            // resend.
                            if (_curMessageLrc != 0)
                            {
                                DebugOut("Received message with invalid LRC");
                                SendNak(_msgType, message);
                            }
                            else
                            {
                                DebugOut("{0,8} Rx: {1}", "", FormatRxMessage(message, 0, message.Length));

                                // The ACK goes out before the repeat check, so a resent frame is
                                // acknowledged even when it is then dropped.
                                SendAck(_msgType, message);
                                _curMessage = null;
                                if (IsDuplicateMessage(_msgType, message))
                                {
                                    OnDuplicateMessageReceived(_msgType, message);
                                }
                                else
                                {
                                    // A copy is stored, so a handler that changes the delivered
                                    // array does not affect later comparisons.
                                    _lastRxMsg = (byte[])message.Clone();
                                    _lastRxExpires = DateTime.UtcNow.AddSeconds(30);
                                    OnMessageReceived(_msgType, message);
                                }
                            }

                            continue;
                    }
                }
            }
        }

        #endregion
    }
}
