using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using OperaServiceLibrary.PosiTouch;
using Xunit;

namespace Enterprise.Tests.OperaServiceLibrary
{
    /// <summary>
    /// The PosiTouch listener's framing: "AT" lines ended by CR, fields split on spaces, "*" for
    /// an empty field and "_" for a space; the reply goes back as one CR LF line.
    /// </summary>
    public class PosiTouchStreamTests
    {
        [Fact]
        public void ReadsOneCommandLineAndWritesTheReplyLine()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var pos = new TcpClient())
                {
                    pos.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    using (var server = listener.AcceptTcpClient())
                    {
                        IMessageStream stream = new PCCMessageManager().GetStream(server.GetStream());
                        var request = Encoding.ASCII.GetBytes("\nnot a command\rAT&UM4 * JOHN_SMITH 12.50\r");
                        pos.GetStream().Write(request, 0, request.Length);

                        var message = (PCCMessage)stream.GetMessage(null);

                        Assert.Equal(new[] { "&UM4", "", "JOHN SMITH", "12.50", "" }, message.Fields);
                        Assert.Same(stream, message.SourceStream);

                        message.SendReply(message.CreateReply(new[] { "&UM4", "", "APPROVED 123456" }));
                        var reader = new StreamReader(pos.GetStream(), Encoding.ASCII);
                        Assert.Equal("&UM4 * APPROVED_123456", reader.ReadLine());
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void TwoCommandLinesArrivingTogetherAreReadInTurn()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var pos = new TcpClient())
                {
                    pos.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    using (var server = listener.AcceptTcpClient())
                    {
                        IMessageStream stream = new PCCMessageManager().GetStream(server.GetStream());
                        var request = Encoding.ASCII.GetBytes("AT&UM4 1001 12.50\rAT&UM4 1002 7.25\r");
                        pos.GetStream().Write(request, 0, request.Length);

                        Assert.Equal(new[] { "&UM4", "1001", "12.50", "" }, ((PCCMessage)stream.GetMessage(null)).Fields);
                        Assert.Equal(new[] { "&UM4", "1002", "7.25", "" }, ((PCCMessage)stream.GetMessage(null)).Fields);
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
