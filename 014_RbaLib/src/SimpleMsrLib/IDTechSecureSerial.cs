/*
 * Drives a card reader over a serial port. Open configures the port, and Sync hooks the receive
 * handler and confirms the link with a firmware-version request. Incoming bytes arrive on the
 * port's event callback and pass one at a time through the state machine in ProcessByte. A
 * complete swipe frame is parsed and raised through the card events; a complete command reply is
 * queued and signalled on a semaphore. Each command builds an STX…ETX frame with an XOR LRC, sets
 * smode so the parser knows the reply layout, writes it and blocks in WaitReply, so commands need
 * Sync to have run and are matched to replies in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using MsrLib;
using static MsrLib.MsrLibUtil;

namespace SimpleMsrLib
{
    internal partial class IDTechSecureSerial : IDisposable
    {
        /// <summary>
        /// Same frame that GetFirmwareVersion builds, LRC included (see GetLrc).
        /// </summary>
        private static readonly byte[] VersionRequest = new byte[] { 0x2, 0x52, 0x22, 0x3, 0x71 };

        /// <summary>
        /// Counts replies waiting in _replyQueue: ProcessByte releases once per enqueued reply and
        /// WaitReply takes one before dequeuing.
        /// </summary>
        private Semaphore _replySem;
        private Queue<byte[]> _replyQueue;
        private SerialPort _port;
        /// <summary>
        /// Set by the first successful GetFirmwareVersion; later calls return it without contacting
        /// the reader.
        /// </summary>
        private string _fwvercache;

        public event System.EventHandler<CardSwipedEventArgs> CardRemoved;
        public event System.EventHandler<CardSwipedEventArgs> CardInserted;
        public event System.EventHandler<CardSwipedEventArgs> CardSwiped;
        /// <summary>
        /// Both accessors discard the handler, so subscribing has no effect and this event is never
        /// raised.
        /// </summary>
        public event System.EventHandler ReaderRemoved
        {
            add { }
            remove { }
        }

        private void OnCardInserted(CardSwipedEventArgs csea)
        {
            System.EventHandler<CardSwipedEventArgs> handler = this.CardInserted;
            if (handler != null)
                handler(this, csea);
        }

        private void OnCardRemoved(CardSwipedEventArgs csea)
        {
            System.EventHandler<CardSwipedEventArgs> handler = this.CardRemoved;
            if (handler != null)
                handler(this, csea);
        }

        private void OnCardSwiped(CardSwipedEventArgs csea)
        {
            System.EventHandler<CardSwipedEventArgs> handler = this.CardSwiped;
            if (handler != null)
                handler(this, csea);
        }

        /// <summary>
        /// Decodes a swipe frame as ProcessByte stores it: data[1] is STX, data[2..3] the
        /// little-endian payload length, data[4..6] status, data[7..9] the three track lengths,
        /// data[10] the encryption flags, and track bytes from index 11.
        /// </summary>
        private CardSwipedEventFields ParseInputReport_Level3_0x87(byte[] data)
        {
            CardSwipedEventFields csef = new CardSwipedEventFields();

            try
            {
                // Little-endian: data[2]=0x2C and data[3]=0x01 give 1*256+44 = 300.
                int messageLength = data[3] * 256 + data[2];

                // Starts at offset 1 where ProcessByte put the STX and covers STX, both length
                // bytes, the payload and the one byte after it.
                csef.RawData = new System.ArraySegment<byte>(data, 1, 4 + messageLength);

                // data[4-6] is swipe status code and device status bits
                // data[7-9] is track data length

                int track1Length = data[7];
                int track2Length = data[8];
                int track3Length = data[9];

                // The low four bits select the cipher; the upper bits flag which optional blocks
                // follow the ciphertext.
                EncryptionFlags encryptionFlags = (EncryptionFlags)data[10];

                int index = 11;

                csef.EncryptionMode = (EncryptionMode)(((byte)encryptionFlags) & (byte)EncryptionFlags.CipherModeMask);

                // Any nonzero flag byte counts as encrypted; a byte with only presence bits set,
                // e.g. 0x40, yields mode 0, which the switch below rejects.
                if (((byte)encryptionFlags) != 0)
                {
                    csef.Encrypted = true;
                    int padding;
                    // Padding is the cipher block size, used below to round the ciphertext length
                    // up.
                    switch (csef.EncryptionMode)
                    {
                        case EncryptionMode.TripleDES:
                            padding = 8;
                            break;
                        case EncryptionMode.AES:
                            padding = 16;
                            break;
                        default:
                            // Like any exception in this method, this is swallowed by the empty
                            // catch, so the caller receives whatever fields were filled in before
                            // the throw.
                            throw new NotSupportedException("Not supported: Encryption mode " + csef.EncryptionMode.ToString());
                    }

                    // In encrypted frames the track lengths describe the masked text sent in the
                    // clear ahead of the ciphertext; track 3 is stored as plain Track3.
                    if (track1Length > 0)
                    {
                        csef.Track1Masked = Encoding.ASCII.GetString(data, index, track1Length);
                        index += track1Length;
                    }
                    if (track2Length > 0)
                    {
                        csef.Track2Masked = Encoding.ASCII.GetString(data, index, track2Length);
                        index += track2Length;
                    }
                    if (track3Length > 0)
                    {
                        csef.Track3 = Encoding.ASCII.GetString(data, index, track3Length);
                        index += track3Length;
                    }

                    // Tracks 1 and 2 are encrypted as one block sequence, so the length is their
                    // sum rounded up to the block size: 37+20 = 57; TDES gives 57 % 8 = 1, so 57+7
                    // = 64; AES gives 57 % 16 = 9, also padded to 64.
                    int cipherLength = track1Length + track2Length;
                    if ((cipherLength % padding) != 0)
                    {
                        cipherLength += padding - (cipherLength % padding);
                    }

                    csef.Track1PlaintextLength = track1Length;
                    csef.Track2PlaintextLength = track2Length;

                    // Kept as hex of the combined ciphertext; Track1Encrypted and Track2Encrypted
                    // are not set by this method.
                    csef.TrackBothEncrypted = HexUtil.HexFromBytes(data, index, cipherLength);
                    index += cipherLength;

                    // Each present hash takes 20 bytes after the ciphertext and is skipped, not
                    // stored; both skips must come first because the KSN offset depends on them.
                    if ((encryptionFlags & EncryptionFlags.Track1HashPresent) != 0)
                    {
                        index += 20;
                    }

                    if ((encryptionFlags & EncryptionFlags.Track2HashPresent) != 0)
                    {
                        index += 20;
                    }

                    if ((encryptionFlags & EncryptionFlags.KSNPresent) != 0)
                    {
                        // The KSN is the 10 bytes after any hashes, stored as a 20-character hex
                        // string.
                        csef.Ksn = HexUtil.HexFromBytes(data, index, 10);
                        index += 10;
                    }
                }
                else
                {
                    // Unencrypted frames carry the three tracks back to back as plain ASCII.
                    if (track1Length > 0)
                    {
                        csef.Track1 = Encoding.ASCII.GetString(data, index, track1Length);
                        index += track1Length;
                    }
                    if (track2Length > 0)
                    {
                        csef.Track2 = Encoding.ASCII.GetString(data, index, track2Length);
                        index += track2Length;
                    }
                    if (track3Length > 0)
                    {
                        csef.Track3 = Encoding.ASCII.GetString(data, index, track3Length);
                        index += track3Length;
                    }
                }



            }
            catch
            {
            }

            return csef;
        }

        /// <summary>
        /// Bit layout of data[10]: the low nibble, masked with CipherModeMask, is cast to
        /// EncryptionMode; bits 4 to 6 flag the optional hash and KSN blocks.
        /// </summary>
        [Flags]
        private enum EncryptionFlags : byte
        {
            CipherModeNone = 0,
            CipherModeTDES = 1,
            CipherModeAES = 2,
            CipherModeMask = 15,
            Track1HashPresent = 16,
            Track2HashPresent = 32,
            KSNPresent = 64,
        }
        public string PortName
        {
            // Empty after Close, because Close sets _port to null.
            get { return (this._port != null)? _port.PortName : string.Empty; }
        }


        /// <summary>
        /// States of the receive parser in ProcessByte: the Func, EtxRaw and Lrc states walk a
        /// command reply that starts with ACK, and the Swipe states walk a frame that starts with
        /// STX. WaitIdle has no case, so bytes are ignored until the inter-byte timeout resets to
        /// Idle.
        /// </summary>
        public enum RxState
        {
            Idle,
            ReadCmdSTX,
            ReadFuncId,
            ReadFuncLen,
            ReadFuncData,
            ReadEtxRaw,
            ReadLrc,
            ReadSwipeLenLSB,
            ReadSwipeLenMSB,
            ReadSwipeData,
            ReadSwipeCheckSum,
            ReadSwipeCheckLRC,
            ReadSwipeETX,

            WaitIdle,
        };

        /// <summary>
        /// Only stores the port; Sync must run before any command because it creates the reply
        /// queue and semaphore and hooks the receive handler.
        /// </summary>
        private IDTechSecureSerial(SerialPort port)
        {
            this._port = port;
        }

        /// <summary>
        /// Blocks up to timeout ms for ProcessByte to signal a reply, then returns the oldest
        /// queued one, or null on timeout.
        /// </summary>
        private byte[] WaitReply(int timeout)
        {
            if (this._replySem.WaitOne(timeout, false))
            {
                Console.WriteLine("Received reply!");
                return _replyQueue.Dequeue();
            }
            else
            {
                Console.WriteLine("Crap, timed out waiitng for reply");
                return null;
            }
        }

        public bool Sync()
        {
            // Queue and semaphore must exist before Open, because DataReceived can fire as soon as
            // the port is open.
            _replyQueue = new Queue<byte[]>();
            _replySem = new Semaphore(0, Int32.MaxValue);
            
            try
            {
                this._port.Handshake = Handshake.None;
                this._port.DataReceived += _port_DataReceived;
                this._port.Encoding = Encoding.ASCII;
                this._port.Open();
            
                this.rxState = RxState.Idle;

                // do a get_firmware_version command to synchronize with the pos device
                if (this.GetFirmwareVersion(false) == null)
                {
                    // No reply or a non-ACK releases the semaphore and port and returns false,
                    // which makes Open return null.
                    _replySem.Close();
                    this._port.Close();
                    return false;
                }

                return true;
            }
            catch
            {
                // Exceptions are rethrown after cleanup; only a port that reached the open state
                // is closed and cleared.
                if (_port != null && _port.IsOpen)
                {
                    _port.Close();
                    _port = null;
                }

                if(_replySem != null)
                {
                    _replySem.Close();
                    _replySem = null;
                }

                throw;
            }
        }

        private RxState rxState;

        private byte swipe_sum;
        private byte swipe_lrc;
        /// <summary>
        /// Write position in msgbuffer; Idle resets it to 1 for swipe frames and to 0 for replies,
        /// so each frame lands at the offsets its reader expects.
        /// </summary>
        int msgbuflen;
        /// <summary>
        /// Holds the frame being received; bytes past 4096 are dropped rather than written.
        /// </summary>
        private byte[] msgbuffer = new Byte[4096];
        /// <summary>
        /// Bytes remaining in the current function-data block or swipe payload.
        /// </summary>
        private int rxCountLeft;

        /// <summary>
        /// Deadline for the next byte; starting at MaxValue means the first byte never trips it.
        /// </summary>
        private DateTime _next_byte_timeout = DateTime.MaxValue;
        private bool gotRead;
        /// <summary>
        /// Reply layout expected after ACK STX; each command sets it before writing.
        /// </summary>
        private FeatureReportFormat smode = FeatureReportFormat.RawString;

        private const byte STX = 0x02;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const byte ETX = 0x03;

        /// <summary>
        /// Allocated on first use, sized to the port's ReadBufferSize.
        /// </summary>
        private byte[] _rxBuffer;

        /// <summary>
        /// Advances the receive state machine by one byte and appends it to msgbuffer. When a frame
        /// completes, it either parses and raises a swipe or queues a reply for WaitReply.
        /// </summary>
        private void ProcessByte(byte b)
        {
            bool gotReply = false;

            DateTime currentTime = DateTime.UtcNow;
            // A gap of more than 500 ms since the last byte abandons any partial frame, so a lost
            // byte cannot hold the parser mid-frame.
            if(currentTime > _next_byte_timeout)
            {
                rxState = RxState.Idle;
            }
            _next_byte_timeout = currentTime.AddMilliseconds(500);

            System.Console.WriteLine("Byte in {0}", rxState);

            switch (rxState)
            {
                case RxState.Idle:
                    this.gotRead = false;
                    // Swipe frames are stored from index 1 and index 0 is left untouched, so
                    // ParseInputReport_Level3_0x87 finds the length at data[2] and data[3]; other
                    // bytes keep the state Idle and are overwritten by the next frame.
                    this.msgbuflen = 1;

                    if (b == STX)
                        rxState = RxState.ReadSwipeLenLSB;
                    // look for the function response header
                    else if (b == ACK)
                    {
                        this.msgbuflen = 0;
                        rxState = RxState.ReadCmdSTX;
                    }
                    else if (b == NAK)
                    {
                        // A NAK alone is a complete one-byte reply, so callers see reply[0] != ACK
                        // and raise their not-acknowledged error.
                        this.msgbuflen = 0;
                        gotReply = true;
                    }
                    break;

                case RxState.ReadCmdSTX:
                    if (b == STX)
                    {
                        // Raw replies are only scanned for ETX; the other modes walk the payload
                        // as function records.
                        if (smode == FeatureReportFormat.RawString)
                            rxState = RxState.ReadEtxRaw;
                        else
                            rxState = RxState.ReadFuncId;
                    }
                    else
                        rxState = RxState.WaitIdle;
                    break;

                case RxState.ReadFuncId:
                    if (b == ETX)
                        rxState = RxState.ReadLrc;
                    else
                    {
                        // In SetFeature mode every non-ETX byte stays here; for reads each record
                        // is id, length, data. Example: ACK STX 0x30 0x01 'x' ETX LRC goes
                        // ReadFuncId, ReadFuncLen (count 1), ReadFuncData, ReadFuncId, ReadLrc,
                        // then Idle with a reply.
                        if (smode == FeatureReportFormat.SetFeature)
                            rxState = RxState.ReadFuncId;
                        else
                            rxState = RxState.ReadFuncLen;
                    }
                    break;

                case RxState.ReadFuncLen:
                    this.rxCountLeft = b;
                    // A zero-length record has no data bytes, so the next byte is another id.
                    if (b > 0)
                        rxState = RxState.ReadFuncData;
                    else
                        rxState = RxState.ReadFuncId;
                    break;

                case RxState.ReadFuncData:
                    rxCountLeft--;
                    if (rxCountLeft == 0)
                        rxState = RxState.ReadFuncId;
                    break;

                case RxState.ReadEtxRaw:
                    if (b == ETX)
                        rxState = RxState.ReadLrc;
                    break;

                case RxState.ReadLrc:
                    // The LRC byte ends the reply and is stored with it.
                    rxState = RxState.Idle;
                    gotReply = true;
                    break;

                case RxState.ReadSwipeLenLSB:
                    this.rxCountLeft = b;
                    rxState = RxState.ReadSwipeLenMSB;
                    break;

                case RxState.ReadSwipeLenMSB:
                    // LSB 0x2C then MSB 0x01 gives 300 payload bytes to read.
                    rxCountLeft += (b * 256);
                    this.swipe_lrc = this.swipe_sum = 0;
                    rxState = RxState.ReadSwipeData;
                    break;

                case RxState.ReadSwipeData:
                    // swipe_sum and swipe_lrc accumulate over payload bytes only; the checksum and
                    // LRC bytes that follow just advance the state.
                    this.swipe_sum += b;
                    this.swipe_lrc ^= b;
                    rxCountLeft--;
                    if (rxCountLeft == 0)
                        rxState = RxState.ReadSwipeCheckSum;
                    break;

                case RxState.ReadSwipeCheckSum:
                    rxState = RxState.ReadSwipeCheckLRC;
                    break;

                case RxState.ReadSwipeCheckLRC:
                    rxState = RxState.ReadSwipeETX;
                    break;

                case RxState.ReadSwipeETX:
                    rxState = RxState.Idle;
                    gotRead = true;
                    break;

            }

            if(msgbuflen < msgbuffer.Length)
            {
                this.msgbuffer[this.msgbuflen++] = b;
            }

            if (gotRead)
            {
                if(msgbuflen < msgbuffer.Length)
                {
                    // Runs after this byte is stored, so bytes left over from a longer earlier
                    // frame cannot be read as part of this one.
                    Array.Clear(msgbuffer, msgbuflen, msgbuffer.Length - msgbuflen);
                }

                Console.WriteLine("Card Swipe: {0} bytes", msgbuflen);
                gotRead = false;
                // Parsing and all event handlers run on the thread that called ProcessByte, before
                // any further bytes are processed.
                CardSwipedEventFields fields = ParseInputReport_Level3_0x87(msgbuffer);
                if (fields != null)
                {
                    fields.MsrType = "idtechser";
                    CardSwipedEventArgs csea = new CardSwipedEventArgs(fields);
                    // Each swipe raises CardInserted, CardRemoved and CardSwiped in that order
                    // with the same args object.
                    this.OnCardInserted(csea);
                    this.OnCardRemoved(csea);
                    this.OnCardSwiped(csea);
                }
            }
            else if (gotReply)
            {
                Console.WriteLine("Got reply");
                // Copied so the queued reply is not overwritten by the next frame in the shared
                // msgbuffer.
                byte[] msg = new byte[this.msgbuflen];
                Array.Copy(msgbuffer, 0, msg, 0, this.msgbuflen);

                // Enqueue comes before Release so a woken WaitReply always finds a reply to
                // dequeue.
                _replyQueue.Enqueue(msg);
                _replySem.Release();
            }
        }

        private void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if(_rxBuffer == null)
            {
                _rxBuffer = new byte[_port.ReadBufferSize];
            }
            
            // Reads at most one buffer's worth; anything beyond stays in the port's buffer.
            int count = _port.BytesToRead;
            if (count > _rxBuffer.Length)
            {
                count = _rxBuffer.Length;
            }

            int actualCount = _port.Read(_rxBuffer, 0, count);

            for (int i = 0; i < actualCount; i++)
            {
                ProcessByte(_rxBuffer[i]);
            }
        }
        
        /// <summary>
        /// Sets up 9600 baud, 8 data bits, no parity, one stop bit, with DTR and RTS raised.
        /// Returns null if Sync gets no acknowledged firmware-version reply; exceptions from Sync
        /// propagate.
        /// </summary>
        public static IDTechSecureSerial Open(string portStr)
        {
            SerialPort port = new SerialPort(portStr, 9600, Parity.None, 8, StopBits.One);
            port.DtrEnable = true;
            port.RtsEnable = true;
            port.Handshake = Handshake.None;
            port.Encoding = Encoding.ASCII;
            port.NewLine = "\r";
            port.ReadTimeout = 500;

            IDTechSecureSerial idtss = new IDTechSecureSerial(port);
            if (!idtss.Sync())
            {
                return null;
            }
            return idtss;
        }

        public void Close()
        {
            // Interlocked.Exchange gives each resource to only one caller, so repeated or
            // concurrent Close calls close each resource once.
            Semaphore sema = Interlocked.Exchange(ref _replySem, null);
            if(sema != null)
            {
                sema.Close();
            }

            SerialPort port = Interlocked.Exchange(ref _port, null);
            if(port != null)
            {
                port.Close();
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// XOR of length bytes from start; for STX 'R' 0x22 ETX it gives 0x02^0x52^0x22^0x03 =
        /// 0x71. Callers compute it over everything from STX through ETX.
        /// </summary>
        public static byte GetLrc(byte[] array, int start, int length)
        {
            byte lrc = 0;
            for (; length > 0; --length)
            {
                lrc ^= array[start++];
            }
            return lrc;
        }

        /// <summary>
        /// Writes several settings in one 'S' frame: STX, 'S', then each setting's field id, byte
        /// count and value bytes, then ETX and LRC. The first pass sizes the buffer and the second
        /// fills it; both skip nulls, so the sizes agree.
        /// </summary>
        public void SetFields(params IDTechSetting[] settings)
        {
            // calculate total buffer size
            int index = 4; // STX, command, ETX, LRC
            foreach (IDTechSetting ids in settings)
            {
                if (ids == null)
                    continue;

                this.ClearCachedValue(ids.Field);

                // Two one-byte settings give 4 + (2+1) + (2+1) = 10 bytes.
                index += 2 + ids.GetByteCount();
            }

            byte[] buf = new byte[index];

            // build to message
            buf[0] = STX;
            buf[1] = (byte)'S';
            index = 2;
            foreach (IDTechSetting ids in settings)
            {
                if (ids == null)
                    continue;

                buf[index++] = (byte)ids.Field;
                buf[index++] = (byte)ids.GetByteCount();
                int byteCount = ids.CopyTo(buf, index);
                index += byteCount;
            }
            buf[index++] = ETX;
            // The LRC covers STX through ETX; the increment then makes index the frame length.
            buf[index] = GetLrc(buf, 0, index);
            index++;
            
            // send the command
            this.smode = FeatureReportFormat.SetFeature;
            WriteToPort(buf, 0, index);

            byte[] reply = WaitReply(5000);
            if (reply == null)
                throw new ApplicationException("Timeout waiting for reply from MSR");
            // Only the first reply byte is checked; anything but ACK, e.g. NAK, throws.
            if (reply[0] != ACK)
                throw new ApplicationException("Reader did not ACK request");
        }

        private byte[] GetCachedValue(IDTechFields field)
        {
            // Returns null in every case, and the clear and set helpers below do nothing, so no
            // value is cached.
            return null;
        }

        private void ClearCachedValue(IDTechFields field)
        {
        }

        private void SetCachedValue(IDTechFields field, byte[] bytes)
        {
        }

        public void SetFieldBytes(IDTechFields field, byte[] bytes)
        {
            // GetCachedValue returns null, so whether a write is skipped depends on how
            // ArraysEqual treats a null second argument.
            if (ArraysEqual(bytes, this.GetCachedValue(field)))
            {
                Console.WriteLine("ID Tech MSR: Ignoring redundant write to field {0}", field);
                return;
            }
            // Six framing bytes share this buffer, so bytes may be at most 122 long; longer arrays
            // throw while being copied or framed.
            byte[] buf = new byte[128];

            // build to message
            int index = 0;
            buf[index++] = STX;
            buf[index++] = (byte)'S';
            buf[index++] = (byte)field;
            buf[index++] = (byte)bytes.Length;
            bytes.CopyTo(buf, index);
            index += bytes.Length;
            buf[index++] = ETX;
            buf[index] = GetLrc(buf, 0, index);
            index++;

            // send the command
            this.ClearCachedValue(field);
            this.smode = FeatureReportFormat.SetFeature;
            WriteToPort(buf, 0, index);

            buf = WaitReply(5000);
            if (buf == null)
                throw new ApplicationException("Timeout waiting for reply from MSR");
            if (buf[0] != ACK)
                throw new ApplicationException("Reader did not ACK request");

            this.SetCachedValue(field, bytes);
        }

        public void SetNumericField(IDTechFields field, int value)
        {
            byte[] bytes = new byte[1];
            // Encodes one ASCII digit: 5 becomes '5' (0x35); GetNumericField reverses it by
            // subtracting '0'.
            bytes[0] = (byte)((int)'0' + (value & 0xff));
            this.SetFieldBytes(field, bytes);
        }

        public void SetStringField(IDTechFields field, string value, bool hasLengthPrefix)
        {
            int dataLength = Encoding.ASCII.GetByteCount(value);
            byte[] buf;
            // With a prefix, a length byte comes before the text: "\r" becomes {1, 0x0D}.
            if (hasLengthPrefix)
            {
                buf = new byte[dataLength + 1];
                buf[0] = (byte)dataLength;
                Encoding.ASCII.GetBytes(value, 0, value.Length, buf, 1);
            }
            else
            {
                buf = Encoding.ASCII.GetBytes(value);
            }
            this.SetFieldBytes(field, buf);
        }

        /// <summary>
        /// Makes control characters visible for the review table: CR, LF and tab become \r, \n and
        /// \t, and any other becomes \c plus the character with bit 0x40 set, so 0x03 prints as
        /// \cC.
        /// </summary>
        private static string CleanString(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (char.IsControl(c))
                {
                    switch (c)
                    {
                        case (char)13:
                            sb.Append("\\r");
                            continue;
                        case (char)10:
                            sb.Append("\\n");
                            continue;
                        case (char)9:
                            sb.Append("\\t");
                            continue;
                    }
                    sb.Append("\\c")
                        .Append((char)(c | 0x40));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads every setting with one 'R' request and prints a tab-separated table to output.
        /// With doubleCheck, each field is re-read on its own and compared with the bulk value.
        /// </summary>
        public void ReviewAll(bool doubleCheck, TextWriter output)
        {
            byte[] buf = new byte[128];

            // build to message
            int index = 0;
            buf[index++] = STX;
            buf[index++] = (byte)'R';
            buf[index++] = 0x1f; // all
            buf[index++] = ETX;
            buf[index] = GetLrc(buf, 0, index);
            index++;

            // send the command
            this.smode = FeatureReportFormat.ReadFeature;
            WriteToPort(buf, 0, index);

            // A longer timeout than single reads, since this reply carries every field.
            buf = WaitReply(15000);
            if (buf == null)
                throw new ApplicationException("Timeout waiting for reply from MSR");
            if (buf[0] != ACK)
                throw new ApplicationException("Reader did not ACK request");

            MemoryStream ms = new MemoryStream(buf, false);
            // Skips the ACK and STX that open the reply; the rest is id, length, value triples
            // ended by ETX.
            ms.Position = 2;
            StringBuilder line = new StringBuilder("Field ID (Hex)\tField Name\tLength\tContents (Bytes)\tContents (String)");
            if(doubleCheck)
            {
                line.Append("\tConfirmed");
            }
            // print header
            output.WriteLine(line.ToString());
            while (ms.Position < ms.Length)
            {
                line.Length = 0;
                int fieldId = ms.ReadByte();
                if (fieldId == ETX) // end of fields
                    break;

                line.AppendFormat("0x{0:x2}\t", fieldId);
                // Ids not named in IDTechFields print as Unknown.
                if (Enum.IsDefined(typeof(IDTechFields), fieldId))
                    line.Append(Enum.GetName(typeof(IDTechFields), fieldId));
                else
                    line.Append("Unknown");
                line.Append('\t');

                int length = ms.ReadByte();
                line.Append(length).Append('\t');

                byte[] fieldval = new byte[length];
                ms.Read(fieldval, 0, fieldval.Length);
                line.Append(BitConverter.ToString(fieldval).Replace('-', ' ')).Append('\t');
                line.Append(CleanString(Encoding.ASCII.GetString(fieldval)));

                if (doubleCheck)
                {
                    try
                    {
                        int ackCode;
                        byte[] response = null;
                        // Reads with throwOnError false, so a non-ACK comes back in ackCode
                        // instead of as an exception.
                        response = GetFieldBytes((IDTechFields)fieldId, out ackCode, false);
                        if (ackCode != ACK)
                        {
                            line.AppendFormat("\tError 0x{0:x2}", ackCode);
                        }
                        else if (ArraysEqual(response, fieldval))
                        {
                            line.Append("\tOK");
                        }
                        else
                        {
                            line.Append("\tMismatch ").Append(BitConverter.ToString(response).Replace('-', ' '));
                        }
                    }
                    catch(TimeoutException)
                    {
                        line.Append("\tNo response from reader?");
                    }
                }

                output.WriteLine(line.ToString());
            }
        }

        public byte[] GetFieldBytes(IDTechFields field)
        {
            int ignoreAckCode;
            // Passes throwOnError as true, so a timeout or non-ACK raises ApplicationException and
            // the result is never null.
            return this.GetFieldBytes(field, out ignoreAckCode, true);
        }

        /// <summary>
        /// Sends STX 'R' field ETX LRC in ReadFeature mode and returns the len value bytes from a
        /// reply laid out as ACK STX id len value. A timeout always throws; a non-ACK throws or
        /// returns null according to throwOnError, with the first reply byte in ackCode.
        /// </summary>
        public byte[] GetFieldBytes(IDTechFields field, out int ackCode, bool throwOnError)
        {
            byte[] buf = new byte[128];

            // build to message
            int index = 0;
            buf[index++] = STX;
            buf[index++] = (byte)'R';
            buf[index++] = (byte)field;
            buf[index++] = ETX;
            buf[index] = GetLrc(buf, 0, index);
            index++;

            // send the command
            this.smode = FeatureReportFormat.ReadFeature;
            WriteToPort(buf, 0, index);

            buf = WaitReply(5000);
            if (buf == null)
                throw new ApplicationException("Timeout waiting for reply from MSR");
            ackCode = buf[0];
            if (ackCode != ACK)
            {
                if (throwOnError)
                    throw new ApplicationException("Reader did not ACK request");
                return null;
            }

            // parse result
            byte[] data = new byte[buf[3]];
            Array.Copy(buf, 4, data, 0, data.Length);
            return data;
        }

        public int GetNumericField(IDTechFields field)
        {
            // Inverse of SetNumericField: a stored '7' (0x37) returns 7.
            return GetFieldBytes(field)[0] - (int)'0';
        }

        private void WriteToPort(byte[] buffer, int start, int count)
        {
            // Returns once written; the reply arrives later through DataReceived.
            this._port.Write(buffer, start, count);
        }

    

        public string GetFirmwareVersion(bool throwOnError)
        {
            if(this._fwvercache != null)
                return this._fwvercache;

            byte[] buf = new byte[128];

            // build to message
            int index = 0;
            buf[index++] = STX;
            buf[index++] = (byte)'R';
            buf[index++] = 0x22;
            buf[index++] = ETX;
            buf[index] = GetLrc(buf, 0, index);
            index++;
            
            // send the command
            this.smode = FeatureReportFormat.RawString;
            WriteToPort(buf, 0, index);

            buf = WaitReply(5000);
            if (buf == null)
            {
                if (throwOnError)
                    throw new ApplicationException("Timeout waiting for reply from MSR");
                return null;
            }
            // Past this check the reply is ACK, STX, version text, ETX, LRC, so the text is taken
            // from offset 2 with length buf.Length - 4: a 12-byte reply gives 8 characters.
            if (buf[0] != ACK)
            {
                if (throwOnError)
                    throw new ApplicationException("Reader did not ACK request");
                return null;
            }

            // string starts at offset 2 and ends at size-2
            return this._fwvercache = Encoding.ASCII.GetString(buf, 2, buf.Length - 4);
        }

        public string GetStringField(IDTechFields field, bool hasLengthPrefix)
        {
            // The firmware version goes through the cached raw-mode read; other fields use
            // GetFieldBytes, where hasLengthPrefix means the first value byte gives the string
            // length.
            if (field == IDTechFields.FirmwareVersion)
                return GetFirmwareVersion(throwOnError: true);

            byte[] buf = GetFieldBytes(field);
            if (hasLengthPrefix)
                return Encoding.ASCII.GetString(buf, 1, buf[0]);
            else
                return Encoding.ASCII.GetString(buf);
        }
    }
}
