/*
 * Accepts TCP connections and runs a one-message handshake on each before handing the socket on as
 * a device. Each connection is read in three chained steps (an 8-byte magic, a 4-byte length, then
 * a body of that length), and each FixedSizeReader callback starts the next read. The body must be
 * an init message in NoReply mode carrying key/value properties. These become an
 * MsrDeviceProperties, and the socket, wrapped as a SocketDevice, is reported through
 * DeviceAttached. A failed read, a bad length or an unsupported message logs a warning and closes
 * the socket.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using MsrLib.Logging;

namespace MsrLib
{
    public class PoiProxyDeviceListener : NetworkDeviceListener
    {
        /// <summary>
        /// Compared with the first eight bytes after BitConverter turns them into a ulong.
        /// </summary>
        const ulong POI_PROXY_MAGIC = 0x504F4950524F5859;

        const int POI_PROXY_MSGLEVEL_V1 = 0x01;

        const int POI_PROXY_MSGTYPE_INIT = 0x01;

        /// <summary>
        /// Largest body accepted, 65536 bytes; GotMsgLength rejects larger or negative lengths
        /// before any buffer of that size is requested.
        /// </summary>
        const int POI_PROXY_MAX_MSG_LENGTH = 0x10000;

        public PoiProxyDeviceListener(int port)
            : base(port, "poiproxy")
        {

        }

        static void LoopedSend(Socket s, byte[] buffer, int offset, int count)
        {
            do
            {
                int sent = s.Send(buffer, offset, count, SocketFlags.None);

                offset += sent;
                count -= sent;
            }
            while (count > 0);
        }

        /// <summary>
        /// Each accepted socket gets its own PoiProxyClient. If building or starting it throws, no
        /// reader holds the socket yet, so it is closed here.
        /// </summary>
        protected override void ProcessNewClient(Socket client)
        {
            try
            {
                var pc = new PoiProxyClient(this, client);
                pc.Start();
            }
            catch (Exception ex)
            {
                _callbacks.Logger.LogMessage(MsrLogLevel.Error, "Error initializing client: {0}", ex);
                client.Close();
            }
        }
        /// <summary>
        /// Per-connection handshake state. Only one read is outstanding at a time because each
        /// callback starts the next one.
        /// </summary>
        private class PoiProxyClient
        {
            /// <summary>
            /// Only NoReply is accepted; a request with AnsiCodePage set is refused in
            /// GotCompleteMessage.
            /// </summary>
            [Flags]
            enum InitMFlags
            {
                None = 0x0,
                AnsiCodePage = 0x1,
                NoReply = 0x2
            }

            readonly PoiProxyDeviceListener _owner;
            readonly Socket _s;
            public PoiProxyClient(PoiProxyDeviceListener owner, Socket s)
            {
                _owner = owner;
                _s = s;
            }
            public void Start()
            {
                FixedSizeReader r = new FixedSizeReader(GotMagic, _s, 8);

                r.StartRead();
            }
            private void GotMagic(FixedSizeReader r)
            {
                if (!r.Succeeded)
                {
                    _owner._callbacks.Logger.LogMessage(MsrLogLevel.Warning, "PoiProxyDeviceListener: Failed to read magic from caller: {0}/{1} bytes, exception {2}", r.ReceivedLength, r.ExpectedLength, r.Exception);
                    _s.Close();
                    return;
                }
                // BitConverter uses the machine's byte order. A mismatch is only logged, and the
                // length read still follows.
                ulong magic = BitConverter.ToUInt64(r.Data, 0);
                if (magic != POI_PROXY_MAGIC)
                {
                    _owner._callbacks.Logger.LogMessage(MsrLogLevel.Warning, "PoiProxyDeviceListener: Invalid magic from client ({0:x16})", magic);
                }

                FixedSizeReader Rm = new FixedSizeReader(GotMsgLength, _s, 4);
                Rm.StartRead();
            }
            private void GotMsgLength(FixedSizeReader r)
            {
                if (!r.Succeeded)
                {
                    _owner._callbacks.Logger.LogMessage(MsrLogLevel.Warning, "PoiProxyDeviceListener: Failed to read msg length from caller: {0}/{1} bytes, exception {2}", r.ReceivedLength, r.ExpectedLength, r.Exception);
                    _s.Close();
                    return;
                }
                // Read in the machine's byte order. Zero passes the check and leads to a
                // zero-length body read.
                int length = BitConverter.ToInt32(r.Data, 0);
                if (length < 0 || length > POI_PROXY_MAX_MSG_LENGTH)
                {
                    _owner._callbacks.Logger.LogMessage(MsrLogLevel.Warning, "PoiProxyDeviceListener: Invalid msg length from caller: {0}", length);
                    _s.Close();
                    return;
                }

                FixedSizeReader Rm = new FixedSizeReader(GotCompleteMessage, _s, length);
                Rm.StartRead();
            }
            private void FailMessage(string reason)
            {
                _owner._callbacks.Logger.LogMessage(MsrLogLevel.Warning, "PoiProxyDeviceListener: Unsupported message: " + reason);
                _s.Close();
            }
            /// <summary>
            /// Big-endian base-128 integer: each byte with the high bit set adds seven bits and
            /// continues. Example: bytes 0x81 0x05 give 1, then (1&lt;&lt;7)|5 = 133.
            /// </summary>
            int ReadVLI(BinaryReader br)
            {
                int ret = 0;

                byte nxt = br.ReadByte();
                while (nxt >= 0x80)
                {
                    ret = (ret << 7) | (nxt & 0x7F);
                    nxt = br.ReadByte();
                }
                ret = (ret << 7) | nxt;

                return ret;
            }
            /// <summary>
            /// Length-prefixed UTF-8 text. ReadBytes may return fewer bytes than asked at the end
            /// of the stream, so the decode uses ret.Length.
            /// </summary>
            string ReadString(BinaryReader br)
            {
                int length = ReadVLI(br);

                var ret = br.ReadBytes(length);
                return Encoding.UTF8.GetString(ret, 0, ret.Length);
            }
            private void GotCompleteMessage(FixedSizeReader r)
            {
                if (!r.Succeeded)
                {
                    _owner._callbacks.Logger.LogMessage(MsrLogLevel.Warning, "PoiProxyDeviceListener: Failed to read msg from caller: {0}/{1} bytes, exception {2}", r.ReceivedLength, r.ExpectedLength, r.Exception);
                    _s.Close();
                    return;
                }

                // Limited to ReceivedLength so parsing sees only the bytes actually read. Reading
                // past the end throws from BinaryReader.
                var strm = new MemoryStream(r.Data, 0, r.ReceivedLength, false);

                var br = new BinaryReader(strm);

                // Body layout, little-endian: uint16 message id, uint16 version, int32 flags,
                // int32 reserved, int32 property count, then count pairs of ReadString key and
                // value.
                ushort messageId = br.ReadUInt16();
                if (messageId != POI_PROXY_MSGTYPE_INIT)
                {
                    FailMessage("Invalid message type " + messageId);
                    return;
                }

                ushort version = br.ReadUInt16();
                if (version != POI_PROXY_MSGLEVEL_V1)
                {
                    FailMessage("Invalid message version " + version);
                    return;
                }

                InitMFlags mflags = (InitMFlags)br.ReadInt32();
                const InitMFlags supportedFlags = InitMFlags.NoReply;
                // Clears the supported bits and keeps the rest. Example: mflags 0x3 leaves 0x1
                // (AnsiCodePage), so the message is refused.
                InitMFlags unsupportedFlags = (InitMFlags)((int)mflags & ~(int)supportedFlags);
                if (unsupportedFlags != 0)
                {
                    FailMessage("Unsupported mflags in request: " + unsupportedFlags);
                    return;
                }
                if ((mflags & InitMFlags.NoReply) == 0)
                {
                    FailMessage("We only support NoReply mode at this time");
                    return;
                }

                int reservedValue = br.ReadInt32();

                string host = null;
                string deviceName = null;

                MsrDeviceProperties props = new MsrDeviceProperties();

                int propCount = br.ReadInt32();

                StringBuilder sbl = new StringBuilder();
                sbl.AppendFormat("({0} items)", propCount);
                for (int i = 0; i < propCount; i++)
                {
                    string key = ReadString(br);
                    string value = ReadString(br);

                    // If a key repeats, the last Host or DevicePath value is the one used for the
                    // path.
                    if (key == "Host")
                        host = value;
                    if (key == "DevicePath")
                        deviceName = value;

                    props.Add(key, value);

                    sbl.Append(' ').Append(key).Append('=').Append(value);
                }

                // Example: Host=pos1 and DevicePath=COM3 give \\pos1\COM3.
                string path = String.Format(@"\\{0}\{1}", host, deviceName);

                props["RemotePath"] = path;

                _owner._callbacks.Logger.LogMessage(MsrLogLevel.Verbose, "Got POI proxy device: {0}", sbl.ToString());

                // From here the socket belongs to the SocketDevice; this client starts no further
                // reads.
                var sd = new SocketDevice(_s);

                // The DevicePath property comes from the SocketDevice, while the client-sent
                // device name survives inside RemotePath.
                props.DevicePath = sd.DevicePath;

                props.Transport = MsrDeviceTransport.TCP;
                _owner._callbacks.DeviceAttached(new EnumeratedDevice(props, sd));
            }
        }
    }
}
