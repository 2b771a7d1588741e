/*
 * Posts a prepared byte payload over HTTP to one fixed endpoint and returns the reply body with
 * its media type. The constructor checks the endpoint once, refusing relative or file URIs and
 * refusing to route a loopback endpoint through a proxy. SubmitRequest ties the cancellation token
 * to aborting the request, reads the whole response into memory and closes it before returning.
 */
using System;
using MiscUtil;
using System.Net;
using System.Net.Mime;
using System.Text;
using System.Collections;
using System.IO;
using System.Threading;

namespace FenbeVan
{
    class DirectPoiTransport : ITestMessageTransport
    {
        readonly string _url;
        readonly string _contentType;
        readonly string _proxyUrl;

        public DirectPoiTransport(string url, string contentType, string proxyUrl)
        {
            _url = url;
            _contentType = contentType;
            _proxyUrl = proxyUrl;

            // On Windows the Uri constructor already rejects relative strings; Mono reads a bare
            // path such as "/poi/devInfo" (an empty Client URL) as a file URI, caught here.
            Uri u = new Uri(url);
            if (!u.IsAbsoluteUri || u.IsFile)
            {
                throw new InvalidOperationException("Endpoint URI must be absolute");
            }

            if (_proxyUrl != null && u.IsLoopback)
            {
                throw new InvalidOperationException("Cannot proxy requests to " + u.Host + " via " + (new Uri(_proxyUrl)).Host + " - send request directly to " + u.Host + " instead");
            }
        }

        /// <summary>
        /// Returns the stream itself when it is already a MemoryStream, without rewinding it;
        /// otherwise copies it into a new MemoryStream positioned at 0. The caller here only uses
        /// ToArray, which ignores position.
        /// </summary>
        static MemoryStream GetAsMemoryStream(Stream s, int bufferSize)
        {
            if (s is MemoryStream)
            {
                return (MemoryStream)s;
            }

            MemoryStream ms = new MemoryStream();
            CopyStream(ms, s, new byte[bufferSize]);
            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// Copies until Read returns 0, the end of the stream. Each Write uses only the count just
        /// read, so a short final read is not padded.
        /// </summary>
        static void CopyStream(Stream dst, Stream src, byte[] buffer)
        {
            int read;
            while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
            {
                dst.Write(buffer, 0, read);
            }
        }

        #region ITestMessageTransport Members

        public TestMessageTransportData SubmitRequest(Object requestObject, CancellationToken cancelToken)
        {
            // The request object must be a byte array; anything else throws InvalidCastException.
            byte[] request = (byte[])requestObject;

            WebRequest wreq = WebRequest.Create(_url);

            // With Abort registered, cancellation makes a blocked GetRequestStream or GetResponse
            // throw. Disposing the registration on exit keeps a late cancel from touching this
            // request.
            using (cancelToken.Register(() => wreq.Abort()))
            {
                if (_proxyUrl != null) wreq.Proxy = new WebProxy(_proxyUrl);
                HttpWebRequest hwreq = (HttpWebRequest)wreq;
                // Sends the body at once instead of waiting for a 100 Continue reply. The setting
                // lives on the ServicePoint, so it also applies to other requests that share it.
                hwreq.ServicePoint.Expect100Continue = false;
                wreq.ContentType = _contentType;
                wreq.Method = "POST";
                using (Stream s = wreq.GetRequestStream())
                {
                    s.Write(request, 0, request.Length);
                }
                // GetResponse throws WebException for error status codes, so only successful
                // replies reach the body read below.
                WebResponse wrsp = wreq.GetResponse();
                byte[] response_data = GetAsMemoryStream(wrsp.GetResponseStream(), 4096).ToArray();

                TestMessageTransportData ttdo = new TestMessageTransportData();

                string mediaType = wrsp.ContentType;
                // When the reply has no Content-Type, Encoding stays null. Otherwise parameters
                // are dropped, so "application/xml; charset=utf-8" becomes "application/xml".
                if (mediaType != null)
                {
                    ContentType ct = new ContentType(mediaType);
                    ttdo.Encoding = ct.MediaType;
                }
                ttdo.RawMessage = response_data;
                // Frees the connection; an open response holds one of the host's few connections.
                wrsp.Close();
                ttdo.TransportData = new Hashtable();

                return ttdo;
            }
        }

        #endregion
    }
}
