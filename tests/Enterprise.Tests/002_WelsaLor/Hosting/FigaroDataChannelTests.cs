using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MsrLib.Logging;
using WelsaLor.SynolixConn;
using Xunit;

namespace Enterprise.Tests.WelsaLorHosting
{
    /// <summary>
    /// The Figaro side of a workstation's outbound data channel over loopback: the POI proxy
    /// handshake the workstation opens with (as its PoiProxyClientFactory writes it), then
    /// length-framed request/response exchanges.
    /// </summary>
    public class FigaroDataChannelTests
    {
        private sealed class NullLogger : IMsrLogger
        {
            public bool WillLog(MsrLogLevel level) { return false; }
            public void LogMessage(MsrLogLevel level, string message) { }
            public void LogMessage(MsrLogLevel level, string format, params object[] args) { }
        }

        private const int NoReply = 2;

        // The workstation's handshake: magic, payload size, level, type, mflags, oflags, then
        // the VLI-length-prefixed key/value strings.
        private static byte[] InitMessage(int mflags, params string[] keysAndValues)
        {
            var payload = new MemoryStream();
            var bw = new BinaryWriter(payload);
            bw.Write((ushort)1);
            bw.Write((ushort)1);
            bw.Write(mflags);
            bw.Write(0);
            bw.Write(keysAndValues.Length / 2);
            foreach (var s in keysAndValues)
            {
                byte[] b = Encoding.UTF8.GetBytes(s);
                bw.Write((byte)b.Length);
                bw.Write(b);
            }
            bw.Flush();
            var msg = new MemoryStream();
            var mw = new BinaryWriter(msg);
            mw.Write(0x504F4950524F5859UL);
            mw.Write((int)payload.Length);
            mw.Write(payload.ToArray());
            mw.Flush();
            return msg.ToArray();
        }

        private static void Connected(out TcpClient workstation, out NetworkStream figaro)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                workstation = new TcpClient();
                workstation.Connect((IPEndPoint)listener.LocalEndpoint);
                figaro = new NetworkStream(listener.AcceptSocket(), true);
            }
            finally
            {
                listener.Stop();
            }
        }

        private static byte[] ReadFully(Stream s, int count)
        {
            var data = new byte[count];
            for (int pos = 0; pos < count; )
            {
                int n = s.Read(data, pos, count - pos);
                if (n <= 0)
                    throw new EndOfStreamException();
                pos += n;
            }
            return data;
        }

        [Fact]
        public void HandshakeThenRequestAndResponseRoundTrip()
        {
            Connected(out TcpClient workstation, out NetworkStream figaro);
            using (workstation)
            using (figaro)
            {
                var ws = workstation.GetStream();
                byte[] init = InitMessage(NoReply, "workstationId", "WS1", "laneId", "2", "receiptCulture", "en-US");
                ws.Write(init, 0, init.Length);

                var proxy = new PoiProxyClient(new NullLogger(), figaro);
                proxy.Start();
                Assert.True(proxy.WaitUntilReady(5000));
                Assert.True(proxy.Success);
                Assert.Equal("WS1", proxy.DeviceInfo["workstationId"]);
                Assert.Equal("2", proxy.DeviceInfo["laneId"]);

                var conn = new SynolixConnection(figaro, "loopback", new NullLogger(), "WS1.2", "en-US", null, "WS1");

                // The workstation answers each framed request with a framed response.
                var answer = Task.Run(() =>
                {
                    int len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadFully(ws, 4), 0));
                    string req = Encoding.ASCII.GetString(ReadFully(ws, len));
                    byte[] rsp = Encoding.ASCII.GetBytes("RSP:" + req);
                    ws.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(rsp.Length)), 0, 4);
                    ws.Write(rsp, 0, rsp.Length);
                });

                byte[] response = conn.SendRequest(Encoding.ASCII.GetBytes("POITRANS_REQ"), 5000);
                Assert.True(answer.Wait(5000));
                Assert.Equal("RSP:POITRANS_REQ", Encoding.ASCII.GetString(response));
            }
        }

        [Fact]
        public void HandshakeExpectingAReplyIsRefused()
        {
            Connected(out TcpClient workstation, out NetworkStream figaro);
            using (workstation)
            using (figaro)
            {
                byte[] init = InitMessage(0, "workstationId", "WS1");
                workstation.GetStream().Write(init, 0, init.Length);

                var proxy = new PoiProxyClient(new NullLogger(), figaro);
                proxy.Start();
                Assert.True(proxy.WaitUntilReady(5000));
                Assert.False(proxy.Success);
            }
        }

        [Fact]
        public void WorkstationGoingAwayLosesTheConnectionOnce()
        {
            Connected(out TcpClient workstation, out NetworkStream figaro);
            using (figaro)
            {
                var conn = new SynolixConnection(figaro, "loopback", new NullLogger(), "WS1", null, null, "WS1");
                var lost = new List<SynolixConnection>();
                conn.ConnectionLost += c => lost.Add(c);

                workstation.Close();

                Assert.ThrowsAny<IOException>(() => conn.SendRequest(new byte[] { 1 }, 5000));
                Assert.Throws<ObjectDisposedException>(() => conn.SendRequest(new byte[] { 1 }, 5000));
                Assert.Equal(new[] { conn }, lost);
            }
        }
    }
}
