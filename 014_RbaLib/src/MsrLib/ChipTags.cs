/*
 * Keeps a static registry that maps chip data element tag ids to a display name and an optional
 * formatter that turns an element's raw bytes into text. The static constructor first builds the
 * sorted id list that ShouldSendToFreeway searches, then registers names and formatters from the
 * tag constants below. Callers then look tags up with GetTagInfo or GetTagName, and may add or
 * override entries through the public RegisterKnownTag. The nested formatter classes all implement
 * IChipDataElementFormatter: fixed- and variable-length packed decimal, hex, ASCII text, track 2
 * style nybble text, and a fixed masking text. Every registry read and write takes a lock on the
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MsrLib
{
    /// <summary>
    /// Reading a const member does not run the static constructor, but any other member access
    /// does, so the registry and the sorted id list are filled before the first lookup.
    /// </summary>
    public static class ChipTags
    {
        /// <summary>
        /// Registration with no formatter, used only by the static constructor; like the
        /// three-argument overload, it overwrites any existing entry for the id.
        /// </summary>
        private static void RegisterKnownTag(int tagId, string tagName)
        {
            RegisterKnownTag(tagId, tagName, null);
        }

        /// <summary>
        /// Unconditional store: a second call with the same id replaces the first, so the last
        /// registration for an id wins.
        /// </summary>
        private static void RegisterKnownTag(int tagId, string tagName,
            IChipDataElementFormatter formatter)
        {
            // Every access to _tagNames locks the dictionary itself, so a registration on one
            // thread cannot interleave with a lookup or another registration on a different
            // thread.
            lock (_tagNames)
            {
                _tagNames[tagId] = new ChipTagInfo(tagId, tagName, formatter);
            }
        }

        /// <summary>
        /// Public way to add or override entries after startup. The result reports whether the id
        /// was already present, not whether anything was written. For example, registering 0x9F02
        /// again with replace false keeps the built-in entry that uses Formats.n12 and returns
        /// true. With replace true it swaps in the new name and formatter and still returns true. A
        /// new id is always stored and returns false.
        /// </summary>
        public static bool RegisterKnownTag(int tagId, string tagName,
            IChipDataElementFormatter formatter, bool replace)
        {
            lock (_tagNames)
            {
                ChipTagInfo existingTag;
                var hadExisting = _tagNames.TryGetValue(tagId, out existingTag);
                // Store when the id is new, or when the caller asked to overwrite an existing
                // entry.
                if (!hadExisting || replace)
                {
                    _tagNames[tagId] = new ChipTagInfo(tagId, tagName,
                        formatter);
                }
                return hadExisting;
            }
        }

        /// <summary>
        /// Hands back the registry's value collection, one ChipTagInfo per registered id, in the
        /// dictionary's own order. This includes entries added later through the public
        /// RegisterKnownTag.
        /// </summary>
        internal static IEnumerable<ChipTagInfo> GetAllKnownTags()
        {
            lock (_tagNames)
            {
                return _tagNames.Values;
            }
        }

        /// <summary>
        /// Looks up the entry for tagId. When none exists, synth decides between a null result and
        /// a placeholder that carries the id with a null name and a null formatter. The placeholder
        /// is not stored, so each such call builds a new one, and GetTagName still returns null for
        /// that id.
        /// </summary>
        public static ChipTagInfo GetTagInfo(int tagId, bool synth)
        {
            lock (_tagNames)
            {
                ChipTagInfo ci;
                if (_tagNames.TryGetValue(tagId, out ci))
                {
                    return ci;
                }
                else if (synth)
                {
                    ci = new ChipTagInfo(tagId, null, null);
                }
                // Reached with a synthesized placeholder, or, when synth is false, with the
                // default value TryGetValue assigned on a miss.
                return ci;
            }
        }

        /// <summary>
        /// Name-only lookup that never synthesizes. An unregistered id, such as 0x9F66, which has a
        /// constant but no registration, gives null rather than an empty string.
        /// </summary>
        public static string GetTagName(int tagId)
        {
            var tagInfo = GetTagInfo(tagId, false);
            if (tagInfo != null)
            {
                return tagInfo.TagName;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Shared formatter objects for registry entries. Each n-prefixed property with a number is
        /// a BcdFormatter expecting exactly that many digits, so n3 reads two bytes and n12 reads
        /// six. b renders hex, and nvar takes packed digits of any length. an2, ans and ans_trim
        /// decode ASCII, and ans_trim also trims surrounding white space. an2 and ans are built the
        /// same way but are separate objects.
        /// </summary>
        public static class Formats
        {
            private static readonly IChipDataElementFormatter _n2 = new BcdFormatter(2);
            public static IChipDataElementFormatter n2 { get { return _n2; } }

            /// <summary>
            /// Three is an odd digit count, so this formatter expects a zero padding nybble ahead
            /// of the three digits, packed into two bytes.
            /// </summary>
            private static readonly IChipDataElementFormatter _n3 = new BcdFormatter(3);
            public static IChipDataElementFormatter n3 { get { return _n3; } }

            private static readonly IChipDataElementFormatter _n6 = new BcdFormatter(6);
            public static IChipDataElementFormatter n6 { get { return _n6; } }

            private static readonly IChipDataElementFormatter _b = new BinFormatter();
            public static IChipDataElementFormatter b { get { return _b; } }

            private static readonly IChipDataElementFormatter _n12 = new BcdFormatter(12);
            public static IChipDataElementFormatter n12 { get { return _n12; } }

            private static readonly IChipDataElementFormatter _nvar = new BcdVarFormatter();
            public static IChipDataElementFormatter nvar { get { return _nvar; } }

            private static readonly IChipDataElementFormatter _an2 = new TextFormatter(Encoding.ASCII);
            public static IChipDataElementFormatter an2 { get { return _an2; } }

            private static readonly IChipDataElementFormatter _ans =
                new TextFormatter(Encoding.ASCII);
            public static IChipDataElementFormatter ans { get { return _ans; } }

            private static readonly IChipDataElementFormatter _ans_trim =
                new TextFormatter(Encoding.ASCII, true);
            public static IChipDataElementFormatter ans_trim { get { return _ans_trim; } }

            /// <summary>
            /// Turns packed decimal digits into ASCII digit bytes rather than a string, stopping at
            /// the first 0xF low nybble. The output size is two per input byte, less one when the
            /// last byte's low nybble is 0xF. Example: value 12 34 5F gives len 5 and the bytes
            /// 0x31 0x32 0x33 0x34 0x35, which are the characters 12345. A null element gives null.
            /// </summary>
            public static byte[] Decode_cn(ChipDataElement el)
            {
                if (el == null)
                {
                    return null;
                }

                var buf = el.Value;
                var len = buf.Length * 2;
                if ((buf[buf.Length - 1] & 0x0F) == 0x0F)
                {
                    --len;
                }

                var vstr = new byte[len];
                var i = 0;
                foreach (var x in el.Value)
                {
                    // OR with 0x30 maps a nybble of 0 to 9 onto the ASCII codes for '0' to '9'.
                    var nyb = (byte)((x >> 4) & 0x0F);
                    vstr[i++] = (byte)(0x30 | nyb);

                    nyb = (byte)(x & 0x0F);
                    // A 0xF low nybble ends decoding; break leaves the loop, so no later byte is
                    // read.
                    if (nyb == 0x0F)
                    {
                        break;
                    }
                    else
                    {
                        vstr[i++] = (byte)(0x30 | nyb);
                    }
                }
                return vstr;
            }
        }

        /// <summary>
        /// Renders the element bytes as text in the given encoding, one byte at a time, and shows
        /// control bytes below 0x20 as '?'. With trim set, the result loses leading and trailing
        /// white space. The registry uses the trimming variant for the two cardholder name tags.
        /// </summary>
        public sealed class TextFormatter : IChipDataElementFormatter
        {
            /// <summary>
            /// Keeps white space; same as passing trim false.
            /// </summary>
            public TextFormatter(Encoding encoding)
                : this(encoding, false)
            {
            }

            public TextFormatter(Encoding encoding, bool trim)
            {
                // The encoding is required because every non-control byte goes through it.
                if (encoding == null)
                {
                    throw new ArgumentNullException("encoding");
                }
                _encoding = encoding;
                _trim = trim;
            }

            public string GetStringValue(ChipDataElement element)
            {
                if (element == null)
                {
                    throw new ArgumentNullException("element");
                }
                var value = element.Value;
                // A null Value renders as an empty string; only a null element is rejected.
                if (value == null)
                {
                    return String.Empty;
                }
                var result = new StringBuilder();
                for (var i = 0; i < value.Length; ++i)
                {
                    // Bytes 0x00 to 0x1F become '?', so control characters never reach the output.
                    // Example: bytes 41 42 00 43 give "AB?C".
                    if (value[i] < 0x20)
                    {
                        result.Append('?');
                    }
                    else
                    {
                        // Each byte is decoded on its own, so one input byte yields only the
                        // characters the encoding gives for that byte; Formats always passes
                        // ASCII.
                        result.Append(_encoding.GetChars(value, i, 1));
                    }
                }
                if (!_trim)
                {
                    return result.ToString();
                }
                // String.Trim removes only white space, so '?' replacements for control bytes stay
                // even at the ends.
                return result.ToString().Trim();
            }

            public ChipDataElementFormatClass FormatClass
            {
                get { return ChipDataElementFormatClass.Text; }
            }

            private readonly Encoding _encoding;
            private readonly bool _trim;
        }

        /// <summary>
        /// Formatter that ignores its input and always returns the same fixed text. As a result,
        /// GetStringValue for the tags registered with it, the account number (0x5A) and track 2
        /// equivalent data (0x57), never shows their bytes. It does not look at element at all,
        /// null included.
        /// </summary>
        internal sealed class ItsASecretToEverybody : IChipDataElementFormatter
        {
            public ItsASecretToEverybody() { }

            /// <summary>
            /// Shared instance the static constructor registers; the class holds no state, so one
            /// object serves every tag.
            /// </summary>
            public static readonly ItsASecretToEverybody Instance = new ItsASecretToEverybody();

            public ChipDataElementFormatClass FormatClass
            {
                // Reports Unknown, as the output does not depend on the element.
                get { return ChipDataElementFormatClass.Unknown; }
            }
            public string GetStringValue(ChipDataElement element)
            {
                return "IT'S A SECRET TO EVERYBODY.";
            }
        }

        /// <summary>
        /// Fixed-length packed decimal. _len is the digit count, stored two digits per byte with
        /// the high nybble first, and an odd count expects one extra leading nybble that must be
        /// zero. A wrong byte count or a nonzero padding nybble throws InvalidOperationException,
        /// while any digit nybble above 9 throws a plain Exception.
        /// </summary>
        public sealed class BcdFormatter : IChipDataElementFormatter
        {
            private readonly int _len;

            public BcdFormatter(int len)
            {
                _len = len;
            }

            private static void ThrowNonDecimalDigit()
            {
                throw new Exception("Non-decimal digit in BCD string");
            }

            private static char GetFirstDigit(byte b)
            {
                return (char)(0x30 | ((b >> 4) & 0x0F));
            }

            private static char GetSecondDigit(byte b)
            {
                return (char)(0x30 | (b & 0x0F));
            }

            public string GetStringValue(ChipDataElement element)
            {
                if (element == null)
                {
                    throw new ArgumentNullException("element");
                }
                var value = element.Value;
                // Bytes needed for _len digits, rounded up: 3 digits need 2 bytes, 6 need 3, and
                // 12 need 6. The value must match exactly; no leading zeros are added or stripped.
                int dataLgth = (_len + 1) / 2;
                if (dataLgth != value.Length)
                {
                    throw new InvalidOperationException("Expected value to be " +
                            dataLgth + " bytes, got " + value.Length + " bytes!");
                }
                var sb = new StringBuilder(_len);
                var i = 0;
                // Odd digit count: the first byte holds the zero padding nybble and one digit.
                // Example for n3: bytes 08 40 give '8' here and "40" in the loop, so "840"
                // results. Bytes 18 40 fail the check below because 0x18 exceeds 0x0F.
                if ((_len & 1) != 0)
                {
                    byte b = value[0];
                    if (b > 0x0F)
                    {
                        throw new InvalidOperationException(
                            "Length value is odd, but upper nybble of first byte is nonzero");
                    }
                    char c = GetSecondDigit(b);
                    // GetSecondDigit maps nybbles A to F onto ':' through '?', all above '9', so
                    // this one comparison rejects every non-decimal nybble.
                    if (c > '9') 
                    {
                        ThrowNonDecimalDigit();
                        return null;
                    }
                    sb.Append(c);
                    // The first byte is used up, so the main loop starts at the second.
                    ++i;
                }
                // Each remaining byte gives two digits, high nybble first. Example for n6: bytes
                // 24 12 31 give "241231".
                while (i < value.Length)
                {
                    byte b = value[i];
                    char c = GetFirstDigit(b);
                    if (c > '9')
                    {
                        ThrowNonDecimalDigit();
                        return null;
                    }
                    sb.Append(c);
                    c = GetSecondDigit(b);
                    if (c > '9')
                    {
                        ThrowNonDecimalDigit();
                        return null;
                    }
                    sb.Append(c);
                    i++;
                }
                return sb.ToString();
            }

            public ChipDataElementFormatClass FormatClass
            {
                get { return ChipDataElementFormatClass.Bcd; }
            }
        }

        /// <summary>
        /// Packed decimal of any length. The digit count comes from the byte count, and a final 0xF
        /// low nybble marks an odd count and is dropped. A 0xF anywhere else, or any other nybble
        /// above 9, throws a plain Exception.
        /// </summary>
        public sealed class BcdVarFormatter : IChipDataElementFormatter
        {
            public BcdVarFormatter() { }

            private static void ThrowNonDecimalDigit()
            {
                throw new Exception("Non-decimal digit in BCD string");
            }

            private static char GetFirstDigit(byte b)
            {
                return (char)(0x30 | ((b >> 4) & 0x0F));
            }

            private static char GetSecondDigit(byte b)
            {
                return (char)(0x30 | (b & 0x0F));
            }

            public string GetStringValue(ChipDataElement element)
            {
                if (element == null)
                {
                    throw new ArgumentNullException("element");
                }
                var value = element.Value;
                // Two digits per byte to start with; for example, three bytes give 6.
                var len = value.Length * 2;
                if ((value[value.Length - 1] & 0x0F) == 0x0F)
                {
                    // Odd number of digits: the trailing nybble is filler.
                    --len;
                }
                var sb = new StringBuilder(len);
                for (int i = 0; i < value.Length; ++i)
                {
                    byte b = value[i];
                    char c = GetFirstDigit(b);
                    if (c > '9')
                    {
                        ThrowNonDecimalDigit();
                        return null;
                    }
                    sb.Append(c);
                    c = GetSecondDigit(b);
                    // A 0xF nybble maps to 0x3F, the '?' character. The filler is accepted only
                    // when the first digit of the final byte has just brought the length to len.
                    // Example 12 3F: len is 3, and after '1', '2', '3' the length is 3 while the
                    // low nybble shows as '?', so the loop stops with "123". With 1F 23, len is 4
                    // and the '?' turns up at length 1, so it falls through to the check below and
                    // throws.
                    if ((c == '?') && (sb.Length == len))
                    {
                        // Quit at the end, if the last digit is a question mark.
                        break;
                    }
                    if (c > '9')
                    {
                        ThrowNonDecimalDigit();
                        return null;
                    }
                    sb.Append(c);
                }
                return sb.ToString();
            }

            public ChipDataElementFormatClass FormatClass
            {
                get { return ChipDataElementFormatClass.Bcd; }
            }
        }

        /// <summary>
        /// Renders the raw bytes as hexadecimal text through HexUtil, with no length or content
        /// checks. The registry uses it for binary amounts, cryptograms, counters, identifiers and
        /// bit fields.
        /// </summary>
        public sealed class BinFormatter : IChipDataElementFormatter
        {
            public BinFormatter() { }

            public string GetStringValue(ChipDataElement element)
            {
                if (element == null)
                {
                    throw new ArgumentNullException("element");
                }
                return HexUtil.HexFromBytes(element.Value);
            }

            public ChipDataElementFormatClass FormatClass
            {
                get { return ChipDataElementFormatClass.Binary; }
            }
        }

        /// <summary>
        /// Turns every nybble into one character by OR-ing it with 0x30. Digits stay digits, while
        /// 0xB becomes ';', 0xD becomes '=' and 0xF becomes '?'. A trailing '?' is then dropped
        /// unless the text begins with ';'. Example: bytes 12 D3 4F give "12=34?" and then "12=34";
        /// bytes B1 2F keep ";12?" because the text starts with ';'.
        /// </summary>
        public sealed class Track2EquivalentFormatter : IChipDataElementFormatter
        {
            public Track2EquivalentFormatter() { }

            /// <summary>
            /// Shared instance; the class has no fields.
            /// </summary>
            public static readonly IChipDataElementFormatter Instance = new Track2EquivalentFormatter();

            private static string FormatTrack2Equivalent(ChipDataElement el)
            {
                var sb = new StringBuilder();
                foreach (var x in el.Value)
                {
                    sb.Append((char)(0x30 | ((x >> 4) & 0x0F)));
                    sb.Append((char)(0x30 | (x & 0x0F)));
                }
                // The length test keeps sb[0] from being read when the value is empty; at most one
                // trailing '?' is removed.
                if ((sb.Length > 0) && (sb[0] != ';') && (sb[sb.Length - 1] == '?'))
                {
                    --sb.Length;
                }
                return sb.ToString();
            }

            public string GetStringValue(ChipDataElement element)
            {
                if (element == null)
                {
                    throw new ArgumentNullException("element");
                }
                return FormatTrack2Equivalent(element);
            }

            public ChipDataElementFormatClass FormatClass
            {
                get { return ChipDataElementFormatClass.Track2; }
            }
        }

        /// <summary>
        /// Tag ids hold the tag's bytes as one big-endian number: one-byte tags such as 0x5A,
        /// two-byte tags such as 0x9F02, and three-byte ones such as MerchantRoutingPerformed. They
        /// are the keys of the registry and of the sorted id list. Const values are copied into
        /// calling code at build time, so changing one here needs its callers rebuilt.
        /// </summary>
        public const int AcquirerIdentifier = 0x9F01;
        public const int AdditionalTerminalCapabilities = 0x9F40;
        public const int AmountAuthorisedBinary = 0x81;
        public const int AmountAuthorisedNumeric = 0x9F02;
        public const int AmountOtherBinary = 0x9F04;
        public const int AmountOtherNumeric = 0x9F03;
        public const int AmountReferenceCurrency = 0x9F3A;
        public const int ApplicationCryptogram = 0x9F26;
        public const int ApplicationCurrencyCode = 0x9F42;
        public const int ApplicationCurrencyExponent = 0x9F44;
        public const int ApplicationDiscretionaryData = 0x9F05;
        public const int ApplicationEffectiveDate = 0x5F25;
        public const int ApplicationExpirationDate = 0x5F24;
        public const int ApplicationFileLocatorAFL = 0x94;
        public const int ApplicationIdentifierAIDcard = 0x4F;
        public const int ApplicationIdentifierAIDterminal = 0x9F06;
        public const int ApplicationInterchangeProfile = 0x82;
        public const int ApplicationLabel = 0x50;
        public const int ApplicationPreferredName = 0x9F12;
        public const int ApplicationPrimaryAccountNumberPAN = 0x5A;
        public const int ApplicationPrimaryAccountNumberPANSequenceNumber = 0x5F34;
        public const int ApplicationPriorityIndicator = 0x87;
        public const int ApplicationReferenceCurrency = 0x9F3B;
        public const int ApplicationReferenceCurrencyExponent = 0x9F43;
        public const int ApplicationTemplate = 0x61;
        public const int ApplicationTransactionCounterATC = 0x9F36;
        public const int ApplicationUsageControl = 0x9F07;
        /// <summary>
        /// Two separate ids with similar names; each has its own registry entry, and only 0x9F09 is
        /// in the id list ShouldSendToFreeway searches.
        /// </summary>
        public const int ApplicationVersionNumber1 = 0x9F08;
        public const int ApplicationVersionNumber2 = 0x9F09;
        public const int AuthorisationCode = 0x89;
        public const int AuthorisationResponseCode = 0x8A;
        public const int BankIdentifierCodeBIC = 0x5F54;
        public const int CardRiskManagementDataObjectList1CDOL1 = 0x8C;
        public const int CardRiskManagementDataObjectList2CDOL2 = 0x8D;
        public const int CardholderName = 0x5F20;
        public const int CardholderNameExtended = 0x9F0B;
        public const int CardholderVerificationMethodCVMList = 0x8E;
        public const int CardholderVerificationMethodCVMResults = 0x9F34;
        public const int CertificationAuthorityPublicKeyIndex1 = 0x8F;
        public const int CertificationAuthorityPublicKeyIndex2 = 0x9F22;
        public const int CommandTemplate = 0x83;
        public const int ContactlessBrandData = 0x9F6E;
        public const int CustomerExclusiveData = 0x9F7C;
        public const int CryptogramInformationData = 0x9F27;
        public const int DataAuthenticationCode = 0x9F45;
        public const int DedicatedFileDFName = 0x84;
        public const int DirectoryDefinitionFileDDFName = 0x9D;
        public const int DirectoryDiscretionaryTemplate = 0x73;
        public const int DynamicDataAuthenticationDataObjectListDDOL = 0x9F49;
        public const int EMVProprietaryTemplate = 0x70;
        public const int FileControlInformationFCIIssuerDiscretionaryData = 0xBF0C;
        public const int FileControlInformationFCIProprietaryTemplate = 0xA5;
        public const int FileControlInformationFCITemplate = 0x6F;
        public const int ICCDynamicNumber = 0x9F4C;
        public const int IntegratedCircuitCardICCPINEnciphermentPublicKeyCertificate = 0x9F2D;
        public const int IntegratedCircuitCardICCPINEnciphermentPublicKeyExponent = 0x9F2E;
        public const int IntegratedCircuitCardICCPINEnciphermentPublicKeyRemainder = 0x9F2F;
        public const int IntegratedCircuitCardICCPublicKeyCertificate = 0x9F46;
        public const int IntegratedCircuitCardICCPublicKeyExponent = 0x9F47;
        public const int IntegratedCircuitCardICCPublicKeyRemainder = 0x9F48;
        public const int InterfaceDeviceIFDSerialNumber = 0x9F1E;
        public const int InternationalBankAccountNumberIBAN = 0x5F53;
        public const int IssuerActionCodeDefault = 0x9F0D;
        public const int IssuerActionCodeDenial = 0x9F0E;
        public const int IssuerActionCodeOnline = 0x9F0F;
        public const int IssuerApplicationData = 0x9F10;
        public const int IssuerAuthenticationData = 0x91;
        public const int IssuerCodeTableIndex = 0x9F11;
        public const int IssuerCountryCode = 0x5F28;
        public const int IssuerCountryCodealpha2format = 0x5F55;
        public const int IssuerCountryCodealpha3format = 0x5F56;
        public const int IssuerIdentificationNumberIIN = 0x42;
        public const int IssuerPublicKeyCertificate = 0x90;
        public const int IssuerPublicKeyExponent = 0x9F32;
        public const int IssuerPublicKeyRemainder = 0x92;
        public const int IssuerScriptCommand = 0x86;
        public const int IssuerScriptIdentifier = 0x9F18;
        public const int IssuerScriptTemplate1 = 0x71;
        public const int IssuerScriptTemplate2 = 0x72;
        public const int IssuerURL = 0x5F50;
        public const int LanguagePreference = 0x5F2D;
        public const int LastOnlineApplicationTransactionCounterATCRegister = 0x9F13;
        public const int LogEntry = 0x9F4D;
        public const int LogFormat = 0x9F4F;
        public const int LowerConsecutiveOfflineLimit = 0x9F14;
        public const int MerchantCategoryCode = 0x9F15;
        public const int MerchantIdentifier = 0x9F16;
        public const int MerchantNameandLocation = 0x9F4E;
        public const int PersonalIdentificationNumberPINTryCounter = 0x9F17;
        public const int PointofServicePOSEntryMode = 0x9F39;
        public const int ProcessingOptionsDataObjectListPDOL = 0x9F38;
        public const int ResponseMessageTemplateFormat1 = 0x80;
        public const int ResponseMessageTemplateFormat2 = 0x77;
        public const int ServiceCode = 0x5F30;
        public const int ShortFileIdentifierSFI = 0x88;
        public const int SignedDynamicApplicationData = 0x9F4B;
        public const int SignedStaticApplicationData = 0x93;
        public const int StaticDataAuthenticationTagList = 0x9F4A;
        public const int TerminalCapabilities = 0x9F33;
        public const int TerminalCountryCode = 0x9F1A;
        public const int TerminalFloorLimit = 0x9F1B;
        public const int TerminalIdentification = 0x9F1C;
        public const int TerminalRiskManagementData = 0x9F1D;
        public const int TerminalType = 0x9F35;
        public const int TerminalVerificationResults = 0x95;
        public const int Track1DiscretionaryData = 0x9F1F;
        public const int Track2DiscretionaryData = 0x9F20;
        public const int Track2EquivalentData = 0x57;
        public const int TransactionCertificateTCHashValue = 0x98;
        public const int TransactionCertificateDataObjectListTDOL = 0x97;
        public const int TransactionCurrencyCode = 0x5F2A;
        public const int TransactionCurrencyExponent = 0x5F36;
        public const int TransactionDate = 0x9A;
        public const int TransactionPersonalIdentificationNumberPINData = 0x99;
        public const int TransactionReferenceCurrencyCode = 0x9F3C;
        public const int TransactionReferenceCurrencyExponent = 0x9F3D;
        public const int TransactionSequenceCounter = 0x9F41;
        public const int TransactionStatusInformation = 0x9B;
        public const int TransactionTime = 0x9F21;
        public const int TransactionType = 0x9C;
        public const int UnpredictableNumber = 0x9F37;
        public const int UpperConsecutiveOfflineLimit = 0x9F23;

        /// <summary>
        /// Registered by the static constructor and present in the sorted id list.
        /// </summary>
        public const int IssuerScriptResults = 0x9F5B;

        /// <summary>
        /// Registered by name, but not in the sorted id list.
        /// </summary>
        public const int ApplicationSelectionFlag = 0xDF62;

        /// <summary>
        /// The first two are registered with names. TerminalTransactionQualifier has no registry
        /// entry, so GetTagName returns null for it, yet it is in the sorted id list.
        /// </summary>
        public const int CardTransactionQualifiers = 0x9F6C;
        public const int ContactlessFormFactorIndicator = 0x9F70;
        public const int TerminalTransactionQualifier = 0x9F66;

        /// <summary>
        /// None of these four is registered by the static constructor. The first three are in the
        /// sorted id list, while AccountType is in neither.
        /// </summary>
        public const int TokenRequestorId = 0x9F19;
        public const int PaymentAccountReference = 0x9F24;
        public const int MerchantRoutingPerformed = 0xDFFF14;
        public const int AccountType = 0x5F57;

        // RAM terminal tags. The default TACs and the reader contactless limits are the tags the RAM
        // driver writes the AID's TAC and reader limit settings under (RamLib.EmvTag DF03-DF09);
        // 9F6B is the contactless track 2 data. The others are terminal-proprietary and no file
        // fixes them: their values are chosen, unique in this class and among the RAM tags.
        public const int DefaultTAC_Default = 0xDF03;
        public const int DefaultTAC_Denial = 0xDF04;
        public const int DefaultTAC_Online = 0xDF05;
        public const int ContactlessCVMLimit = 0xDF07;
        public const int ContactlessFloorLimit = 0xDF08;
        public const int ContactlessTransactionLimit = 0xDF09;
        public const int MagTrack2EquivalentData = 0x9F6B;
        public const int GenerateAcControl = 0xDF20;
        public const int TerminalCapabilities2 = 0xDF21;
        public const int VCPMerchantVerificationResultsCodes = 0xDF22;
        public const int SCAWPosEntryModes = 0xDF23;
        public const int ManualCVMSupportedCVMList = 0xDF24;
        public const int ContactlessMaximumCVMLimit = 0xDF25;
        public const int OriginalTransactionAuthorizationAmount = 0xDF26;
        public const int IssuerTransactionProcessingCode = 0xDF27;
        public const int OnlinePinKeyIndex = 0xDF28;
        public const int AcquirerMerchantID = 0xDF29;
        public const int ReferralCenterTelephoneNumber = 0xDF2A;
        public const int ProcessReason = 0xDF2B;
        public const int ProcessReason2 = 0xDF2C;
        public const int KernelTransactionIdentifier = 0xDF2D;
        public const int PrioritizedMSDKernels = 0xDF2E;
        public const int ContactlessMSDProfileIndication = 0xDF2F;
        /// <summary>
        /// Like the other terminal tags in this group, neither this id nor the next is registered
        /// or in the sorted id list, so GetTagName returns null for them unless a caller registers
        /// them.
        /// </summary>
        public const int CombinedMerchantChoiceRoutingIndicators = 0xDFFF12;
        public const int MerchantChoiceRoutingBinIndexes = 0xDFFF13;


        /// <summary>
        /// The registry, keyed by tag id, which is also the lock object for every access. Static
        /// field initializers run before the static constructor body, so it exists before the first
        /// RegisterKnownTag call.
        /// </summary>
        private static readonly Dictionary<int, ChipTagInfo> _tagNames =
            new Dictionary<int, ChipTagInfo>();

        /// <summary>
        /// Builds the sorted id list first and then registers each built-in name. Registrations
        /// that pass no formatter store a null one in ChipTagInfo.
        /// </summary>
        static ChipTags()
        {
            // FreewayTags is readonly and has no initializer, so this assignment is the only place
            // it gets its value.
            FreewayTags = GetFreewayTags();
            RegisterKnownTag(AcquirerIdentifier, "Acquirer Identifier");
            RegisterKnownTag(AdditionalTerminalCapabilities, "Additional Terminal Capabilities");
            RegisterKnownTag(AmountAuthorisedBinary, "Amount, Authorised (Binary)", Formats.b);
            RegisterKnownTag(AmountAuthorisedNumeric, "Amount, Authorised (Numeric)", Formats.n12);
            RegisterKnownTag(AmountOtherBinary, "Amount, Other (Binary)", Formats.b);
            RegisterKnownTag(AmountOtherNumeric, "Amount, Other (Numeric)", Formats.n12);
            RegisterKnownTag(AmountReferenceCurrency, "Amount, Reference Currency");
            RegisterKnownTag(ApplicationCryptogram, "Application Cryptogram", Formats.b);
            RegisterKnownTag(ApplicationCurrencyCode, "Application Currency Code", Formats.n3);
            RegisterKnownTag(ApplicationCurrencyExponent, "Application Currency Exponent");
            RegisterKnownTag(ApplicationDiscretionaryData, "Application Discretionary Data");
            RegisterKnownTag(ApplicationEffectiveDate, "Application Effective Date");
            RegisterKnownTag(ApplicationExpirationDate, "Application Expiration Date", Formats.n6);
            RegisterKnownTag(ApplicationFileLocatorAFL, "Application File Locator (AFL)");
            RegisterKnownTag(ApplicationIdentifierAIDcard, "Application Identifier (AID) - card", Formats.b);
            RegisterKnownTag(ApplicationIdentifierAIDterminal, "Application Identifier (AID) - terminal", Formats.b);
            RegisterKnownTag(ApplicationInterchangeProfile, "Application Interchange Profile", Formats.b);
            RegisterKnownTag(ApplicationLabel, "Application Label", Formats.ans);
            RegisterKnownTag(ApplicationPreferredName, "Application Preferred Name", Formats.ans);
            // The account number gets the fixed-text formatter, so formatting it through the
            // registry never yields its digits.
            RegisterKnownTag(ApplicationPrimaryAccountNumberPAN, "Application Primary Account Number (PAN)", ItsASecretToEverybody.Instance);
            RegisterKnownTag(ApplicationPrimaryAccountNumberPANSequenceNumber, "Application Primary Account Number (PAN) Sequence Number", Formats.n2);
            RegisterKnownTag(ApplicationPriorityIndicator, "Application Priority Indicator");
            RegisterKnownTag(ApplicationReferenceCurrency, "Application Reference Currency", Formats.n3);
            RegisterKnownTag(ApplicationReferenceCurrencyExponent, "Application Reference Currency Exponent");
            RegisterKnownTag(ApplicationTemplate, "Application Template");
            RegisterKnownTag(ApplicationTransactionCounterATC, "Application Transaction Counter (ATC)", Formats.b);
            RegisterKnownTag(ApplicationUsageControl, "Application Usage Control");
            RegisterKnownTag(ApplicationVersionNumber1, "Application Version Number (1)", Formats.b);
            RegisterKnownTag(ApplicationVersionNumber2, "Application Version Number (2)", Formats.b);
            RegisterKnownTag(AuthorisationCode, "Authorisation Code");
            RegisterKnownTag(AuthorisationResponseCode, "Authorisation Response Code", Formats.an2);
            RegisterKnownTag(BankIdentifierCodeBIC, "Bank Identifier Code (BIC)");
            RegisterKnownTag(CardRiskManagementDataObjectList1CDOL1, "Card Risk Management Data Object List 1 (CDOL1)");
            RegisterKnownTag(CardRiskManagementDataObjectList2CDOL2, "Card Risk Management Data Object List 2 (CDOL2)");
            RegisterKnownTag(CardholderName, "Cardholder Name", Formats.ans_trim);
            RegisterKnownTag(CardholderNameExtended, "Cardholder Name Extended", Formats.ans_trim);
            RegisterKnownTag(CardholderVerificationMethodCVMList, "Cardholder Verification Method (CVM) List");
            RegisterKnownTag(CardholderVerificationMethodCVMResults, "Cardholder Verification Method (CVM) Results", Formats.b);
            RegisterKnownTag(CertificationAuthorityPublicKeyIndex1, "Certification Authority Public Key Index (1)");
            RegisterKnownTag(CertificationAuthorityPublicKeyIndex2, "Certification Authority Public Key Index (2)");
            RegisterKnownTag(ContactlessBrandData, "Contactless Brand Data");
            RegisterKnownTag(CustomerExclusiveData, "Customer Exclusive Data");
            RegisterKnownTag(CommandTemplate, "Command Template");
            // 0x9F53 has no named constant, so it is registered by its literal id.
            RegisterKnownTag(0x9F53, "Consecutive Transaction Limit (International)");
            RegisterKnownTag(CryptogramInformationData, "Cryptogram Information Data", Formats.b);
            RegisterKnownTag(DataAuthenticationCode, "Data Authentication Code");
            RegisterKnownTag(DedicatedFileDFName, "Dedicated File (DF) Name", Formats.b);
            RegisterKnownTag(DirectoryDefinitionFileDDFName, "Directory Definition File (DDF) Name");
            RegisterKnownTag(DirectoryDiscretionaryTemplate, "Directory Discretionary Template");
            RegisterKnownTag(DynamicDataAuthenticationDataObjectListDDOL, "Dynamic Data Authentication Data Object List (DDOL)");
            RegisterKnownTag(EMVProprietaryTemplate, "EMV Proprietary Template");
            RegisterKnownTag(FileControlInformationFCIIssuerDiscretionaryData, "File Control Information (FCI) Issuer Discretionary Data");
            RegisterKnownTag(FileControlInformationFCIProprietaryTemplate, "File Control Information (FCI) Proprietary Template");
            RegisterKnownTag(FileControlInformationFCITemplate, "File Control Information (FCI) Template");
            RegisterKnownTag(ICCDynamicNumber, "ICC Dynamic Number");
            RegisterKnownTag(IntegratedCircuitCardICCPINEnciphermentPublicKeyCertificate, "Integrated Circuit Card (ICC) PIN Encipherment Public Key Certificate");
            RegisterKnownTag(IntegratedCircuitCardICCPINEnciphermentPublicKeyExponent, "Integrated Circuit Card (ICC) PIN Encipherment Public Key Exponent");
            RegisterKnownTag(IntegratedCircuitCardICCPINEnciphermentPublicKeyRemainder, "Integrated Circuit Card (ICC) PIN Encipherment Public Key Remainder");
            RegisterKnownTag(IntegratedCircuitCardICCPublicKeyCertificate, "Integrated Circuit Card (ICC) Public Key Certificate");
            RegisterKnownTag(IntegratedCircuitCardICCPublicKeyExponent, "Integrated Circuit Card (ICC) Public Key Exponent");
            RegisterKnownTag(IntegratedCircuitCardICCPublicKeyRemainder, "Integrated Circuit Card (ICC) Public Key Remainder");
            RegisterKnownTag(InterfaceDeviceIFDSerialNumber, "Interface Device (IFD) Serial Number");
            RegisterKnownTag(InternationalBankAccountNumberIBAN, "International Bank Account Number (IBAN)");
            RegisterKnownTag(IssuerActionCodeDefault, "Issuer Action Code - Default", Formats.b);
            RegisterKnownTag(IssuerActionCodeDenial, "Issuer Action Code - Denial", Formats.b);
            RegisterKnownTag(IssuerActionCodeOnline, "Issuer Action Code - Online", Formats.b);
            RegisterKnownTag(IssuerApplicationData, "Issuer Application Data", Formats.b);
            RegisterKnownTag(IssuerAuthenticationData, "Issuer Authentication Data");
            RegisterKnownTag(IssuerCodeTableIndex, "Issuer Code Table Index");
            RegisterKnownTag(IssuerCountryCode, "Issuer Country Code", Formats.n3);
            RegisterKnownTag(IssuerCountryCodealpha2format, "Issuer Country Code (alpha2 format)");
            RegisterKnownTag(IssuerCountryCodealpha3format, "Issuer Country Code (alpha3 format)");
            RegisterKnownTag(IssuerIdentificationNumberIIN, "Issuer Identification Number (IIN)");
            RegisterKnownTag(IssuerPublicKeyCertificate, "Issuer Public Key Certificate");
            RegisterKnownTag(IssuerPublicKeyExponent, "Issuer Public Key Exponent");
            RegisterKnownTag(IssuerPublicKeyRemainder, "Issuer Public Key Remainder");
            RegisterKnownTag(IssuerScriptCommand, "Issuer Script Command");
            RegisterKnownTag(IssuerScriptIdentifier, "Issuer Script Identifier");
            RegisterKnownTag(IssuerScriptTemplate1, "Issuer Script Template 1");
            RegisterKnownTag(IssuerScriptTemplate2, "Issuer Script Template 2");
            RegisterKnownTag(IssuerURL, "Issuer URL");
            RegisterKnownTag(LanguagePreference, "Language Preference");
            RegisterKnownTag(LastOnlineApplicationTransactionCounterATCRegister, "Last Online Application Transaction Counter (ATC) Register");
            RegisterKnownTag(LogEntry, "Log Entry");
            RegisterKnownTag(LogFormat, "Log Format");
            RegisterKnownTag(LowerConsecutiveOfflineLimit, "Lower Consecutive Offline Limit");
            RegisterKnownTag(MerchantCategoryCode, "Merchant Category Code");
            RegisterKnownTag(MerchantIdentifier, "Merchant Identifier");
            RegisterKnownTag(MerchantNameandLocation, "Merchant Name and Location");
            RegisterKnownTag(PersonalIdentificationNumberPINTryCounter, "Personal Identification Number (PIN) Try Counter");
            RegisterKnownTag(PointofServicePOSEntryMode, "Point-of-Service (POS) Entry Mode");
            RegisterKnownTag(ProcessingOptionsDataObjectListPDOL, "Processing Options Data Object List (PDOL)");
            RegisterKnownTag(ResponseMessageTemplateFormat1, "Response Message Template Format 1");
            RegisterKnownTag(ResponseMessageTemplateFormat2, "Response Message Template Format 2");
            RegisterKnownTag(ServiceCode, "Service Code", Formats.n3);
            RegisterKnownTag(ShortFileIdentifierSFI, "Short File Identifier (SFI)");
            RegisterKnownTag(SignedDynamicApplicationData, "Signed Dynamic Application Data");
            RegisterKnownTag(SignedStaticApplicationData, "Signed Static Application Data");
            RegisterKnownTag(StaticDataAuthenticationTagList, "Static Data Authentication Tag List");
            RegisterKnownTag(TerminalCapabilities, "Terminal Capabilities");
            RegisterKnownTag(TerminalCountryCode, "Terminal Country Code", Formats.n3);
            RegisterKnownTag(TerminalFloorLimit, "Terminal Floor Limit", Formats.b);
            RegisterKnownTag(TerminalIdentification, "Terminal Identification");
            RegisterKnownTag(TerminalRiskManagementData, "Terminal Risk Management Data");
            RegisterKnownTag(TerminalType, "Terminal Type");
            RegisterKnownTag(TerminalVerificationResults, "Terminal Verification Results", Formats.b);
            RegisterKnownTag(Track1DiscretionaryData, "Track 1 Discretionary Data");
            RegisterKnownTag(Track2DiscretionaryData, "Track 2 Discretionary Data");
            // Track 2 equivalent data also gets the fixed-text formatter.
            RegisterKnownTag(Track2EquivalentData, "Track 2 Equivalent Data", ItsASecretToEverybody.Instance);
            RegisterKnownTag(TransactionCertificateTCHashValue, "Transaction Certificate (TC) Hash Value");
            RegisterKnownTag(TransactionCertificateDataObjectListTDOL, "Transaction Certificate Data Object List (TDOL)");
            RegisterKnownTag(TransactionCurrencyCode, "Transaction Currency Code", Formats.n3);
            RegisterKnownTag(TransactionCurrencyExponent, "Transaction Currency Exponent", Formats.b);
            RegisterKnownTag(TransactionDate, "Transaction Date", Formats.n6);
            RegisterKnownTag(TransactionPersonalIdentificationNumberPINData, "Transaction Personal Identification Number (PIN) Data");
            RegisterKnownTag(TransactionReferenceCurrencyCode, "Transaction Reference Currency Code", Formats.n3);
            RegisterKnownTag(TransactionReferenceCurrencyExponent, "Transaction Reference Currency Exponent", Formats.b);
            // The only registration with Formats.nvar, so this value may hold any number of packed
            // digits with an optional trailing 0xF filler.
            RegisterKnownTag(TransactionSequenceCounter, "Transaction Sequence Counter", Formats.nvar);
            RegisterKnownTag(TransactionStatusInformation, "Transaction Status Information", Formats.b);
            RegisterKnownTag(TransactionTime, "Transaction Time");
            RegisterKnownTag(TransactionType, "Transaction Type", Formats.n2);
            RegisterKnownTag(UnpredictableNumber, "Unpredictable Number", Formats.b);
            RegisterKnownTag(UpperConsecutiveOfflineLimit, "Upper Consecutive Offline Limit");
            RegisterKnownTag(ApplicationSelectionFlag, "Application Selection Flag");
            RegisterKnownTag(IssuerScriptResults, "Issuer Script Results");
            RegisterKnownTag(CardTransactionQualifiers, "Card Transaction Qualifiers");
            RegisterKnownTag(ContactlessFormFactorIndicator, "Contactless Form Factor Indicator");
        }

        /// <summary>
        /// Builds the ids that ShouldSendToFreeway accepts. The literal order is not ascending; for
        /// example, 0x9F6C follows 0x9F7C, and 0x5F24 follows 0x9C.
        /// </summary>
        private static int[] GetFreewayTags()
        {
            int[] tags = new int[]
            {
                IssuerScriptTemplate1,
                IssuerScriptTemplate2,
                ApplicationInterchangeProfile,
                DedicatedFileDFName,
                AuthorisationResponseCode,
                IssuerAuthenticationData,
                TerminalVerificationResults,
                TransactionDate,
                TransactionStatusInformation,
                TransactionType,
                ApplicationExpirationDate,
                ApplicationEffectiveDate,
                TransactionCurrencyCode,
                ApplicationPrimaryAccountNumberPANSequenceNumber,
                AmountAuthorisedNumeric,
                AmountOtherNumeric,
                ApplicationIdentifierAIDterminal,
                ApplicationUsageControl,
                ApplicationVersionNumber2,
                IssuerApplicationData,
                TerminalCountryCode,
                InterfaceDeviceIFDSerialNumber,
                ApplicationCryptogram,
                CryptogramInformationData,
                TerminalCapabilities,
                CardholderVerificationMethodCVMResults,
                TerminalType,
                ApplicationTransactionCounterATC,
                UnpredictableNumber,
                AdditionalTerminalCapabilities,
                TransactionSequenceCounter,
                IssuerScriptResults,
                ContactlessBrandData,
                CustomerExclusiveData,
                CardTransactionQualifiers,
                ContactlessFormFactorIndicator,
                TerminalTransactionQualifier,
                TokenRequestorId,
                PaymentAccountReference,
                MerchantRoutingPerformed
            };

            // Array.BinarySearch needs ascending order; on an unsorted array it can miss ids that
            // are present.
            Array.Sort(tags);
            return tags;
        }

        /// <summary>
        /// True when tagId is in the sorted list: BinarySearch returns a non-negative index on a
        /// hit and a negative complement on a miss. Example: 0x9F02 is listed and gives true; 0x5A
        /// is not and gives false.
        /// </summary>
        internal static bool ShouldSendToFreeway(int tagId)
        {
            return Array.BinarySearch(FreewayTags, tagId) >= 0;
        }

        /// <summary>
        /// Held in ascending order by GetFreewayTags and never changed after the static
        /// constructor.
        /// </summary>
        private static readonly int[] FreewayTags;

        // The tag ids under their hex names, as 003's receipt formatters call them.
        public const int TAG50 = 0x50;
        /// <summary>
        /// Each one equals a named constant above, so either name keys the same registry entry;
        /// TAG9F02 and AmountAuthorisedNumeric both give 0x9F02, which is registered with
        /// Formats.n12.
        /// </summary>
        public const int TAG5F2A = 0x5F2A;
        public const int TAG5F34 = 0x5F34;
        public const int TAG82 = 0x82;
        public const int TAG84 = 0x84;
        public const int TAG8A = 0x8A;
        public const int TAG95 = 0x95;
        public const int TAG9A = 0x9A;
        public const int TAG9B = 0x9B;
        public const int TAG9C = 0x9C;
        public const int TAG9F02 = 0x9F02;
        public const int TAG9F03 = 0x9F03;
        public const int TAG9F07 = 0x9F07;
        public const int TAG9F0D = 0x9F0D;
        public const int TAG9F0E = 0x9F0E;
        public const int TAG9F0F = 0x9F0F;
        public const int TAG9F10 = 0x9F10;
        public const int TAG9F12 = 0x9F12;
        public const int TAG9F1A = 0x9F1A;
        public const int TAG9F26 = 0x9F26;
        public const int TAG9F27 = 0x9F27;
        public const int TAG9F34 = 0x9F34;
        public const int TAG9F36 = 0x9F36;
        /// <summary>
        /// Same id as UnpredictableNumber, which is registered with Formats.b and is in the sorted
        /// id list.
        /// </summary>
        public const int TAG9F37 = 0x9F37;
    }
}
