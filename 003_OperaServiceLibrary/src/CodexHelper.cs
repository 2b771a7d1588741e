using System;
using System.IO;
using System.Net;
using System.Text;
using MsrLib.Logging;
using Synolix.Codec;
using Synolix.Codec.Cobol;
using Synolix.Codec.Standard;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
	/// <summary>
	/// Reads and writes one framed name/value message on a connection. A frame is the body length
	/// as 4 bytes big-endian followed by the body in the Standard key/value format, or "CBL1" and
	/// the length as 8 decimal digits followed by a Cobol body. The reply goes out in the framing
	/// and codec of the request.
	/// </summary>
	internal class CodexHelper
	{
		private const string CobolTag = "CBL1";

		private readonly NetworkStreamEx _stream;
		private readonly IMsrLogger _logger;
		private IMessageCodex _codex;
		private object _cookie;
		private bool _cobol;

		/// <summary>
		/// With a null codex the codex is chosen from the framing of the first message.
		/// </summary>
		public CodexHelper(NetworkStreamEx stream, IMsrLogger logger, IMessageCodex codex)
		{
			_stream = stream;
			_logger = logger;
			_codex = codex;
		}

		/// <summary>
		/// Reads one message and decodes it. Returns null when the peer closed the connection
		/// before a message began and closedIsEmpty is set; a connection closed in the middle of a
		/// message throws.
		/// </summary>
		public object Receive(bool closedIsEmpty)
		{
			var header = ReadFully(4, closedIsEmpty);
			if (header == null)
			{
				return null;
			}
			int length;
			_cobol = Encoding.ASCII.GetString(header) == CobolTag;
			if (_cobol)
			{
				length = int.Parse(Encoding.ASCII.GetString(ReadFully(8, false)));
			}
			else
			{
				length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 0));
			}
			if (length < 0 || length > HttpRequestContext.MaxMessageSize)
			{
				throw new InvalidDataException("Invalid message length " + length);
			}
			var body = ReadFully(length, false);
			if (_codex == null)
			{
				_codex = _cobol ? (IMessageCodex)new CobolMessageCodec(_logger) : new StandardMessageCodex(_logger);
			}
			return _codex.Decode(body, out _cookie);
		}

		/// <summary>
		/// Encodes and writes the reply to the last message received. responseCode is the function
		/// code of the reply when the request's codec names no reply codec (as for POS_REQ).
		/// </summary>
		public void Send(object reply, string responseCode)
		{
			var cd = _cookie as StandardCookieData;
			if (cd != null && cd.ResponseCodec == null)
			{
				cd.ResponseCodec = new POSResponseCodec(responseCode);
			}
			byte[] body;
			using (var ms = new MemoryStream())
			{
				_codex.Encode(ms, reply, _cookie);
				body = ms.ToArray();
			}
			var header = _cobol
				? Encoding.ASCII.GetBytes(CobolTag + body.Length.ToString("D8"))
				: BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length));
			var stream = _stream.Stream;
			stream.Write(header, 0, header.Length);
			stream.Write(body, 0, body.Length);
			stream.Flush();
		}

		private byte[] ReadFully(int count, bool closedIsEmpty)
		{
			var buffer = new byte[count];
			var stream = _stream.Stream;
			for (int pos = 0; pos < count;)
			{
				int n = stream.Read(buffer, pos, count - pos);
				if (n == 0)
				{
					if (pos == 0 && closedIsEmpty)
					{
						return null;
					}
					throw new EndOfStreamException("Premature connection close");
				}
				pos += n;
			}
			return buffer;
		}
	}
}
