using System;
using WelsaLor.Utilities;
using Xunit;

namespace Enterprise.Tests.WelsaLorHosting
{
    /// <summary>
    /// The front end configures every POS listener, and a listener left at port 0 is off: it must
    /// not even look for its TLS certificate.
    /// </summary>
    public class TcpListenerServiceTests
    {
        private sealed class TlsListener : TcpListenerServiceEx
        {
            public TlsListener() : base("TLSSusannaConnection") { }

            protected override void ProcessConnection(HttpRequestContext context)
            {
                throw new NotSupportedException();
            }
        }

        [Fact]
        public void ListenerOnPortZeroDoesNotStart()
        {
            var listener = new TlsListener { port = 0, entryTitle = "TLSClientConnection" };

            listener.Start();
            listener.Close();
        }

        [Fact]
        public void TlsListenerWithAPortAndNoCertificateRefusesToStart()
        {
            var listener = new TlsListener { port = 1, entryTitle = "TLSClientConnection" };

            var ex = Assert.Throws<InvalidOperationException>(() => listener.Start());
            Assert.Contains("TLSSusannaConnection", ex.Message);
        }
    }
}
