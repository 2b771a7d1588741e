/*
 * Formats a byte array as a text hex dump: a title line, a column header, then one line per chunk
 * of bytes. Each line shows an address, each byte as two hex digits, and the bytes decoded through
 * a single-byte charset. Properties set the bytes per line, the address width, a starting address
 * added to every offset, and text before and after each line. All of them are read when Dump runs,
 * so they can change between dumps.
 */
using System;
using System.IO;
using System.Text;

namespace MiscUtil
{
	public class HexDumper
	{
        int _offsetDigits = 0;
        long _virtualStart = 0;
        
        Encoding _charset = Encoding.Default;
        public Encoding Charset {
        	get { return _charset; }
        	set {
        		// Null resets to the default charset instead of throwing.
        		if (value == null) {
        			_charset = Encoding.Default;
        			return;
        		}
        		// Multi-byte encodings are refused, because each byte must map to exactly one
        		// character column.
        		if (!value.IsSingleByte) {
        			throw new NotSupportedException("HexDumper's Charset must be set to a single-byte character encoding!");
        		}
        		_charset = value;
        		
        	}
        }
        
        int _bytesperline = 16;
        public int BytesPerLine {
			get { return _bytesperline; }
			set {
                // A value of 0 would stall the dump loop, which steps by this amount.
                if (value < 1 || value > 255) throw new ArgumentOutOfRangeException("value", value, "Please pick a value between 1 and 255.");
				_bytesperline = value;
			}
        }
        

        /// <summary>
        /// A value of zero or less lets ComputeOffsetDigits pick the width from the highest
        /// address.
        /// </summary>
        public int OffsetDigits
        {
            get { return _offsetDigits; }
            set { _offsetDigits = value; }
        }

        string _prefix = string.Empty;
        public string LinePrefix {
        	get { return _prefix; }
        	set { _prefix = value ?? string.Empty; }
        }
        
        string _postfix = string.Empty;
        public string LinePostfix {
        	get { return _postfix; }
        	set { _postfix = value ?? string.Empty; }
        }
        
        public long VirtualStart {
        	get { return _virtualStart; }
        	set { _virtualStart = value; }
        }
        
        byte[] _data = new byte[0];
        public byte[] Data {
        	get { return _data; }
        	set {
        		if (value == null) throw new ArgumentNullException("value");
        		_data = value;
        	}
        }

		public HexDumper() { }

		public HexDumper(byte[] data) {
			this._data = data;
		}

        int ComputeOffsetDigits()
        {
            int digits = this.OffsetDigits;
            if (digits > 0)
            {
                return digits;
            }

            // Picks 2, 4, 8 or 16 hex digits, the smallest that fits the last address.
            // VirtualStart 0x100 with 16 bytes gives 0x10f, so 4 digits; empty data with
            // VirtualStart 0 gives -1, so 2 digits.
            long max_addr = this.VirtualStart + this.Data.Length - 1;
            if (max_addr <= 0xff)
            {
                return 2;
            }
            else if (max_addr <= 0xffff)
            {
                return 4;
            }
            else if (max_addr <= 0xffffffff)
            {
                return 8;
            }
            else
            {
                return 16;
            }
        }

		/// <summary>
		/// Writes the hex dump out to the <see cref="TextWriter"/>.
		/// </summary>
		public void Dump(TextWriter to) {
            Decoder dec = _charset.GetDecoder();
            // Bytes the charset cannot decode become "." instead of causing an exception.
            dec.Fallback = new DecoderReplacementFallback(".");
            char[] ch = new char[_bytesperline];
			int bytesconv,charsconv;
			bool completed;
            int offsetDigits = ComputeOffsetDigits();
            // Builds a format such as "[{0:x4}] ", so every address is zero-padded to the same
            // width.
            string offsetFormat = "[{0:x" + offsetDigits.ToString() + "}] ";

            if (_prefix != string.Empty) to.Write(_prefix);
            to.WriteLine("Hexdump of {0} byte(s):", Data.Length);
            
            if (_prefix != string.Empty) to.Write(_prefix);
            StringBuilder spacer = new StringBuilder(128);
            // The header starts with offsetDigits + 3 spaces, matching the brackets and the
            // trailing space around each address, so the column numbers line up over the bytes.
            spacer.Append(' ', offsetDigits + 3);
            
            for(int j=0;j<_bytesperline;j++) spacer.AppendFormat("{0:x2} ",j);
            spacer.Append(' ', _bytesperline);
            
            if(_postfix.Length > 0) spacer.Append(_postfix);
            to.WriteLine(spacer.ToString());

            // Rounds up, so 20 bytes at 16 per line gives 2 lines. Empty data stops after the
            // header.
            int lineCount = ((_data.Length + _bytesperline - 1) / _bytesperline);
            if (lineCount <= 0)
                return;

            // per-line, prefixLength + offsetDigits + spacerLength + dataDigits + postfixLength + newlineLength
            // (where dataDigits is _bytesPerLine * (value("xx".Length) == 2 + " ".Length == 1))
            // 4 is "xx " which is 3 bytes always, and " " for the non-hex dump, which is guaranteed to be a 1-byte character.
            int perLinePrintSize = _prefix.Length + offsetDigits + 3 + 4 * _bytesperline + _postfix.Length + 1;

            StringWriter sw = to as StringWriter;
            if (sw != null)
            {
                StringBuilder sb = sw.GetStringBuilder();
                // When the target is a StringWriter, its capacity is grown once for all lines
                // instead of repeatedly during writing.
                sb.Capacity = sb.Capacity + lineCount * perLinePrintSize;
            }

            for (int i = 0; i < _data.Length; i += _bytesperline)
            {
                if (_prefix != string.Empty) to.Write(_prefix);
                long vaddr = i + _virtualStart;
                to.Write(string.Format(offsetFormat, vaddr));

                // write actual data
                int len = _data.Length - i;
                if (len > _bytesperline) len = _bytesperline;
                for (int j = 0; j < len; j++) to.Write("{0:x2} ", _data[i + j]);
                // A short last line gets three spaces for each missing byte, so its character
                // column lines up with full lines.
                for (int j = len; j < _bytesperline; j++) to.Write("   ");

                // convert bytes to chars
                dec.Convert(_data, i, len, ch, 0, ch.Length, true, out bytesconv, out charsconv, out completed);

                // pretty the output
                for (int j = 0; j < ch.Length; j++)
                {
                    // Positions past the decoded count become spaces and control characters below
                    // 32 become dots, so every line keeps a fixed width.
                    if (j >= charsconv) ch[j] = ' ';
                    else if (ch[j] < 32) ch[j] = '.';
                }

                // write ascii
                to.Write(ch);
                if (_postfix.Length > 0) to.Write(_postfix);
                to.WriteLine();
            }
        }

        /// <summary>
		/// Sets <see cref="Data"/> and then calls <see cref="Dump(TextWriter)"/>.
		/// </summary>
		public void Dump(TextWriter to, byte[] data) {
			// Assigns the field directly rather than going through the Data property.
			this._data = data;
			this.Dump(to);
		}
	}
}
