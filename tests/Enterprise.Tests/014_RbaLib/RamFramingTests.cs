using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MsrLib;
using RamLib;
using RbaLib;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// The RAM link framing of RamCommManagerUsb (over TCP, as the RAM factory builds it for a
    /// socket), seen from the terminal's end of a loopback connection: STX, 2-byte length, control
    /// byte, payload, LRC, ETX, every byte between STX and ETX below 0x20 sent as DLE + byte+0x20,
    /// the XOR of STX..LRC zero; ACK0/ACK1 follow the sequence bit and a NAK is the other ACK.
    /// </summary>
    public class RamFramingTests : IDisposable
    {
        private const byte Stx = 0x02, Etx = 0x03, Dle = 0x07, Ack0 = 0x06, Ack1 = 0x05;

        private readonly TcpListener _listener;
        private readonly Socket _terminal;
        private readonly NetworkStream _wire;
        private readonly TcpRamCommManager _comm;
        private readonly BlockingCollection<byte[]> _received = new BlockingCollection<byte[]>();

        public RamFramingTests()
        {
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            _terminal = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _terminal.Connect((IPEndPoint)_listener.LocalEndpoint);
            var stream = new RamNetworkStream2(new SocketDevice(_listener.AcceptSocket()));
            _wire = new NetworkStream(_terminal) { ReadTimeout = 5000 };
            _comm = new TcpRamCommManager(stream, stream, null);
            _comm.StartReading(m => _received.Add(m));
        }

        public void Dispose()
        {
            _terminal.Close();
            _comm.Dispose();
            _listener.Stop();
        }

        /// <summary>The terminal's own encoder: length counts control and LRC bytes.</summary>
        private static byte[] Frame(byte control, byte[] payload, bool breakLrc = false)
        {
            var body = new List<byte> { (byte)((payload.Length + 2) >> 8), (byte)(payload.Length + 2), control };
            body.AddRange(payload);
            byte lrc = Stx;
            foreach (byte b in body)
                lrc ^= b;
            body.Add(breakLrc ? (byte)(lrc ^ 0x5A) : lrc);

            var frame = new List<byte> { Stx };
            foreach (byte b in body)
            {
                if (b < 0x20) { frame.Add(Dle); frame.Add((byte)(b + 0x20)); }
                else frame.Add(b);
            }
            frame.Add(Etx);
            return frame.ToArray();
        }

        private byte ReadByte()
        {
            int b = _wire.ReadByte();
            Assert.NotEqual(-1, b);
            return (byte)b;
        }

        /// <summary>Reads one frame from the driver, checks its LRC and returns control + payload.</summary>
        private byte[] ReadFrame()
        {
            Assert.Equal(Stx, ReadByte());
            var body = new List<byte>();
            for (byte b = ReadByte(); b != Etx; b = ReadByte())
                body.Add(b == Dle ? (byte)(ReadByte() - 0x20) : b);
            byte xor = Stx;
            foreach (byte b in body)
                xor ^= b;
            Assert.Equal(0, xor);
            Assert.Equal(body.Count - 2, (body[0] << 8 | body[1]));
            return body.GetRange(2, body.Count - 3).ToArray();
        }

        private void EstablishLink()
        {
            Task<bool> link = Task.Run(() => _comm.EstablishLink());
            var setup = new byte[8];
            for (int i = 0; i < setup.Length; i++)
                setup[i] = ReadByte();
            Assert.Equal(new byte[] { Stx, Dle, 0x20, Dle, 0x22, 0xFE, 0xFE, Etx }, setup);

            _wire.WriteByte(Ack0);
            _wire.Write(Frame(0xFE, new byte[0]), 0, Frame(0xFE, new byte[0]).Length);
            Assert.True(link.Wait(5000) && link.Result);
            Assert.Equal(Ack0, ReadByte());
        }

        [Fact]
        public void LinkSetupThenFramesBothWaysWithEscapingAndAlternatingAcks()
        {
            EstablishLink();

            // Terminal -> driver: the first data frame carries the odd sequence bit; control bytes
            // in the payload travel escaped and arrive as they were.
            byte[] payload = { 0x90, 0x00, Stx, Etx, Dle, 0x41 };
            byte[] frame = Frame(0xFB, payload);
            _wire.Write(frame, 0, frame.Length);
            Assert.Equal(Ack1, ReadByte());
            Assert.True(_received.TryTake(out byte[] message, 5000));
            Assert.Equal(payload, message);

            // The next one is even and answered with ACK0.
            frame = Frame(0xFA, new byte[] { 0x01, 0x02 });
            _wire.Write(frame, 0, frame.Length);
            Assert.Equal(Ack0, ReadByte());
            Assert.True(_received.TryTake(out message, 5000));
            Assert.Equal(new byte[] { 0x01, 0x02 }, message);

            // Driver -> terminal: a command goes out odd after the link setup, and the ACK1 ends
            // the send.
            byte[] command = { 0xFF, 0x0B, 0x00, 0x00, 0x00 };
            Task<bool> send = Task.Run(() => _comm.SendMessage(command, SendMessageOptions.None, null));
            byte[] sent = ReadFrame();
            Assert.Equal(0xFB, sent[0]);
            Assert.Equal(command, new ArraySegment<byte>(sent, 1, sent.Length - 1));
            _wire.WriteByte(Ack1);
            Assert.True(send.Wait(5000) && send.Result);
        }

        [Fact]
        public void BadLrcOrWrongSequenceIsNakedAndDropped()
        {
            EstablishLink();

            // Expected odd: a bad LRC is answered with the NAK for odd, which is ACK0.
            byte[] frame = Frame(0xFB, new byte[] { 0x90, 0x00 }, breakLrc: true);
            _wire.Write(frame, 0, frame.Length);
            Assert.Equal(Ack0, ReadByte());

            // Still expecting odd: an even frame is out of sequence and is NAKed the same way.
            frame = Frame(0xFA, new byte[] { 0x90, 0x00 });
            _wire.Write(frame, 0, frame.Length);
            Assert.Equal(Ack0, ReadByte());
            Assert.False(_received.TryTake(out _, 200));

            // The resend with the right sequence and LRC goes through.
            frame = Frame(0xFB, new byte[] { 0x90, 0x00 });
            _wire.Write(frame, 0, frame.Length);
            Assert.Equal(Ack1, ReadByte());
            Assert.True(_received.TryTake(out byte[] message, 5000));
            Assert.Equal(new byte[] { 0x90, 0x00 }, message);
        }
    }
}
