using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using MsrLib.Logging;

namespace WelsaLor.DataChannels
{
    public class PoiProxyClientFactory : DataChannelFactoryEx
    {
        /// <summary>
        /// In-memory form of the init request; BuildInitRequest writes the fields in declaration
        /// order.
        /// </summary>
        class POI_PROXY_INIT_REQ
        {
            public int mFlags;
            public int oFlags;  /* for future use - must be set 0 by app! */
            public KeyValuePair<string, string>[] dataItems;
        }
        
        private IDataChannel _channel;
        private KeyValuePair<string, string>[] _proxyData;
        private readonly object _eventLock = new object();

        /// <summary>
        /// Written first as a 64-bit little-endian value so the proxy can recognise the handshake.
        /// </summary>
        private const ulong POI_PROXY_MAGIC = 0x504F4950524F5859;
        private const ushort POI_PROXY_MSGLEVEL_V1 = 1;
        private const ushort POI_PROXY_MSGTYPE_INIT = 1;    /* POI_PROXY_INIT_REQ as payload */

        public const int POI_PROXY_INIT_REQ_MFLAG_ACP       = 1;
        public const int POI_PROXY_INTI_REQ_MFLAG_NOREPLY   = 2;

        public const int POI_PROXY_INIT_RSP_MFLAG_ACP       = 1;
        public const int POI_PROXY_INIT_RSP_MFLAG_SUCCESS   = 2;
        public const int POI_PROXY_INIT_RSP_MFLAG_MESSAGE   = 4;

        private byte[] _vliBuffer = new byte[8];
        
        public PoiProxyClientFactory(DataChannelContext context, IDataChannel channel, KeyValuePair<string, string>[] proxyData)
            : base(context)
        {
            _channel = channel;
            _proxyData = proxyData;
        }

        private void OnDataChannelFailed(object unused)
        {
            OnDataChannelFailed();
        }

        protected override bool OpenOnBackgroundThread
        {
            get { return true; }
        }

        /// <summary>
        /// Runs on a pool thread because OpenOnBackgroundThread is true.
        /// </summary>
        protected override void OpenImpl()
        {
            // Subscribe before checking IsClosed, so a close that happens in between is seen
            // either by the check or by the handler.
            _channel.Closed += new ConnectionClosedCallback(_channel_Closed);
            System.Threading.Thread.MemoryBarrier();
            if (_channel.IsClosed)
            {
                LogMessage("Our channel got closed before we even got to the Open() call!");
                OnDataChannelFailed();
                return;
            }
            OnDataChannelOpening(_channel);

            SendPoiProxyInit();
        }

        void NegotiatePoiProxyConnection(object unused)
        {
            SendPoiProxyInit();
        }

        // Writes an integer VLI (1-5 bytes)
        private void WriteVli(BinaryWriter bw, int value)
        {
            WriteVli(bw, (uint)value);
        }

        // Writes an unsigned VLI (1-5 bytes)
        private void WriteVli(BinaryWriter bw, uint value)
        {
            byte[] buffer = _vliBuffer;
            int i = buffer.Length - 1;
            // Also stops when i reaches zero, so the loop never writes before the start of the
            // buffer.
            for (; value >= 128u && i >= 0; value >>= 7, --i)
            {
                buffer[i] = (byte)(128 | (value & 127));
            }
            buffer[i] = (byte)value;
            bw.Write(buffer, i, buffer.Length - i);
        }

        private void WriteString(BinaryWriter bw, string s)
        {
            // The length prefix counts UTF-8 bytes, not characters.
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            WriteVli(bw, (uint)bytes.Length);
            bw.Write(bytes, 0, bytes.Length);
        }

        private void WriteKeyValue(BinaryWriter bw, KeyValuePair<string, string> kvp)
        {
            WriteString(bw, kvp.Key);
            WriteString(bw, kvp.Value);
        }


        /// <summary>
        /// Layout: magic, 4-byte size, then level, type, mFlags, oFlags, item count and the
        /// length-prefixed key/value strings.
        /// </summary>
        private byte[] BuildInitRequest(POI_PROXY_INIT_REQ initReq)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);

            bw.Write(POI_PROXY_MAGIC);
            int sizePos = (int)bw.Seek(0, SeekOrigin.Current);
            bw.Write(0); // Message size, filled in below
            int payloadStart = (int)bw.Seek(0, SeekOrigin.Current);
            bw.Write(POI_PROXY_MSGLEVEL_V1);
            bw.Write(POI_PROXY_MSGTYPE_INIT);

            // A null item list is sent as a count of zero.
            var kvps = initReq.dataItems ?? new KeyValuePair<string, string>[0];
            bw.Write(initReq.mFlags);
            bw.Write(initReq.oFlags);
            bw.Write(kvps.Length);
            foreach (var kvp in kvps)
            {
                WriteKeyValue(bw, kvp);
            }

            int payloadEnd = (int)bw.Seek(0, SeekOrigin.Current);
            // The size field is written last, after the payload length is known, and counts only
            // the bytes after it. Example: with no items the payload is 2+2+4+4+4 = 16.
            bw.Seek(sizePos, SeekOrigin.Begin);
            bw.Write(payloadEnd - payloadStart);
            bw.Flush();
            return ms.ToArray();
        }

        public void SendPoiProxyInit()
        {
            POI_PROXY_INIT_REQ initReq = new POI_PROXY_INIT_REQ();
            // NOREPLY means no response is awaited, so the channel is reported open straight after
            // the write.
            initReq.mFlags = POI_PROXY_INTI_REQ_MFLAG_NOREPLY;
            initReq.oFlags = 0;
            initReq.dataItems = _proxyData;
            byte[] bytes = BuildInitRequest(initReq);
            _channel.Write(bytes, 0, bytes.Length); // Do the initial handshake over the raw network channel
            OnDataChannelOpened(_channel); // Switch to the Susanna protocol level
        }

        void _channel_Closed(IDataChannel sender)
        {
            // Unsubscribes so a later close of the same channel does not report failure again.
            _channel.Closed -= new ConnectionClosedCallback(_channel_Closed);
            OnDataChannelFailed();
        }
    }
}
