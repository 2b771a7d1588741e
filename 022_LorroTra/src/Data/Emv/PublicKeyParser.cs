/*
 * Validates EMV public key records and holds their fields as hex strings. A record arrives either
 * as a comma-separated string or as an XML node whose children carry tag attributes. Both paths
 * pull out five fields and pass them to the private ParseKey, which checks hex sizes, characters
 * and the exponent and throws SerializationException on any violation. The checksum is optional in
 * the XML form, but the string form requires it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml;

namespace LorroTra.Data.Emv
{
    public class PublicKeyParser
    {
        /// <summary>
        /// These sizes are in bytes and are compared against the hex string length halved.
        /// </summary>
        private const int RequiredRidSize = 5;
        private const int RequiredKeyIndexSize = 1;
        private const int MaxKeySize = 248;
        private const int RequiredExponentSize = 1;
        private const int RequiredChecksumSize = 20;

        public readonly string Rid;
        public readonly string KeyIndex;
        public readonly string Key;
        public readonly string Exponent;
        public readonly string Checksum;

        /// <summary>
        /// Rejects null fields; an empty checksum string is allowed.
        /// </summary>
        internal PublicKeyParser(string rid, string keyIndex, string key, string exponent, string checksum)
        {
            Rid = rid ?? throw new ArgumentNullException(nameof(rid));
            KeyIndex = keyIndex ?? throw new ArgumentNullException(nameof(keyIndex));
            Key = key ?? throw new ArgumentNullException(nameof(key));
            Exponent = exponent ?? throw new ArgumentNullException(nameof(exponent));
            Checksum = checksum ?? throw new ArgumentNullException(nameof(checksum));
        }

        /// <summary>
        /// Expects "RID,Index,Modulus,Exponent,Hash". An empty input or an empty field throws
        /// ArgumentNullException rather than SerializationException.
        /// </summary>
        internal static PublicKeyParser ParseKey(string src)
        {
            if (string.IsNullOrEmpty(src))
                throw new ArgumentNullException(nameof(src));

            var elements = src.Split(',');
            // Exactly five fields are required, so an extra comma anywhere changes the count and
            // the record is rejected.
            if (elements.Length != RequiredRidSize)
                throw new ArgumentException("Key record does not contain exactly five comma separated elements: RID,Index,Modulus,Exponent,Hash");

            var rid = elements[0];
            if (string.IsNullOrEmpty(rid))
                throw new ArgumentNullException(nameof(rid));

            var index = elements[1];
            if (string.IsNullOrEmpty(index))
                throw new ArgumentNullException(nameof(index));

            var modulus = elements[2];
            if (string.IsNullOrEmpty(modulus))
                throw new ArgumentNullException("key");

            var exponent = elements[3];
            if (string.IsNullOrEmpty(exponent))
                throw new ArgumentNullException(nameof(exponent));

            var checksum = elements[4];
            if (string.IsNullOrEmpty(checksum))
                throw new ArgumentNullException(nameof(checksum));

            return ParseKey(rid, index, modulus, exponent, checksum);
        }

        /// <summary>
        /// Builds a map from tag to value out of the node's non-comment children, with spaces
        /// removed from the values. A child without a tag attribute, or a tag repeated within one
        /// record, throws from the attribute access or from Dictionary.Add rather than
        /// SerializationException.
        /// </summary>
        internal static PublicKeyParser ParseKey(XmlNode src)
        {
            if (src == null)
                throw new ArgumentNullException("key");

            var tags = new Dictionary<string, string>();
            foreach (XmlNode node in src.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Comment)
                    tags.Add(node.Attributes["tag"].Value, node.InnerText.Replace(" ", ""));
            }

            // The RID, key index, key and exponent tags are required, and each failure message
            // names the values already found.
            if (!tags.ContainsKey(RoamEmvConstants.RidTagId))
                throw new SerializationException($"RID tag [{RoamEmvConstants.RidTagId}] is missing from record");
            var rid = tags[RoamEmvConstants.RidTagId];

            if (!tags.ContainsKey(RoamEmvConstants.KeyIndexTagId))
                throw new SerializationException($"Key Index tag [{RoamEmvConstants.KeyIndexTagId}] is missing from record for RID [{rid}]");
            var index = tags[RoamEmvConstants.KeyIndexTagId];

            if (!tags.ContainsKey(RoamEmvConstants.KeyTagId))
                throw new SerializationException($"Key tag [{RoamEmvConstants.KeyTagId}] is missing from record for RID [{rid}] Key Index [{index}]");
            var modulus = tags[RoamEmvConstants.KeyTagId];

            if (!tags.ContainsKey(RoamEmvConstants.ExponentTagId))
                throw new SerializationException($"Exponent tag [{RoamEmvConstants.ExponentTagId}] is missing from record for RID [{rid}] Key Index [{index}]");
            var exponent = tags[RoamEmvConstants.ExponentTagId];

            // An absent checksum tag leaves an empty string, which the validator treats as no
            // checksum.
            var checksum = string.Empty;
            if (tags.ContainsKey(RoamEmvConstants.ChecksumTagId))
                checksum = tags[RoamEmvConstants.ChecksumTagId];

            return ParseKey(rid, index, modulus, exponent, checksum);
        }

        private static PublicKeyParser ParseKey(string rid, string keyIndex, string key, string exponent, string checksum)
        {
            // Lengths are rounded up to whole bytes: a 10-character RID counts as 5 bytes and
            // passes, while an 8-character RID counts as 4 and is rejected.
            if((int)Math.Ceiling(rid.Length / 2.0) != RequiredRidSize)
                throw new SerializationException($"RAM only supports {RequiredRidSize} byte RID values: [{rid}]");

            // The pattern accepts only non-empty runs of hex digits, so whitespace and a "0x"
            // prefix are rejected.
            var hexRegex = new Regex("^[a-fA-F0-9]+$", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
            if (!hexRegex.IsMatch(rid))
                throw new SerializationException($"Invalid characters in RID. Only [0-9a-fA-F] are permitted: [{rid}]");

            // The key index must be one or two hex characters.
            if ((int)Math.Ceiling(keyIndex.Length / 2.0) != RequiredKeyIndexSize)
                throw new SerializationException($"RID: [{rid}]: RAM only supports {RequiredKeyIndexSize} byte Key Index values: [{keyIndex}]");

            if (!hexRegex.IsMatch(keyIndex))
                throw new SerializationException($"RID: [{rid}]: Invalid characters in Key Index. Only [0-9a-fA-F] are permitted: [{keyIndex}]");

            // The length is halved with integer division: 496 characters give 248 bytes and pass,
            // while 498 give 249 and are rejected.
            if ((int)Math.Ceiling((double)key.Length) / 2 > MaxKeySize)
                throw new SerializationException($"RID: [{rid}]: Key Index [{keyIndex}]: RAM does not support public keys exceeding {MaxKeySize} bytes: [{(int)Math.Ceiling((double)key.Length) / 2}] bytes");

            if (!hexRegex.IsMatch(key))
                throw new SerializationException($"RID: [{rid}]: Key Index [{keyIndex}]: Invalid characters in Key. Only [0-9a-fA-F] are permitted.");

            var exponentInt = exponent;
            // Only "010001", "03" or "FF" in any case are accepted; a value written as "3" or
            // "10001" is rejected.
            if (exponentInt != ("010001") && exponentInt != ("03") && exponentInt.ToUpperInvariant() != ("FF"))
                throw new SerializationException($"RID: [{rid}]: Key Index [{keyIndex}]: Unsupported Exponent value: [{exponent}]");

            // An empty checksum skips both checks, while a present checksum must be 40 hex
            // characters.
            if (checksum != string.Empty)
            {
                if ((int)Math.Ceiling((double)checksum.Length) / 2 != RequiredChecksumSize)
                    throw new SerializationException($"RID: [{rid}]: Key Index [{keyIndex}]: RAM requires that the checksum is {RequiredChecksumSize} bytes: [{checksum.Length}] bytes");

                if (!hexRegex.IsMatch(checksum))
                    throw new SerializationException($"RID: [{rid}]: Key Index [{keyIndex}]: Invalid characters in Checksum. Only [0-9a-fA-F] are permitted.");
            }

            return new PublicKeyParser(rid, keyIndex, key, exponent, checksum);
        }
    }
}
