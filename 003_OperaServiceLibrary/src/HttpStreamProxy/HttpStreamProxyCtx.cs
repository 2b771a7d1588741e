/*
 * Holds one device connection's stream, handshake header and endpoint, plus a single pending HTTP
 * request slot. Submit stores the request and resets the event; the reader thread's
 * SignalHttpRequestDone clears the slot and sets the event, which releases WaitForHttpRequestDone.
 * Reads and writes of the slot lock the instance.
 */
using System.Threading;
using System.Net.Sockets;
using System.IO;
using Atlas.Http;
using System.Net;

namespace OperaServiceLibrary.HttpStreamProxy
{
	internal class HttpStreamProxyCtx
	{
		private ManualResetEvent eh = new ManualResetEvent(false);
		private SimpleHttpContext _http;
		
		public readonly HttpStreamProxyHeader Header;
		public readonly Stream NS;
        public readonly EndPoint Endpoint;

        public bool IsClosed { get; set; }
		
		public HttpStreamProxyCtx(Stream ns, HttpStreamProxyHeader header, EndPoint endpoint)
		{
			NS = ns;
			Header = header;
            Endpoint = endpoint;
		}
		
		public SimpleHttpContext GetPendingHttpRequest()
		{
			lock (this)
				return _http;
		}
				
		public void SignalHttpRequestDone()
		{
			lock (this) 
			{
				_http = null;
				eh.Set();
			}
		}
		
		public void Submit(SimpleHttpContext http)
		{
			lock (this) 
			{
				// Reset first so a signal left from an earlier request cannot release the new
				// waiter at once.
				eh.Reset();
				_http = http;
			}
		}
		
		public bool WaitForHttpRequestDone(int timeout) 
		{
			return eh.WaitOne(timeout);
		}
	}
}
