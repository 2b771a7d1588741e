/*
 * Accepts TCP connections through TcpListenerService and hands each connection's stream to the
 * shared SynolixConnectionManager. ProcessConnection always throws, so work arrives only through
 * ProcessWorkItem.
 */
using System;
using WelsaLor;
using WelsaLor.Utilities;
using WelsaLor.SynolixConn;

namespace OperaServiceLibrary
{
    class SusannaConnectionListener : TcpListenerService
    {
        private SynolixConnectionManager _connmgr;

        public SusannaConnectionListener(SynolixConnectionManager connmgr)
        {
            _connmgr = connmgr;
        }

        override protected void ProcessWorkItem(HttpRequestContext context)
        {
            _connmgr.ProcessNewConnection(context.Stream);
        }

        override protected void ProcessConnection(HttpRequestContext context)
        {
            throw new NotSupportedException();
        }
    }
}
