/*
 * Turns a SQL string held in memory into a SqlScript by wrapping it as a file source. The text is
 * encoded once as UTF-8 bytes, and each OpenFile call returns a new read-only MemoryStream over
 * those bytes. FullPath and PathName return fixed placeholder strings because no real file exists.
 */
using System.IO;
using SQLScriptBatcher;

namespace Hermes.MSSql.dbinit
{
    static class LiteralScript
    {
        public static SqlScript Create(string name, string sql)
        {
            return SqlScript.Load(new LiteralFileSource(name, sql));
        }

        private class LiteralFileSource : IFileSource
        {
            byte[] _fileData;
            public LiteralFileSource(string name, string contents)
            {
                Name = name;
                _fileData = System.Text.Encoding.UTF8.GetBytes(contents);
            }

            public string FullPath
            {
                get { return "FULLPATH_NOT_AVAILABLE"; }
            }

            public string Name
            {
                get;
                private set;
            }

            public string PathName
            {
                get { return "PATHNAME_NOT_AVAILABLE"; }
            }

            public Stream OpenFile()
            {
                return new MemoryStream(_fileData, false);
            }
        }
    }
}
