using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using MsrLib.Logging;

namespace WelsaLor.DataChannels
{
    class TlsSessionFactory : DataChannelFactoryEx
    {
        private Stream _stream; // Init by ctor
        private string _remoteEndpointName; // Init by ctor
        private string _targetHost;
        private RemoteCertificateValidationCallback _certificateValidationCallback;

        public class Metafactory : DataChannelMetafactory
        {
            public RemoteCertificateValidationCallback CertificateValidationCallback { get; set; }
            public string TargetHost { get; set; }
            protected override DataChannelFactory CreateFactoryImpl(DataChannelContext context, IDataChannel prevChannel)
            {
                IStreamDataChannel streamDataChannel = (IStreamDataChannel)prevChannel;
                return new TlsSessionFactory(context, streamDataChannel, TargetHost, CertificateValidationCallback);
            }
        }

        /// <summary>
        /// Takes the lower channel's stream as the transport, so the TLS session reads and writes
        /// through that channel.
        /// </summary>
        private TlsSessionFactory (DataChannelContext context, IStreamDataChannel lowerChannel, string targetHost, RemoteCertificateValidationCallback certificateValidationCallback) : base(context)
        {
            _stream = lowerChannel.GetStream();
            _remoteEndpointName = lowerChannel.RemoteEndpointName;
            _targetHost = targetHost;
            _certificateValidationCallback = certificateValidationCallback;
        }

        /// <summary>
        /// Certificate validation callback that only accepts the server certificate
        /// when SslStream reported no policy errors for it.
        /// </summary>
        public bool CertificateVal(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        protected override void OpenImpl()
        {
            // Passing false means closing the SslStream also closes the lower stream.
            SslStream inner = new SslStream (_stream, false, _certificateValidationCallback);
            // The handshake runs asynchronously; success or failure is reported only from the
            // completion callback.
            inner.BeginAuthenticateAsClient(_targetHost, AuthenticateAsClientComplete, inner);
        }

        private void AuthenticateAsClientComplete(IAsyncResult ar)
        {
            try
            {
                SslStream inner = (SslStream)ar.AsyncState;
                // Throws if the handshake failed or the certificate callback rejected the server,
                // which lands in the catch and fails the factory.
                inner.EndAuthenticateAsClient(ar);
                TlsSessionDataChannel channel = new TlsSessionDataChannel(inner, _remoteEndpointName);
                // Opening must be raised before Opened so the listener can hook Closed before the
                // channel is handed on.
                OnDataChannelOpening(channel);
                OnDataChannelOpened(channel);
            }
            catch (Exception ex)
            {
                LogMessage("AuthenticateAsServer failed: {0}", ex);
                OnDataChannelFailed();
            }
        }

        /// <summary>
        /// Stream wrapper handed to the next stage once the TLS session is established.
        /// </summary>
        private class TlsSessionDataChannel : IStreamDataChannel
        {
            private SslStream _stream;
            public TlsSessionDataChannel(SslStream stream, string remoteEndpointName)
            {
                _stream = stream;
                this.RemoteEndpointName = remoteEndpointName;
            }

            public string RemoteEndpointName { get; }

            public bool IsClosed
            {
                get { return false; }
            }

            public event ConnectionClosedCallback Closed;

            public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            {
                return _stream.BeginRead(buffer, offset, count, callback, state);
            }

            /// <summary>
            /// Taking the stream under the lock makes Close run once; a second call sees null and
            /// returns without raising Closed again.
            /// </summary>
            public void Close()
            {
                Stream oldStream;
                lock (this)
                {
                    oldStream = _stream;
                    if (oldStream == null)
                        return;
                    _stream = null;
                }
                oldStream.Close();
                ConnectionClosedCallback closed = this.Closed;
                if (closed == null)
                    return;
                closed(this);
            }

            public void Dispose()
            {
                _stream?.Dispose();
            }

            public int EndRead(IAsyncResult asyncResult)
            {
                return _stream.EndRead(asyncResult);
            }

            public System.IO.Stream GetStream()
            {
                return _stream;
            }

            public void Write(byte[] buffer, int offset, int count)
            {
                _stream.Write(buffer, offset, count);
            }

            public void WriteEof()
            {
            }
        }
    }
}
