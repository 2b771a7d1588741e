using System.IO;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Writes an XML document line by line; XmlDocumentElement opens and closes elements and moves
    /// the indent by two for each level.
    /// </summary>
    public class XmlDocumentWriter
    {
        private readonly TextWriter _writer;
        public int indent;

        public XmlDocumentWriter(TextWriter writer)
        {
            _writer = writer;
        }

        public void Write(string line)
        {
            _writer.WriteLine(new string(' ', indent) + line);
        }
    }
}
