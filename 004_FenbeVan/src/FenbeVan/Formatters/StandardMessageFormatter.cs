/*
 * Frames requests as a header, an STX byte and FS-separated fields in UTF-8, and parses replies
 * into a function code and key/value arguments. Both encode paths build the header from the lane,
 * the interface name and a sequence number. That number is drawn from a process-wide counter once
 * per metadata object and then cached on it. Replies are echoed line by line and decoded only when
 * a response factory was given.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

using Synolix.Codec;
using Synolix.Codec.Standard;

namespace FenbeVan.Formatters
{
    internal class StandardMessageFormatter : MessageFormatter
    {
        private readonly FactoryFunc<StandardMessageCodecBase> ReqFactory;
        private readonly FactoryFunc<StandardMessageCodecBase> RspFactory;

        public StandardMessageFormatter(
            string description,
            FactoryFunc<StandardMessageCodecBase> reqFactory,
            FactoryFunc<StandardMessageCodecBase> rspFactory)
            : base(description)
        {
            ReqFactory = reqFactory;
            RspFactory = rspFactory;
        }

        public override bool IsCobolFormat
        {
            get { return false; }
        }

        /// <summary>
        /// The counter starts at 1, so the first number handed out is 2; after 99 it wraps to 0,
        /// giving 2..99, 0, 1, 2 and so on.
        /// </summary>
        private static int __seqNum = 1;

        private static int GetNextSeqNum()
        {
            if ((__seqNum = __seqNum + 1) > 99)
            {
                __seqNum = 0;
            }
            return __seqNum;
        }

        private int GetSeqNum(MessageMetadata meta)
        {
            int seqNum;
            // The first use stores the number on the metadata, so encoding again with the same
            // metadata keeps the same number; a non-int value there makes the cast throw.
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

        private StandardCookieData CreateCookieData(MessageMetadata meta)
        {
            var seqnum = GetSeqNum(meta);

            var header = StandardCodecUtil.CreateMessageHeader(meta.LaneId, meta.InterfaceName, seqnum);
            return new StandardCookieData()
            {
                HeaderData = header
            };
        }

        public override object DecodeReply(byte[] message, TextWriter textStream)
        {
            var data = new StandardMessageData();
            StandardCodecUtil.ParseStandardMessage(message, data);
            textStream.WriteLine(data.FunctionCode);
            foreach (var kvp in data.Arguments)
            {
                textStream.WriteLine(kvp.Key + "=" + kvp.Value);
            }
            // Without a response factory the reply is only echoed, and null is returned.
            if (RspFactory != null)
            {
                return RspFactory().Decode(data);
            }
            return null;
        }

        public override void EncodeRequest(Stream outputStream, object msg, TextWriter textStream, MessageMetadata meta)
        {
            var bufferStream = new MemoryStream();
            var encoder = ReqFactory();
            encoder.Encode(bufferStream, msg, CreateCookieData(meta));
            // write the data
            var data = bufferStream.ToArray();
            outputStream.Write(data, 0, data.Length);

            // write the string version
            string dataString = Encoding.UTF8.GetString(data);
            // Only the part after the first STX is echoed, with each FS turned into CR/LF; if no
            // STX is found nothing is echoed, though the bytes were already written.
            int index = dataString.IndexOf(STX_char);
            if (index >= 0)
            {
                // skip header and use CR/LF version
                string body = dataString.Substring(index + 1);
                body = body.Replace(FS_str, "\r\n");
                textStream.Write(body);
            }
        }

        private static string[] ReadLines(TextReader tr)
        {
            var al = new List<string>();
            string line;
            while ((line = tr.ReadLine()) != null)
            {
                // skip empty and comment lines
                if (line.Length != 0 && line[0] != '#')
                {
                    al.Add(line);
                }
            }
            return al.ToArray();
        }

        private const char STX_char = (char)0x02;
        private const char FS_char  = (char)0x1c;
        private const string FS_str = "\x1c";

        /// <summary>
        /// Example: the text "A\n#x\n\nB" yields the header, STX, "A", FS, "B"; empty or
        /// all-comment text yields only the header and STX.
        /// </summary>
        public override void EncodeRequest(Stream outputStream, MessageMetadata meta, string msg)
        {
            var lines = ReadLines(new StringReader(msg));
            var cookie = CreateCookieData(meta);
            var sb = new StringBuilder();
            sb.Append(cookie.HeaderData).Append(STX_char);
            sb.Append(string.Join(FS_str, lines));
            var data = Encoding.UTF8.GetBytes(sb.ToString());
            outputStream.Write(data, 0, data.Length);
        }
    }


}
