/*
 * Parses delimiter-separated text into a DataTable whose cells are strings. Every static ReadFile
 * overload ends in ReadFile(TextReader, CsvReader). That method has the instance feed the text in
 * 256-character blocks to a CsvReaderSM set up with double quotes and '\n' line ends. The first
 * completed row becomes the column names; the header handler then swaps itself for the row
 * handler, which trims each later row and fits it to the header width.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

namespace WelsaLor.Utilities
{
    public class CsvReader
    {
        private readonly char _delimiter;
        private DataTable _table;
        /// <summary>
        /// Kept so the header handler can move the subscription over to the row handler.
        /// </summary>
        private CsvReaderSM _sm;

        public CsvReader(char delimiter)
        {
            _delimiter = delimiter;
        }

        public char Delimiter
        {
            get { return _delimiter; }
        }

        public static DataTable ReadFile(string filename, char delimiter)
        {
            return ReadFile(filename, Encoding.UTF8, delimiter);
        }

        public static DataTable ReadFile(string filename, Encoding encoding, char delimiter)
        {
            // The reader and file stream are disposed once reading ends, closing the file handle;
            // read sharing lets others read meanwhile.
            using (StreamReader sr = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Inheritable), encoding ?? Encoding.UTF8))
                return ReadFile(sr, delimiter);
        }

        public static DataTable ReadFile(Stream s, char delimiter)
        {
            return ReadFile(new StreamReader(s), delimiter);
        }
        public static DataTable ReadFile(TextReader s, char delimiter)
        {
            return ReadFile(s, new CsvReader(delimiter));
        }


        public static DataTable ReadFile(string filename, CsvReader reader)
        {
            return ReadFile(filename, Encoding.UTF8, reader);
        }

        public static DataTable ReadFile(string filename, Encoding encoding, CsvReader reader)
        {
            using (StreamReader sr = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Inheritable), encoding ?? Encoding.UTF8))
                return ReadFile(sr, reader);
        }

        public static DataTable ReadFile(Stream s, CsvReader reader)
        {
            return ReadFile(new StreamReader(s), reader);
        }
        public static DataTable ReadFile(TextReader s, CsvReader reader)
        {
            // Each read replaces Table, so reusing one CsvReader drops the previous result.
            reader.ReadStream(s);
            return reader.Table;
        }

        public DataTable Table
        {
            get { return _table; }
        }

        private void ReadStream(TextReader s)
        {
            _table = new DataTable();

            char[] buffer = new char[256];
            int len;
            CsvReaderSM sm = new CsvReaderSM(Delimiter, '\"', '\n');
            _sm = sm;
            sm.RowComplete += sm_HeadersComplete;

            // ReadBlock returns 0 only at the end of the text, which ends the loop.
            len = s.ReadBlock(buffer, 0, buffer.Length);
            while (len > 0)
            {
                sm.Run(buffer, 0, len);
                len = s.ReadBlock(buffer, 0, buffer.Length);
            }
            // Flushes a last row that has no trailing newline.
            sm.RunEof();
        }

        /// <summary>
        /// Runs once: it unsubscribes itself before adding columns, so only the first row is taken
        /// as headers. Duplicate header names make Columns.Add throw.
        /// </summary>
        protected virtual void sm_HeadersComplete(string[] columns)
        {
            _sm.RowComplete -= sm_HeadersComplete;
            _sm.RowComplete += sm_RowComplete;

            foreach (string c in columns)
            {
                _table.Columns.Add(c.Trim());
            }
        }

        protected virtual void sm_RowComplete(string[] columns)
        {
            for (int i = 0; i < columns.Length; i++)
                columns[i] = columns[i].Trim();
            // Short rows are padded with empty strings and long rows are cut; with three headers,
            // a row of two fields a and b becomes a, b, "", and a row of five fields keeps its
            // first three.
            if (columns.Length != _table.Columns.Count)
            {
                string[] newCols = new string[_table.Columns.Count];

                int i;
                for (i = 0; i < columns.Length && i < newCols.Length; i++)
                {
                    newCols[i] = columns[i];
                }
                for (; i < newCols.Length; i++)
                {
                    newCols[i] = string.Empty;
                }

                columns = newCols;
            }
            _table.Rows.Add(columns);
        }
    }
}
