using System;
using System.Collections.Generic;
using System.Text;

namespace WelsaLor
{
	public class CardDataBlock
	{
		private readonly Dictionary<int, string> _values;
		/// <summary>
		/// Raised by the indexer setter and the copy constructor; only outside code resets it
		/// through IsModified.
		/// </summary>
		private bool _modified;

		public bool IsModified
		{
			get { return _modified; }
			set { _modified = value; }
		}

		public static CardDataBlock Parse(string block)
		{
			if (String.IsNullOrEmpty(block))
				return null;
			// Everything up to the first '|' is discarded, which strips the "V=2" header Serialize
			// writes without checking it; "V=2|CT=VI" parses as "CT=VI". With no '|', IndexOf
			// gives -1 and Substring(0) keeps the whole text.
			int i = block.IndexOf(FCC_GROUP_SEPARATOR);
			return new CardDataBlock(block.Substring(i + 1), FCC_GROUP_SEPARATOR_CHARS, FCC_RECORD_SEPARATOR_CHARS);
		}

		public static CardDataBlock ParseMicros(string block)
		{
			if (String.IsNullOrEmpty(block))
				return null;
			return new CardDataBlock(block, MICROS_GROUP_SEPARATOR_CHARS, MICROS_RECORD_SEPARATOR_CHARS);
		}

		public string Serialize()
		{
			return Serialize(true, FCC_GROUP_SEPARATOR, FCC_RECORD_SEPARATOR);
		}

		public string SerializeMicros()
		{
			return Serialize(false, MICROS_GROUP_SEPARATOR, MICROS_RECORD_SEPARATOR);
		}

		private string Serialize(bool include_version, char GS, char RS)
		{
			StringBuilder sb = new StringBuilder();
			if (include_version)
				sb.Append("V=2");
			foreach (KeyValuePair<int, string> kvp in _values)
			{
				if (!String.IsNullOrEmpty(kvp.Value))
				{
					string key = GetKeyForField(kvp.Key);
					if (key != null)
					{
						if (sb.Length > 0)
							sb.Append(GS);
						sb.Append(key).Append(RS).Append(kvp.Value);
					}
				}
			}
			return sb.ToString();
		}
		
		public CardDataBlock()
		{
			_values = new Dictionary<int, string>();
		}

		public CardDataBlock(CardDataBlock copyFrom)
		{
			this._values = new Dictionary<int, string>(copyFrom._values);
			IsModified = true;
		}

		private CardDataBlock(string block, char[] GS_array, char[] RS_array)
		{
			_values = new Dictionary<int, string>();
			if (block == null) return;
			// Empty groups from doubled or trailing separators are skipped rather than rejected.
			string[] sa = block.Split(GS_array, StringSplitOptions.RemoveEmptyEntries);
			foreach (string sa_s in sa)
			{
				// The count of 2 splits at the first separator only, so "T1=A=B" yields key T1 and
				// value "A=B"; a group with no separator throws and the whole parse fails.
				string[] kvp = sa_s.Split(RS_array, 2);
				if (kvp.Length != 2)
					throw new InvalidOperationException("Missing RS in KVP block: " + sa_s);
				CardDataField fld = GetFieldByKey(kvp[0]);
				// Zero is what GetFieldByKey returns for an unknown key, so such pairs are
				// ignored; a repeated key keeps its last value.
				if (fld != 0)
					_values[(int)fld] = kvp[1];
			}
		}
		
		public string this[CardDataField key]
		{
			get
			{
				String value;
				_values.TryGetValue((int) key, out value);
				return value;
			}
			// Any assignment marks the block modified, even with an unchanged value; null removes
			// the field, while an empty string is kept but skipped by Serialize.
			set
			{
				IsModified = true;
				int i = (int)key;
				if (value == null)
					_values.Remove(i);
				else
					_values[i] = value;
			}
		}

		public static CardDataField GetFieldByKey(string key)
		{
			CardDataField fld;
			// On a miss TryGetValue leaves the enum's zero value, the unknown result the parsing
			// constructor tests for.
			map.TryGetValue(key, out fld);
			return fld;
		}

		public static string GetKeyForField(CardDataField fld)
		{
			return GetKeyForField((int)fld);
		}

		private static string GetKeyForField(int fld)
		{
			string key;
			rmap.TryGetValue(fld, out key);
			return key;
		}

