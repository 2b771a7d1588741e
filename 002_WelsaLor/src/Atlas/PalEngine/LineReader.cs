/*
 * Wraps a TextReader with a running line count and a one-line pushback slot, and can skip blank
 * and comment lines.
 */
using System;
using System.Runtime.CompilerServices;


namespace Atlas.PalEngine
{
    class LineReader
    {
        private readonly System.IO.TextReader _reader;
        private int _lineNumber;
        private string _line;


        public int LineNumber { get { return _lineNumber; } }


        public LineReader(System.IO.TextReader reader)
        {
            _reader = reader;
        }


        /// <summary>
        /// Trims each line before testing, so indented "#" lines are skipped too; returns null at
        /// end of input.
        /// </summary>
        public string ReadCooked()
        {
            string line;

            do {
                line = ReadLine();
                if(line == null) {
                    return line;
                }

                line = line.Trim();
            } while(line.Length == 0 || line[0] == '#');


            return line;
        }


        public string ReadLine()
        {
            if(_line != null) {
                string ret = _line;
                _line = null;
                return ret;
            }

            // Only lines taken from the reader are counted, so a pushed-back line is not counted
            // twice.
            _lineNumber++;
            return _reader.ReadLine();
        }


        public void UnreadLine(string line)
        {
            _line = line;
        }
    }
}
