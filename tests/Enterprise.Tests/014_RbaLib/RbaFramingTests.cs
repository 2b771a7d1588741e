using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using RbaLib;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// The RBA link framing of RbaCommManager, seen from the terminal's end of a loopback connection:
    /// STX payload ETX LRC (XOR of payload and ETX), each frame answered with ACK or NAK.
    /// </summary>
    public class RbaFramingTests : IDisposable
    {
        private const byte Stx = 0x02, Etx = 0x03, Ack = 0x06, Nak = 0x15;

        private readonly TcpListener _listener;
        private readonly Socket _terminal;
        private readonly NetworkStream _wire;
        private readonly RbaCommManager _comm;

        public RbaFramingTests()
        {
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            _terminal = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _terminal.Connect((IPEndPoint)_listener.LocalEndpoint);
            Socket driverSide = _listener.AcceptSocket();
            _wire = new NetworkStream(_terminal) { ReadTimeout = 5000 };
            _comm = new RbaCommManager(new LogShim(NullMsrLogger.NullLogger), new TeliumNetworkStream(new SocketDevice(driverSide)));
        }

        public void Dispose()
        {
            _terminal.Close();
            _comm.Dispose();
            _listener.Stop();
        }

        private static byte[] Frame(string payload, byte? lrc = null)
        {
            byte[] p = Encoding.ASCII.GetBytes(payload);
            byte x = Etx;
            foreach (byte b in p)
                x ^= b;
            var f = new byte[p.Length + 3];
            f[0] = Stx;
            p.CopyTo(f, 1);
            f[p.Length + 1] = Etx;
            f[p.Length + 2] = lrc ?? x;
            return f;
        }

        private byte[] ReadBytes(int n)
        {
            var buf = new byte[n];
            for (int got = 0; got < n; )
            {
                int r = _wire.Read(buf, got, n - got);
                if (r <= 0)
                    throw new EndOfStreamException();
                got += r;
            }
            return buf;
        }

        private void StartReader()
        {
            var reader = new Thread(() => { try { while (_comm.ReadMessage() != null) { } } catch (Exception) { } });
            reader.IsBackground = true;
            reader.Start();
        }

        [Fact]
        public void SentFrameCarriesTheLrcOfPayloadAndEtx()
        {
            StartReader();
            bool sent = false;
            var writer = new Thread(() => sent = _comm.WriteMessage(Encoding.ASCII.GetBytes("11."), 0, 3, SendMessageOptions.None));
            writer.Start();

            // '1' ^ '1' ^ '.' ^ ETX = 0x2D
            Assert.Equal(new byte[] { Stx, (byte)'1', (byte)'1', (byte)'.', Etx, 0x2D }, ReadBytes(6));
            _wire.WriteByte(Ack);
            Assert.True(writer.Join(5000));
            Assert.True(sent);
        }

        [Fact]
        public void FrameWithBadLrcIsNakedAndDroppedGoodOneAckedAndReturned()
        {
            byte[] bad = Frame("11.00", 0x00);
            byte[] good = Frame("11.00");
            _wire.Write(bad, 0, bad.Length);
            _wire.Write(good, 0, good.Length);

            Assert.Equal("11.00", Encoding.ASCII.GetString(_comm.ReadMessage()));
            Assert.Equal(new byte[] { Nak, Ack }, ReadBytes(2));
        }

        [Fact]
        public void NakedFrameIsSentAgainUntilAcked()
        {
            StartReader();
            bool sent = false;
            var writer = new Thread(() => sent = _comm.WriteMessage(Encoding.ASCII.GetBytes("00.0000"), 0, 7, SendMessageOptions.None));
            writer.Start();

            byte[] expected = Frame("00.0000");
            Assert.Equal(expected, ReadBytes(expected.Length));
            _wire.WriteByte(Nak);
            Assert.Equal(expected, ReadBytes(expected.Length));
            Thread.Sleep(200); // a second resend would come now, before the terminal's ACK
            _wire.WriteByte(Ack);

            Assert.True(writer.Join(5000));
            Assert.True(sent);
            Assert.Equal(0, _terminal.Available);
        }

        [Fact]
        public void RepeatedFrameIsAckedAgainButReturnedOnce()
        {
            byte[] first = Frame("10.0");
            byte[] second = Frame("11.00");
            _wire.Write(first, 0, first.Length);
            _wire.Write(first, 0, first.Length);
            _wire.Write(second, 0, second.Length);

            Assert.Equal("10.0", Encoding.ASCII.GetString(_comm.ReadMessage()));
            Assert.Equal("11.00", Encoding.ASCII.GetString(_comm.ReadMessage()));
            Assert.Equal(new byte[] { Ack, Ack, Ack }, ReadBytes(3));
        }
    }
}
