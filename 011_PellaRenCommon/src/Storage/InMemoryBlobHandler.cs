/*
 * Collects files into a zip archive held in memory and returns its bytes. Copy, WriteAllLines and
 * WriteAllText add entries straight to the archive. AppendLine buffers each path's text in its own
 * stream, and those buffers become entries only when Package runs. Package finishes the archive
 * and returns it, after which the handler can't be used again; Dispose releases everything without
 * producing bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PellaRen.Common.Storage
{
    public class InMemoryBlobHandler : IBlobHandler, IDisposable
    {
        private readonly Dictionary<string, MemoryStream> _appendableFiles = new Dictionary<string, MemoryStream>();
        private readonly ZipArchive _file;
        private readonly object _packageLock = new object();
        private readonly MemoryStream _zipStream;
        private bool disposedValue;

        public InMemoryBlobHandler()
        {
            _zipStream = new MemoryStream();
            _file = new ZipArchive(_zipStream, ZipArchiveMode.Create);
            Name = "In Memory Blob Handler";
        }

        public string Name { get; }

        /// <summary>
        /// Reads the file at the source disk path into an entry named by destination.
        /// </summary>
        public void Copy(string source, string destination) => _file.CreateEntryFromFile(source, destination);

        public void AppendLine(string path, string content)
        {
            // The first call for a path creates its buffer, and later calls add to it, so lines
            // keep their call order.
            if (!_appendableFiles.ContainsKey(path)) _appendableFiles.Add(path, new MemoryStream());

            // For example, content "a" on Windows gives the three bytes 'a', '\r', '\n'.
            var line = Encoding.UTF8.GetBytes(content + Environment.NewLine);
            _appendableFiles[path].Write(line, 0, line.Length);
        }

        public void WriteAllLines(string path, string[] contents)
        {
            // In create mode only one entry may be open at a time, so each entry is closed before
            // the method returns.
            using (var fileStream = _file.CreateEntry(path).Open())
            {
                using (var fileWriter = new StreamWriter(fileStream))
                {
                    foreach (var line in contents) fileWriter.WriteLine(line);
                }
            }
        }

        public void WriteAllText(string path, string contents)
        {
            using (var fileStream = _file.CreateEntry(path).Open())
            {
                using (var fileWriter = new StreamWriter(fileStream))
                {
                    fileWriter.Write(contents);
                }
            }
        }

        public byte[] Package()
        {
            lock (_packageLock)
            {
                try
                {
                    if (disposedValue) throw new ObjectDisposedException(Name);

                    foreach (var kvp in _appendableFiles)
                    {
                        using (var stream = _file.CreateEntry(kvp.Key).Open())
                        {
                            // Writing left the position at the end; without the rewind CopyTo
                            // would copy nothing.
                            kvp.Value.Position = 0;
                            kvp.Value.CopyTo(stream);
                            kvp.Value.Dispose();
                        }
                    }

                    // Disposing the archive writes the zip's central directory; the bytes are not
                    // a readable zip before this.
                    _file.Dispose();
                    disposedValue = true;

                    return _zipStream.ToArray();
                }
                finally
                {
                    // Runs on success or failure, so after any Package call the memory is released
                    // and the handler is spent.
                    _zipStream.Dispose();
                    _appendableFiles.Clear();
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (_packageLock)
            {
                // After Package has set the flag, this does nothing.
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        foreach (var streams in _appendableFiles)
                            streams.Value?.Dispose();

                        _file.Dispose();
                        _zipStream.Dispose();
                        _appendableFiles.Clear();
                    }

                    disposedValue = true;
                }
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
