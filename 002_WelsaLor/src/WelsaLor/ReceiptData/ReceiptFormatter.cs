/*
 * Builds fixed-width receipt text in one shared StringBuilder. Callers set the widths with
 * SetPrintWidth, and optionally SetCol2Offset, then call the Write methods in the order the lines
 * should appear, and read the result with ToString. The line writers put the left margin first and
 * the EOL string last, while WriteRaw and WriteBlankLine add text without a margin. Layout is
 * measured against the effective width, which is the print width minus both margins, and PadTo
 * supplies the gaps that align, centre or right-justify text.
 */
using System.Text;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace WelsaLor.ReceiptData
{
    public class ReceiptFormatter
    {
        #region Field Variables

        private int _printWidth;
        private int _marginLeft;
        private int _marginRight;
        private int _effectiveWidth;
        private int _col2Offset;
        private string _eol = "\n";

        private char[] _lineBuffer;
        /// <summary>
        /// Holds all output. ToString reads it without clearing it, so text keeps building up for
        /// the life of the instance.
        /// </summary>
        private StringBuilder _sb = new StringBuilder();

        #endregion Field Variables

        #region Constructors

        public ReceiptFormatter()
        {
        }

        #endregion Constructors

        #region Cloning

        /// <summary>
        /// MemberwiseClone copies the widths and EOL but shares the reference fields, so Fork then
        /// gives the copy its own builder. After that, writes to one formatter do not appear in the
        /// other.
        /// </summary>
        public ReceiptFormatter Clone()
        {
            return ((ReceiptFormatter)this.MemberwiseClone()).Fork();
        }

        /// <summary>
        /// Called by <see cref="Clone"/> to do the actual work. Override
        /// to add any cloning behavior required. Important: be sure to call
        /// <c>base.Fork();</c> prior to any other actions!!
        /// </summary>
        protected virtual ReceiptFormatter Fork()
        {
            // Fork members of this instance
            if (_lineBuffer != null)
            {
                _lineBuffer = new char[_lineBuffer.Length];
            }

            if (_sb != null)
            {
                // Seeding the new builder with the current text lets the clone carry on from what
                // was already written.
                _sb = new StringBuilder(_sb.ToString());
            }

            return this;
        }
        #endregion Cloning

        #region Properties

        public int Col2Offset
        {
            get
            {
                return _col2Offset;
            }
        }

        public int EffectiveWidth
        {
            get
            {
                return _effectiveWidth;
            }
        }

        public string EOL
        {
            get
            {
                return _eol;
            }

            set
            {
                _eol = value;
            }
        }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Example: printWidth 42 with margins 2 and 0 gives an effective width of 40. Until this
        /// runs, every width is zero.
        /// </summary>
        public void SetPrintWidth(int printWidth, int marginLeft, int marginRight)
        {
            _printWidth = printWidth;
            _marginLeft = marginLeft;
            _marginRight = marginRight;
            _effectiveWidth = printWidth - (marginLeft + marginRight);
            // A negative effective width, from margins larger than the print width, makes this
            // allocation throw.
            _lineBuffer = new char[_effectiveWidth];
        }

        public void SetCol2Offset(int col2Offset)
        {
            _col2Offset = col2Offset;
        }

        private StringBuilder WriteLeftMargin()
        {
            return _sb.Append(' ', _marginLeft);
        }

        public void WriteDashRule()
        {
            WriteBanner('-', null);
        }

        public void WriteDoubleRule()
        {
            WriteBanner('=', null);
        }
        
        /// <summary>
        /// Nothing is written for a null or empty key. Example at width 40: "Auth: " is 6
        /// characters, so a 30-character value fits and is right-aligned on the same line, while a
        /// 35-character value (41 in total) puts the key on one line and the value on the next.
        /// </summary>
        public void WriteKeyValue(string key, string value)
        {
            if (!string.IsNullOrEmpty(key))
            {
                key += ": ";

                if (key.Length + (string.IsNullOrEmpty(value) ? 0 : value.Length) > _effectiveWidth)
                {
                    WriteLine(key, null, null);
                    WriteLine(null, null, value);
                }
                else
                {
                    WriteLine(key, null, value);
                }
            }
        }

        public void WriteSignatureLine(string noSigReason = null)
        {
            StringBuilder sb = WriteLeftMargin();

            if (string.IsNullOrEmpty(noSigReason))
            {
                // "X " plus effectiveWidth - 2 underscores fills the line exactly. Math.Max stops
                // the repeat count going negative, which Append would reject.
                sb.Append("X ")
                  .Append('_', Math.Max(_effectiveWidth - 2, 0));
            }
            else
            {
                sb.Append("X ").Append(noSigReason);
            }

            sb.Append(EOL);
        }

        /// <summary>
        /// The pair is built in a local builder, so col2Offset counts from the start of the label,
        /// after the margin. Example: offset 12 and label "Card" give "Card:" plus 7 spaces.
        /// </summary>
        public void Write2Col(string label, string value)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(label).Append(':');
            PadTo(sb, _col2Offset, ' ');
            sb.Append(value);

            WriteLeftMargin().Append(sb.ToString()).Append(EOL);
        }

        /// <summary>
        /// Pads up to offset but adds at least one character, so adjacent fields never touch even
        /// when the text already runs past the offset.
        /// </summary>
        private static StringBuilder PadTo(StringBuilder sb, int offset, char padChar)
        {
            int count = offset - sb.Length;

            if (count < 1)
            {
                count = 1;
            }

            return sb.Append(padChar, count);
        }

        public void WriteBanner(char symbol, string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                WriteLeftMargin().Append(symbol, _effectiveWidth).Append(EOL);
            }
            else
            {
                // Example at width 40 with label "TOTAL": delta = 40 - 7 = 33, leftCount is 16,
                // and the odd remainder makes rightCount 17, giving 16 + 1 + 5 + 1 + 17 = 40. When
                // delta is below 2, one symbol goes on each side and the line runs past the width.
                int delta = _effectiveWidth - (label.Length + 2);
                int leftCount = delta / 2;
                int rightCount = leftCount;

                if (leftCount < 1)
                {
                    leftCount = rightCount = 1;
                }
                else if ((delta % 2) != 0)
                {
                    rightCount = leftCount + 1;
                }

                WriteLeftMargin()
                    .Append(symbol, leftCount)
                    .Append(' ')
                    .Append(label)
                    .Append(' ')
                    .Append(symbol, rightCount)
                    .Append(EOL);
            }
        }

        /// <summary>
        /// With prettyPrint, each non-empty line gets its own margin and EOL. Without it, all lines
        /// share one margined line, each followed by a space. Null or empty entries are skipped in
        /// both modes.
        /// </summary>
        public void WriteGroup(bool prettyPrint, params string[] lines)
        {
            if (!prettyPrint)
            {
                WriteLeftMargin();
            }
            
            foreach (string line in lines)
            {
                if (!string.IsNullOrEmpty(line))
                {
                    if (prettyPrint)
                    {
                        WriteLeftMargin();
                    }

                    _sb.Append(line);

                    if (prettyPrint)
                    {
                        _sb.Append(EOL);
                    }
                    else
                    {
                        _sb.Append(" ");
                    }
                }
            }

            if (!prettyPrint)
            {
                _sb.Append(EOL);
            }
        }

        /// <summary>
        /// Mid is centred and right is right-justified within the effective width. Example at width
        /// 40: right "12.00" gets offset 35, so 30 spaces follow a left of "Total". Text that
        /// overruns an offset pushes the later parts past the width.
        /// </summary>
        public void WriteLine(string left, string mid = null, string right = null)
        {
            StringBuilder sb = new StringBuilder(_effectiveWidth);

            if (!string.IsNullOrEmpty(left))
            {
                sb.Append(left);
            }

            if (!string.IsNullOrEmpty(mid))
            {
                int offset = (_effectiveWidth - mid.Length) / 2;
                PadTo(sb, offset, ' ').Append(mid);
            }

            if (!string.IsNullOrEmpty(right))
            {
                int offset = _effectiveWidth - right.Length;
                PadTo(sb, offset, ' ').Append(right);
            }

            sb.Append(EOL);
            WriteLeftMargin().Append(sb.ToString());
        }

        public void WriteConditionalLine(string left, string mid, string right = null)
        {
            // Concatenating nulls gives an empty string, so the line is skipped only when all
            // three parts are null or empty.
            if (left + mid + right != String.Empty)
            {
                WriteLine(left, mid, right);
            }
        }

        public void WriteBlankLine()
        {
            _sb.Append(EOL);
        }

        public void WriteRaw(string s)
        {
            _sb.Append(s);
        }

        public override string ToString()
        {
            return _sb.ToString();
        }
        #endregion Public Methods
    }
}
