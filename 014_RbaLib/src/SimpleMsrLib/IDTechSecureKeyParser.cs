using System;
using System.Linq;
using System.Text;
using System.IO;
using System.ComponentModel;
using MsrLib;

namespace SimpleMsrLib
{
    /// <summary>
    /// Parses the input report from the reader, in the case where the reader was loaded with the
    /// SRED key. The 0x88 format (here called the "secure key" format) and the "enhanced" format carry
    /// the same kind of information, although they use different formats for transmitting the data.
    /// 
    /// Plaintext or masked track data is stored as text; enciphered track data and the KSN are stored
    /// as hex strings.
    /// </summary>
    class IDTechSecureKeyParser
    {
        #region Magic numbers

        /// <summary>Bit mask of which reads were successful and should be parsed</summary>
        [Flags]
        private enum READMASK : byte
        {
            /// <summary>
            /// Each bit is set when the matching read or sample succeeded; the parsers only log
            /// this mask and take field presence from the length bytes and the flag bytes instead.
            /// </summary>
            Read1 = 0x01,
            Read2 = 0x02,
            Read3 = 0x04,
            Sample1 = 0x08,
            Sample2 = 0x10,
            Sample3 = 0x20,
            AVSData = 0x40,
            [EditorBrowsable(EditorBrowsableState.Never)] Reserved_7_0x80 = 0x80,
        }

        /// <summary>Bit mask indicating whether plaintexts are present in the report (format 0x88)</summary>
        [Flags]
        private enum PFLAGS1 : byte
        {
            /// <summary>
            /// Only logged; which plaintext tracks are present is decided by the length bytes,
            /// where zero means absent.
            /// </summary>
            Track1 = 0x01,
            Track2 = 0x02,
            Track3 = 0x04,
            [EditorBrowsable(EditorBrowsableState.Never)] Reserved_3_0x08 = 0x08,
            [EditorBrowsable(EditorBrowsableState.Never)] Reserved_4_0x10 = 0x10,
            [EditorBrowsable(EditorBrowsableState.Never)] Reserved_5_0x20 = 0x20,
            AVSData = 0x40,
            [EditorBrowsable(EditorBrowsableState.Never)] Reserved_7_0x80 = 0x80,
        }

        /// <summary>Bit mask indicating whether plaintexts and other encrypted fields are present (enhanced)</summary>
        [Flags]
        private enum ENH_FLAGS1 : byte
        {
            Track1 = 0x01,
            Track2 = 0x02,
            Track3 = 0x04,
            Zip = 0x08,
            /// <summary>
            /// When set, the enhanced parser assumes AES with 16-byte blocks; when clear, it
            /// assumes TripleDES with 8-byte blocks.
            /// </summary>
            AESMode = 0x10,
            Street = 0x40,
            /// <summary>
            /// When set, a 10-byte serial number sits between the hashes and the KSN and is
            /// skipped.
            /// </summary>
            Sernum = 0x80,
        }

        /// <summary>Bit mask indicating how the fields below are encrypted (format 0x88)</summary>
        [Flags]
        private enum EFLAGS1 : byte
        {
            /// <summary>
            /// The low nibble is a cipher code rather than a flag, so compare it after masking with
            /// 0x0F instead of testing single bits.
            /// </summary>
            CipherMask = 0x0F,
            CipherNone = 0,
            CipherTDES = 1,
            CipherAES = 2,
            /// <summary>
            /// When set, all encrypted tracks and the session ID are padded as one block rather
            /// than each track padded separately.
            /// </summary>
            CombinedMode = 0x10,
            [EditorBrowsable(EditorBrowsableState.Never)] Reserved_5_0x20 = 0x20,
            [EditorBrowsable(EditorBrowsableState.Never)] Reserved_6_0x40 = 0x40,
            [EditorBrowsable(EditorBrowsableState.Never)] Reserved_7_0x80 = 0x80,
        }

