using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Specialized;
using MsrLib.Logging;
using Synolix.Codec.Standard;
using WelsaLor;
using WelsaLor.Logging;
using WelsaLor.SynolixConn;
using WelsaLor.Util;
using Xunit;

namespace Enterprise.Tests.WelsaLorHosting
{
    /// <summary>
    /// A workstation's outbound data channel to the Figaro front end over loopback: the POI proxy
    /// handshake it opens with, then length-framed POS requests from the front end answered by the
    /// workstation's dispatcher.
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
        // the VLI-length-prefixed key/value strings (7 bits a byte, high groups first with the
        // top bit set; lengths under 16384 here).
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
                if (b.Length >= 128)
                    bw.Write((byte)(0x80 | (b.Length >> 7)));
                bw.Write((byte)(b.Length & 0x7F));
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

        private sealed class ApprovingDispatcher : IRequestDispatcher
        {
            public readonly List<RequestBase> Requests = new List<RequestBase>();

            public MessageBase Dispatch(RequestBase request)
            {
                lock (Requests)
                    Requests.Add(request);
                var req = (TransactionRequest)request;
                return new TransactionResponse { Decision = "A", ErrorCode = "100", Message = "APPROVED", RequestId = req.RequestId };
            }
        }

        [Fact]
        public void PosRequestTravelsTheWorkstationDataChannelToItsDispatcherAndBack()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var settings = new NameValueCollection
            {
                { "server.hostname", "127.0.0.1" },
                { "server.port", ((IPEndPoint)listener.LocalEndpoint).Port.ToString() },
            };
            var dispatcher = new ApprovingDispatcher();
            var workstation = new FigaroConnectionHelper(new ConfigHelper(new NameValueCollectionConfigProvider(settings)),
                new WelsaLorLogger("hostingtest", MsrLogLevel.Error, false), dispatcher,
                new Dictionary<string, string> { { "workstationId", "WS1" }, { "laneId", "2" } });
            try
            {
                Assert.True(listener.Server.Poll(10000000, SelectMode.SelectRead));
                var figaro = new SynolixConnectionManager(new WelsaLor.Utilities.Logger(false));
                figaro.ProcessNewConnection(new NetworkStream(listener.AcceptSocket(), true), "workstation");

                SynolixConnection conn = figaro.GetConnection("WS1", 2);
                Assert.NotNull(conn);
                var request = new StringBuilder(StandardCodecUtil.CreateMessageHeader(2, "POS", 5))
                    .Append('\u0002').Append("POITRANS_REQ")
                    .Append('\u001C').Append("storeId=S100").Append('\u001C').Append("requestId=R-9").ToString();
                byte[] reply = conn.SendRequest(Encoding.UTF8.GetBytes(request), 10000);

                object cookie;
                var response = (TransactionResponse)new StandardMessageCodex(null).Decode(reply, out cookie);
                Assert.Equal("A", response.Decision);
                Assert.Equal("R-9", response.RequestId);
                var received = (TransactionRequest)Assert.Single(dispatcher.Requests);
                Assert.Equal("S100", received.StoreId);
                Assert.NotNull(received.FramedMessage);
                Assert.True(received.FramedMessage.ResponseSent);
            }
            finally
            {
                workstation.CloseDataChannels();
                listener.Stop();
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
        public void HandshakeValueOfTwoHundredBytesIsReadWhole()
        {
            Connected(out TcpClient workstation, out NetworkStream figaro);
            using (workstation)
            using (figaro)
            {
                string token = new string('t', 200);
                byte[] init = InitMessage(NoReply, "basicAuthToken", token, "workstationId", "WS1");
                workstation.GetStream().Write(init, 0, init.Length);

                var proxy = new PoiProxyClient(new NullLogger(), figaro);
                proxy.Start();
                Assert.True(proxy.WaitUntilReady(5000));
                Assert.True(proxy.Success);
                Assert.Equal(token, proxy.DeviceInfo["basicAuthToken"]);
                Assert.Equal("WS1", proxy.DeviceInfo["workstationId"]);
            }
        }

        [Fact]
        public void HandshakeDeclaringAMessageFarLongerThanAnInitMessageIsRefused()
        {
            Connected(out TcpClient workstation, out NetworkStream figaro);
            using (workstation)
            using (figaro)
            {
                // Magic and a 1 MB payload size; the proxy closes the connection without reading on.
                byte[] header = new byte[12];
                BitConverter.GetBytes(0x504F4950524F5859UL).CopyTo(header, 0);
                BitConverter.GetBytes(1 << 20).CopyTo(header, 8);
                workstation.GetStream().Write(header, 0, header.Length);

                var proxy = new PoiProxyClient(new NullLogger(), figaro);
                proxy.Start();
                workstation.ReceiveTimeout = 5000;
                Assert.Equal(0, workstation.GetStream().Read(new byte[1], 0, 1));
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
