/*
 * Implements IHttpRequestHandler with empty RequestStarting and RequestEnding callbacks that do
 * nothing with the context they receive.
 */
using WelsaLor.Utilities;
using Atlas.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security;
using System.Collections.Concurrent;

namespace OperaServiceLibrary.HttpStreamProxy
{
	internal class HttpStreamProxyHandler : IHttpRequestHandler 
	{
	    public void RequestEnding(HttpRequestContext ctx)
		{
		}
		
		public void RequestStarting(HttpRequestContext ctx)
		{
		}		
	}
}
