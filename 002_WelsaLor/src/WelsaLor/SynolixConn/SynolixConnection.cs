using System;
using System.IO;
using System.Net;
using MsrLib.Logging;

namespace WelsaLor.SynolixConn
{
    /// <summary>
    /// The front end's end of one workstation's data channel, once the POI proxy handshake is
    /// done. Requests go to the workstation and its responses come back on the same stream, each
    /// message framed by a 4-byte big-endian body length; one exchange at a time. When the stream
    /// fails the connection is disposed and ConnectionLost is raised once.
    /// </summary>
    public class SynolixConnection : IDisposable
    {
        private readonly Stream _stream;
        private readonly string _endpointDesc;
        private readonly IMsrLogger _logger;
        private readonly object _exchangeLock = new object();
        private bool _disposed;

        public string Name { get; private set; }
        public string ReceiptCulture { get; private set; }
        public string ReceiptFormat { get; private set; }
        public string WorkstationId { get; private set; }

        public event Action<SynolixConnection> ConnectionLost;

        public SynolixConnection(Stream stream, string endpointDesc, IMsrLogger logger, string name, string receiptCulture, string receiptFormat, string workstationId)
        {
            _stream = stream;
            _endpointDesc = endpointDesc;
            _logger = logger;
            Name = name;
            ReceiptCulture = receiptCulture;
            ReceiptFormat = receiptFormat;
            WorkstationId = workstationId;
        }

        /// <summary>
        /// Sends one encoded request and returns the encoded response. A failure or a timeout
        /// loses the connection.
        /// </summary>
        public byte[] SendRequest(byte[] request, int timeoutMs)
        {
            lock (_exchangeLock)
            {
                if (_disposed)
                    throw new ObjectDisposedException(ToString());
                try
                {
                    if (_stream.CanTimeout)
                        _stream.ReadTimeout = timeoutMs;
                    byte[] header = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(request.Length));
                    _stream.Write(header, 0, header.Length);
                    _stream.Write(request, 0, request.Length);
                    _stream.Flush();

                    int len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadFully(4), 0));
                    if (len < 0)
                        throw new InvalidDataException("Invalid response length " + len);
                    return ReadFully(len);
                }
                catch (Exception ex)
                {
                    _logger?.LogMessage(MsrLogLevel.Warning, "{0}: exchange failed: {1}", this, ex.Message);
                    Dispose();
                    throw;
                }
            }
        }

        private byte[] ReadFully(int count)
        {
            var data = new byte[count];
            int pos = 0;
            while (pos < count)
            {
                int n = _stream.Read(data, pos, count - pos);
                if (n <= 0)
                    throw new EndOfStreamException("Connection closed by " + _endpointDesc);
                pos += n;
            }
            return data;
        }

        public void Dispose()
        {
            lock (this)
            {
                if (_disposed)
                    return;
                _disposed = true;
            }
            try
            {
                _stream.Close();
            }
            catch
            {
            }
            ConnectionLost?.Invoke(this);
        }

        public override string ToString()
        {
            return "SynolixConnection '" + Name + "' " + _endpointDesc;
        }
    }
}
