using System;
using System.Collections;
using System.Collections.Generic;

namespace Atlas.Utilities
{
    /// <summary>
    /// Wraps text into lines of at most the given width for printing. Breaks fall between words;
    /// a line break in the text starts a new line, and a word longer than the width is cut.
    /// </summary>
    public class LineBreaker : IEnumerable<string>
    {
        private readonly string _text;
        private readonly int _width;

        public LineBreaker(string text, int width)
        {
            _text = text ?? String.Empty;
            _width = Math.Max(width, 1);
        }

        public IEnumerator<string> GetEnumerator()
        {
            foreach (var paragraph in _text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = String.Empty;
                foreach (var word in paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string rest = word;
                    if (line.Length > 0 && line.Length + 1 + rest.Length <= _width)
                    {
                        line += " " + rest;
                        continue;
                    }
                    if (line.Length > 0)
                        yield return line;
                    while (rest.Length > _width)
                    {
                        yield return rest.Substring(0, _width);
                        rest = rest.Substring(_width);
                    }
                    line = rest;
                }
                yield return line;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
