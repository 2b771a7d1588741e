/*
 * Validates and encodes a public key record made of a RID, a key index, a key modulus, an exponent
 * and an optional checksum, each held as a hex string. Records arrive either as one
 * comma-separated string or as an XML node whose children are keyed by a tag attribute. Both paths
 * end in the private ParseKey overload, which checks hex characters, byte sizes and the allowed
 * exponents before building an immutable instance. Serialize then turns the strings into bytes in
 * the fixed order RID, key index, key length, key, exponent and, when present, checksum.
 */
namespace RamLib
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.Serialization;
	using System.Text.RegularExpressions;
	using System.Xml;

	using MsrLib.Logging;

	internal class RamPublicKeyConfiguration
	{
		/// <summary>
		/// These are matched against each child's tag attribute with the dictionary's default
		/// ordinal comparison, so case and the 0x prefix must match exactly.
		/// </summary>
		private const string RidTagId = "0x9F06";
		private const string KeyIndexTagId = "0x9F22";
		private const string KeyTagId = "0x9F8123";
		private const string ExponentTagId = "0x9F8122";
		private const string ChecksumTagId = "0x9F8121";

		/// <summary>
		/// These sizes are byte counts. Parsing compares them with half the hex string length, and
		/// Serialize compares them with the length of the converted array.
		/// </summary>
		private const int RequiredRidSize = 5;

		private const int RequiredKeyIndexSize = 1;

		/// <summary>
		/// This is the largest key in bytes, and it also fits in the single length byte that
		/// Serialize writes before the key.
		/// </summary>
		private const int MaxKeySize = 248;

		private const int RequiredExponentSize = 1;

		private const int RequiredChecksumSize = 20;

		private readonly string _rid;
		private readonly string _keyIndex;
		private readonly string _key;
		private readonly string _exponent;
		private readonly string _checksum;

		internal string Rid
		{
			get
			{
				return _rid;
			}
		}

		internal string KeyIndex
		{
			get
			{
				return _keyIndex;
			}
		}

		internal string Key
		{
			get
			{
				return _key;
			}
		}

		internal string Exponent
		{
			get
			{
				return _exponent;
			}
		}

		internal string Checksum
		{
			get
			{
				return _checksum;
			}
		}

		/// <summary>
		/// Every argument must be non-null. An empty checksum stands for an absent one, and
		/// Serialize then omits it.
		/// </summary>
		internal RamPublicKeyConfiguration(string rid, string keyIndex, string key, string exponent, string checksum)
		{
			if (rid == null)
			{
				throw new ArgumentNullException("rid");
			}

			if (keyIndex == null)
			{
				throw new ArgumentNullException("keyIndex");
			}

			if (key == null)
			{
				throw new ArgumentNullException("key");
			}

			if (exponent == null)
			{
				throw new ArgumentNullException("exponent");
			}

			if (checksum == null)
			{
				throw new ArgumentNullException("checksum");
			}

			_rid = rid ?? string.Empty;
			_keyIndex = keyIndex ?? string.Empty;
			_key = key ?? string.Empty;
			_exponent = exponent ?? string.Empty;
			_checksum = checksum ?? string.Empty;
		}

		internal static RamPublicKeyConfiguration ParseKey(string src)
		{
			if (string.IsNullOrEmpty(src))
			{
				throw new ArgumentNullException("key");
			}

			// A comma inside any field, or a missing field, changes the term count and is rejected
			// below.
			string[] terms = src.Split(
				new[]
				{
					','
				});

			if (terms.Length != 5)
			{
				throw new ArgumentException("Key record does not contain exactly five comma seperated elements: RID,Index,Modulus,Exponent,Hash");
			}

			string rid = terms[0];

			if (string.IsNullOrEmpty(rid))
			{
				throw new ArgumentNullException("rid");
			}

			string keyIndex = terms[1];

			if (string.IsNullOrEmpty(rid))
			{
				throw new ArgumentNullException("keyIndex");
			}

			string key = terms[2];

			if (string.IsNullOrEmpty(rid))
			{
				throw new ArgumentNullException("key");
			}

			string exponent = terms[3];

			if (string.IsNullOrEmpty(rid))
			{
				throw new ArgumentNullException("exponent");
			}

			string checksum = terms[4];

			if (string.IsNullOrEmpty(rid))
			{
				throw new ArgumentNullException("checksum");
			}

			return ParseKey(rid, keyIndex, key, exponent, checksum);
		}

		internal static RamPublicKeyConfiguration ParseKey(XmlNode src)
		{
			if (src == null)
			{
				throw new ArgumentNullException("key");
			}

			var tags = new Dictionary<string, string>();

			// Every non-comment child must carry a tag attribute. Spaces in its text are stripped,
			// so "01 02" becomes "0102", and a repeated tag makes Dictionary.Add throw.
			foreach (XmlNode n in src.ChildNodes)
			{
				if (n.NodeType != XmlNodeType.Comment)
				{
					tags.Add(
						n.Attributes["tag"].Value,
						n.InnerText.Replace(" ", ""));
				}
			}

			if (!tags.ContainsKey(RidTagId))
			{
				throw new SerializationException(
					string.Format(
					"RID tag [{0}] is missing from record",
					RidTagId));
			}

			string rid = tags[RidTagId];

			if (!tags.ContainsKey(KeyIndexTagId))
			{
				throw new SerializationException(
					string.Format(
					"Key Index tag [{0}] is missing from record for RID [{1}]",
					KeyIndexTagId,
					rid));
			}

			string keyIndex = tags[KeyIndexTagId];

			if (!tags.ContainsKey(KeyTagId))
			{
				throw new SerializationException(
					string.Format(
					"Key tag [{0}] is missing from record for RID [{1}] Key Index [{2}]",
					KeyTagId,
					rid,
					keyIndex));
			}

			string key = tags[KeyTagId];

			if (!tags.ContainsKey(ExponentTagId))
			{
				throw new SerializationException(
					string.Format(
					"Exponent tag [{0}] is missing from record for RID [{1}] Key Index [{2}]",
					ExponentTagId,
					rid,
					keyIndex));
			}

			string exponent = tags[ExponentTagId];

			// The checksum tag is optional. When it is absent, the empty string means no checksum
			// is validated or serialized.
			string checksum = string.Empty;

			if (tags.ContainsKey(ChecksumTagId))
			{
				checksum = tags[ChecksumTagId];
			}

			return ParseKey(rid, keyIndex, key, exponent, checksum);
		}

		private static RamPublicKeyConfiguration ParseKey(string rid, string keyIndex, string key, string exponent, string checksum)
		{
			// Half the hex length, rounded up, gives the byte count: 10 characters give 5, and 9
			// characters also give 5. Serialize checks the converted length again.
			if (((int)Math.Ceiling((double)(rid.Length) / 2)) != RequiredRidSize)
			{
				throw new SerializationException(
					string.Format(
					"RAM only supports {0} byte RID values: [{1}]",
					RequiredRidSize,
					rid));
			}

			// The + quantifier rejects empty strings as well as non-hex characters, so each field
			// checked with this pattern needs at least one hex digit.
			var reg = new Regex(@"^[a-fA-F0-9]+$");

			if (!reg.IsMatch(rid))
			{
				throw new SerializationException(
					string.Format(
					"Invalid characters in RID. Only [0-9a-fA-F] are permitted: [{0}]",
					rid));
			}

			// One or two hex characters pass, since ceil(1/2) and ceil(2/2) both give 1.
			if (((int)Math.Ceiling((double)(keyIndex.Length) / 2)) != RequiredKeyIndexSize)
			{
				throw new SerializationException(
					string.Format(
					"RID: [{0}]: RAM only supports {1} byte Key Index values: [{2}]",
					rid,
					RequiredKeyIndexSize,
					keyIndex));
			}

			if (!reg.IsMatch(keyIndex))
			{
				throw new SerializationException(
					string.Format(
					"RID: [{0}]: Invalid characters in Key Index. Only [0-9a-fA-F] are permitted: [{1}]",
					rid,
					keyIndex));
			}

			// The division here is integer division and truncates, so 496 characters give 248
			// bytes and pass, while 498 give 249 and fail.
			if ((int)Math.Ceiling((double)(key.Length)) / 2 > MaxKeySize)
			{
				throw new SerializationException(
					string.Format(
					"RID: [{0}]: Key Index [{1}]: RAM does not support public keys exceeding {2} bytes: [{3}] bytes",
					rid,
					keyIndex,
					MaxKeySize,
					((int)Math.Ceiling((double)(key.Length)) / 2)));
			}

			if (!reg.IsMatch(key))
			{
				throw new SerializationException(
					string.Format(
					"RID: [{0}]: Key Index [{1}]: Invalid characters in Key. Only [0-9a-fA-F] are permitted.",
					rid,
					keyIndex));
			}

			// Only three exponent spellings are accepted. "FF" is compared case-insensitively, but
			// the others must match exactly, so "3" or "0x03" are rejected.
			if (!(exponent == "010001" || exponent == "03" || (exponent.ToUpperInvariant() == "FF")))
			{
				throw new SerializationException(
					string.Format(
					"RID: [{0}]: Key Index [{1}]: Unsupported Exponent value: [{2}]",
					rid,
					keyIndex,
					exponent));
			}

			// An empty checksum skips both checks. Otherwise 40 hex characters are needed to make
			// 20 bytes.
			if (!string.Empty.Equals(checksum))
			{
				if ((int)Math.Ceiling((double)(checksum.Length)) / 2 != RequiredChecksumSize)
				{
					throw new SerializationException(
						string.Format(
						"RID: [{0}]: Key Index [{1}]: RAM requires that the checksum is {2} bytes: [{3}] bytes",
						rid,
						keyIndex,
						RequiredChecksumSize,
						checksum.Length));
				}

				if (!reg.IsMatch(checksum))
				{
					throw new SerializationException(
						string.Format(
						"RID: [{0}]: Key Index [{1}]: Invalid characters in Checksum. Only [0-9a-fA-F] are permitted.",
						rid,
						keyIndex));
				}
			}

			return new RamPublicKeyConfiguration(
				rid,
				keyIndex,
				key,
				exponent,
				checksum);
		}

		/// <summary>
		/// Each hex field is converted by RamUtil.StringToByteArray. Conversion errors are rethrown
		/// as SerializationException with the original exception as the inner exception, and byte
		/// lengths are rechecked after conversion.
		/// </summary>
		internal byte[] Serialize(IMsrLogger logger)
		{
			var byteList = new List<byte>();

			byte[] ridBytes = null;

			try
			{
				ridBytes = RamUtil.StringToByteArray(Rid);
			}
			catch (Exception ex)
			{
				throw new SerializationException(
					string.Format(
					"Error serializing RID to byte array: {0}",
					ex.Message),
					ex);
			}

			if (ridBytes.Length != RequiredRidSize)
			{
				throw new SerializationException(
					string.Format(
					"RAM requires that the RID is {0} bytes in length. RID [{1}] is [{2}] bytes.",
					RequiredRidSize,
					Rid,
					ridBytes.Length));
			}

			byte[] keyIndexBytes = null;

			try
			{
				keyIndexBytes = RamUtil.StringToByteArray(KeyIndex);
			}
			catch (Exception ex)
			{
				throw new SerializationException(
					string.Format(
					"Error serializing Key Index to byte array: {0}",
					ex.Message),
					ex);
			}

			if (keyIndexBytes.Length != RequiredKeyIndexSize)
			{
				throw new SerializationException(
					string.Format(
					"Key Index length for RID [{0}] Key Index [{1}] is required to be {2} byte: [{3}]",
					Rid,
					KeyIndex,
					RequiredKeyIndexSize,
					keyIndexBytes.Length));
			}

			byte[] keyBytes = null;

			try
			{
				keyBytes = RamUtil.StringToByteArray(Key);
			}
			catch (Exception ex)
			{
				throw new SerializationException(
					string.Format(
					"Error serializing Key to byte array: {0}",
					ex.Message),
					ex);
			}

			// This limit keeps the key length small enough for the one length byte written before
			// the key.
			if (keyBytes.Length > MaxKeySize)
			{
				throw new SerializationException(
					string.Format(
					"Key length for RID [{0}] Key Index [{1}] exceeds {2} bytes: [{3}]",
					Rid,
					KeyIndex,
					MaxKeySize,
					keyBytes.Length));
			}

			byte[] exponentBytes = null;

			// "03" and "FF" in either case are converted as given. "010001" is encoded as "FF",
			// the same bytes as an explicit FF exponent.
			if (Exponent == "03" || (Exponent.ToUpperInvariant() == "FF"))
			{
				exponentBytes = RamUtil.StringToByteArray(Exponent);
			}
			else if (Exponent == "010001")
			{
				exponentBytes = RamUtil.StringToByteArray("FF");
			}
			else
			{
				throw new SerializationException(
					string.Format(
					"Invalid exponent value for RID [{0}] Key Index [{1}]: [{2}]",
					Rid,
					KeyIndex,
					keyBytes.Length));
			}

			// With a one-byte exponent, a 128-byte key gives 5 + 1 + 1 + 128 + 1 = 136 bytes, or
			// 156 bytes with a checksum.
			byteList.AddRange(ridBytes);
			byteList.AddRange(RamUtil.StringToByteArray(KeyIndex));
			byteList.Add((byte)keyBytes.Length);
			byteList.AddRange(keyBytes);
			byteList.AddRange(exponentBytes);

			// The checksum goes last and only when it is non-empty, so the output is 20 bytes
			// longer when a checksum is present.
			if (!string.Empty.Equals(Checksum))
			{
				byte[] checksumBytes = null;

				try
				{
					checksumBytes = RamUtil.StringToByteArray(Checksum);
				}
				catch (Exception ex)
				{
					throw new SerializationException(
						string.Format(
						"Error serializing Checksum to byte array: {0}",
						ex.Message),
						ex);
				}

				if (checksumBytes.Length != RequiredChecksumSize)
				{
					throw new SerializationException(
						string.Format(
						"Checksum length RID [{0}] Index [{1}] is not 20 bytes: [{2}]",
						Rid,
						KeyIndex,
						checksumBytes.Length));
				}

				byteList.AddRange(checksumBytes);
			}

			return byteList.ToArray();
		}
	}
}
