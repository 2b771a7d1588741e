/*
 * Acts as an HTTP forward-proxy endpoint. ProcessRequest first rejects requests whose target is
 * not in absolute form, requests with an Expect header, and requests for destinations that are not
 * allowed. It then sends CONNECT to a raw byte tunnel and every other method to a relayed
 * HttpWebRequest. A destination is allowed if it is a single-label DNS name, an IPv4 literal on
 * one of this machine's subnets, or an entry in AllowedDestinations. Tunnels connect either
 * directly over TCP or through the proxy returned by NextHopProxy, after which bytes are copied
 * both ways. Relayed requests get an appended Forwarded entry, and the upstream response is
 * buffered whole before it is written back.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Globalization;

using Atlas.Http;
using MsrLib.Logging;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.Http
{
    public class HttpProxyServer : IHttpEndpoint
    {
        /// <summary>
        /// Timeout in seconds for relayed requests, read once per process with 300 as the default.
        /// RunProxyRequest multiplies it by 1000, so 300 becomes 300000 ms for
        /// HttpWebRequest.Timeout.
        /// </summary>
        static int httpProxyTimeout = ConfigurationManagerEx.GetIntSetting("httpProxyTimeout", 300);

        /// <summary>
        /// UTF-8 without a byte-order mark, so the request line written by WriteRequestToStream
        /// does not start with BOM bytes on the wire.
        /// </summary>
        private static readonly Encoding UTF8EncodingNoBOM = new UTF8Encoding(false);

        private readonly HttpLogger _logger;

        public HttpProxyServer(HttpLogger logger) { _logger = logger; }

        /// <summary>
        /// Sets the status code on the log entry before sending the error, so the log matches what
        /// the client received.
        /// </summary>
        private void WriteErrorResponse(HttpLogEntry le, SimpleHttpResponse response, string statusCode, string statusMessage, string body)
        {
            le.StatusCode = statusCode;
            response.WriteHttpError(statusCode, statusMessage, body);
        }

        // Addr1 and Addr2 are on the same subnet
        // Pre-condition: lengths are the same
        private static bool SameSubnet(byte[] addr1, byte[] addr2, byte[] mask)
        {
            for (int i = 0; i < addr1.Length; i++)
            {
                if ((addr1[i] & mask[i]) != (addr2[i] & mask[i])) return false;
                if (mask[i] == 0) break; // Mask terminator.
            }

            return true;
        }

        // Addr is on one of the subnets of this computer (multi-homed)
        private static bool IsLocalAddress(IPAddress addr)
        {
            // Only IPv4 is checked because the comparison relies on IPv4Mask, so an IPv6 literal
            // is never counted as local here.
            if (addr.AddressFamily != AddressFamily.InterNetwork) return false;

            var addrBytes = addr.GetAddressBytes();

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // An interface whose properties or masks cannot be read is skipped by the empty
                // catch, and the search goes on with the next interface.
                try
                {
                    foreach (var unicastAddr in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (unicastAddr.Address.AddressFamily == addr.AddressFamily &&
                            SameSubnet(addrBytes, unicastAddr.Address.GetAddressBytes(), unicastAddr.IPv4Mask.GetAddressBytes()))
                        {
                            return true;
                        }
                    }
                }
                catch { }
            }

            return false;
        }

        protected virtual bool IsDestinationServerAllowed(Uri uri)
        {
            // A DNS name with no dot, such as "server1", is allowed without further checks.
            if (uri.HostNameType == UriHostNameType.Dns && uri.DnsSafeHost.IndexOf('.') < 0) return true;

            IPAddress addr;
            // An IP literal passes when it lies on a subnet of any interface of this machine.
            if (IPAddress.TryParse(uri.DnsSafeHost, out addr) && IsLocalAddress(addr)) return true;

            var set = AllowedDestinations;
            if (set != null)
            {
                if (uri.IsDefaultPort && set.Contains(uri.Host)) return true;
                if (set.Contains(string.Format("{0}:{1}", uri.Host, uri.Port))) return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the checks in a fixed order, so malformed or disallowed requests are answered
        /// before any outbound connection is attempted.
        /// </summary>
        public void ProcessRequest(SimpleHttpContext httpctx)
        {
            SimpleHttpRequest httpReq = httpctx.Request;
            SimpleHttpResponse httpRsp = httpctx.Response;

            HttpLogEntry le = _logger.CreateLogEntry(httpctx);

            try
            {
                // Requests whose target is not in absolute form are rejected with 400 before Url
                // is used for the destination check.
                if (!httpctx.Request.AbsoluteRequestForm)
                {
                    WriteErrorResponse(le, httpRsp, "400", "Bad Request", "Invalid request-target [RFC7230 5.3]");
                    return;
                }

                // Any Expect header is refused with 417 rather than relayed.
                if (httpReq.Headers["Expect"] != null)
                {
                    WriteErrorResponse(le, httpRsp, "417", "Expectation failed", "");
                    return;
                }

                if (!IsDestinationServerAllowed(httpReq.Url))
                {
                    // Only trusted destinations are allowed.
                    // This is basically to prevent untrusted connections since the proxy is the ultimate backdoor.
                    WriteErrorResponse(le, httpRsp, "403", "Forbidden", "Access denied");
                    return;
                }

                // CONNECT opens a byte tunnel; every other method is relayed as a new upstream
                // request.
                if (httpReq.HttpMethod == "CONNECT")
                    RunConnectRequest(httpctx, le);
                else
                    RunProxyRequest(httpctx, le);
            }
            finally
            {
                // Runs on both paths, including CONNECT, where ConnectAndProxyTo has already
                // called EndMessage once before handing off the connection.
                le.RequestCompleteUtc = DateTime.UtcNow;
                _logger.EndMessage(le);
            }
        }

        #region Proxy Headers
        /// <summary>
        /// Takes the header out of the collection and passes its value to the callback, so the
        /// generic copy loop in RunProxyRequest never sees it. If the header is absent, nothing
        /// changes.
        /// </summary>
        private void FixHeader(NameValueCollection headers, HttpWebRequest webreq, string headerName, Action<NameValueCollection, string, string, HttpWebRequest> fixCallback)
        {
            string value = headers[headerName];
            if (value != null)
            {
                headers.Remove(headerName);
                fixCallback(headers, headerName, value, webreq);
            }
        }

        /// <summary>
        /// When not null, serves an additional destintion whitelist beyond the destinations
        /// visible by this machines's subnets.
        /// Format of each entry is in one of either <host-name-or-ip>[:<port>]
        /// (Examples: "www.microsoft.com", "1.2.3.4", "www.microsoft.com:8080", "1.2.3.4:443")
        /// </summary>
        public HashSet<string> AllowedDestinations { get; set; }

        private static readonly char[] SP_HT = new[] { ' ', '\t' };

        /// <summary>
        /// Drops the Connection header and every header it names; "Connection: Upgrade X-Trace"
        /// also removes Upgrade and X-Trace. The value is split on spaces and tabs only, so "a, b"
        /// yields the names "a," and "b".
        /// </summary>
        private void FixConnectionHeader(NameValueCollection headers, string headerName, string headerValue, HttpWebRequest webreq)
        {
            headers.Remove(headerName);

            // Remove all add"l header values too
            foreach (var hdrname in headerValue.Split(SP_HT, StringSplitOptions.RemoveEmptyEntries))
                headers.Remove(hdrname);
        }
        #endregion Proxy Headers

        #region Direct Proxy
        /// <summary>
        /// Writes the request line, using RawUrl as the target, then the headers and the blank line
        /// that ends the header block; no body is written.
        /// </summary>
        private void WriteRequestToStream(SimpleHttpRequest req, Stream s)
        {
            var _writer = new StreamWriter(s, UTF8EncodingNoBOM); // Never Dispose of this one since it will close the primary stream
            _writer.WriteLine("{0} {1} HTTP/1.1", req.HttpMethod, req.RawUrl);
            foreach (string h in req.Headers)
            {
                _writer.WriteLine("{0}: {1}", h, req.Headers[h]);
            }
            _writer.WriteLine();
            // Flush pushes the buffered text onto the socket so the upstream proxy receives the
            // headers now.
            _writer.Flush();
        }

        /// <summary>
        /// Forwards the client's CONNECT to the upstream proxy with Connection: close and an
        /// appended Forwarded entry, then returns the raw connection. The upstream proxy's reply
        /// stays in the stream, and the tunnel copies it back to the client.
        /// </summary>
        protected virtual HttpConnectionInfo ChainProxyConnect(SimpleHttpContext ctx, Uri proxy_url)
        {
            SimpleHttpRequest req = ctx.Request;

            req.Headers["Connection"] = "close";
            UpdateForwardedHeader(ctx.Request);

            var server = new TcpClient();
            server.Connect(proxy_url.Host, proxy_url.Port);
            var serverStream = server.GetStream();
            WriteRequestToStream(req, serverStream);

            return new HttpConnectionInfo(serverStream, server.Client);
        }

        private void RunConnectRequest(SimpleHttpContext ctx, HttpLogEntry le)
        {
            var httpRsp = ctx.Response;

            try
            {
                ConnectAndProxyTo(ctx, le);
            }
            catch (Exception er)
            {
                // Any failure while connecting or tunnelling becomes a 502 whose body is the
                // exception type and message.
                WriteErrorResponse(le, httpRsp, "502", "Bad Gateway", string.Format("{0} {1}", er.GetType().Name, er.Message));
            }
        }

        /// <summary>
        /// Defaults to the system-wide default proxy; a subclass returning null makes every tunnel
        /// connect directly.
        /// </summary>
        protected virtual IWebProxy NextHopProxy { get { return WebRequest.DefaultWebProxy; } }

        protected virtual void ConnectAndProxyTo(SimpleHttpContext ctx, HttpLogEntry le)
        {
            SimpleHttpResponse rsp = ctx.Response;

            Uri destUrl = ctx.Request.Url;

            IWebProxy nextHopProxy = NextHopProxy;
            HttpConnectionInfo remote;
            // Chains through the next-hop proxy unless there is none or it bypasses this
            // destination.
            if (nextHopProxy != null && !nextHopProxy.IsBypassed(destUrl))
            {
                Uri proxyUrl = nextHopProxy.GetProxy(destUrl);
                le.NextHopProxy = proxyUrl;
                remote = ChainProxyConnect(ctx, proxyUrl);
            }
            else
            {
                string host = destUrl.Host;
                int port = destUrl.Port;

                TcpClient server = new TcpClient();
                server.Connect(host, port);
                // Only the direct path writes the 200 reply itself; on the chained path the
                // upstream proxy's reply reaches the client through the tunnel.
                rsp.WriteHeaders("200", "Connection established", null);
                remote = new HttpConnectionInfo(server);
            }

            // From this point on we REALLY don't want to write anymore logs (except for exceptions),
            // becuase we're now the moderator between two clients that speak directly to each other
            var local = rsp.SeizeConnection();

            _logger.EndMessage(le); // End before we potentially hand off the connection

            // Blocks this thread until forwarding in the client-to-server direction ends.
            DoForwarding(ctx, local, remote);
        }

        /// <summary>
        /// Copies server-to-client on a background task and client-to-server on the calling thread,
        /// returning when the client-side copy finishes. Each copier closes its destination stream
        /// when its source ends or fails.
        /// </summary>
        protected virtual void DoForwarding(SimpleHttpContext ctx, HttpConnectionInfo local, HttpConnectionInfo remote)
        {
            Stream localStream = local.Stream;
            Stream remoteStream = remote.Stream;
            
            Task.Factory.StartNew(async () => { await RawProxy(remoteStream, localStream); });
            RawProxy(localStream, remoteStream).Wait();
        }

        private async Task RawProxy(Stream from, Stream to)
        {
            byte[] buffer = new Byte[4096]; // IP jumbograms are 65k
            try
            {
                int rd;
                // Reads until the source returns 0 at end of stream, writing each chunk fully
                // before the next read so byte order is kept.
                while ((rd = await from.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await to.WriteAsync(buffer, 0, rd);
                }
            }
            catch (Exception) { }
            finally 
            {
                // Closing the destination tells that side no more data is coming, whether the copy
                // ended normally or by an exception.
                to.Close(); 
            }
        }
        #endregion

        #region Forward Proxy
        /// <summary>
        /// Appends the {IPADDR} replacing it with properly quoted-escaped.
        /// </summary>
        /// <param name="sb">The StringBuilder to append the string to.</param>
        /// <param name="str">The string to append (?for= or ?by=)</param>
        /// <param name="af">The address family of str.</param>
        /// <returns>The stringbuilder sb.</returns>
        private static StringBuilder AppendForwardAddress(StringBuilder sb, string str, AddressFamily af)
        {
            if (af == AddressFamily.InterNetworkV6) sb.Append("\"[").Append(str).Append("]\"");
            else sb.Append(str);
            return sb;
        }

        private void UpdateForwardedHeader(SimpleHttpRequest req)
        {
            StringBuilder newFwdValue = new StringBuilder();
            var oldFwdValue = req.Headers["Forwarded"];
            if (oldFwdValue != null)
            {
                newFwdValue.Append(oldFwdValue).Append(", ");
            }

            newFwdValue.Append("for=");
            AppendForwardAddress(newFwdValue, req.ClientAddressString, req.ClientAddress.AddressFamily);
            newFwdValue.Append(";by=");
            AppendForwardAddress(newFwdValue, req.LocalAddressString, req.LocalAddress.AddressFamily);

            req.Headers["Forwarded"] = newFwdValue.ToString();
        }

        /// <summary>
        /// Upstream HTTP errors that carry a response are relayed like successes. Transport
        /// failures map to 502 or 504, and a cancelled request sends nothing.
        /// </summary>
        private void RunProxyRequest(SimpleHttpContext ctx, HttpLogEntry le)
        {
            SimpleHttpRequest req = ctx.Request;
            SimpleHttpResponse rsp = ctx.Response;

            try
            {
                var webreq = (HttpWebRequest)WebRequest.Create(ctx.Request.Url);
                webreq.Method = req.HttpMethod;
                // The body is sent without waiting for a 100 Continue reply.
                webreq.ServicePoint.Expect100Continue = false;
                webreq.Timeout = httpProxyTimeout * 1000;  // ms

                // If the client disconnects, the registered callback aborts the outbound request;
                // disposing the registration at the end of the block removes that link.
                using (var registrationWebRequestAbort = ctx.ConnectionClosed.Register(webreq.Abort))
                {

                    // These headers are restricted so they have to be set explicitly
                    FixHeader(req.Headers, webreq, "Connection", FixConnectionHeader);
                    FixHeader(req.Headers, webreq, "Accept", (hdrs, hdrname, hdrvalue, wr) => { wr.Accept = hdrvalue; });
                    FixHeader(req.Headers, webreq, "Content-Type", (hdrs, hdrname, hdrvalue, wr) => { wr.ContentType = hdrvalue; });
                    // An unparsable date throws here, outside the inner try, and the outer catch
                    // answers with 502.
                    FixHeader(req.Headers, webreq, "If-Modified-Since", (hdrs, hdrname, hdrvalue, wr) => { wr.IfModifiedSince = DateTime.Parse(hdrvalue); });
                    FixHeader(req.Headers, webreq, "Referer", (hdrs, hdrname, hdrvalue, wr) => { wr.Referer = hdrvalue; });

                    // Runs before the copy loop, so the updated Forwarded value is what gets
                    // copied onto the outbound request.
                    UpdateForwardedHeader(req);

                    // Let's just go ahead and try to use up all of the client's headers
                    foreach (string hdrname in req.Headers)
                    {
                        // HttpWebRequest manages restricted headers such as Host and
                        // Content-Length itself or through properties, so they are skipped and
                        // logged at trace level.
                        if (WebHeaderCollection.IsRestricted(hdrname) == false)
                        {
                            webreq.Headers[hdrname] = req.Headers[hdrname];
                        }
                        else
                        {
                            le.LogMessage(MsrLogLevel.Trace, "Ignoring restricted header {0}", hdrname);
                        }
                    }

                    // add in all the request body
                    HttpWebResponse webrsp;
                    try
                    {
                        // A request stream is opened only when there is a non-empty body.
                        if (req.Body != null && req.Body.Length > 0)
                        {
                            using (var rs = webreq.GetRequestStream())
                            {
                                rs.Write(req.Body, 0, req.Body.Length);
                            }
                        }


                        // GetResponse throws WebException for non-success statuses; when such an
                        // exception carries a response, it is still relayed below.
                        webrsp = (HttpWebResponse)webreq.GetResponse();
                        ForwardResponse(le, ctx.Response, webrsp);
                    }
                    catch (WebException we)
                    {
                        WebExceptionStatus status = we.Status;
                        // The status name is logged first and is overwritten by ForwardResponse
                        // when an upstream response exists.
                        le.StatusCode = status.ToString();

                        var webresp = (HttpWebResponse)we.Response;
                        if (webresp != null)
                        {
                            ForwardResponse(le, ctx.Response, webresp);
                        }
                        else
                        {
                            switch (status)
                            {
                                case WebExceptionStatus.ConnectFailure: // Could not connect to the outside remote host at all
                                    WriteErrorResponse(le, rsp, "502", "Bad Gateway", status.ToString());
                                    break;

                                case WebExceptionStatus.Timeout:
                                    WriteErrorResponse(le, rsp, "504", "Gateway Timeout", status.ToString());
                                    break;

                                // A cancelled request, such as one aborted after the client
                                // disconnected, writes nothing back.
                                case WebExceptionStatus.RequestCanceled:
                                    break;

                                default:
                                    // Other statuses are rethrown to the outer catch, which logs
                                    // them and sends a 502 if no headers have gone out yet.
                                    throw;
                            }
                        }
                    }
                }
            }
            catch (Exception er)
            {
                le.LogException(er);
                if (!rsp.HeadersSent)
                {
                    WriteErrorResponse(le, rsp, "502", "Bad Gateway", "Error");
                }
            }
        }

        /// <summary>
        /// Sends the status and headers, then reads the whole body into memory before End writes
        /// it, so the logged size equals the bytes sent.
        /// </summary>
        private void ForwardResponse(HttpLogEntry le,
            SimpleHttpResponse rsp, HttpWebResponse webrsp)
        {
            // The body is relayed as read, not in chunks.
            webrsp.Headers.Remove("Transfer-Encoding");
            rsp.WriteHeaders(
                webrsp.StatusCode.ToString("D"),
                webrsp.StatusDescription,
                webrsp.Headers);

            byte[] body;
            using (var s = webrsp.GetResponseStream())
            {
                // A negative ContentLength means the length is unknown, so the stream is read to
                // its end.
                if (webrsp.ContentLength < 0)
                {
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    body = ms.ToArray();
                }
                else
                {
                    // A HEAD response gets an empty body even if ContentLength is set. Otherwise
                    // the loop reads until exactly ContentLength bytes are in, e.g. reads of 4096,
                    // 4096 and 1808 for 10000 bytes.
                    body = new byte[webrsp.Method == "HEAD" ? 0 : webrsp.ContentLength];
                    int rd = s.Read(body, 0, body.Length);
                    while (rd < body.Length)
                    {
                        int shrd = s.Read(body, rd, (body.Length - rd));
                        // The headers have already been sent at this point, so RunProxyRequest
                        // only logs this exception and writes no error response.
                        if (shrd <= 0) throw new IOException("Unexpected EOF");
                        rd += shrd;
                    }
                }
            }
            rsp.ResponseBody = body;
            rsp.End(); // This writes body

            le.StatusCode = webrsp.StatusCode.ToString("D");
            le.ResponseSize = body.Length.ToString("D", CultureInfo.InvariantCulture);
        }

        #endregion

    }
}
