using System;
using System.Collections.Generic;
using System.Text;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Character-driven state machine that raises RowComplete with the fields of each finished row.
    /// </summary>
    public sealed class CsvReaderSM
    {
        #region Nested classes

        public enum ReaderState
        {
            Unquoted,
            QuoteJustSeen,
            InQuotes,
            QuoteJustSeenInQuotes
        }

        #endregion

        #region PoD properties

        public const char DefaultFieldSeparator = ',';
        public const char DefaultQuoteCharacter = '"';
        public const char DefaultNewlineCharacter = '\n';

        // These fields may not be modified.
        private readonly char _fieldSeparator, _quoteCharacter;

        // The state machine is quite happy to handle a newline character
        // which is the same as the field separator or the quote character,
        // but the hack to treat "\r\n" as a single newline, handled on a
        // character-by-character basis, requires that none of the special
        // characters is '\r'.
        private readonly char _newlineCharacter;
        private readonly bool _skipCR;

        #endregion

        private List<string> _fields;
        private ReaderState _state;
        private StringBuilder _currentField;

        public CsvReaderSM()
            : this(DefaultFieldSeparator, DefaultQuoteCharacter,
                   DefaultNewlineCharacter)
        {
        }
        /// <summary>
        /// When set, a single apostrophe at the start of a field's unquoted text is dropped; it is
        /// cleared after the first ordinary character and reset at each field.
        /// </summary>
        private bool _canSkipQuote = true;   // Hack for japanese text
        public CsvReaderSM(char fieldSeparator, char quoteCharacter,
                         char newlineCharacter)
        {
            _fieldSeparator = fieldSeparator;
            _quoteCharacter = quoteCharacter;
            _newlineCharacter = newlineCharacter;
            _skipCR = _newlineCharacter != '\r' && _quoteCharacter != '\r' &&
                     _fieldSeparator != '\r';
            _fields = new List<string>();
            _currentField = new StringBuilder();
            _state = ReaderState.Unquoted;
        }

        public char FieldSeparator { get { return _fieldSeparator; } }
        public char QuoteCharacter { get { return _quoteCharacter; } }
        public char NewlineCharacter { get { return _newlineCharacter; } }
        public ReaderState State { get { return _state; } set { _state = value; } }



        public event RowCompleteEventHandler RowComplete;

        private void OnRowComplete()
        {
            RowCompleteEventHandler rowComplete = RowComplete;
            // The array is copied before the list is cleared, so handlers may keep or change it.
            if (rowComplete != null)
                rowComplete(_fields.ToArray());
            _fields.Clear();
        }
        private void OnFieldComplete()
        {
            _canSkipQuote = true;
            _fields.Add(_currentField.ToString());
            _currentField = new StringBuilder();
        }

        public void RunEof()
        {
            // Emits a row only if something is pending; an unterminated quote is ended and its
            // content kept.
            if (_fields.Count > 0 || _currentField.Length > 0 || _state != ReaderState.Unquoted)
            {
                _state = ReaderState.Unquoted;
                // RunEof must not run after a completed newline, or an empty final row is avoided
                // only because nothing is pending.
                Run(new char[] { NewlineCharacter }, 0, 1);
            }
        }

        public void Run(char[] input, int offset, int length)
        {
            if (offset < 0 || length < 0)
                throw new IndexOutOfRangeException();
            if (offset + length > input.Length)
                throw new IndexOutOfRangeException();

            for (int i = offset; i < offset + length; i++)
            {
                // Just skip the character if we could treat it as \r\n and the
                // following character is indeed \n
                char c = input[i];
                // Every '\r' is dropped, not just one before '\n', including inside quoted fields.
                if (_skipCR && c == '\r')
                    continue;

                // Run state machine
                switch (_state)
                {
                    // Within quotes, any quote which isn't followed by
                    // another quote is the end of the quoted section.
                    // Any quote followed by another one appends a single
                    // quote character and carries on in the quoted state.
                    case ReaderState.InQuotes:
                        {
                            if (c != QuoteCharacter)
                            {
                                _currentField.Append(c);
                            }
                            else
                            {
                                _state = ReaderState.QuoteJustSeenInQuotes;
                            }
                            break;
                        }
                    case ReaderState.QuoteJustSeen:
                        {
                            // The character right after an opening quote is taken literally, even
                            // a separator or a newline; a quote is handled as a possible close.
                            if (c == QuoteCharacter)
                            {
                                _state = ReaderState.QuoteJustSeenInQuotes;
                                break;
                            }
                            _currentField.Append(c);
                            _state = ReaderState.InQuotes;
                            break;
                        }
                    case ReaderState.QuoteJustSeenInQuotes:
                        {
                            if (c != QuoteCharacter)
                            {
                                // A single quote closes the quoted part; the current character is
                                // then handled as unquoted, e.g. "ab"c gives abc.
                                _state = ReaderState.Unquoted;
                                // Drop through
                            }
                            else
                            {
                                _currentField.Append(c);
                                break;
                            }
                            goto case ReaderState.Unquoted;
                        }
                    // Drop through to "Unquoted"
                    // Not within any quotes - quotes are now expected.
                    case ReaderState.Unquoted:
                        {
                            // An apostrophe is skipped only as the first character of a field,
                            // e.g. '0123 becomes 0123.
                            if (c == '\'' && _canSkipQuote)
                            {
                                _canSkipQuote = false;
                                break;
                            }
                            else if (c == QuoteCharacter)
                            {
                                _state = ReaderState.QuoteJustSeen;
                            }
                            else if (c == FieldSeparator)
                            {
                                OnFieldComplete();
                            }
                            else if (c == NewlineCharacter)
                            {
                                OnFieldComplete();
                                OnRowComplete();
                            }
                            else
                            {
                                _currentField.Append(c);
                                _canSkipQuote = false;
                            }
                            break;
                        }
                }
            }
        }
    }
}
