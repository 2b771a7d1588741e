/*
 * Writes the gzip format by hand around SharpZipLib's DeflaterOutputStream. The constructor writes
 * the header, Write feeds the uncompressed bytes to a CRC-32 and to a raw deflater, and Finish
 * appends the CRC and the input length. The header holds flags, the modification time, a
 * compression hint, an OS byte and an optional NUL-terminated file name and comment. _overhead
 * counts header and trailer bytes so TotalOut gives the full output size.
 */
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace WelsaLor.Logging {
    public class MyGZipOutputStream : DeflaterOutputStream {
        const byte Magic1 = 0x1f;
        const byte Magic2 = 0x8b;
        const byte CompressionMode_Deflate = 8;

        /// <summary>
        /// Bit positions of the gzip header's flag byte; the code sets only LooksLikeText,
        /// HasFilename and HasComment.
        /// </summary>
        [Flags]
        enum FLG : byte {
            LooksLikeText = 1 << 0,
            FileHeaderCrc = 1 << 1,
            HasExtraData = 1 << 2,
            HasFilename = 1 << 3,
            HasComment = 1 << 4,
        }

        /// <summary>
        /// gzip extra-flag values that record whether the slowest or the fastest compression was
        /// used.
        /// </summary>
        [Flags]
        enum XFLG : byte {
            MaxCompression = 2,
            MinCompression = 4
        }

        bool _ownsStream;
        Stream _baseStream;
        public Stream BaseStream => _baseStream;

        int _overhead = 0;

        /// <summary>
        /// Used when the caller passes AutoDetect; platforms other than Unix and macOS get the NTFS
        /// value.
        /// </summary>
        static GZipOS GetGZipOS() {
            switch (Environment.OSVersion.Platform) {
                case PlatformID.Unix:
                    return GZipOS.Unix;
                case PlatformID.MacOSX:
                    return GZipOS.Macintosh;
                default:
                    return GZipOS.NTFS;
            }
        }

        /// <summary>
        /// The header is written to the base stream during construction, so nothing may be written
        /// to that stream before this object is created.
        /// </summary>
        public MyGZipOutputStream(
            Stream baseOutputStream,
            bool ownsStream,
            int level,
            DateTime? modifyTime,
            bool textFlag,
            GZipOS ostype,
            string filename,
            Encoding filenameEncoding,
            string comment,
            Encoding commentEncoding
            ) :
            base(baseOutputStream, new Deflater(level, true)) {
            _ownsStream = ownsStream;
            _baseStream = baseOutputStream;

            crc32 = new Crc32();
            if (ostype == GZipOS.AutoDetect)
                ostype = GetGZipOS();
            if (filenameEncoding == null)
                filenameEncoding = Encoding.GetEncoding("iso-8859-1");
            if (commentEncoding == null)
                commentEncoding = filenameEncoding;

            byte[] filenameBytes = null;
            byte[] commentBytes = null;
            FLG flg = 0;
            XFLG xflg = 0;

            if (textFlag)
                flg |= FLG.LooksLikeText;

            // Levels 1 and below are marked as fastest, 9 and above as best, and levels in between
            // leave the byte at 0.
            if (level <= 1)
                xflg = XFLG.MinCompression;
            else if (level >= 9)
                xflg = XFLG.MaxCompression;

            int bytes;

            if (!String.IsNullOrEmpty(filename)) {
                if (filename.IndexOf('\0') >= 0)
                    throw new ArgumentException("The provided filename contains embedded NUL characters.", nameof(filename));

                bytes = filenameEncoding.GetByteCount(filename);
                // The extra byte stays zero and ends the name. Example: "a.log" in Latin-1 needs 5
                // bytes, the array holds 6, and its first zero is at index 5, so the check passes.
                filenameBytes = new byte[bytes + 1];
                filenameEncoding.GetBytes(filename, 0, filename.Length, filenameBytes, 0);

                // Make sure no 00 bytes.
                if (Array.IndexOf(filenameBytes, (byte) 0) < bytes)
                    throw new InvalidOperationException(String.Format("The encoding {0} produces embedded 0x00 bytes.", filenameEncoding.EncodingName));

                flg |= FLG.HasFilename;
            }

            if (!String.IsNullOrEmpty(comment)) {
                if (comment.IndexOf('\0') >= 0)
                    throw new ArgumentException("The provided comment contains embedded NUL characters.", nameof(comment));

                bytes = commentEncoding.GetByteCount(comment);
                // The comment gets the same extra terminating zero and the same check for embedded
                // zeros as the file name.
                commentBytes = new byte[bytes + 1];
                commentEncoding.GetBytes(comment, 0, comment.Length, commentBytes, 0);

                // Make sure no 00 bytes.
                if (Array.IndexOf(commentBytes, (byte) 0) < bytes)
                    throw new InvalidOperationException(String.Format("The encoding {0} produces embedded 0x00 bytes.", commentEncoding.EncodingName));

                flg |= FLG.HasComment;
            }

            int time_t;
            if (modifyTime == null) {
                time_t = 0;
            }
            else {
                var utcModifyTime = modifyTime.Value.ToUniversalTime();
                DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // Whole seconds since the Unix epoch, cut to 32 bits; a null time gives 0, which
                // in gzip means no time is stored.
                time_t = (int) (utcModifyTime - unixEpoch).TotalSeconds;
            }

            // The time is stored least significant byte first, as gzip requires.
            byte[] header = new byte[] {
                                                Magic1, // Magic
                                                Magic2,
                                                CompressionMode_Deflate, // Compression mode
                                                unchecked((byte) flg), // flags
                                                unchecked((byte) (time_t >> 0)), // time (32 bits)
                                                unchecked((byte) (time_t >> 8)),
                                                unchecked((byte) (time_t >> 16)),
                                                unchecked((byte) (time_t >> 24)),
                                                unchecked((byte)xflg), // extra flags
                                                unchecked ((byte)ostype), // os type
                                            };

            baseOutputStream.Write(header, 0, header.Length);
            _overhead = header.Length;

            if (filenameBytes != null) {
                baseOutputStream.Write(filenameBytes, 0, filenameBytes.Length);
                _overhead += filenameBytes.Length;
            }

            if (commentBytes != null) {
                baseOutputStream.Write(commentBytes, 0, commentBytes.Length);
                _overhead += commentBytes.Length;
            }
        }

        /// <summary>
        /// The CRC covers the uncompressed bytes, before they are compressed.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) {
            crc32.Update(new ArraySegment<byte>(buffer, offset, count));
            base.Write(buffer, offset, count);
        }

        /// <summary>
        /// Finish runs first so the trailer is in the base stream before anything is closed.
        /// </summary>
        public override void Close() {
            Finish();
            base.Close();
            if (_ownsStream)
                _baseStream.Close();
        }

        Crc32 crc32;
        bool _finished;

        public long DataIn { get { return deflater_.TotalIn; } }
        public long DataOut { get { return deflater_.TotalOut; } }
        /// <summary>
        /// Compressed bytes plus the header and, after Finish, the trailer.
        /// </summary>
        public long TotalOut { get { return DataOut + _overhead; } }

        public override void Finish() {
            // Guarded so Close after an explicit Finish writes only one trailer.
            if (_finished)
                return;
            _finished = true;
            base.Finish();

            //Uint32 (file size)
            int uncompLength = (int)(deflater_.TotalIn & 0xFFFFFFFFL);
            int crcValue = (int)(crc32.Value & 0xFFFFFFFFL);

            byte[] trailer = new byte[] {
                unchecked((byte)(crcValue >> 0)), // crc
                unchecked((byte)(crcValue >> 8)),
                unchecked((byte)(crcValue >> 16)),
                unchecked((byte)(crcValue >> 24)),
                unchecked((byte)(uncompLength >> 0)), // raw data length mod 2^32
                unchecked((byte)(uncompLength >> 8)),
                unchecked((byte)(uncompLength >> 16)),
                unchecked((byte)(uncompLength >> 24)),
            };

            _baseStream.Write(trailer, 0, trailer.Length);
            _overhead += trailer.Length;
        }
    }
}
