/*
 * Defines the reply record that transports return, and two transports that fill it.
 * FigaroXmlTransport posts a request string over HTTP and returns the reply text, tagged
 * application/xml. FigaroNvpTransport sends bytes over a TCP socket, reads one length-prefixed
 * reply and returns it as a MemoryStream positioned after the header, tagged application/vnd.nvp.
 * Both tie their cancellation token to closing the connection, so a blocked call is interrupted.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Collections;
using System.Threading;

namespace FenbeVan
{
    class TestMessageTransportData
    {
        public Object RawMessage; // a byte[] or a perhaps more structured object in the case of certain transports
        public string Encoding;
        /// <summary>
        /// Starts as an empty table, so readers can index it without a null check.
        /// </summary>
        public Hashtable TransportData = new Hashtable();
    }

    class FigaroXmlTransport : ITestMessageTransport
    {
        string _uri;

        public FigaroXmlTransport(string url)
        {
            _uri = url;
        }

        /// <summary>
        /// Returns the reply body only for status 200; any other status that does not throw gives
        /// null, which SubmitRequest passes on as the raw message.
        /// </summary>
        static string postXMLData(string destinationUrl, string requestXml, CancellationToken cancelToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(destinationUrl);

            using (cancelToken.Register(() => request.Abort()))
            {
                // A value of -1 disables both timeouts, so the call waits until the server answers
                // or the token aborts the request.
                request.ReadWriteTimeout = -1;
                request.Timeout = -1;
                byte[] bytes;
                bytes = Encoding.ASCII.GetBytes(requestXml);
                request.ContentType = "text/xml; encoding='utf-8'";
                // ContentLength is set from the encoded bytes before the body is written, so the
                // header counts bytes, not characters.
                request.ContentLength = bytes.Length;
                request.Method = "POST";
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();
                HttpWebResponse response;
                response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // Reads the body as UTF-8 text, whatever charset the reply declares.
                    StreamReader responseStream = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                    string responseXml = responseStream.ReadToEnd();
                    // Frees the connection; an open response holds one of the host's few connections.
                    response.Close();
                    return responseXml;
                }
                return null;
            }
        }

        #region ITestMessageTransport Members

        public TestMessageTransportData SubmitRequest(Object requestObject, CancellationToken cancelToken)
        {
            // The request object must be a string. The reply text, or null, becomes RawMessage.
            string response_data = postXMLData(_uri, (string)requestObject, cancelToken);
            return new TestMessageTransportData()
            {
                RawMessage = response_data,
                Encoding = "application/xml",
                TransportData = new Hashtable()
            };
        }

        #endregion
    }

    class FigaroNvpTransport : ITestMessageTransport
    {
        private System.Net.IPEndPoint _endpoint;
        /// <summary>
        /// Selects the reply framing: a 12-byte header carrying an ASCII length, or a 4-byte
        /// big-endian binary length.
        /// </summary>
        private bool _cobolFormat;

        public FigaroNvpTransport(System.Net.IPEndPoint endpoint, bool cobolFormat)
        {
            _endpoint = endpoint;
            _cobolFormat = cobolFormat;
        }

        static System.IO.MemoryStream SendRequestToServer(System.Net.IPEndPoint endpt, bool cobolFormat, byte[] full_message, CancellationToken cancelToken)
        {
            // A new socket is opened for each request and closed after one reply, so no connection
            // state carries over between calls.
            System.Net.Sockets.Socket s = new System.Net.Sockets.Socket(endpt.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

            using (cancelToken.Register(() => s.Close()))
            {
                s.Connect(endpt);
                // The message is sent as given, so it must already carry its framing header, as
                // built by PosRequestBareNvpCodec.AddFraming.
                s.Send(full_message);
                byte[] hdr;
                if (cobolFormat)
                {
                    hdr = new byte[12];
                }
                else
                {
                    hdr = new byte[4];
                }
                int received = 0;
                // Receive may return fewer bytes than requested, so the loop reads until the
                // header is full. A return of 0 means the peer closed the connection.
                while (received < hdr.Length)
                {
                    int count = s.Receive(hdr, received, hdr.Length - received, System.Net.Sockets.SocketFlags.None);
                    if (count == 0)
                    {
                        throw new Exception("Premature connection close");
                    }
                    received += count;
                }
                int len;
                if (cobolFormat)
                {
                    // Bytes 4 to 11 hold the length as eight ASCII digits, so a header ending in
                    // "00000123" gives 123. The first four bytes are not checked, and non-digits
                    // make int.Parse throw.
                    len = int.Parse(System.Text.Encoding.ASCII.GetString(hdr, 4, 8));
                }
                else
                {
                    // The four header bytes are a big-endian length. NetworkToHostOrder turns them
                    // into a native int, so bytes 00 00 01 00 give 256.
                    len = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(hdr, 0));
                }
                byte[] data = new byte[len];
                int data_received = 0;
                while (data_received < data.Length)
                {
                    int count = s.Receive(data, data_received, data.Length - data_received, System.Net.Sockets.SocketFlags.None);
                    if (count == 0)
                    {
                        throw new Exception("Premature connection close");
                    }
                    data_received += count;
                }
                s.Close();

                // Header and body are stored together so a hex dump shows the whole frame. The
                // stream is left positioned at the start of the body, which
                // PosRequestBareNvpCodec.DeserializeResponse relies on.
                System.IO.MemoryStream ms = new System.IO.MemoryStream(received + data_received);
                ms.Write(hdr, 0, received);
                ms.Write(data, 0, data_received);
                ms.Seek(received, System.IO.SeekOrigin.Begin);

                return ms;
            }
        }

        #region ITestMessageTransport Members

        public TestMessageTransportData SubmitRequest(Object requestObject, CancellationToken cancelToken)
        {
            byte[] encoded_message = (byte[])requestObject;

            MemoryStream ms = SendRequestToServer(_endpoint, _cobolFormat, encoded_message, cancelToken);

            Hashtable ht = new Hashtable();

            // RawMessage is a MemoryStream here, not a byte array as in the HTTP transports.
            return new TestMessageTransportData() { RawMessage = ms, Encoding = "application/vnd.nvp", TransportData = ht };
        }

        #endregion
    }
}
