using MsrLib.Logging;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Threading;

namespace WelsaLor.SynolixConn
{
    /// <summary>
    /// Implements communication between the Synolix Service Monitor and the
    /// SynolixPoiProxy's Windows service.
    /// It implements the POIPROXY protocol.
    /// </summary>
    class PoiProxyClient
    {
        const ulong POI_PROXY_MAGIC = 0x504F4950524F5859UL;
        const int POI_PROXY_MSGLEVEL_V1 = 1;
        const int POI_PROXY_MSGTYPE_INIT = 1;
        // The init message, the only one, carries a handful of short settings; a longer one is refused.
        const int POI_PROXY_MAX_MSG_LENGTH = 65536;

        internal PoiProxyClient(IMsrLogger logger, Stream s)
        {
            _logger = logger;
            _s = s;
            _ready = new ManualResetEventSlim(false);
        }

        /// <summary>
        /// Starts processing of the connected stream.
        /// Immediately returns.
        /// </summary>
        public void Start()
        {
            var fsr = new FixedSizeReader(GotMagic, _s, 8);
            fsr.StartRead();
        }

        /// <summary>
        /// Waits until the new provisioning request is fully parsed.
        /// </summary>
        public bool WaitUntilReady(int timeout)
        {
            return _ready.Wait(timeout);
        }

        /// <summary>
        /// Called when a connection is first read on the socket.
        /// Proceeds to read the rest of the initial message, if the
        /// magic values matched.  Otherwise it closes the socket and
        /// notifies the caller that the process failed.
        /// </summary>
        private void GotMagic(FixedSizeReader r)
        {
            if (!r.Succeeded)
            {
                _logger.LogMessage(MsrLogLevel.Error, "PoiProxyDeviceListener: Failed to read magic from caller: {0}/{1} bytes, exception {2}", r.ReceivedLength, r.ExpectedLength, r.Exception);
                _s.Close();
                return;
            }

            var magic = BitConverter.ToUInt64(r.Data, 0);

            if (magic != POI_PROXY_MAGIC)
            {
                _logger.LogMessage(MsrLogLevel.Error, "PoiProxyDeviceListener: Invalid magic from client ({0:x16})", magic);
                _s.Close();
                return;
            }

            var fsr = new FixedSizeReader(GotMsgLength, _s, 4);

            fsr.StartRead();
        }

        private void GotMsgLength(FixedSizeReader r)
        {
            if (!r.Succeeded)
            {
                _logger.LogMessage(MsrLogLevel.Error, "PoiProxyDeviceListener: Failed to read msg length from caller: {0}/{1} bytes, exception {2}", r.ReceivedLength, r.ExpectedLength, r.Exception);
                _s.Close();
                return;
            }

            var len = BitConverter.ToInt32(r.Data, 0);

            if (len < 0 || len > POI_PROXY_MAX_MSG_LENGTH)
            {
                _logger.LogMessage(MsrLogLevel.Error, "PoiProxyDeviceListener: Invalid msg length from client ({0})", len);
                _s.Close();
                return;
            }

            var fsr = new FixedSizeReader(GotCompleteMessage, _s, len);
            fsr.StartRead();
        }

        /// <summary>
        /// Fails the message processing because of an unsupported feature.
        /// Closes the stream and unblocks any calling threads.
        /// </summary>
        private void FailMessage(string reason)
        {
            _logger.LogMessage(MsrLogLevel.Error, "PoiProxyDeviceListener: Unsupported message: " + reason);
            _s.Close();
            _ready.Set();
        }

        int ReadVLI(BinaryReader br)
        {
            int acc = 0;
            byte b = br.ReadByte();

            while (b >= 128)
            {
                acc = (acc << 7) | (b & 0x7f);
                b = br.ReadByte();
            }

            acc = (acc << 7) | b;
            return acc;
        }

        string ReadString(BinaryReader br)
        {
            int len = ReadVLI(br);
            var bytes = br.ReadBytes(len);
            return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Set to true upon successful processing.
        /// </summary>
        public bool Success { get { return _success; } }

        /// <summary>
        /// Provides access to the result of the successfully parsed request.
        /// </summary>
        /// <remarks>
        /// The MSR should avoid looking in here for any specific fields.
        /// If this messages needs to become less dense in future versions,
        /// this map may carry additional workstationId, basicAuthToken, port,
        /// and SCRA key string properties, all of which pertain to MSR settings.
        /// </remarks>
        public NameValueCollection DeviceInfo { get { return _devInfo; } }

        // Implementation
        void GotCompleteMessage(FixedSizeReader r)
        {
            if (!r.Succeeded)
            {
                _logger.LogMessage(MsrLogLevel.Error, "PoiProxyDeviceListener: Failed to read msg from caller: {0}/{1} bytes, exception {2}", r.ReceivedLength, r.ExpectedLength, r.Exception);
                _s.Close();
                return;
            }

            try
            {
                var br = new BinaryReader(new MemoryStream(r.Data, 0, r.ReceivedLength, false));
                var msgType = br.ReadUInt16();
                if (msgType != POI_PROXY_MSGTYPE_INIT)
                {
                    FailMessage("Invalid message type " + msgType);
                    return;
                }

                var msgVersion = br.ReadUInt16();
                if (msgVersion != POI_PROXY_MSGLEVEL_V1)
                {
                    FailMessage("Invalid message version " + msgVersion);
                    return;
                }

                var mflags = (InitMFlags)br.ReadInt32();

                var unsupported = (mflags & ~InitMFlags.NoReply);
                if (unsupported != 0)
                {
                    FailMessage("Unsupported mflags in request: " + unsupported);
                    return;
                }

                if ((mflags & InitMFlags.NoReply) == 0)
                {
                    // Synolix POIs won't be able to send responses on this channel, since the socket
                    // will go away, and the POIPROXY process will go away.
                    FailMessage("We only support NoReply mode at this time");
                    return;
                }

                var reserved = br.ReadInt32();

                var nvc = _devInfo = new NameValueCollection();

                var itemCount = br.ReadInt32();

                var sb = new StringBuilder();
                sb.AppendFormat("({0} items)", itemCount);

                for (int i = 0; i < itemCount; i++)
                {
                    var key = ReadString(br);
                    var val = ReadString(br);
                    nvc.Add(key, val);
                    sb.Append(' ').Append(key).Append('=').Append(val);
                }

                _success = true;
                _ready.Set();

            }
            catch(Exception ex)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Unhandled exception while processing Synolix configuration message: {0}", ex);
                FailMessage("Unhandled exception processing configuration message");
                return;
            }
        }

        [Flags]
        enum InitMFlags : int
        {
            None = 0,
            AnsiCodePage = 1,
            NoReply = 2,
        }

        readonly IMsrLogger _logger;
        readonly Stream _s;
        readonly ManualResetEventSlim _ready;
        bool _success;
        NameValueCollection _devInfo = new NameValueCollection();
    }

}
