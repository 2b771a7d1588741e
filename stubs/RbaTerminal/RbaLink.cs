// Stands in for the link layer of an RBA payment terminal on TCP: frames are STX, payload, ETX, LRC,
// where the LRC is the XOR of the payload bytes and ETX (STX left out). Every frame received is
// answered with ACK, or NAK when its LRC is wrong; a frame that repeats the last one before any ACK
// came back is ACKed again and dropped. Each frame sent is tried up to three times, again on a NAK
// or when no ACK comes within the ACK timeout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace RbaTerminal
{
    internal sealed class RbaLink
    {
        public const byte Stx = 0x02;
        public const byte Etx = 0x03;
        public const byte Ack = 0x06;
        public const byte Nak = 0x15;
        private const int Tries = 3;
        private static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(30);

        /// <summary>The payload character set (ISO-8859-1, one byte a character).</summary>
        public static readonly Encoding Encoding = Encoding.GetEncoding(28591);

        private readonly Stream _stream;
        private readonly Action<string> _log;
        private readonly object _writeLock = new object();
        private readonly object _sendLock = new object();
        private readonly AutoResetEvent _ackEvent = new AutoResetEvent(false);
        private volatile bool _acked;
        private byte[] _lastRx;
        private DateTime _lastRxExpires;

        public RbaLink(Stream stream, Action<string> log)
        {
            _stream = stream;
            _log = log;
            AckTimeoutMs = 15000;
        }

        public int AckTimeoutMs { get; set; }

        /// <summary>Time of the last frame received from the host side.</summary>
        public DateTime LastReceived { get; private set; }

        public static byte Lrc(byte[] payload)
        {
            byte lrc = Etx;
            foreach (byte b in payload)
                lrc ^= b;
            return lrc;
        }

        public static byte[] Frame(string payload)
        {
            byte[] data = Encoding.GetBytes(payload);
            byte[] frame = new byte[data.Length + 3];
            frame[0] = Stx;
            Array.Copy(data, 0, frame, 1, data.Length);
            frame[data.Length + 1] = Etx;
            frame[data.Length + 2] = Lrc(data);
            return frame;
        }

        /// <summary>Sends one message; true once it is ACKed, false after three tries without.</summary>
        /// <summary>Ends the connection (the terminal reboots).</summary>
        public void Close()
        {
            _stream.Close();
        }

        public bool Send(string payload)
        {
            byte[] frame = Frame(payload);
            lock (_sendLock)
            {
                for (int attempt = 1; attempt <= Tries; attempt++)
                {
                    _ackEvent.Reset();
                    _log("Tx: " + Printable(payload) + (attempt > 1 ? " (try " + attempt + ")" : ""));
                    Write(frame);
                    if (_ackEvent.WaitOne(AckTimeoutMs))
                    {
                        if (_acked)
                            return true;
                        _log("Got NAK, sending again");
                    }
                    else
                        _log("No ACK, sending again");
                }
                _log("Gave up on " + Printable(payload));
                return false;
            }
        }

        /// <summary>
        /// Reads frames until the connection ends, handing each new payload to <paramref name="received"/>.
        /// </summary>
        public void Run(Action<string> received)
        {
            var buf = new byte[1024];
            List<byte> frame = null;
            byte lrc = 0;
            bool waitLrc = false;
            while (true)
            {
                int n;
                try { n = _stream.Read(buf, 0, buf.Length); }
                catch (IOException) { n = 0; }
                catch (ObjectDisposedException) { n = 0; }
                if (n <= 0)
                    return;
                for (int i = 0; i < n; i++)
                {
                    byte b = buf[i];
                    if (waitLrc)
                    {
                        waitLrc = false;
                        byte[] payload = frame.ToArray();
                        frame = null;
                        if ((lrc ^ b) != 0)
                        {
                            _log("Rx frame with bad LRC, NAK");
                            Write(new[] { Nak });
                            continue;
                        }
                        Write(new[] { Ack });
                        LastReceived = DateTime.UtcNow;
                        if (_lastRx != null && DateTime.UtcNow < _lastRxExpires && Same(payload, _lastRx))
                        {
                            _log("Rx duplicate dropped: " + Printable(Encoding.GetString(payload)));
                            continue;
                        }
                        _lastRx = payload;
                        _lastRxExpires = DateTime.UtcNow + DuplicateWindow;
                        string message = Encoding.GetString(payload);
                        _log("Rx: " + Printable(message));
                        received(message);
                    }
                    else if (frame == null)
                    {
                        if (b == Ack || b == Nak)
                        {
                            // An ACK ends the duplicate watch: the next identical frame is a new message.
                            if (b == Ack)
                                _lastRx = null;
                            _acked = b == Ack;
                            _ackEvent.Set();
                        }
                        else if (b == Stx)
                        {
                            frame = new List<byte>();
                            lrc = 0;
                        }
                    }
                    else if (b == Stx)
                    {
                        // A stray STX drops the partial frame and starts a new one.
                        frame = new List<byte>();
                        lrc = 0;
                    }
                    else
                    {
                        lrc ^= b;
                        if (b == Etx)
                            waitLrc = true;
                        else
                            frame.Add(b);
                    }
                }
            }
        }

        private void Write(byte[] bytes)
        {
            lock (_writeLock)
            {
                try
                {
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();
                }
                catch (IOException ex) { _log("Write failed: " + ex.Message); }
                catch (ObjectDisposedException) { }
            }
        }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        /// <summary>Shows control characters as &lt;FS&gt;, &lt;GS&gt; or &lt;xx&gt;.</summary>
        public static string Printable(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c == '\x1c') sb.Append("<FS>");
                else if (c == '\x1d') sb.Append("<GS>");
                else if (c == '\n') sb.Append("<LF>");
                else if (c < ' ') sb.Append('<').Append(((int)c).ToString("X2")).Append('>');
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
