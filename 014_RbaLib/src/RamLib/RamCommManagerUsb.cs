/*
 * Carries framed messages over a byte stream: outgoing payloads are wrapped with STX, a two-byte
 * length, a control byte, DLE escaping, an XOR checksum and ETX, and incoming bytes are parsed one
 * at a time by a state machine in FrameDecoder. Delivery uses a stop-and-wait scheme where each
 * data frame carries an even or odd sequence bit and must be answered with the matching ACK0 or
 * ACK1 before the next is sent. EstablishLink must succeed before SendMessage, which retransmits
 * and reports link loss. Sending threads block on _ackEvent while the receive path sets _acked and
 * signals it under _ackLock.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using MsrLib;
using MsrLib.Logging;
using RbaLib;

namespace RamLib
{
class RamCommManagerUsb : RamCommManager {
    /// <summary>
    /// Send-side link progress: SentLinkSetup after the setup frame goes out, AwaitingLinkSetup
    /// after the device ACK0s it, Established once the device's own setup frame arrives.
    /// </summary>
    private enum LinkStatus : int {
        NoLink = -1,
        Established = 0,
        SentLinkSetup = 1,
        AwaitingLinkSetup = 2,
    }

    /// <summary>
    /// Values match the control byte masked with 0b101, so 0xFA maps to Even, 0xFB to Odd and 0xFE
    /// to SetupLink (0xFE &amp; 0b101 = 4).
    /// </summary>
    private enum MessageSequence : int {
        NoLink = -1,
        Even = 0,
        Odd = 1,

        // RAM appears to use the least significant bit as a byte _sendSequence number
        // to debug.  The other bits seem to have other meanings, though I couldn't figure
        // those out (with protocol trace enabled, they appeared to be have values corresponding
        // to whether or not the message was the last message, whether we expected an ACK, and 
        // what value we were expecting as an ACK)
        SetupLink = 4,
    }

    public RamCommManagerUsb(IGenericStreamDevice stream, IStreamPump pump, LogShim logger) :
        base(stream, pump, logger)
    {
    }

    public override void Dispose() {
        // Held so the event is not closed while a write under the same lock is in progress.
        lock (_writeLock) {
            _ackEvent.Close();

            base.Dispose();
        }
    }
    private void TraceAck(string message)
    {
    }
    /// <summary>
    /// Bytes may arrive split across calls; partial-frame state lives in fields, so a frame can
    /// start in one buffer and end in another. Returns false only for a non-positive count, which
    /// is treated as disconnect or error.
    /// </summary>
    protected override bool FrameDecoder(byte[] buffer, int offset, int count) {
        if (count <= 0) {
            LogMessage(MsrLogLevel.Verbose, "Device disconnected or other error ({0})", count);
            return false;
        }
        if (buffer.Length - offset < count)
            throw new ArgumentException();

        for(int i = offset ; i < offset + count ; i++) {
            byte c = buffer[i];
            // DLE itself is never stored; it only marks that the following byte was offset by 0x20
            // on the wire.
            if (c == DLE) {
                _escapeNextChar = true;
                continue;
            }
            if (_escapeNextChar) { //DLE + x
                // Unescaping happens before the state switch, so every state, including length,
                // control and checksum, sees the real byte value.
                c -= 0x20;
                _escapeNextChar = false;
            }

            switch (_readState) {
                case ReadMessageState.WaitSTX:
                    if (c == STX) {
                        // The argument is the count of bytes from STX to the end of this chunk and
                        // only sizes the list's initial capacity.
                        ProcessStx(offset + count - i);
                        continue;
                    }
                    if (c == ACK0 || c == ACK1) {
                        ProcessAck(c);
                        continue;
                    }
                    break;

                case ReadMessageState.WaitLen:
                    _curMessageLrc ^= c;
                    // High byte of the big-endian length; the low byte is OR-ed in by the next
                    // state.
                    _curMessageLen = c << 8;
                    _readState = ReadMessageState.WaitLen2;
                    break;

                case ReadMessageState.WaitLen2:
                    _curMessageLrc ^= c;
                    _curMessageLen |= c;
                    // Example: a 5-byte payload is sent with length field 7 (see
                    // ConstructRawMessage), so 7 - 2 = 5 payload bytes are collected.
                    _curMessageLen -= 2; //Doesn't appear to count control and LRC bytes

                    _readState = ReadMessageState.WaitControl;
                    break;

                case ReadMessageState.WaitControl:
                    ProcessControlByte(c);
                    break;

                case ReadMessageState.WaitLRC:
                    // Payload bytes are collected until the declared count is reached; the byte
                    // after them is taken as the checksum.
                    if (_curMessage.Count < _curMessageLen) {
                        _curMessage.Add(c);
                        _curMessageLrc ^= c;
                        // The guard keeps a corrupted length field from letting the buffer grow
                        // without bound; the partial frame is dropped and parsing resumes at the
                        // next STX.
                        if (_curMessage.Count > RamCommManager.MAX_MESSAGE_SIZE) {
                            LogMessage(MsrLogLevel.Warning, "Improbably long message received, discarding message");
                            _readState = ReadMessageState.WaitSTX;
                            _curMessage = null;
                        }
                    } else {
                        //Doesn't get escaped
                        _curMessageLrc ^= c;
                        _readState = ReadMessageState.WaitETX;
                    }
                    break;

                case ReadMessageState.WaitETX:
                    // Whatever byte arrives in this state completes the frame; its value is not
                    // used.
                    ProcessEtx();
                    continue;
            }
        }
        return count >= 0;
    }
    private void ProcessStx(int size_hint) {
        //The message size we got doesn't include the LRC or the message control byte
        _curMessage = new List<byte>(size_hint >= 0 ? size_hint : 0);
        // Seeding with STX mirrors the sender's checksum, which starts from STX too.
        _curMessageLrc = STX;
        _readState = ReadMessageState.WaitLen;
    }
    private void ProcessControlByte(byte b) {
        // Only logs; a byte with the wrong high bits still updates the checksum and sets the
        // sequence.
        if ((b & 0xFA) != 0xFA) {
            LogMessage(MsrLogLevel.Warning, "Received message with invalid Control character: 0x{0}", b.ToString("X2"));
        }
        _curMessageLrc ^= b;
        _readState = ReadMessageState.WaitLRC;
        // Bits 0 and 2 select the sequence; e.g. 0xFB & 0b101 = 1 gives Odd.
        _receivedSequence = (MessageSequence)(b & 0b101);
    }
    // pretty-print protocol messages for debugging
    private void LogRxMessage(string message)
    {
        // Prefix shows the sequence number, e.g. "Rx4:" for a setup-link frame.
        LogMessage(MsrLogLevel.Debug4,"Rx" + (int)_receivedSequence + ": " + message);
    }
    private void LogRxMessage(string format, params object[] args)
    {
        LogMessage(MsrLogLevel.Debug4, "Rx" + (int)_receivedSequence + ": " + format, args);
    }
    /// <summary>
    /// A complete message has been received
    /// </summary>
    private void ProcessEtx() {
        _readState = ReadMessageState.WaitSTX;
        // The checksum covers STX, both length bytes, control, payload and the checksum byte
        // itself, so a valid frame XORs to zero.
        if (_curMessageLrc != 0) {
            LogMessage(MsrLogLevel.Warning, "Received message with invalid LRC.  Mismatch: {0} != 0", _curMessageLrc);
            WriteNak();
            return;
        }

        byte[] message = _curMessage.ToArray();
        _curMessage = null;

        LogReceivedMessage(message);

        // there is no way to recover from a ram/pc _readState confusion.
        // just ignore the message assuming due to a transient line error
        // and pray for a resend from the sender.
        if (_receivedSequence != _expectedSequence) {
            LogMessage(MsrLogLevel.Warning, "Received message with unexpected sequence number");
            WriteNak();
            return;
        }

        // A setup-link frame is ACKed before the reply is processed so the device sees ACK0 and
        // the expected sequence moves to Odd first.
        if (_receivedSequence == MessageSequence.SetupLink) {
            WriteAck();
            ProcessSetupLinkReply();
            return;
        }
        WriteAck();
        PassMessageToApplicationLayer(message);
    }
    private void WriteAck() {
        // The ACK byte mirrors the received sequence and flips the expected one, so Even and Odd
        // frames must alternate.
        switch (_receivedSequence) {
            case MessageSequence.SetupLink:
            case MessageSequence.Even:
                TraceAck("Tx: ACK0");
                WriteToDevice(new byte[] { ACK0 }, 0, 1);
                _expectedSequence = MessageSequence.Odd;
                break;
            case MessageSequence.Odd:
                TraceAck("Tx: ACK1");
                WriteToDevice(new byte[] { ACK1 }, 0, 1);
                _expectedSequence = MessageSequence.Even;
                break;
        }
    }
    private void WriteNak() {
        // A NAK is the ACK of the previous frame: expecting Even means Odd was last accepted, so
        // ACK1 is repeated. With NoLink or SetupLink expected, nothing is sent.
        switch (_expectedSequence) {
            case MessageSequence.Even:
                LogMessage(MsrLogLevel.Warning, "Tx: NAK0 (ACK1)"); //byte sent out is an ACK1
                WriteToDevice(new byte[] { ACK1 }, 0, 1);
                break;
            case MessageSequence.Odd:
                LogMessage(MsrLogLevel.Warning, "Tx: NAK1 (ACK0)"); //byte sent out is an ACK0
                WriteToDevice(new byte[] { ACK0 }, 0, 1);
                break;
        }
    }
    private void LogReceivedMessage(byte[] message) {
        if (message.Length == 0) {
            if (_receivedSequence == MessageSequence.SetupLink)
                LogRxMessage("Setup Link message");
            else
                LogRxMessage("Empty message");
            return;
        }

        // Empty payloads are handled above, so this only formats non-empty messages.
        string msgString = RamUtil.PrintableString.CreateRawString(message, 0, message.Length);

        LogRxMessage(msgString);
    }
    private void ResetLinkState() {
        // Clears both directions' sequence tracking and any half-parsed frame, so stale bytes from
        // an earlier session cannot complete a frame.
        _sendSequence = MessageSequence.NoLink;
        _linkStatus = LinkStatus.NoLink;
        _expectedSequence = MessageSequence.NoLink;

        _readState = ReadMessageState.WaitSTX;
        _escapeNextChar = false;
    }
    public override bool EstablishLink()
    {
        ResetLinkState();
        LogMessage(MsrLogLevel.Debug4, "Tx: Setup Link message");
        // Up to MAX_LINK_ATTEMPTS sends, each waiting up to LinkTimeout milliseconds.
        for (int tries = MAX_LINK_ATTEMPTS - 1 ; tries >= 0 ; --tries) {
            lock (_ackLock) {
                // Set under _ackLock so the receive thread never sees a half-updated link state
                // while processing an ACK.
                _sendSequence = MessageSequence.SetupLink;
                _expectedSequence = MessageSequence.SetupLink;
                _linkStatus = LinkStatus.SentLinkSetup;
                _acked = false;
                _ackEvent.Reset();
            }
            // Force link
            WriteToDevice(new byte[] { STX, DLE, 0x20, DLE, 0x22, 0xFE, 0xFE, ETX }, 0, 8);
            // The device's ACK0 alone does not wake this wait, because ProcessAck returns early
            // for SetupLink; only ProcessSetupLinkReply sets _acked and signals once the device's
            // own setup frame arrives.
            if (_ackEvent.WaitOne(LinkTimeout, false) && _acked) {
                return true;
            }
            LogMessage(MsrLogLevel.Verbose, "Timeout waiting for link, {0}", tries > 0 ? "retransmitting" : "giving up");
        }
        return false;
    }
    public override bool SendMessage(byte[] buffer, SendMessageOptions opts, Object description) {
        if (buffer == null)
            throw new ArgumentNullException("buffer");
        if (buffer.Length == 0)
            throw new ArgumentException("Message too short", "buffer");
        // Rejects at MAX_MESSAGE_SIZE and above, one byte stricter than the receive-side limit.
        if (buffer.Length >= RamCommManager.MAX_MESSAGE_SIZE)
            throw new ArgumentException("Message too long", "buffer");
        if (_linkStatus != LinkStatus.Established)
            throw new InvalidOperationException("Link not established.");

        string bufferString = (opts & SendMessageOptions.NoTrace) != 0
            ? "Unlogged message" : RamUtil.PrintableString.CreateRawString(buffer, 0, buffer.Length);
        LogMessage(MsrLogLevel.Debug4, "Tx{0}: {1}", (int)_sendSequence, bufferString);

        // Built once with the current sequence bit; retransmits reuse it, which stays correct
        // because _sendSequence changes only when the matching ACK arrives.
        byte[] fullMessage = ConstructRawMessage(buffer);

        // Re-transmit thrice
        for (int tries = 2 ; tries >= 0 ; --tries) {
            lock (_ackLock) {
                _acked = false;
                _ackEvent.Reset();
            }
            WriteToDevice(fullMessage, 0, fullMessage.Length);

            // A signal with _acked false means a wrong-sequence ACK was seen; that still counts as
            // one of the three tries.
            if (_ackEvent.WaitOne(AckTimeout)) {
                if (_acked)
                    return true;
                LogMessage(MsrLogLevel.Verbose, "Non ACK, retransmitting");
            } else {
                LogMessage(MsrLogLevel.Verbose, "Timeout waiting for ACK{0}, {1}", (int)_sendSequence, tries > 0 ? "retransmitting" : "giving up");
            }
        }

        // After three failed tries the link is marked down, so later SendMessage calls throw until
        // EstablishLink succeeds again.
        _linkStatus = LinkStatus.NoLink;
        OnLinkLost();
        return false;
    }
    private byte[] ConstructRawMessage(byte[] buffer) {
        // compute _checksum on the UNESCAPED message while escaping it
        int dataSize = buffer.Length + 2; //2 bytes count the message size
        List<byte> fullMessage = new List<byte>(dataSize + 4);
        byte checksum = STX;
        fullMessage.Add(STX);
        // AddEscapedByte is given the running checksum by reference, so the header, control and
        // payload all feed it in wire order.
        RamUtil.AddEscapedByte(fullMessage, dataSize >> 8, ref checksum);
        RamUtil.AddEscapedByte(fullMessage, dataSize, ref checksum);
        RamUtil.AddEscapedByte(fullMessage, GetControlByte(), ref checksum);
        foreach (byte b in buffer)
            RamUtil.AddEscapedByte(fullMessage, b, ref checksum);
        // Must append the generated _checksum in escaped form
        RamUtil.AddEscapedByte(fullMessage, checksum, ref checksum);
        fullMessage.Add(ETX);
        return fullMessage.ToArray();
    }
    /// <summary>
    /// Returns the byte that represents the Message Control Byte for the given message sequence
    /// Ref pg 42 of UGRAD002-002412 Rev. B
    /// </summary>
    /// <returns>Proper value of Message Control Byte</returns>
    private byte GetControlByte()
    {
        // Each value, masked with 0b101 on the receive side, gives back the same enum value.
        // NoLink throws, which SendMessage's Established check rules out for data frames.
        switch (_sendSequence)
        {
            case MessageSequence.SetupLink:
                return 0b11111110;
            case MessageSequence.Odd:
                return 0b11111011;
            case MessageSequence.Even:
                return 0b11111010;
            default:
                throw new NotSupportedException(
                    "Attempted to send control byte for unknown state: {0}" + _sendSequence.ToString());
        }
    }
    private void ProcessSetupLinkReply() {
        // Either state is accepted because the device's setup frame may arrive whether or not its
        // ACK0 was seen first.
        if (_linkStatus == LinkStatus.AwaitingLinkSetup || _linkStatus == LinkStatus.SentLinkSetup) {
            LogMessage(MsrLogLevel.Information, "Got Setup Link reply, link is now established");
            _linkStatus = LinkStatus.Established;
            // The first data frame after setup is sent as Odd.
            _sendSequence = MessageSequence.Odd;
            // Wakes EstablishLink, which checks _acked after its wait.
            lock (_ackLock) {
                if (_ackEvent != null) {
                    _acked = true;
                    _ackEvent.Set();
                }
            }
        } else {
            LogMessage(MsrLogLevel.Warning, "Got unexpected Setup Link message in state {0}, ignoring", _linkStatus);
        }
    }
    private void ProcessAck(byte b) {
        lock (_ackLock) {
            // ACK0 answers an Even frame or the setup frame; any other ACK0 gets a NAK and leaves
            // _acked false.
            if (b == ACK0) {
                switch (_sendSequence) {
                    case MessageSequence.Even:
                        TraceAck("Got ACK0");
                        _acked = true;
                        _sendSequence = MessageSequence.Odd;
                        break;
                    case MessageSequence.SetupLink:
                        TraceAck("Got ACK0 (SL)");
                        _sendSequence = MessageSequence.Odd;
                        _linkStatus = LinkStatus.AwaitingLinkSetup;
                        // Returns without signalling, so EstablishLink keeps waiting for the
                        // device's setup-link frame.
                        return;
                    default:
                        LogMessage(MsrLogLevel.Warning, "Got ACK0 (ERR)");
                        WriteNak();
                        break;
                }
            } else if (b == ACK1) {
                // ACK1 is valid only for an Odd frame; it advances the sequence to Even.
                if (_sendSequence == MessageSequence.Odd) {
                    TraceAck("Got ACK1");
                    _acked = true;
                    _sendSequence = MessageSequence.Even;
                } else {
                    LogMessage(MsrLogLevel.Warning, "Got ACK1 (ERR)");
                    WriteNak();
                }
            } else {
                LogMessage(MsrLogLevel.Warning, "Got non-ACK!");
            }

            // Signalled for both good and wrong ACKs, so SendMessage wakes at once and reads
            // _acked to decide whether to retransmit.
            if (_ackEvent != null) {
                _ackEvent.Set();
            }
        }
    }

    private enum ReadMessageState : int {
        WaitSTX,
        WaitLen,
        WaitLen2,
        WaitControl,
        WaitLRC,
        WaitETX,
    };

    private const byte ACK0 = 0x06;
    private const byte ACK1 = 0x05;
    private const byte STX = 0x02;
    private const byte ETX = 0x03;
    private const byte DLE = 0x07;

    /// <summary>
    /// Per-attempt waits; EstablishLink can block up to ten times LinkTimeout, SendMessage up to
    /// three times AckTimeout.
    /// </summary>
    private const int LinkTimeout = 5000;   //In ms
    private const int AckTimeout = 2000;     //In ms
    private const int MAX_LINK_ATTEMPTS = 10;
    private const MsrLogLevel LINK_ERROR_DEBUG_LEVEL = MsrLogLevel.Warning;
    private const bool ShouldDropAck = false;
    private const bool TraceAckMessages = false;

    /// <summary>
    /// Flipped by WriteAck after each accepted frame and compared in ProcessEtx against the control
    /// byte of each new frame.
    /// </summary>
    private MessageSequence _expectedSequence = MessageSequence.NoLink; //Sequence number of next expected message
    private MessageSequence _receivedSequence = MessageSequence.NoLink; //Sequence of last received message

    private ReadMessageState _readState;
    private readonly object _ackLock = new object();    //Control access to ack queue 
    /// <summary>
    /// Auto-reset, and also reset before each send, so a signal left over from an earlier exchange
    /// cannot satisfy the next wait.
    /// </summary>
    private readonly AutoResetEvent _ackEvent = new AutoResetEvent(false);  //If signalled, the message handler got an ACK

    /// <summary>
    /// Advanced only in ProcessAck and ProcessSetupLinkReply, under _ackLock, once the matching ACK
    /// or setup reply arrives.
    /// </summary>
    private MessageSequence _sendSequence = MessageSequence.NoLink; //Sequence of next message to transimt
    private LinkStatus _linkStatus = LinkStatus.NoLink;
    /// <summary>
    /// Persists between FrameDecoder calls, so a DLE at the end of one chunk escapes the first byte
    /// of the next.
    /// </summary>
    private bool _escapeNextChar = false;

    /// <summary>
    /// Accumulation buffer while receiving message
    /// </summary>
    private List<byte> _curMessage;
    /// <summary>
    /// Declared message length
    /// </summary>
    private int _curMessageLen;
    /// <summary>
    /// Calculated message LRC
    /// </summary>
    private byte _curMessageLrc;
    /// <summary>
    /// Status of last ACK/NAK received
    /// </summary>
    private bool _acked;
}
}
