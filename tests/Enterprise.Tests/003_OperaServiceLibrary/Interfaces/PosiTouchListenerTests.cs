using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using OperaServiceLibrary.PosiTouch;
using Xunit;

namespace Enterprise.Tests.OperaServiceLibrary.Interfaces
{
    /// <summary>
    /// The PosiTouch listener (positouchPort) with the service behind it: a swiped sale is approved
    /// by the gateway stand-in, and a void naming only the sale's PosiTouch reference number finds
    /// the sale's request id in PosiTouch.db and reverses it.
    /// </summary>
    public class PosiTouchListenerTests
    {
        private static string[] Send(int port, string command)
        {
            using (var pos = new TcpClient())
            {
                pos.Connect(IPAddress.Loopback, port);
                byte[] request = Encoding.ASCII.GetBytes("AT" + command + "\r");
                pos.GetStream().Write(request, 0, request.Length);
                return new StreamReader(pos.GetStream(), Encoding.ASCII).ReadLine().Split(' ');
            }
        }

        [Fact]
        public void SaleIsApprovedAndVoidedByItsReferenceNumber()
        {
            using (new FigaroGatewayHost())
            {
                int port = FigaroGatewayHost.FreePort();
                var listener = new TCPPositouchListener
                {
                    logger = new WelsaLor.Utilities.Logger(false),
                    ListenAddress = IPAddress.Loopback,
                    port = port,
                    Post = FigaroGatewayHost.ServicePost(),
                    entryTitle = "PosiTouch"
                };
                listener.Start();
                try
                {
                    string reference = new Random().Next(100000, 999999).ToString();
                    string[] sale = Send(port, "&UM4 3 1 0 1 ;4111111111111111=30121010000000000000? * 12.50 * " + reference + " * 00010002 0611 1405 1 * INV1 * * * *");
                    Assert.Equal("250", sale[0]);
                    Assert.Equal("A", sale[2]);
                    Assert.Equal(reference, sale[8]);

                    string[] voided = Send(port, "&UM9 3 1 0 1 * * 12.50 * " + reference + " * 00010002 0611 1410 1 * INV1 * * * *");
                    Assert.Equal("250", voided[0]);
                    Assert.Equal("V", voided[2]);
                }
                finally
                {
                    listener.Close();
                }
            }
        }

        [Fact]
        public void ASaleWhoseSubtypeLacksThePartialBitAsksForNoPartialApproval()
        {
            var sale = new PCCCreditMessage(new PCCMessage(new[] { "&UM4", "3", "1", "0", "1", ";4111111111111111=3012?", "", "12.50", "", "1", "",
                "00010002", "0611", "1405", "1", "", "INV1", "0", "", "", "" }));
            Assert.Equal("N", sale.CreateFCCRequest().request.AllowPartial);
        }
    }
}
