/*
 * Does the same as SusannaConnectionListener, but on TcpListenerServiceEx, registered under
 * "TLSSusannaConnection". Each stream is passed to the connection manager, and ProcessConnection
 * throws NotSupportedException.
 */
using System;
using WelsaLor;
using WelsaLor.Utilities;
using WelsaLor.SynolixConn;

namespace OperaServiceLibrary
{
    class SusannaConnectionListenerEx : TcpListenerServiceEx
    {
        private SynolixConnectionManager _connmgr;

        public SusannaConnectionListenerEx(SynolixConnectionManager connmgr) : base("TLSSusannaConnection")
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