		private const char FCC_GROUP_SEPARATOR = '|';
		private const char FCC_RECORD_SEPARATOR = '=';
		private static readonly char[] FCC_GROUP_SEPARATOR_CHARS = new char[] { FCC_GROUP_SEPARATOR };
		private static readonly char[] FCC_RECORD_SEPARATOR_CHARS = new char[] { FCC_RECORD_SEPARATOR };

		private const char MICROS_GROUP_SEPARATOR = '\u001d';
		private const char MICROS_RECORD_SEPARATOR = '\u001e';
		private static readonly char[] MICROS_GROUP_SEPARATOR_CHARS = new char[] { MICROS_GROUP_SEPARATOR };
		private static readonly char[] MICROS_RECORD_SEPARATOR_CHARS = new char[] { MICROS_RECORD_SEPARATOR };

		private static readonly Dictionary<string, CardDataField> map;
		private static readonly Dictionary<int, string> rmap;

		private static void _MAP(string key, CardDataField fld)
		{
			map[key] = fld;
		}

		static CardDataBlock()
		{
			// Ordinal comparison makes keys case-sensitive, so "ct" does not match "CT".
			map = new Dictionary<string, CardDataField>(StringComparer.Ordinal);
			_MAP("CT", CardDataField.cardType);
			_MAP("PB", CardDataField.pinBlock);
			_MAP("PS", CardDataField.pinKsn);
			_MAP("AS", CardDataField.avsStreet);
			_MAP("AZ", CardDataField.avsZip);
			_MAP("DC", CardDataField.deviceCaps);
			_MAP("CP", CardDataField.cardPresent);
			_MAP("ET", CardDataField.encMode);
			_MAP("EM", CardDataField.entryMode);
			_MAP("MT", CardDataField.msrType);
			_MAP("T1", CardDataField.track1);
			_MAP("E1", CardDataField.track1e);
			_MAP("L1", CardDataField.track1len);
			_MAP("T2", CardDataField.track2);
			_MAP("E2", CardDataField.track2e);
			_MAP("L2", CardDataField.track2len);
			_MAP("T3", CardDataField.track3);
			_MAP("EB", CardDataField.tracke);
			_MAP("EK", CardDataField.trackKsn);
			_MAP("MC", CardDataField.magicCookie);
			_MAP("FD", CardDataField.freewayDecision);
			_MAP("FR", CardDataField.freewayResult);
			_MAP("PR", CardDataField.processorResult);
			_MAP("ME", CardDataField.processorMessage);
			_MAP("ED", CardDataField.emvData);
			_MAP("CD", CardDataField.msrControlData);
			_MAP("AP", CardDataField.approvalCode);
			_MAP("AA", CardDataField.approvedAmount);
			_MAP("DS", CardDataField.debitSequenceNumber);
			_MAP("MV", CardDataField.macValue);
			_MAP("HC", CardDataField.hostControlData);
			_MAP("MK", CardDataField.macKey);
			_MAP("PK", CardDataField.pinKey);
			_MAP("FK", CardDataField.fieldKey);
			_MAP("AT", CardDataField.accountType);
			_MAP("FM", CardDataField.fallbackReason);
			_MAP("SR", CardDataField.issuerScriptResults);
			_MAP("LC", CardDataField.languageCode);
			_MAP("M1", CardDataField.track1Masked);
			_MAP("M2", CardDataField.track2Masked);
			_MAP("DR", CardDataField.dccRate);
			_MAP("FC", CardDataField.dccCurrency);
			_MAP("FA", CardDataField.dccAmount);
			_MAP("DV", CardDataField.dccVerify);
			_MAP("DO", CardDataField.dccOption);
			_MAP("SN", CardDataField.serialNumber);
			_MAP("~~", CardDataField.specialFunction);
			_MAP("HD", CardDataField.dccHostData);
			_MAP("NC", CardDataField.nameOnCard);
			_MAP("DM", CardDataField.dccMarginType);
			_MAP("IC", CardDataField.issuerCode);
			_MAP("SU", CardDataField.scaUpgrade);
			_MAP("TT", CardDataField.tokenType);

			// Add throws on a repeated field number, so each field may be mapped to only one key.
			rmap = new Dictionary<int, string>(map.Count);
			foreach (KeyValuePair<string, CardDataField> kvp in map)
				rmap.Add((int)kvp.Value, kvp.Key);
		}

	}
}
