using Synolix;
using Synolix.Codec.Standard;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WelsaLor.Diagnostics;

namespace WelsaLor.SynolixConn
{
    /// <summary>
    /// Defines an abstract base class for the formatters that encode and serialize the messages
    /// sent over the COM port or any external device. It holds a text description of the protocol.
    /// </summary>
    abstract class MessageFormatter
    {
        /// <summary>
        /// Text description of this protocol
        /// </summary>
        private readonly string Description;

        /// <summary>
        /// Constructor - don't want this class to be created outside of this assembly
        /// so it's marked internal and without a public constructor.
        /// </summary>
        protected MessageFormatter(string description)
        {
            // The description is only surfaced through ToString, for logging and debugging.
            Description = description;
        }

        /// <summary>
        /// Outputs the protocol name
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Description;
        }
    }

    /// <summary>
    /// A small POCO class for communicating with message formatting engine
    /// (MessageFormatter).
    /// </summary>
    public class MessageMetadata
    {
        /// <summary>
        /// LaneId of MSR
        /// </summary>
        public int LaneId;

        /// <summary>
        /// Used by Transport to identify the MSR Interface that will be used 
        /// to receive the message
        /// </summary>
        public string InterfaceName;

        /// <summary>
        /// Used by Transport to identify (opaquely) who is the sender for
        /// this message
        /// </summary>
        public string TransportData;

        /// <summary>
        /// Used by Message Formatter to store state needed for encoding/decoding
        /// of messages. Note this is object, which will vary based on different
        /// protocols
        /// </summary>
        public object FormatterData;
    }

    /// <summary>
    /// This MessageFormatter implements the protocol described in the DT400
    /// Program Reference Manual v3.2, and also used by the DT400 Emulator v5.1
    /// and the MX 925 in non-Managed-Comm POS Proxy mode.
    /// 
    /// This implementation uses the Synolix.dll codecs to do the heavy lifting.
    /// </summary>
    class StandardMessageFormatter : MessageFormatter
    {
        /// <summary>
        /// Delegate for constructing a new codec
        /// </summary>
        private readonly FactoryFunc<StandardMessageCodecBase> ReqFactory;
        /// <summary>
        /// Delegate for constructing a new codec
        /// </summary>
        private readonly FactoryFunc<StandardMessageCodecBase> RspFactory;

        /// <summary>
        /// STX marks where the message text starts. FS separates fields and is shown as a line
        /// break when the message is copied to a text stream.
        /// </summary>
        private const char STX_char = '\u0002';
        private const char FS_char = '\u001C';
        /// <summary>
        /// A string form of FS is needed because it is replaced by the two-character "\r\n", which
        /// the char overload of Replace cannot do.
        /// </summary>
        private const string FS_str = "\u001C";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="description">Description for logging/debugging</param>
        /// <param name="reqFactory">Factory of the codec for encoding requests</param>
        /// <param name="rspFactory">Factory of the codec for responses</param>
        public StandardMessageFormatter(string description, FactoryFunc<StandardMessageCodecBase> reqFactory, FactoryFunc<StandardMessageCodecBase> rspFactory)
            : base(description)
        {
            ReqFactory = reqFactory;
            RspFactory = rspFactory;
        }

        /// <summary>
        /// Sequence Number we use for communicating with the DT400
        /// </summary>
        static int __seqNum = 1;

        /// <summary>
        /// Generates the next available sequence number
        /// </summary>
        /// <returns></returns>
        private static int GetNextSeqNum()
        {
            // The counter is static, so all formatter instances share it. It starts at 1 and is
            // pre-incremented, so the first call returns 2. After 99 the increment gives 100,
            // which resets to 0, and the cycle continues 0, 1, ... 99.
            if (++__seqNum > 99) __seqNum = 0;
            return __seqNum;
        }

        /// <summary>
        /// Returns the "sequence number", wherein it assigns a new one if it
        /// was not already assigned in the metadata.
        /// </summary>
        /// <param name="meta"></param>
        /// <returns></returns>
        private int GetSeqNum(MessageMetadata meta)
        {
            int seqNum;

            // The number is cached in FormatterData, so encoding again with the same metadata
            // reuses the same sequence number. The cast below expects an int in FormatterData.
            if (meta.FormatterData == null)
            {
                meta.FormatterData = seqNum = GetNextSeqNum();
            }
            else
            {
                seqNum = (int)meta.FormatterData;
            }

            return seqNum;
        }

        /// <summary>
        /// Returns the cookie data for codec callbacks.
        /// </summary>
        /// <param name="meta"></param>
        /// <returns></returns>
        private StandardCookieData CreateCookieData(MessageMetadata meta)
        {
            var seqNum = GetSeqNum(meta);
            var headerData = StandardCodecUtil.CreateMessageHeader(meta.LaneId, meta.InterfaceName, seqNum);

            var cookie = new StandardCookieData() { HeaderData = headerData };

            return cookie;
        }

        /// <summary>
        /// Fresh metadata on every call, so each request gets a new sequence number, lane 0 and a
        /// null interface name.
        /// </summary>
        public MemoryStream EncodeRequest(object msg)
        {
            return EncodeMessage(msg, CreateCookieData(new MessageMetadata()));
        }

        /// <summary>
        /// Serializes messages.
        /// <param name="msg"></param>
        /// <param name="cookie"></param>
        /// </summary>
        public MemoryStream EncodeMessage(object msg, StandardCookieData cookie)
        {
            var ms = new MemoryStream();
            // Passing TextWriter.Null turns off the text copy in the private overload, so only the
            // encoded bytes are produced.
            var tw = TextWriter.Null;

            EncodeMessage(ms, msg, tw, cookie);

            return ms;
        }

        private void EncodeMessage(Stream outputStream, object msg, TextWriter textStream, StandardCookieData cookie)
        {
            // Capture the serialized message, because it may also be copied to the text stream.
            var msgStrm = new MemoryStream();
            // A new codec is built for every message from the request factory.
            var codec = ReqFactory();
            codec.Encode(msgStrm, msg, cookie);

            byte[] msgBytes = msgStrm.ToArray();


            // Pass the serialized message to the output stream

            outputStream.Write(msgBytes, 0, msgBytes.Length);

            // This is a reference comparison against the shared TextWriter.Null instance.
            if (textStream != TextWriter.Null)
            {
                // Interpret the serialized message as text lines and copy it to the text stream.
                string chars = Encoding.UTF8.GetString(msgBytes);

                // Find start of normal message text
                int idx = chars.IndexOf(STX_char);

                // Without an STX nothing is written to the text stream. With one, the STX and
                // everything before it are left out of the text copy.
                if (idx >= 0)
                {
                    // Parse the text message into lines
                    var txt = chars.Substring(idx + 1);
                    // Replace FS with CRLF (otherwise this would display in one line)
                    txt = txt.Replace(FS_str, "\r\n");

                    textStream.Write(txt);
                }
            }

        }


        /// <summary>
        /// Reads all non-comment nodes from the text stream
        /// </summary>
        /// <param name="tr"></param>
        /// <returns></returns>
        private static string[] ReadLines(TextReader tr)
        {
            // Only empty lines and lines whose first character is '#' are skipped. Whitespace-only
            // lines and a '#' after leading spaces are kept.
            var result = new List<string>();
            while (true)
            {
                var line = tr.ReadLine();
                if (line == null) break;
                if (line.Length == 0) continue;
                if (line[0] == '#') continue;
                result.Add(line);
            }
            return result.ToArray();
        }
    }
}
