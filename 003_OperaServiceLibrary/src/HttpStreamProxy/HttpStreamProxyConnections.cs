/*
 * Bridges HTTP requests to devices that keep a TCP connection open to this listener. A device
 * first sends a length-prefixed handshake naming its workstation ID, optionally checked against a
 * configured token, and its connection is stored in _connections under that ID, replacing any
 * older one. SubmitHttpRequest finds the device, frames the request line, Content-Type and body
 * into a length-prefixed binary message, writes it, and blocks until a reply arrives or the
 * timeout passes. Meanwhile ProcessWorkItem loops on the connection's thread, reading framed
 * replies, copying them into the pending HTTP response and signalling the waiting submitter. All
 * access to _connections locks that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using Atlas.Http;
using MsrLib.Logging;
using WelsaLor.Utilities;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using System.Net;

namespace OperaServiceLibrary.HttpStreamProxy
{
	internal class HttpStreamProxyConnections : TcpListenerServiceEx
	{
		private readonly IMsrLogger _logger;
		/// <summary>
		/// Written as the reserved four-byte field of every outgoing message.
		/// </summary>
		private static readonly byte[] empty4_octets = new byte[4];
		/// <summary>
		/// The smallest frame after the length prefix: a reserved field, a header length and a body
		/// length, each four bytes, with an empty header and body.
		/// </summary>
		private const int MIN_MSG_SIZE = 12;
		private const int READ_CHUNK_SIZE = 65536;
		/// <summary>
		/// One context per workstation ID. AddToConnectionPool closes any existing entry before
		/// adding, and every access locks this dictionary.
		/// </summary>
		private IDictionary<string, HttpStreamProxyCtx> _connections = new SortedDictionary<string, HttpStreamProxyCtx>();
		/// <summary>
		/// A null setting turns the handshake token check off.
		/// </summary>
		private static string authenticationToken = ConfigurationManagerEx.GetStringSetting("httpStreamProxy.basicAuthToken", null);	    

		public HttpStreamProxyConnections(IMsrLogger logger) : base("httpStreamProxy")
		{
		    _logger = logger;
		}

		/// <summary>
		/// Timeout is in milliseconds and bounds the wait for the device reply, not the socket
		/// write.
		/// </summary>
		public void SubmitHttpRequest(SimpleHttpContext httpCtx, String workstationId, Int32 timeout)
		{
			HttpStreamProxyCtx ctx = null;
		    lock (_connections)
		    {
		        ctx = _GetExistingConnections(new HttpStreamProxyHeader(workstationId));
		    }

			// Set before the error branches, so every reply below carries it.
			httpCtx.Response.Headers["Connection"] = "Keep-Alive";
			if (ctx == null) 
			{
				LogInfo("Unknown workstationId, " + workstationId, httpCtx, ctx);
				Send404UnknownWorkstationId(httpCtx);
				return;
			} 
			// Only one request per device can be in flight; a second caller gets a busy 500 while
			// the first waits.
			if (ctx.GetPendingHttpRequest() != null) 
			{
				LogInfo("WorkstationId Id busy, " + workstationId, httpCtx, ctx);
				SendDevice500Busy(httpCtx);
				return;
			} 
			// Registers the request before writing, so a fast device reply finds it pending.
			ctx.Submit(httpCtx);
			try
			{
				WriteCompleteMessage(httpCtx, ctx);
			}
			catch (Exception e)
			{
				LogError(e);
			    // A failed write leaves the stream state unknown, so the device connection is
			    // dropped.
			    CloseAndRemoveConnection(ctx);
			    Send500ServerError(httpCtx);
				return;
			}
			
			if (!ctx.WaitForHttpRequestDone(timeout))
			{
				LogWarning("Timeout waiting for http response from device", httpCtx, ctx);
				Send500Timeout(httpCtx);
				// Closing the stream makes the reader loop's pending read fail, which ends that
				// loop.
				CloseAndRemoveConnection(ctx);
			    return;
			}	
			
			httpCtx.Response.End();
		}

		/// <summary>
		/// Only header.WorkstationId is used. Callers hold the _connections lock.
		/// </summary>
		private HttpStreamProxyCtx _GetExistingConnections(HttpStreamProxyHeader header) 
		{  
			_connections.TryGetValue(header.WorkstationId, out HttpStreamProxyCtx result);
			return result;
		}

        #region Write complete message

        /// <summary>
        /// Frame layout: [total][reserved 0][header length][header][body length][body]. Every int
        /// is big-endian, and total excludes its own four bytes. Example: a 40-byte header and
        /// 100-byte body give 4 + 4 + 40 + 4 + 100 = 152.
        /// </summary>
        private void WriteCompleteMessage(SimpleHttpContext context, HttpStreamProxyCtx ctx)
        {
            MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);

			// write length of entire message
			byte[] bHttpReqBody = context.Request.Body;
			int httpReqBodyLen = bHttpReqBody.Length;

			// Placeholder for the total length, back-filled once the size is known.
			bw.Write(0);
			bw.Flush();
			// savedPos is 4, so the back-filled length counts everything after the prefix.
			int savedPos = (int)ms.Position;
			
			// write unused for now
			bw.Write(empty4_octets); 
			bw.Flush();

			// write length of header
			string hdrStr = GetHeaderStr(context.Request);
			byte[] bHttpReqHdr = Encoding.UTF8.GetBytes(hdrStr);
			// BinaryWriter writes ints little-endian; swapping to network order puts them on the
			// wire big-endian on little-endian hosts.
			bw.Write(IPAddress.HostToNetworkOrder(bHttpReqHdr.Length));
			bw.Write(bHttpReqHdr);
			bw.Flush();

			// write http body 
			bw.Write(IPAddress.HostToNetworkOrder(httpReqBodyLen));
			bw.Write(bHttpReqBody);
			bw.Flush();

			// write entire message length
			int currPos = (int)ms.Position;
			ms.Position = 0;
			// Overwrites the placeholder in place; only the first four bytes change.
			bw.Write(IPAddress.HostToNetworkOrder(currPos - savedPos));
			bw.Flush();

		    // write all to socket
		    byte[] bMsg = ms.ToArray();
			ctx.NS.Write(bMsg, 0, bMsg.Length);
        }

		/// <summary>
		/// Only the request line and Content-Type are forwarded. For example, "GET /a?b=1
		/// HTTP/1.1\r\nContent-Type: text/xml\r\n". A null ContentType concatenates as an empty
		/// value.
		/// </summary>
		private string GetHeaderStr(SimpleHttpRequest request)
		{
			StringBuilder buf = new StringBuilder();
		    buf.Append(string.Format("{0} {1} HTTP/{2}.{3}\r\n", request.HttpMethod, request.Url.PathAndQuery, request.HttpVersionMajor, request.HttpVersionMinor));
		    buf.Append("Content-Type: " + request.ContentType + "\r\n");
		    return buf.ToString();
		}

		#endregion
		#region Read and parse device message

		/// <summary>
		/// Reads one reply frame and mirrors WriteCompleteMessage's layout. A timeout of -1 waits
		/// indefinitely. Any read or framing failure returns null, which the caller treats as a
		/// broken connection.
		/// </summary>
		private HttpSreamProxyMessage ReadCompleteMessage(HttpStreamProxyCtx devCtx, int timeoutForNextMessage, int timeoutForCompleteMsg)
		{
			// read message size
			byte[] bLen = new byte[4];
			int read = ReadBytes(devCtx.NS, bLen, 0, bLen.Length, timeoutForNextMessage);
			if (!CheckComplete(devCtx, bLen, read)) 
			{
				return null; // this indicates a timeout or connection closed
			}

			// read entire message
			int msgLen = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bLen, 0));
			// Also rejects negative lengths, since any frame smaller than 12 cannot hold its three
			// int fields.
			if (msgLen < MIN_MSG_SIZE)
			{
				LogError("Invalid message less than " + MIN_MSG_SIZE, null, devCtx);
				return null; // just return null if msg is too small
			}
			
			MemoryStream received = new MemoryStream();
			// timeoutForCompleteMsg is one deadline for the whole body, not one per chunk.
			read = ReadMessageBytes(devCtx.NS, received, msgLen, timeoutForCompleteMsg);
			if (!CheckComplete(devCtx, msgLen, read)) 
			{
				return null; // this indicates a timeout or connection closed
			}
			byte[] bMsg = received.ToArray();

			MemoryStream ms = new MemoryStream(bMsg);
			BinaryReader br = new BinaryReader(ms);
			// Skips the reserved field.
			br.ReadInt32(); // this should be empty stuff

			// parse header values
			int hdrLen = IPAddress.NetworkToHostOrder(br.ReadInt32());
			// Keeps the header parse inside the received bytes; a header claiming more than
			// remains rejects the frame.
			if (hdrLen > bMsg.Length - ms.Position)
			{
				LogError(String.Format("Cannot parse, header length exceeds complete length of message, headerLength={0}, msgLength={1}", hdrLen, msgLen), null, devCtx);
				return null;
			}
			NameValueCollection headers = new NameValueCollection();
			if (hdrLen > 0) 
			{
				// Malformed headers throw here. The exception reaches ProcessWorkItem's catch,
				// which closes the connection.
				ParseReplyHeader(ms, headers, hdrLen);
			}

			// parse response body
			int bodyLen = IPAddress.NetworkToHostOrder(br.ReadInt32());
			if (bodyLen > bMsg.Length - ms.Position)
			{
				LogError(String.Format("Cannot parse, body exceeds complete length of message, headerLength={0}, bodyMsgLength={1}", hdrLen, bodyLen), null, devCtx);
				return null;
			}
			// Bytes after the body inside the frame are ignored.
			Byte[] respBody = br.ReadBytes(bodyLen);
			
			HttpSreamProxyMessage result = new HttpSreamProxyMessage();
			result.ContentLength = respBody.Length;
			result.ResponseBody = respBody;
			result.HeaderValues = headers;
			return result;
		}

		/// <summary>
		/// Reads "Name:value\r\n" pairs until the stream reaches the header end. For example,
		/// "Content-Type: text/xml\r\n" adds Content-Type = "text/xml". Repeated names are
		/// appended, and the collection's indexer joins them with commas.
		/// </summary>
		private void ParseReplyHeader(MemoryStream ms, NameValueCollection headerData, int headerPartLength)
		{
		    long end = ms.Position + headerPartLength;

		    while (ms.Position < end) 
			{
		        string hdrName = ReadHeaderName(ms);
		        string hdrValue = ReadHeaderValue(ms);
		        headerData.Add(hdrName, hdrValue);
		    }
		}

		/// <summary>
		/// Each byte is cast straight to a char, so only single-byte characters come through
		/// intact. Spaces are rejected, which means "Name :value" fails before the colon is
		/// reached.
		/// </summary>
		private static string ReadHeaderName(MemoryStream ms)
		{
		    StringBuilder sb = new StringBuilder();

		    while (true) 
		    {
		        int inb = ms.ReadByte();
		        if (inb < 0) 
		        {
		            throw new Exception("Unable to read full header field value");
		        }

		        char c = (char)inb;
		        if (Char.IsControl(c) || Char.IsWhiteSpace(c)) 
		        {
		            throw new Exception(string.Format("Invalid header name token character '{0}'", c));
		        }
		        
		        if (c == ':')
		            break;

		        sb.Append(c);
		    }

		    if (sb.Length == 0)
		        throw new Exception("Empty header name");
            
		    return sb.ToString();
		}

		/// <summary>
		/// A value ends at '\r', which must be followed by '\n'. Spaces are allowed but tabs are
		/// control characters and throw. A value of only spaces passes the empty check and then
		/// trims to "".
		/// </summary>
		private static string ReadHeaderValue(MemoryStream ms)
		{
		    StringBuilder sb = new StringBuilder();
		    char c;
            
		    while (true) 
		    {
		        int inb = ms.ReadByte();
		        if (inb < 0) 
		        {
		            throw new Exception("Unable to read full header field value");
		        }

		        c = (char)inb;
		        if (c == '\r')
		            break;

		        if (Char.IsControl(c)) 
		        {
		            throw new Exception(String.Format("Invalid header value token character '{0}'", c));
		        }

		        sb.Append(c);
		    }

		    int n = ms.ReadByte();
		    if (n < 0) 
		    {
		        throw new Exception("Unable to read full header field value");
		    }

		    c = (char)n;
		    if ('\n' != c) 
		    {
		        throw new Exception(String.Format("Invalid terminal character in header value '{0}'", c));
		    }

		    if (sb.Length == 0)
		        throw new Exception("Empty header value");
            
		    return sb.ToString().Trim();
		}

        #endregion

        private void Send500Timeout(SimpleHttpContext context)
        {
            // Writes a 500 with the message "Http request timeout".
            SimpleHttpResponseMixin.WriteHttpError(context.Response, "500", "Failure", "Http request timeout");
        }

        private void Send500ServerError(SimpleHttpContext context)
        {
            // Writes the same status and text as Send500Timeout.
            SimpleHttpResponseMixin.WriteHttpError(context.Response, "500", "Failure", "Http request timeout");
        }

        private void SendDevice500Busy(SimpleHttpContext context)
        {
            SimpleHttpResponseMixin.WriteHttpError(context.Response, "500", "Failure", "Device is busy");
        }

        private void Send404UnknownWorkstationId(SimpleHttpContext context)
        {
            // Replies with status 400 despite the method name.
            SimpleHttpResponseMixin.WriteHttpError(context.Response, "400", "Failure", "Unknown device");
        }

        /// <summary>
        /// Carries one ReadBytes call's progress across chained async callbacks. EV is set once,
        /// when the read completes, the peer closes, or an error occurs.
        /// </summary>
        private class ReadState
        {
            public int BytesRead;
            public Byte[] Buffer;
            public int Offset;
            public ManualResetEvent EV;
            public Stream NS;
            public int Len;
        }

        /// <summary>
        /// Owns one device connection for its whole life: the handshake, pool registration, then a
        /// loop of reply frames. The loop exits on an unreadable frame, on a reply with no pending
        /// request, or on any exception, and each of these closes and removes the connection.
        /// </summary>
        protected override void ProcessWorkItem(HttpRequestContext ctx)
        {
            try
            {
                ctx.entry = new LogEntry("HttpClientStreamConnection", "LogEntry");
                ctx.Logger = logger;

                // Names the thread after the device's remote endpoint.
                Thread.CurrentThread.Name = ctx.Stream.RemoteEndPoint.ToString();
                // Attempt to read a message from our peer
                System.IO.Stream ns = ctx.Stream.Stream;

                var devCtx = AddToConnectionPool(ns, ctx.Stream.RemoteEndPoint);

                if (devCtx == null)
                {
                    LogError("Unable to add to connection pool", null, null);
                    return;
                }

                try
                {
                    while (true)
                    {
                        // Waits indefinitely for the next frame to start. Once its length arrives,
                        // the rest must come within 120 seconds.
                        HttpSreamProxyMessage msgReply = ReadCompleteMessage(devCtx, -1, CompleteMsgTimeout);
                        if (msgReply == null)
                        {
                            // if we cannot read a complete message, we have to assume the connection is broken
                            LogError("Unable to read complete message, closing connection", null, devCtx);
                            CloseAndRemoveConnection(devCtx);
                            return;
                        }

                        SimpleHttpContext requestingHttpRequest = devCtx.GetPendingHttpRequest();
                        // A reply with no waiting request, such as one arriving after the
                        // submitter timed out, closes the connection.
                        if (requestingHttpRequest == null)
                        {
                            LogError("No pending http request found for ClientStream response", requestingHttpRequest, devCtx);
                            CloseAndRemoveConnection(devCtx);
                            return;
                        }

                        CreateHttpClientStreamReply(requestingHttpRequest, msgReply, devCtx);
                    }
                }
                catch (Exception e)
                {
                    LogError("Unhandled exception in communication: " + e.ToString(), null, devCtx);
                    CloseAndRemoveConnection(devCtx);
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage(MsrLogLevel.Fatal, ex.ToString());
            }
        }

		/// <summary>
		/// Copies the device reply into the waiting HTTP response with status 200 and then releases
		/// the submitter. It logs at most the first 16384 body bytes, so a 20000-byte body logs
		/// 16384.
		/// </summary>
		private void CreateHttpClientStreamReply(SimpleHttpContext smct, 
			HttpSreamProxyMessage msgReply, HttpStreamProxyCtx ctx)
		{
		    var tmpBufLen = (msgReply.ResponseBody.Length > 16384) ? 16384 : msgReply.ResponseBody.Length;
		    LogInfo("Rx  >>>" + System.Text.Encoding.UTF8.GetString(msgReply.ResponseBody, 0, tmpBufLen), smct, ctx);
            
		    SimpleHttpRequest req = smct.Request;
		    SimpleHttpResponse resp = smct.Response;
            string contentType = req.ContentType;

		    NameValueCollection headers = msgReply.HeaderValues ?? (new NameValueCollection());

            // Explicitly set the content type if was passed with the original request
            if (headers["Content-Type"] == null && req.ContentType != null)
                headers.Add("Content-Type", req.ContentType);

            // Copy client stream response into HTTP response
            resp.ResponseBody = msgReply.ResponseBody;
		    resp.WriteHeaders("200", "SUCCESS", headers);

            // Signal that we are done with http response
            ctx.SignalHttpRequestDone();
		}
		
		/// <summary>
		/// Reads exactly len bytes into target in chunks of up to 64 KiB, all within one overall
		/// deadline. For example, len 150000 reads 65536, 65536, then 18928. It returns -1 on
		/// timeout or failure, or a shorter total if the peer closes early, which CheckComplete
		/// then reports as a short read.
		/// </summary>
		private int ReadMessageBytes(Stream ns, MemoryStream target, int len, int timeout)
		{
			int start = Environment.TickCount;
			int total = 0;
			byte[] chunk = new byte[Math.Min(len, READ_CHUNK_SIZE)];
			while (total < len)
			{
				int remainingTime = timeout;
				if (timeout >= 0)
				{
					// The unchecked subtraction keeps elapsed time correct when TickCount wraps.
					// With timeout -1, each chunk waits indefinitely.
					remainingTime = timeout - unchecked(Environment.TickCount - start);
					if (remainingTime <= 0)
						return -1;
				}
				int toRead = Math.Min(chunk.Length, len - total);
				// ReadBytes starts its first read with the whole buffer length, so the last chunk
				// needs a buffer exactly toRead long to avoid reading into the next frame.
				if (toRead != chunk.Length)
					chunk = new byte[toRead];
				int read = ReadBytes(ns, chunk, 0, toRead, remainingTime);
				if (read < 0)
					return -1;
				if (read == 0)
					return total;
				target.Write(chunk, 0, read);
				total += read;
				if (read != toRead)
					return total;
			}
			return total;
		}

		private bool CheckComplete(HttpStreamProxyCtx devCtx, Byte[] bLen, int read)
		{
			return CheckComplete(devCtx, bLen.Length, read);
		}

		/// <summary>
		/// Maps a read result to success: -1 is a failure, 0 means the connection closed, and any
		/// other count that differs from expectedLen is a short read. Each case is logged.
		/// </summary>
		private bool CheckComplete(HttpStreamProxyCtx devCtx, int expectedLen, int read)
		{
			bool result = true;
			if (read < 0) 
			{
				LogError("Read failure", null, devCtx);
				result = false;
			}
			else if (read == 0) 
			{
				LogInfo("Connection closed", null, devCtx);
				result = false;
			} 
			else if (read != expectedLen) 
			{
				LogError("Short read", null, devCtx);
				result = false;
			}
			return result;
		} 
		
		/// <summary>
		/// Runs the handshake. A missing or invalid header, or a token mismatch, closes the stream
		/// and returns null. Otherwise the new context replaces any connection with the same
		/// workstation ID, all under one lock so no lookup sees neither.
		/// </summary>
		private HttpStreamProxyCtx AddToConnectionPool(Stream ns, EndPoint endpoint)
	    {
	        var header = ReadHeader(ns, ReadHeaderTimeout);

	        if (header == null)
	        {
	            CloseStream(ns);
	            return null;
	        }

	        // Exact, case-sensitive comparison.
	        if ((authenticationToken != null) && (authenticationToken != header.AuthToken))
	        {
	            CloseStream(ns);
	            return null;
	        }

            // Look for any existing connections to this device
		    lock (_connections)
		    {
		        var existingCtx = _GetExistingConnections(header);

		        if (existingCtx != null)
		        {
		            // The replaced connection's stream is closed, so its own reader loop fails and
		            // exits.
		            _Close(existingCtx);
		        }

		        // Add it to the connection pool
		        var ctx = new HttpStreamProxyCtx(ns, header, endpoint);
		        _AddConnection(ctx);

		        return ctx;
		    }
	    }

	    /// <summary>
	    /// Exceptions are swallowed so that closing an already broken stream cannot throw out of
	    /// cleanup.
	    /// </summary>
	    private void CloseStream(Stream ns)
	    {
	        try
	        {
	            ns.Close();
	            ns.Dispose();
	        }
            catch
            {
                // The stream is being closed. Ignore any exception
            }
	    }

	    /// <summary>
	    /// Timeouts below are in milliseconds.
	    /// </summary>
	    private int ReadHeaderTimeout => 10000;

	    private int CompleteMsgTimeout => 120000;

	    private int MaxHttpRequsetTimeout => 122000;

	    /// <summary>
	    /// Handshake: a four-byte big-endian length (at most 65535), then UTF-8 text
	    /// "workstationId" or "workstationId echoData". "A B" gives ID "A" with echo "B", "A" gives
	    /// a null echo, and "A B C" is rejected.
	    /// </summary>
	    private HttpStreamProxyHeader ReadHeader(Stream ns, int timeout)
        {
        	Byte[] bLen = new Byte[4];
            if (ReadBytes(ns, bLen, 0, 4, timeout) <= 0)
                return null;

            int packetLen = BitConverter.ToInt32(bLen, 0);
            packetLen = IPAddress.NetworkToHostOrder(packetLen);
            if (packetLen > UInt16.MaxValue)
                return null;
        	
            Byte[] bMsg = new Byte[packetLen];
            if (ReadBytes(ns, bMsg, 0, bMsg.Length, timeout) <= 0)
                return null;
        	
            string[] request = System.Text.Encoding.UTF8.GetString(bMsg).Split(' ');
            if (request.Length > 2)
                return null;
            
            string echoData =  null;
            string workstationId = request[0];
            if (request.Length != 1) 
            	echoData = request[1];
        	
            return new HttpStreamProxyHeader(workstationId, echoData);
        }
		
        /// <summary>
        /// Turns chained async reads into a blocking call. It returns len when all bytes arrive, 0
        /// if the peer closes first (discarding any partial count), or -1 on timeout or error. A
        /// timeout of -1 waits indefinitely.
        /// </summary>
        private int ReadBytes(Stream ns, Byte[] buffer, int offset, int len, int timeout)
        {
			ManualResetEvent wait = new ManualResetEvent(false);
			ReadState readState = new ReadState();
			readState.Buffer = buffer;
			readState.BytesRead = 0;
			readState.Offset = offset;
			readState.Len = len;
			readState.EV = wait;
			readState.NS = ns;
			AsyncCallback cb = new AsyncCallback(ReadCallback);
			
        	try 
        	{
				// The first read always targets offset 0 for the full buffer length, so callers
				// pass a buffer sized exactly to len.
				ns.BeginRead(readState.Buffer, 0, readState.Buffer.Length, cb, readState);
		        if (!wait.WaitOne(timeout))
		        	return -1;
		    } 
		    catch (Exception e)
		    {
		        LogError(e);
		    	return -1;
		    }
			return readState.BytesRead;
        }
		
		/// <summary>
		/// Each completion adds to the count and asks for the remaining bytes. For example, with
		/// Len 12 and a first read of 5, the next read requests 7 at offset 5.
		/// </summary>
		private void ReadCallback(IAsyncResult ar)
		{
			ReadState rs = (ReadState)ar.AsyncState;
			
			try 
			{
				int bytesRead = rs.NS.EndRead(ar);
				// if 0, it indicates socket closed
				if (bytesRead <= 0)
				{
					rs.BytesRead = bytesRead;
					rs.EV.Set();
					return;
				}
				rs.Offset += bytesRead;
				rs.BytesRead += bytesRead; 
				// if all data is read in, we can wakeup
				if (rs.BytesRead == rs.Len) 
				{
					rs.EV.Set();
					return;
				}
				// else keep reading
				rs.NS.BeginRead(rs.Buffer, rs.Offset, rs.Len - rs.Offset, new AsyncCallback(ReadCallback), rs);
			}
			catch (Exception e)
			{
				LogError(e);
				rs.BytesRead = -1;
				rs.EV.Set();
			}
			
		}

	    private void LogError(Exception ex)
	    {
	        _logger.LogMessage(MsrLogLevel.Error, ex.ToString());
	    }

        /// <summary>
        /// Takes the pool lock so closing cannot interleave with a lookup or a replacement.
        /// </summary>
        private void CloseAndRemoveConnection(HttpStreamProxyCtx ctx)
		{
		    lock (_connections)
		    {
		        _Close(ctx);
		    }
		}

        private void LogInfo(string msg, SimpleHttpContext requestingHttpRequest, HttpStreamProxyCtx connectedDevceCtx)
        {
            LogMsg(MsrLogLevel.Info, msg, requestingHttpRequest, connectedDevceCtx);
        }

        private void LogWarning(string msg, SimpleHttpContext requestingHttpRequest, HttpStreamProxyCtx connectedDevceCtx)
        {
            LogMsg(MsrLogLevel.Warning, msg, requestingHttpRequest, connectedDevceCtx);
        }

        private void LogError(string msg, SimpleHttpContext requestingHttpRequest, HttpStreamProxyCtx connectedDevceCtx)
        {
            LogMsg(MsrLogLevel.Error, msg, requestingHttpRequest, connectedDevceCtx);
        }

        /// <summary>
        /// Builds lines such as "HttpStreamProxyConnections:7:HTTP Endpoint=...:Connected Dev
        /// Endpoint=...:msg". Each endpoint part appears only when its context is non-null.
        /// </summary>
        private void LogMsg(MsrLogLevel errorLevel, string msg, SimpleHttpContext requestingHttpRequest, HttpStreamProxyCtx connectedDevceCtx)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(String.Format("HttpStreamProxyConnections:{0}:", Thread.CurrentThread.ManagedThreadId));

            if (requestingHttpRequest != null) 
                sb.Append("HTTP Endpoint=" + requestingHttpRequest.Request.ClientAddress.ToString() + ":");
            
            if (connectedDevceCtx != null)
                sb.Append(String.Format("Connected Dev Endpoint={0}:", connectedDevceCtx.Endpoint));

            sb.Append(msg);
            _logger.LogMessage(errorLevel, sb.ToString());
        }

        /// <summary>
        /// Callers hold the lock and have already removed any entry for this ID, since
        /// Dictionary.Add throws on a duplicate key.
        /// </summary>
        private void _AddConnection(HttpStreamProxyCtx ctx) 
        {
			LogInfo("Adding connection to workstationId " + ctx.Header.WorkstationId, null, ctx);
			_connections.Add(ctx.Header.WorkstationId, ctx);
		}

        /// <summary>
        /// The stream is closed on every call, but the entry is removed only once. Because a
        /// replaced context is already marked closed, its later cleanup cannot remove the newer
        /// connection stored under the same ID.
        /// </summary>
        private void _Close(HttpStreamProxyCtx ctx)
		{
			LogInfo("Closing connection to workstation " + ctx.Header.WorkstationId, null, ctx);
			CloseStream(ctx.NS);
			if (!ctx.IsClosed) 
			{
				LogInfo("Removing connection to workstationId " + ctx.Header.WorkstationId, null, ctx);
				_connections.Remove(ctx.Header.WorkstationId);
                ctx.IsClosed = true;
			}
		}

	}
}
