using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Posts a text body to a page of an HTTP server at a known address (the web-service log sink).
    /// </summary>
    public class HttpClient
    {
        private readonly IPAddress _address;
        private readonly int _port;

        public HttpClient(IPAddress address, int port)
        {
            _address = address;
            _port = port;
        }

        /// <summary>
        /// Sends the body as one POST to "/page" and returns the response status line.
        /// </summary>
        public string Post(string page, string body)
        {
            byte[] content = Encoding.UTF8.GetBytes(body);
            using (var client = new TcpClient())
            {
                client.Connect(_address, _port);
                using (NetworkStream ns = client.GetStream())
                {
                    string header = "POST /" + page + " HTTP/1.0\r\n"
                        + "Host: " + _address + "\r\n"
                        + "Content-Type: text/xml; charset=utf-8\r\n"
                        + "Content-Length: " + content.Length + "\r\n\r\n";
                    byte[] head = Encoding.ASCII.GetBytes(header);
                    ns.Write(head, 0, head.Length);
                    ns.Write(content, 0, content.Length);
                    return new StreamReader(ns, Encoding.ASCII).ReadLine();
                }
            }
        }
    }
}