        /// <summary>Bit mask of fields present in the report (both formats)</summary>
        [Flags]
        private enum EFLAGS2 : byte
        {
            /// <summary>
            /// In the track bits, a set bit means that track's text is masked and an encrypted copy
            /// follows; a clear bit means the text is plain and has no encrypted copy.
            /// </summary>
            Track1 = 0x01,
            Track2 = 0x02,
            Track3 = 0x04,
            Track1Hash = 0x08,
            Track2Hash = 0x10,
            Track3Hash = 0x20,
            SessionId = 0x40,
            /// <summary>
            /// In the enhanced format, this bit alone decides whether the encrypted section is
            /// parsed.
            /// </summary>
            KSN = 0x80,
        }

        #endregion

        #region Parsing

        private readonly TextWriter DebugWriter;

        public IDTechSecureKeyParser() : this(null) { }

        public IDTechSecureKeyParser(TextWriter debugOutput)
        {
            // A null writer becomes TextWriter.Null, so the debug calls never need a null check.
            DebugWriter = debugOutput ?? TextWriter.Null;
        }

        /// <summary>
        /// Returns null for a zero count without moving idx, so an absent track stays null and is
        /// never an empty string.
        /// </summary>
        private static string ReadString(byte[] buffer, ref int idx, int count)
        {
            if (count == 0)
                return null;
            int start = idx;
            idx += count;
            return Encoding.ASCII.GetString(buffer, start, count);
        }

        /// <summary>
        /// Same contract as ReadString, but the bytes come back as hex text, which is how encrypted
        /// blocks and the KSN are stored.
        /// </summary>
        private static string ReadBytes(byte[] buffer, ref int idx, int count)
        {
            if (count == 0)
                return null;
            int start = idx;
            idx += count;
            return HexUtil.HexFromBytes(buffer, start, count);
        }

        /// <summary>
        /// Valid only for power-of-two block sizes. For example, 37 bytes with an 8-byte block
        /// gives (37+7) &amp; ~7 = 40; 0 stays 0, and an exact multiple is unchanged.
        /// </summary>
        private static int GetPaddedSize(int plainsize, int blocksize)
        {
            // Round up to the next multiple of the (power-of-two) block size
            --blocksize;
            return (plainsize + blocksize) & ~blocksize;
        }

        /// <summary>
        /// Consumes exactly length bytes of type/length/value elements and advances offset past
        /// them. Type 48 is stored as the zip and type 49 as the street; any other type is read and
        /// then dropped.
        /// </summary>
        private void ReadAvsBlock(byte[] data, ref int offset, int length, CardSwipedEventFields args)
        {
            while(length > 0)
            {
                // The element start is saved before the header is read so that the debug line
                // shows where the element began.
                int debugPosition = offset;

                // An element is composed of a type, followed by a length, followed by plaintext data

                if(length < 2)
                    throw new InvalidOperationException("AVS block: Too few bytes left in buffer reading element header!");

                byte fieldType = data[offset++];
                byte fieldLen = data[offset++];
                length -= 2;

                // A declared element length that runs past the block throws here; the caller's
                // catch then stops the parse, and later fields stay unset.
                if(length < fieldLen)
                    throw new InvalidOperationException(string.Format("AVS block: element {0} has len={1} but only {2} bytes left in buffer!", fieldType, fieldLen, length));

                string fieldValue = ReadString(data, ref offset, fieldLen);
                DebugWriter.WriteLine("[@{0:x4}] Field {1} [len={2}]: {3}", debugPosition, fieldType, fieldLen, fieldValue);
                length -= fieldLen;

                switch(fieldType)
                {
                    case 48: args.AvsZip = fieldValue; break;
                    case 49: args.AvsStreet = fieldValue; break;
                }
            }
        }

