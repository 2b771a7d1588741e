// Stands in for HttpParser of the HttpMachine library (outside code): an incremental HTTP/1.x
// request parser. Execute may be given any slice of the byte stream; the parser keeps its state
// between calls and reports each request through IHttpRequestParserDelegate, in this order:
// OnMessageBegin, OnMethod, OnRequestUri, OnPath, OnQueryString, OnFragment, then OnHeaderName and
// OnHeaderValue per header, OnHeadersEnd, OnBody per piece of the body (Content-Length or chunked,
// handed over de-chunked), OnMessageEnd. Several requests may follow on one stream.
using System;
using System.Globalization;
using System.Text;

namespace HttpMachine
{
    public class HttpParser
    {
        enum State { MessageStart, RequestLine, Header, Body, ChunkSize, ChunkData, ChunkEnd, Trailer, Failed }

        readonly IHttpRequestParserDelegate _delegate;
        readonly StringBuilder _line = new StringBuilder();
        State _state;
        long _contentLength;
        bool _chunked;
        long _remaining;

        public int MajorVersion { get; private set; }
        public int MinorVersion { get; private set; }

        public HttpParser(IHttpRequestParserDelegate del)
        {
            _delegate = del ?? throw new ArgumentNullException(nameof(del));
        }

        /// <summary>
        /// Parses the given bytes and returns how many were consumed. On a protocol error the parser
        /// stops where the error lies, so the count is less than data.Count, and it parses nothing more.
        /// </summary>
        public int Execute(ArraySegment<byte> data)
        {
            byte[] buffer = data.Array;
            int end = data.Offset + data.Count;
            int i = data.Offset;
            while (i < end)
            {
                switch (_state)
                {
                    case State.Failed:
                        return i - data.Offset;

                    case State.MessageStart:
                        // Line breaks between messages are skipped.
                        if (buffer[i] == '\r' || buffer[i] == '\n')
                        {
                            i++;
                            break;
                        }
                        _contentLength = -1;
                        _chunked = false;
                        _state = State.RequestLine;
                        _delegate.OnMessageBegin(this);
                        break;

                    case State.Body:
                    case State.ChunkData:
                        int count = (int)Math.Min(_remaining, end - i);
                        _remaining -= count;
                        if (_remaining == 0)
                            _state = _state == State.Body ? State.MessageStart : State.ChunkEnd;
                        _delegate.OnBody(this, new ArraySegment<byte>(buffer, i, count));
                        i += count;
                        if (_remaining == 0 && _state == State.MessageStart)
                            _delegate.OnMessageEnd(this);
                        break;

                    default:
                        // The other states read whole lines, ended by LF or CRLF.
                        byte b = buffer[i++];
                        if (b != '\n')
                        {
                            _line.Append((char)b);
                            break;
                        }
                        if (_line.Length > 0 && _line[_line.Length - 1] == '\r')
                            _line.Length--;
                        string line = _line.ToString();
                        _line.Clear();
                        if (!ParseLine(line))
                        {
                            _state = State.Failed;
                            return i - 1 - data.Offset;
                        }
                        break;
                }
            }
            return i - data.Offset;
        }

        bool ParseLine(string line)
        {
            switch (_state)
            {
                case State.RequestLine:
                    return ParseRequestLine(line);

                case State.Header:
                    if (line.Length == 0)
                        return EndHeaders();
                    return ParseHeader(line);

                case State.ChunkSize:
                    int ext = line.IndexOf(';');
                    string size = (ext >= 0 ? line.Substring(0, ext) : line).Trim(' ', '\t');
                    if (size.Length == 0 || !long.TryParse(size, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _remaining) || _remaining < 0)
                        return false;
                    _state = _remaining == 0 ? State.Trailer : State.ChunkData;
                    return true;

                case State.ChunkEnd:
                    _state = State.ChunkSize;
                    return line.Length == 0;

                case State.Trailer:
                    // Trailer fields are read past; an empty line ends the message.
                    if (line.Length != 0)
                        return line.IndexOf(':') > 0;
                    EndMessage();
                    return true;
            }
            return false;
        }

        bool ParseRequestLine(string line)
        {
            string[] parts = line.Split(' ');
            if (parts.Length != 3 || !IsToken(parts[0]) || parts[1].Length == 0)
                return false;
            string version = parts[2];
            if (version.Length != 8 || !version.StartsWith("HTTP/", StringComparison.Ordinal) || version[6] != '.'
                || !char.IsDigit(version[5]) || !char.IsDigit(version[7]))
                return false;
            MajorVersion = version[5] - '0';
            MinorVersion = version[7] - '0';
            if (MajorVersion != 1)
                return false;

            _state = State.Header;
            _delegate.OnMethod(this, parts[0]);

            string target = parts[1];
            _delegate.OnRequestUri(this, target);

            string fragment = null, query = null, path = target;
            int hash = path.IndexOf('#');
            if (hash >= 0)
            {
                fragment = path.Substring(hash + 1);
                path = path.Substring(0, hash);
            }
            int question = path.IndexOf('?');
            if (question >= 0)
            {
                query = path.Substring(question + 1);
                path = path.Substring(0, question);
            }
            if (!path.StartsWith("/", StringComparison.Ordinal))
            {
                // Absolute form ("http://host/a") has its path after the authority; authority form
                // (CONNECT "host:port") and asterisk form ("*") have none.
                int scheme = path.IndexOf("://", StringComparison.Ordinal);
                int slash = scheme > 0 ? path.IndexOf('/', scheme + 3) : -1;
                path = scheme > 0 ? (slash >= 0 ? path.Substring(slash) : "/") : null;
            }
            if (path != null)
                _delegate.OnPath(this, path);
            if (query != null)
                _delegate.OnQueryString(this, query);
            if (fragment != null)
                _delegate.OnFragment(this, fragment);
            return true;
        }

        bool ParseHeader(string line)
        {
            int colon = line.IndexOf(':');
            if (colon <= 0 || !IsToken(line.Substring(0, colon)))
                return false;   // also refuses folded continuation lines
            string name = line.Substring(0, colon);
            string value = line.Substring(colon + 1).Trim(' ', '\t');

            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long length)
                    || (_contentLength >= 0 && _contentLength != length))
                    return false;
                _contentLength = length;
            }
            else if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
            {
                // A request body with a transfer coding must end in chunked, or its length is unknown.
                string[] codings = value.Split(',');
                if (!codings[codings.Length - 1].Trim(' ', '\t').Equals("chunked", StringComparison.OrdinalIgnoreCase))
                    return false;
                _chunked = true;
            }

            _delegate.OnHeaderName(this, name);
            _delegate.OnHeaderValue(this, value);
            return true;
        }

        bool EndHeaders()
        {
            // Transfer-Encoding outranks Content-Length; a request with neither has no body.
            if (_chunked)
                _state = State.ChunkSize;
            else if (_contentLength > 0)
            {
                _remaining = _contentLength;
                _state = State.Body;
            }
            else
                _state = State.MessageStart;

            _delegate.OnHeadersEnd(this);
            if (_state == State.MessageStart)
                _delegate.OnMessageEnd(this);
            return true;
        }

        void EndMessage()
        {
            _state = State.MessageStart;
            _delegate.OnMessageEnd(this);
        }

        static bool IsToken(string s)
        {
            if (s.Length == 0)
                return false;
            foreach (char c in s)
            {
                if (c <= ' ' || c >= 127 || "()<>@,;:\\\"/[]?={}".IndexOf(c) >= 0)
                    return false;
            }
            return true;
        }
    }
}
