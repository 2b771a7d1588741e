using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MsrLib.Logging;
using OperaServiceLibrary;
using Synolix.Codec.Standard;
using WelsaLor;
using WelsaLor.Logging;
using WelsaLor.SynolixConn;
using WelsaLor.Util;
using Xunit;

namespace Enterprise.Tests.OperaServiceLibrary.Core
{
    /// <summary>
    /// A workstation's POI proxy connects to the service's POI-agent listener
    /// (TLSSusannaConnection.port): the handshake registers the lane with the connection manager
    /// the service shares with RequestProcessor, and a request sent on it reaches the lane.
    /// </summary>
    public class SusannaConnectionListenerTests
    {
        private sealed class ApprovingDispatcher : IRequestDispatcher
        {
            public TransactionRequest Received;

            public MessageBase Dispatch(RequestBase request)
            {
                var req = Received = (TransactionRequest)request;
                return new TransactionResponse { Decision = "A", ErrorCode = "100", Message = "APPROVED", RequestId = req.RequestId ?? "R-1", ApprovalCode = "LANE01", ApprovedAmount = req.TransactionAmount };
            }
        }

        /// <summary>
        /// A POS sale without card data is run by the POI agent of its workstation: RequestProcessor
        /// sends it on the agent's connection and answers with the lane's decision.
        /// </summary>
        [Fact]
        public void CardPresentSaleIsRunByTheWorkstationsPoiAgent()
        {
            using (new Interfaces.FigaroGatewayHost())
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
                    new WelsaLorLogger("opera-susanna-test", MsrLogLevel.Error, false), dispatcher,
                    new Dictionary<string, string> { { "workstationId", "WS7" } });
                try
                {
                    Assert.True(listener.Server.Poll(10000000, SelectMode.SelectRead));
                    RequestProcessor.connMgr = new SynolixConnectionManager(new WelsaLor.Utilities.Logger(false));
                    RequestProcessor.connMgr.ProcessNewConnection(new NetworkStream(listener.AcceptSocket(), true), "workstation");

                    var rsp = new RequestProcessor(null).RunRequest(new POSRequest { RequestType = POSRequestType.Sale, ChargeAmount = 12.34m,
                        StoreId = "S1", TerminalId = "T1", WorkstationId = "WS7", PromptForTip = true }, null, null);

                    Assert.Equal("A", rsp.Decision);
                    Assert.Equal("LANE01", rsp.ApprovalCode);
                    Assert.Equal(12.34m, dispatcher.Received.TransactionAmount);
                    Assert.True(dispatcher.Received.PromptForTip);
                }
                finally
                {
                    RequestProcessor.connMgr = null;
                    workstation.CloseDataChannels();
                    listener.Stop();
                }
            }
        }

        [Fact]
        public void WorkstationLaneRegistersThroughTheListenerAndAnswersARequest()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            var connMgr = new SynolixConnectionManager(new WelsaLor.Utilities.Logger(false));
            var listener = new SusannaConnectionListener(connMgr)
            {
                ListenAddress = IPAddress.Loopback,
                port = port,
                entryTitle = "SusannaConnection"
            };
            listener.Start();
            var settings = new NameValueCollection
            {
                { "server.hostname", "127.0.0.1" },
                { "server.port", port.ToString() },
            };
            var workstation = new FigaroConnectionHelper(new ConfigHelper(new NameValueCollectionConfigProvider(settings)),
                new WelsaLorLogger("opera-susanna-test", MsrLogLevel.Error, false), new ApprovingDispatcher(),
                new Dictionary<string, string> { { "workstationId", "WS7" }, { "laneId", "3" } });
            try
            {
                SynolixConnection conn = null;
                for (int i = 0; i < 100 && conn == null; i++)
                {
                    System.Threading.Thread.Sleep(100);
                    conn = connMgr.GetConnection("WS7", 3);
                }
                Assert.NotNull(conn);

                var request = new StringBuilder(StandardCodecUtil.CreateMessageHeader(2, "POS", 5))
                    .Append('\u0002').Append("POITRANS_REQ")
                    .Append('\u001C').Append("storeId=S100").Append('\u001C').Append("requestId=R-3").ToString();
                byte[] reply = conn.SendRequest(Encoding.UTF8.GetBytes(request), 10000);

                object cookie;
                var response = (TransactionResponse)new StandardMessageCodex(null).Decode(reply, out cookie);
                Assert.Equal("A", response.Decision);
                Assert.Equal("R-3", response.RequestId);
            }
            finally
            {
                workstation.CloseDataChannels();
                listener.Close();
            }
        }
    }
}