        /// <summary>
        /// Parses a 0x88-format (SecureKey-SRED) message and distributes the contents to the various
        /// properties of the supplied CardSwipedEventFields
        /// </summary>
        public CardSwipedEventFields ParseInputReport_Level3_0x88(byte[] data)
        {
            // This parser is designed to use the offsets found here, so I didn't bother with logic to
            // handle missing fields.

            DebugWriter.WriteLine("Parsing 0x88-format (SecureKey) input report");

            // Created outside the try so that a partly filled result can still be returned when
            // parsing fails midway.
            var args = new CardSwipedEventFields();
            try
            {
                // A total length field follows the 0x80 mode selector and precedes everything else we're about to parse.
                int dataLength = data[3] * 256 + data[2];

                // Store whole range of this message in RawData property
                args.RawData = new ArraySegment<byte>(data, 1, dataLength + 6);

                // The byte at offset 4 is read here, but nothing uses it.
                byte rptIdNoWifi = data[4];
                int cardFormat = data[5];

                DebugWriter.WriteLine("Total length: {0}", dataLength);
                DebugWriter.WriteLine("Card format: 0x{0:x2}", cardFormat);

                READMASK rmask = (READMASK)data[6];
                DebugWriter.WriteLine("Read mask:   0x{0:x2} {1}", (byte)rmask, rmask);

                int len1 = data[7];
                int len2 = data[8];
                int len3 = data[9];
                int avslen = data[10];

                DebugWriter.WriteLine("Lengths: T1={0} T2={1} T3={2} AVS={3}", len1, len2, len3, avslen);

                PFLAGS1 pf1 = (PFLAGS1)data[11];
                DebugWriter.WriteLine("PFLAGS1: 0x{0:x2} {1}", (byte)pf1, pf1);

                EFLAGS1 ef1 = (EFLAGS1)data[12];
                DebugWriter.WriteLine("EFLAGS1: 0x{0:x2} {1}", (byte)ef1, ef1);

                EFLAGS2 ef2 = (EFLAGS2)data[13];
                DebugWriter.WriteLine("EFLAGS2: 0x{0:x2} {1}", (byte)ef2, ef2);

                // In this format, card format 5 marks keyed-in input; the enhanced format uses
                // 0xC0 instead.
                if(cardFormat == 5)
                    args.IsManualInput = true;

                // The fixed header fills bytes 0 to 13, so variable fields start at 14. From here
                // on, the order of reads must match the wire order, because every position depends
                // on the length of the field before it.
                int pos = 14;

                // This takes the raw low nibble, so a cipher code of zero also passes through when
                // the report is not encrypted.
                args.EncryptionMode = (EncryptionMode)((byte)ef1 & (byte)0x0f);

                // Collect plaintext or card data until the indexer runs out

                string if1 = null;
                string if2 = null;
                string if3 = null;

                int startpos = pos;

                if1 = ReadString(data, ref pos, len1);
                if(if1 != null)
                    DebugWriter.WriteLine("[@{0:x4}] Track 1 plain/mask: {1}", startpos, if1);

                startpos = pos;

                if2 = ReadString(data, ref pos, len2);
                if(if2 != null)
                    DebugWriter.WriteLine("[@{0:x4}] Track 2 plain/mask: {1}", startpos, if2);

                startpos = pos;
                if3 = ReadString(data, ref pos, len3);

                if(if3 != null)
                    DebugWriter.WriteLine("[@{0:x4}] Track 3 plain/mask: {1}", startpos, if3);

                // The AVS block sits between the plaintext tracks and the encrypted blocks. It
                // must be consumed even when it is unused, or every later offset would be off.
                ReadAvsBlock(data, ref pos, avslen, args);

                // Store them in the final report, directing to masked/plain as appropriate
                args.Track1PlaintextLength = len1;
                // The lengths are stored even when a track is absent, which differs from the
                // enhanced parser.
                args.Track2PlaintextLength = len2;
                args.Track3PlaintextLength = len3;
                if((ef2 & EFLAGS2.Track1) != 0)
                    args.Track1Masked = if1;
                else args.Track1 = if1;
                if((ef2 & EFLAGS2.Track2) != 0)
                    args.Track2Masked = if2;
                else args.Track2 = if2;
                if((ef2 & EFLAGS2.Track3) != 0)
                    args.Track3Masked = if3;
                else args.Track3 = if3;

                // Remaining records depend on whether the data is encrypted
                if((byte)ef1 != 0)
                {
                    // Encrypted
                    args.Encrypted = true;

                    // Determine blocksize and thus padding (below)
                    args.EncryptionMode = (EncryptionMode)((byte)ef1 & (byte)0xf);
                    int blocksize;
                    // Block size decides padding and therefore every later offset; any other
                    // cipher code throws, and the catch leaves the encrypted fields unset.
                    switch(args.EncryptionMode)
                    {
                        case EncryptionMode.TripleDES: blocksize = 8; break;
                        case EncryptionMode.AES: blocksize = 16; break;
                        default: throw new NotSupportedException("Not supported: Encryption mode " + args.EncryptionMode);
                    }

                    DebugWriter.WriteLine("Encryption mode: {0}", args.EncryptionMode);

                    if((ef1 & EFLAGS1.CombinedMode) != 0)
                    {
                        // Combined-block mode - all available plaintext is combined into a single block,
                        // that is then encrypted.

                        // calculate total combined length
                        int combinedLen = 0;
                        // Only tracks flagged as masked carry an encrypted copy, so only their
                        // plaintext lengths count. For example, with T1=37 and T2=20 plus the
                        // session ID, that is 65 bytes, padded to 72 under TripleDES.
                        if((ef2 & EFLAGS2.Track1) != 0)
                            combinedLen += len1;
                        if((ef2 & EFLAGS2.Track2) != 0)
                            combinedLen += len2;
                        if((ef2 & EFLAGS2.Track3) != 0)
                            combinedLen += len3;
                        if((ef2 & EFLAGS2.SessionId) != 0)
                            combinedLen += 8;

                        int combinedPaddedLen = GetPaddedSize(combinedLen, blocksize);

                        DebugWriter.WriteLine("[@{0:x4}] Plaintexts were combined before encipherment; combined length = {1} ({2} after padding)", pos, combinedLen, combinedPaddedLen);

                        // A combined length of zero yields null and leaves pos in place.
                        args.TrackBothEncrypted = ReadBytes(data, ref pos, combinedPaddedLen);
                    }
                    else
                    {
                        DebugWriter.WriteLine("Plaintexts are individually enciphered (warning: possibly weaker encryption)");

                        if((ef2 & EFLAGS2.Track1) != 0)
                        {
                            int track1padded = GetPaddedSize(len1, blocksize);
                            args.Track1Encrypted = ReadBytes(data, ref pos, track1padded);
                        }
                        if((ef2 & EFLAGS2.Track2) != 0)
                        {
                            int track2padded = GetPaddedSize(len2, blocksize);
                            args.Track2Encrypted = ReadBytes(data, ref pos, track2padded);
                        }
                        if((ef2 & EFLAGS2.Track3) != 0)
                        {
                            int track3padded = GetPaddedSize(len3, blocksize);
                            args.Track3Encrypted = ReadBytes(data, ref pos, track3padded);
                        }
                        // The session ID is padded on its own to 8 bytes under TripleDES or 16
                        // under AES, and it is skipped, not stored.
                        if((ef2 & EFLAGS2.SessionId) != 0)
                            pos += GetPaddedSize(8, blocksize);
                    }

                    // The 20-byte hashes (if supplied) follow as-is
                    if((ef2 & EFLAGS2.Track1Hash) != 0)
                    {
                        DebugWriter.WriteLine("Skipping track 1 hash");
                        // Hashes are never padded and are skipped unread, but pos must still move
                        // past them to reach the KSN.
                        pos += 20;
                    }
                    if((ef2 & EFLAGS2.Track2Hash) != 0)
                    {
                        DebugWriter.WriteLine("Skipping track 2 hash");
                        pos += 20;
                    }
                    if((ef2 & EFLAGS2.Track3Hash) != 0)
                    {
                        DebugWriter.WriteLine("Skipping track 3 hash");
                        pos += 20;
                    }

                    // If KSN field is present, it appears at end of record as a 10-byte raw block
                    if((ef2 & EFLAGS2.KSN) != 0)
                    {
                        startpos = pos;
                        // The KSN is read last because its position depends on every optional
                        // field before it.
                        args.Ksn = ReadBytes(data, ref pos, 10);
                        DebugWriter.WriteLine("[@{0:x4}] Read KSN: {1}", startpos, args.Ksn);
                    }
                }
            }
            catch
            {
                // Suppress unexpected exceptions; we can detect parsing failures by checking whether the data was stored
            }

            // Callers detect a failed parse by finding the expected fields still null, because no
            // exception gets out of this method.
            return args;
        }

