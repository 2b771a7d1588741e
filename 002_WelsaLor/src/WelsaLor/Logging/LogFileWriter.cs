/*
 * Appends text to a log file whose name comes from formatting a template with the current local
 * time, so a date pattern in the template starts a new file each day. Each call opens the file for
 * appending, encodes the text as UTF-8 without a byte order mark through one shared 4096-byte
 * buffer, chunk by chunk, and closes the file. A static lock serializes writes from every instance
 * in the process.
 */
using System;
using System.IO;
using System.Text;

namespace WelsaLor.Logging {
    class LogFileWriter {
        readonly string _filenameTemplate;
        public LogFileWriter(string filenameTemplate) {
            _filenameTemplate = filenameTemplate;
        }

        public void WriteLine(string line) {
            WriteLineToFile(String.Format(_filenameTemplate, DateTime.Now), line, true);
        }

        public void Write(string line) {
            WriteLineToFile(String.Format(_filenameTemplate, DateTime.Now), line, false);
        }

        private static readonly byte[] wltfBuffer = new byte[4096];
        private static readonly UTF8Encoding wltfEncoding = new UTF8Encoding(false);
        private static readonly byte[] newlineUtf8 = wltfEncoding.GetBytes(Environment.NewLine);
        /// <summary>
        /// Null is written as empty text. The file is still created, and only the newline is
        /// written when one is requested.
        /// </summary>
        static unsafe void WriteLineToFile(string filename, string line, bool addNewline) {
            if (line == null)
                line = String.Empty;
            // The buffer is static, so locking on it covers all instances, and it also protects
            // the buffer's contents while one chunk is encoded and written.
            lock (wltfBuffer) {
                var encoding = wltfEncoding;
                int startCharIdx = 0;
                // FileShare.Read lets readers open the file during a write, and the 8-byte stream
                // buffer sends each chunk almost straight to the file.
                using (FileStream fw = new FileStream(filename, FileMode.Append, FileAccess.Write, FileShare.Read, 8)) {
                    while (startCharIdx < line.Length) {
                        fixed (char* pc_all = line) {
                            int chars = line.Length - startCharIdx;
                            int charsUsed, bytesUsed;
                            for (; ; ) {
                                var pc = pc_all + startCharIdx;
                                // Get the count of bytes needed to encode 'chars' characters from 'pc'
                                bytesUsed = encoding.GetByteCount(pc, chars);
                                // Example with 5000 ASCII characters: 5000 bytes are needed, 904
                                // too many, so chars drops to 4096; the next pass fits, and the
                                // remaining 904 characters go in the next outer loop.
                                if (bytesUsed <= wltfBuffer.Length) {
                                    // this will fit
                                    charsUsed = chars;
                                    fixed (byte* pb = wltfBuffer)
                                        bytesUsed = encoding.GetBytes(pc, chars, pb, wltfBuffer.Length);
                                    break;
                                }
                                // it doesn't fit entirely
                                // every character takes at least one byte, so dropping one character per excess byte is enough
                                chars -= bytesUsed - wltfBuffer.Length;
                            }

                            //Don't forget to track how many we've gone through
                            startCharIdx += charsUsed;

                            // Now output our characters to the file
                            fw.Write(wltfBuffer, 0, bytesUsed);
                        }
                    }
                    if (addNewline) {
                        fw.Write(newlineUtf8, 0, newlineUtf8.Length);
                    }
                }
            }
        }
    }
}
