/*
 * Collects chip tag data from one or more RBA chip messages and turns it into ChipDataElement
 * objects. ParseTagDataMessage checks each packet's sequence digit and packet type and buffers
 * multi-packet data in accum. When the last packet arrives it hands the joined text to ParseTags,
 * which splits it on FS and parses each field through ParseChipDataElement. While parsing, the
 * entry mode, confirmation and error response tags set the contactless, error and error-code state
 * that GetMissingTags and the properties report. Once an encrypted track tag is seen, track 2 and
 * PAN tags are renumbered into the 0x2000 range for the rest of the parser's life.
 */
namespace RbaLib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using MsrLib;
    using MsrLib.Logging;
    using RbaLib.Upp.Emv;

    internal sealed class RbaChipDataParser
    {
        public const int ChipTag_Rba_EncryptedTrack2 = 0xFF1F;
        public const int ChipTag_Rba_EncryptedTrack3 = 0xFF21;
        public const int ChipTag_Rba_OnlinePin = 0x99;
        public const int ChipTag_Rba_IssuerScriptResults = 0x9F5B;
        public const int ChipTag_Vega_TACDefault = 0xDF03;
        public const int ChipTag_Vega_TACDenial = 0xDF04;
        public const int ChipTag_Vega_TACOnline = 0xDF05;

        public const int ChipTag_Rba_InteracAccountType = 0x1000;
        public const int ChipTag_Rba_PinEntryRequired = 0x1001;
        public const int ChipTag_Rba_SignatureRequired = 0x1002;
        public const int ChipTag_Rba_ConfirmationResponseCode = 0x1003;
        public const int ChipTag_Rba_HostResponseAvailable = 0x1004;
        public const int ChipTag_Rba_TransactionType = 0x1005;
        public const int ChipTag_Rba_SelectedTransactionLanguage = 0x100E;
        public const int ChipTag_Rba_PinEntrySuccess = 0x100F;
        public const int ChipTag_Rba_ErrorResponseCode = 0x1010;
        public const int ChipTag_Rba_SpecialCaseAuth = 0x1011;
        // "Track 2" tags which can appear outside of D1/D2 messages.
        // try to help uniformity by mapping them to Ux-like "Masked Track" tags
        // masked track2
        public const int ChipTag_Rba_MaskedTrack2 = 0x2057;
        // masked pan
        public const int ChipTag_Rba_MaskedPan = 0x205A;
        // Entry mode, to determine if D9001 contactless flag should be faked
        public const int ChipTag_Rba_EntryMode = 0x9001;
        public const byte Rba_EntryMode_Contact = 0x43;
        public const byte Rba_EntryMode_Contactless = 0x44;

        // ConfirmationResponseCode tag
        private const byte Rba_ConfirmationResponseCode_Approved = 0x41;
        private const byte Rba_ConfirmationResponseCode_Declined = 0x44;
        private const byte Rba_ConfirmationResponseCode_Completed = 0x43;
        private const byte Rba_ConfirmationResponseCode_Error = 0x45;

        private static readonly int[] EmptyArray = new int[0];
        private static readonly Regex emv_tag_re =
            new Regex("^(.)([0-9A-Fa-f]+):([0-9A-Fa-f]+):(.)(.*)$");

        /// <summary>
        /// Moves tags 0x57 and 0x5A into the 0x2000 range, so 0x5A becomes 0x205A
        /// (ChipTag_Rba_MaskedPan), and returns every other tag unchanged.
        /// </summary>
        private static int GetE2EETag(int tagId)
        {
            if (tagId == 0x57 || tagId == 0x5A)
                return (0x2000 | tagId);
            return tagId;
        }

        public RbaChipDataParser(IMsrLogger logger)
        {
            this.logger = logger;
        }

        public List<ChipDataElement> GetChipDataElements()
        {
            return cdeList;
        }

        private IMsrLogger logger;
        private StringBuilder accum;
        private List<ChipDataElement> cdeList;
        private Dictionary<int, ChipDataElement> cdeMap;
        private int nextseq = 0;
        private bool e2ee_mode;
        private bool _contactlessEmv;
        private bool _contactlessEmvSet;
        private bool _emvError;
        private string _encryptionStatus;
        private string _errorResponseCode;

        /// <summary>
        /// The private setter also records that an entry mode was seen, which FixMissingD9001
        /// checks before it guesses a value.
        /// </summary>
        public bool IsContactlessEmv
        {
            get { return _contactlessEmv; }
            private set { _contactlessEmv = value; _contactlessEmvSet = true; }
        }

        public string ErrorResponseCode
        {
            get {
                return _errorResponseCode;
            }
        }

        /// <summary>
        /// Does nothing if ParseTags already set IsContactlessEmv from the entry mode tag.
        /// Otherwise it assumes contactless exactly when no card is inserted, so cardInserted=false
        /// gives IsContactlessEmv=true. Call it after the tag data has been parsed.
        /// </summary>
        public void FixMissingD9001(IMsrLogger logger, bool cardInserted)
        {
            if (_contactlessEmvSet)
                return;
            bool val = (IsContactlessEmv = !cardInserted);
            logger.LogMessage(MsrLogLevel.Verbose, "EMV message is missing D9001, assuming contactless = {0}", val.ToString());
        }

        public bool IsEmvError
        {
            get { return _emvError; }
        }

        public string EncryptionStatus
        {
            get { return _encryptionStatus; }
            set { _encryptionStatus = value; }
        }


        public ChipData GetChipData()
        {
            return cdeList == null ? null : new ChipData(cdeList);
        }

        /// <summary>
        /// Reports nothing missing for contactless or error transactions and every desired tag when
        /// nothing has been parsed. Otherwise it returns the desired tags absent from cdeMap, in
        /// the caller's order. Example: desired {0x9F26, 0x95} with only 0x95 parsed yields
        /// {0x9F26}. In E2EE mode the map holds the renumbered ids.
        /// </summary>
        public int[] GetMissingTags(params int[] desiredTags)
        {
            if (IsContactlessEmv)
                return EmptyArray;
            if (IsEmvError)
                return EmptyArray;
            if (cdeMap == null || cdeMap.Count == 0)
                return desiredTags;
            List<int> missingTags = null;
            foreach (int tagid in desiredTags)
                if (!cdeMap.ContainsKey(tagid))
                {
                    if (missingTags == null)
                        missingTags = new List<int>();
                    missingTags.Add(tagid);
                }
            return missingTags==null ? EmptyArray : missingTags.ToArray();
        }
        /// <summary>
        /// Turns E2EE mode on and renumbers elements already parsed from this message, replacing
        /// them in both cdeList and cdeMap so the two stay in step. Elements parsed later are
        /// renumbered in ParseChipDataElement instead. ParseTags must have created the list and map
        /// first.
        /// </summary>
        private void SetE2EEMode()
        {
            e2ee_mode = true;
            for (int i = 0; i < cdeList.Count; i++)
            {
                ChipDataElement cde = cdeList[i];
                int mangledTagId = GetE2EETag(cde.TagId);
                if (mangledTagId != cde.TagId)
                {
                    cdeList[i] = cde.CloneWithNewTagId(mangledTagId);
                    cdeMap.Remove(cde.TagId);
                    cdeMap[mangledTagId] = cdeList[i];
                }
            }
        }

        /// <summary>
        /// Parses one field made of one ignored character, a hex tag, a colon, a hex length, a
        /// colon, a format code and the value. 'a' builds a text element, 'h' a BCD element, and
        /// any other code throws. Every failure is rethrown with the raw field text in the message
        /// and the original exception as the inner one.
        /// </summary>
        private ChipDataElement ParseChipDataElement(string s)
        {
            try
            {
                Match m = emv_tag_re.Match(s);
                if (!m.Success)
                    throw new Exception("Regex match failure");
                char t = m.Groups[1].Value[0];
                int tagId = Int32.Parse(m.Groups[2].Value, System.Globalization.NumberStyles.HexNumber);
                // Seeing either encrypted track tag switches the whole parser into E2EE mode,
                // which stays on across later messages.
                if (tagId == ChipTag_Rba_EncryptedTrack2 || tagId == ChipTag_Rba_EncryptedTrack3)
                    SetE2EEMode();
                else if (e2ee_mode)
                {
                    tagId = GetE2EETag(tagId);
                    if (tagId <= 0)
                        return null;
                }
                int length = Int32.Parse(m.Groups[3].Value, System.Globalization.NumberStyles.HexNumber);
                char enc = m.Groups[4].Value[0];
                string value = m.Groups[5].Value;
                switch (enc)
                {
                    case 'a':
                        return ChipDataElement.CreateText(tagId, value);
                    case 'h':
                        return ChipDataElement.CreateBcd(tagId, value);
                    default:
                        throw new Exception("Unknown format code: " + enc);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing chip tag data '" + s + "': " + ex.Message, ex);
            }
        }

        private static int FindNextField(string s, int offset)
        {
            int pos = s.IndexOf(RbaMsrDevice.FS_chr, offset);
            return pos >= 0 ? pos + 1 : -1;
        }

        /// <summary>
        /// Rebuilds cdeList and cdeMap from scratch, so only the most recent complete message is
        /// kept. Empty fields, such as the one before a leading FS, are skipped. A repeated tag id
        /// is added to the list twice, but the map keeps the later element.
        /// </summary>
        private void ParseTags(string tagData)
        {
            string[] tags = tagData.Split(RbaMsrDevice.FS_array);
            cdeList = new List<ChipDataElement>(tags.Length);
            cdeMap = new Dictionary<int, ChipDataElement>();
            for (int i = 0; i < tags.Length; i++)
            {
                if (tags[i].Length == 0)
                    continue;
                ChipDataElement cde = ParseChipDataElement(tags[i]);
                if (cde != null)
                {
                    switch (cde.TagId)
                    {
                        // Only the first byte of the value is compared with
                        // Rba_ConfirmationResponseCode_Error. Other codes leave _emvError as it
                        // was, so this never clears it.
                        case ChipTag_Rba_ConfirmationResponseCode:
                            if (cde.Value[0] == Rba_ConfirmationResponseCode_Error)
                                _emvError = true;
                            break;
                        case ChipTag_Rba_ErrorResponseCode:
                            _errorResponseCode = cde.StringValue;
                            break;
                        // Setting the property also marks the entry mode as known, so
                        // FixMissingD9001 will not override it.
                        case ChipTag_Rba_EntryMode:
                            IsContactlessEmv = cde.Value[0] == Rba_EntryMode_Contactless;
                            break;
                    }
                    cdeMap[cde.TagId] = cde;
                    cdeList.Add(cde);
                }
            }
        }

        public EmvTagData GetEmvTagData()
        {
            return new EmvTagData(cdeList);
        }

        /// <summary>
        /// Character 7 is a single sequence digit and character 8 the packet type: '0' single, '1'
        /// first, '2' middle, '3' last. The tag data starts after the first FS. Returns true only
        /// when a complete set has been parsed into cdeList. Example: packets seq 0 type '1', seq 1
        /// type '2', seq 2 type '3' are accepted in that order, and the third returns true.
        /// </summary>
        public bool ParseTagDataMessage(string message)
        {
            char c1 = message[7];
            char c2 = message[8];
            int seq = c1 - '0';
            bool first, last;
            switch (c2)
            {
                case '0':
                    first = true;
                    last = true;
                    break;
                case '1':
                    first = true;
                    last = false;
                    break;
                case '2':
                    first = false;
                    last = false;
                    break;
                case '3':
                    first = false;
                    last = true;
                    break;
                default:
                    throw new Exception("Unknown packet type code: " + c2);
            }
            if (logger != null && logger.WillLog(MsrLogLevel.Debug2))
                logger.LogMessage(MsrLogLevel.Debug2, "Got chip message: First={0}, Last={1}, Seq={2} (ExpectedSeq={3})", first, last, seq, nextseq);
            int offset = FindNextField(message, 0);
            if (offset < 0)
                throw new Exception("FS not found in chip data message");
            if (first)
            {
                if (last)
                {
                    ParseTags(message.Substring(offset));
                    return true;
                }
                // The first packet's own sequence digit is not checked; it only sets the digit
                // expected from the next packet.
                accum = new StringBuilder(message, offset, message.Length - offset, message.Length);
            }
            else
            {
                // Middle and last packets must carry exactly the expected digit, or an exception
                // is thrown and accum is left as it was.
                if (seq != nextseq)
                    throw new Exception(string.Format("Chip data message sequence error (expecting {0}, got {1})", nextseq, seq));
                accum.Append(message, offset, message.Length - offset);
                if (last)
                {
                    ParseTags(accum.ToString());
                    return true;
                }
            }
            nextseq = seq + 1;
            // The sequence digit wraps from 9 back to 0, so the packet after seq 9 must carry 0.
            if (nextseq == 10)
                nextseq = 0;
            return false;
        }
    }
}
