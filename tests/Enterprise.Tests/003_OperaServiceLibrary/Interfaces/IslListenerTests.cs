using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using OperaServiceLibrary;
using WelsaLor.Utilities;
using Xunit;

namespace Enterprise.Tests.OperaServiceLibrary.Interfaces
{
    /// <summary>
    /// The Micros ISL listener (islPort): a SIM message (SOH id STX FS header FS fields ETX, then
    /// EOT) is handed to the service as text and the service's reply goes back ended by EOT; the
    /// connection stays open for the next message.
    /// </summary>
    public class IslListenerTests
    {
        private const char FS = (char)0x1C;

        private static string Frame(string id, string header, params string[] fields) =>
            "\u0001" + id + "\u0002" + FS + header + FS + string.Join(FS.ToString(), fields) + "\u0003";

        private static string ReadReply(Stream stream)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != 0x04)
            {
                Assert.NotEqual(-1, b);
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        [Fact]
        public void EachSaleMessageOnAConnectionGetsTheServicesReply()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            string seenTitle = null;
            var listener = new MicrosSimListener
            {
                ListenAddress = IPAddress.Loopback,
                port = port,
                entryTitle = "IslTransaction",
                Post = (ctx, request) =>
                {
                    seenTitle = ctx.Title;
                    string[] fields = ((string)request).Split(FS);
                    // Echo the header and answer "approved" (field 2 = 1) with the amount of field 3.
                    return Frame("01WS", fields[1], "1", fields[3].TrimEnd((char)3));
                }
            };
            listener.Start();
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    var stream = client.GetStream();
                    foreach (var amount in new[] { "12.50", "3.00" })
                    {
                        byte[] request = Encoding.ASCII.GetBytes("junk" + Frame("01WS", "01 ISLPAY2", "1", amount) + "0A1F\u0004");
                        stream.Write(request, 0, request.Length);

                        Assert.Equal(Frame("01WS", "01 ISLPAY2", "1", amount), ReadReply(stream));
                    }
                }
                Assert.Equal("IslTransaction", seenTitle);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void SaleIsApprovedByTheGatewayAndItsReplyVoidsIt()
        {
            using (new FigaroGatewayHost())
            {
                int port = FigaroGatewayHost.FreePort();
                var listener = new MicrosSimListener
                {
                    logger = new Logger(false),
                    ListenAddress = IPAddress.Loopback,
                    port = port,
                    Post = FigaroGatewayHost.ServicePost(),
                    entryTitle = "IslTransaction"
                };
                listener.Start();
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        var stream = client.GetStream();
                        var fields = new string[25];
                        fields[0] = "S1"; fields[1] = "T1"; fields[2] = "4111111111111111"; fields[3] = "1230";
                        fields[4] = "15.75"; fields[5] = ""; fields[6] = "CHK42"; fields[9] = "1";
                        string sale = Frame("01WS", "0001 ISLPAY2", fields);
                        byte[] request = Encoding.ASCII.GetBytes(sale + "\u0004");
                        stream.Write(request, 0, request.Length);

                        string reply = ReadReply(stream);
                        string[] replyFields = reply.TrimEnd((char)3).Split(FS);
                        Assert.Equal("1", replyFields[2]);
                        Assert.Equal("15.75", replyFields[5]);
                        Assert.NotEmpty(replyFields[4]);

                        // The void the listener sends when an approved reply cannot be written.
                        request = Encoding.ASCII.GetBytes(ConvertEx.ConvertMicrosMessageToVoid(reply, sale) + "\u0004");
                        stream.Write(request, 0, request.Length);
                        Assert.Equal("1", ReadReply(stream).Split(FS)[2]);
                    }
                }
                finally
                {
                    listener.Close();
                }
            }
        }
    }
}