        /// <summary>
        /// Parses an enhanced-format (SecureKey-SRED) message and distributes the contents to the various
        /// properties of the supplied CardSwipedEventFields
        /// </summary>
        public CardSwipedEventFields ParseInputReport_Level3_Enhanced(byte[] data)
        {
            // This parser is designed to use the offsets found here, so I didn't bother with logic to
            // handle missing fields - or to decrypt them!

            DebugWriter.WriteLine("Parsing enhanced-format (SecureKey SRED) input report");

            var args = new CardSwipedEventFields();

            try
            {
                // A total length field follows the 0x80 mode selector and precedes everything else we're about to parse.
                int dataLength = data[3] * 256 + data[2];

                // Store whole range of this message in RawData property
                args.RawData = new ArraySegment<byte>(data, 1, dataLength + 6);

                // This header is one byte shorter than the 0x88 header, since there is no byte at
                // the position of the 0x88 report byte 4 and no AVS length, so every offset below
                // is shifted.
                int cardFormat = data[4];

                DebugWriter.WriteLine("Total length: {0}", dataLength);
                DebugWriter.WriteLine("Card format: 0x{0:x2}", cardFormat);

                READMASK rmask = (READMASK)data[5];
                DebugWriter.WriteLine("Read mask:   0x{0:x2} {1}", (byte)rmask, rmask);

                int len1 = data[6];
                int len2 = data[7];
                int len3 = data[8];

                DebugWriter.WriteLine("Lengths: T1={0} T2={1} T3={2}", len1, len2, len3);

                ENH_FLAGS1 ef1 = (ENH_FLAGS1)data[9];
                DebugWriter.WriteLine("ENH_FLAGS1: 0x{0:x2} {1}", (byte)ef1, ef1);

                EFLAGS2 ef2 = (EFLAGS2)data[10];
                DebugWriter.WriteLine("EFLAGS2: 0x{0:x2} {1}", (byte)ef2, ef2);

                if(cardFormat == 0xC0)
                    args.IsManualInput = true;

                // Variable fields start right after the 11-byte header.
                int pos = 11;

                // Collect plaintext or card data until the indexer runs out

                string if1 = null;
                string if2 = null;
                string if3 = null;

                int startpos = pos;

                if1 = ReadString(data, ref pos, len1);
                if(if1 != null)
                    DebugWriter.WriteLine("[@{0:x4}] Track 1 plain/mask: {1}", startpos, if1);

                startpos = pos;

                if2 = ReadString(data, ref pos, len2);
                if(if2 != null)
                    DebugWriter.WriteLine("[@{0:x4}] Track 2 plain/mask: {1}", startpos, if2);

                startpos = pos;
                if3 = ReadString(data, ref pos, len3);

                if(if3 != null)
                    DebugWriter.WriteLine("[@{0:x4}] Track 3 plain/mask: {1}", startpos, if3);

                if(if1 != null)
                {
                    if((ef2 & EFLAGS2.Track1) != 0)
                    {
                        // Unlike the 0x88 parser, a plaintext length is recorded only for masked
                        // tracks.
                        args.Track1PlaintextLength = len1;
                        args.Track1Masked = if1;
                    }
                    else args.Track1 = if1;
                }
                if(if2 != null)
                {
                    if((ef2 & EFLAGS2.Track2) != 0)
                    {
                        args.Track2PlaintextLength = len2;
                        args.Track2Masked = if2;
                    }
                    else args.Track2 = if2;
                }

                if(if3 != null)
                {
                    if((ef2 & EFLAGS2.Track3) != 0)
                    {
                        args.Track3PlaintextLength = len3;
                        args.Track3Masked = if3;
                    }
                    else if(cardFormat == 0xC0)
                    {
                        // For manual entry, track 3 text holds '='-separated parts whose first
                        // character selects the field: '0' is the zip and '1' is the street. Empty
                        // parts are skipped, and parts with any other lead character are ignored.
                        var parts = if3.Split('=');
                        foreach(var part in parts)
                        {
                            if(part.Length == 0)
                            {
                                continue;
                            }

                            // This is currently undocumented, but in all of our test cards this appears to be the pattern
                            switch(part[0])
                            {
                                case '0': args.AvsZip = part.Substring(1); break;
                                case '1': args.AvsStreet = part.Substring(1); break;
                            }
                        }
                    }
                    else args.Track3 = if3;
                }

                // Remaining records depend on whether the data is encrypted
                if((ef2 & EFLAGS2.KSN) != 0)
                {
                    // Encrypted
                    args.Encrypted = true;

                    // Determine blocksize and thus padding (below)
                    args.EncryptionMode = (ef1 & ENH_FLAGS1.AESMode) != 0 ? EncryptionMode.AES : EncryptionMode.TripleDES;
                    int blocksize;
                    switch(args.EncryptionMode)
                    {
                        case EncryptionMode.TripleDES: blocksize = 8; break;
                        case EncryptionMode.AES: blocksize = 16; break;
                        default: throw new NotSupportedException("Not supported: Encryption mode " + args.EncryptionMode);
                    }

                    DebugWriter.WriteLine("Encryption mode: {0}", args.EncryptionMode);

                    // Each flagged track is padded on its own. This format has no combined mode.
                    if((ef2 & EFLAGS2.Track1) != 0)
                    {
                        int track1padded = GetPaddedSize(len1, blocksize);
                        args.Track1Encrypted = ReadBytes(data, ref pos, track1padded);
                    }
                    if((ef2 & EFLAGS2.Track2) != 0)
                    {
                        int track2padded = GetPaddedSize(len2, blocksize);
                        args.Track2Encrypted = ReadBytes(data, ref pos, track2padded);
                    }
                    if((ef2 & EFLAGS2.Track3) != 0)
                    {
                        int track3padded = GetPaddedSize(len3, blocksize);
                        args.Track3Encrypted = ReadBytes(data, ref pos, track3padded);
                    }
                    if((ef2 & EFLAGS2.SessionId) != 0)
                        pos += GetPaddedSize(8, blocksize);

                    // The 20-byte hashes (if supplied) follow as-is
                    if((ef2 & EFLAGS2.Track1Hash) != 0)
                    {
                        DebugWriter.WriteLine("Skipping track 1 hash");
                        pos += 20;
                    }
                    if((ef2 & EFLAGS2.Track2Hash) != 0)
                    {
                        DebugWriter.WriteLine("Skipping track 2 hash");
                        pos += 20;
                    }
                    if((ef2 & EFLAGS2.Track3Hash) != 0)
                    {
                        DebugWriter.WriteLine("Skipping track 3 hash");
                        pos += 20;
                    }
                    if((ef1 & ENH_FLAGS1.Sernum) != 0)
                    {
                        DebugWriter.WriteLine("Skipping serial number");
                        // The serial number is 10 bytes. It must be skipped before the KSN because
                        // the KSN always comes last.
                        pos += 10;
                    }
                    // This check always passes, because the enclosing block already requires the
                    // KSN bit.
                    if((ef2 & EFLAGS2.KSN) != 0)
                    {
                        startpos = pos;
                        args.Ksn = ReadBytes(data, ref pos, 10);
                        DebugWriter.WriteLine("[@{0:x4}] Read KSN: {1}", startpos, args.Ksn);
                    }
                }
            }
            catch(Exception ex)
            {
                DebugWriter.WriteLine("Unhandled exception parsing SRED data: {0}", ex.ToString());
                // Suppress unexpected exceptions; we can detect parsing failures by checking whether the data was stored
            }

            return args;
        }

        #endregion

    }
}
