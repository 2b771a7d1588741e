using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using OperaServiceLibrary;
using WelsaLor;
using Xunit;

namespace Enterprise.Tests.OperaServiceLibrary.Core
{
    /// <summary>
    /// The NVP listener (nvpPort): a length-framed POS_REQ is decoded to the POSRequest the
    /// service runs, and the service's POSResponse goes back as a framed POS_RSP.
    /// </summary>
    public class NvpTcpListenerTests
    {
        private static byte[] Frame(string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            var ms = new MemoryStream();
            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(data.Length)), 0, 4);
            ms.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        private static byte[] ReadFully(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int pos = 0; pos < count;)
            {
                int n = stream.Read(buffer, pos, count - pos);
                Assert.NotEqual(0, n);
                pos += n;
            }
            return buffer;
        }

        [Fact]
        public void FramedSaleIsRunAndAnsweredWithAFramedReply()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            POSRequest seen = null;
            var listener = new NvpTcpListener
            {
                ListenAddress = IPAddress.Loopback,
                port = port,
                entryTitle = "NvpTransaction",
                Post = (ctx, request) =>
                {
                    seen = (POSRequest)request;
                    return new POSResponse { Decision = "A", RequestId = "R-1", Message = "APPROVED" };
                }
            };
            listener.Start();
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    var stream = client.GetStream();
                    byte[] request = Frame("000000000EXAMPLECO       02 \u0002POS_REQ\u001cstoreId=S100\u001cchargeAmount=12.50");
                    stream.Write(request, 0, request.Length);

                    int length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadFully(stream, 4), 0));
                    string reply = Encoding.UTF8.GetString(ReadFully(stream, length));
                    Assert.Contains("\u0002POS_RSP", reply);
                    Assert.Contains("decision=A", reply);
                    Assert.Contains("requestId=R-1", reply);
                }
                Assert.Equal("S100", seen.StoreId);
                Assert.Equal(12.50m, seen.ChargeAmount);
            }
            finally
            {
                listener.Close();
            }
        }
            [Fact]
        public void ApprovedSaleWhoseReplyCannotBeWrittenIsVoided()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            var clientGone = new System.Threading.ManualResetEventSlim();
            var posted = new System.Collections.Generic.List<object>();
            var voided = new System.Threading.ManualResetEventSlim();
            var listener = new NvpTcpListener
            {
                ListenAddress = IPAddress.Loopback,
                port = port,
                entryTitle = "NvpTransaction",
                Post = (ctx, request) =>
                {
                    lock (posted)
                        posted.Add(request);
                    if (posted.Count > 1)
                    {
                        voided.Set();
                        return new POSResponse { Decision = "A", RequestId = "R-2" };
                    }
                    // The POS gives up (resets the connection) before the approval is written.
                    clientGone.Wait(5000);
                    System.Threading.Thread.Sleep(200);
                    return new POSResponse { Decision = "A", RequestId = "R-2", Message = "APPROVED" };
                }
            };
            listener.Start();
            try
            {
                var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                byte[] request = Frame("000000000EXAMPLECO       02 \u0002POS_REQ\u001crequestType=Sale\u001cstoreId=S100\u001cchargeAmount=12.50");
                client.GetStream().Write(request, 0, request.Length);
                System.Threading.Thread.Sleep(200);
                client.Client.LingerState = new LingerOption(true, 0);
                client.Close();
                clientGone.Set();

                Assert.True(voided.Wait(5000));
                var voidRequest = (POSRequest)posted[1];
                Assert.Equal(POSRequestType.Void, voidRequest.RequestType);
                Assert.Equal("R-2", voidRequest.RequestId);
                Assert.Equal("S100", voidRequest.StoreId);
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
