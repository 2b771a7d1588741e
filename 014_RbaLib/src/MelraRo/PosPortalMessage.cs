/*
 * Defines the FS-separated field format exchanged with the terminal. PosPortalMessageData.Parse
 * splits a received buffer into two-letter fields and groups them into FormData records for event,
 * get, set and form-name entries with their name, value and status. The private constructor then
 * sorts those records into the Items and AllItems lookups, the error list and the event flags.
 * PosPortalMessageBuilder works the other way, appending fields after a leading 'v'. Values whose
 * names start with "spd" are kept as SecretString and wiped by Dispose.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Text;
using MsrLib;

namespace MelraRo
{
	internal enum FormDataType
	{
		Unknown = 0,
		FireEvent,
		GetVariable,
		FormName,
		SetVariable,
	}

	internal struct FormDataBuilder
	{
		public FormDataType Type;
		public string Name;
		public string Value;
		public int Status;
		public SecretString SecretValue;

		public FormData ToFormData()
		{
			return new FormData(this);
		}
	}

	internal struct FormData
	{
		public readonly FormDataType Type;
		public readonly string Name;
		public readonly string Value;
		public readonly SecretString SecretValue;
		public readonly int Status;

		public FormData(FormDataBuilder fdb) {
			this.Type = fdb.Type;
			this.Name = fdb.Name;
			this.Value = fdb.Value;
			this.Status = fdb.Status;
			this.SecretValue = fdb.SecretValue;
		}

		public void Clear()
		{
			if (SecretValue != null) SecretValue.Clear();
		}
	}

	internal enum PosPortalEventClass
	{
		Other = 0,
		NormalEvent,
		EmvEvent,
	}

	internal sealed class PosPortalMessageData : IDisposable
	{
		const byte FS = 28;
		public readonly NameValueCollection Items = new NameValueCollection();
		public readonly NameValueCollection AllItems = new NameValueCollection();
		public readonly PosPortalEventClass EventClass;
		public readonly bool HasEmvData;
		public readonly FormData[] RawData;
		public readonly List<string> ErrorFields = new List<string>();
		public readonly bool ParseError;
		public readonly bool InvalidForm;

		/// <summary>
		/// Example: 'x', FS, "FE", FS, "VNevent", FS, "VVidle" gives one FireEvent record with the
		/// name event and the value idle, which the constructor turns into EventClass NormalEvent
		/// and Items["event"] = "idle".
		/// </summary>
		public static PosPortalMessageData Parse(byte[] b)
		{
			var reader = new GarlerixMessageReader(b);
			// Everything before the first FS is skipped; a buffer with no FS leaves the reader at
			// EOF and yields no records.
			reader.CurrentPosition = reader.IndexOfOrEnd(FS) + 1;
			var result = new List<FormData>();
			var c = new FormDataBuilder();

			while (!reader.EOF)
			{
				// endpos and length are taken just after the two-byte identifier, so for VN and VV
				// the length covers the rest of the field.
				string ident = reader.ReadString(Math.Min(2, b.Length - reader.CurrentPosition));
				var endpos = reader.IndexOfOrEnd(FS);
				var length = (endpos - reader.CurrentPosition);

				switch (ident)
				{
					// An unrecognised identifier marks the pending record Unknown, so the next
					// record start does not emit it.
					default:
						c.Type = FormDataType.Unknown;
						break;

					// Each record start emits the previous typed record; GV, FN and SV then read
					// one status byte right after their identifier.
					case "FE":
						if (c.Type != FormDataType.Unknown) { 
							result.Add(c.ToFormData());
							c = new FormDataBuilder();
						}
						c.Type = FormDataType.FireEvent;
						break;

					case "GV":
						if (c.Type != FormDataType.Unknown) {
							result.Add(c.ToFormData());
							c = new FormDataBuilder();
						}
						c.Type = FormDataType.GetVariable;
						c.Status = reader.EOF ? 0 : reader.ReadByte();
						break;

					case "FN":
						if (c.Type != FormDataType.Unknown) {
							result.Add(c.ToFormData());
							c = new FormDataBuilder();
						}
						c.Type = FormDataType.FormName;
						c.Status = reader.EOF ? 0 : reader.ReadByte();
						break;

					case "SV":
						if (c.Type != FormDataType.Unknown) {
							result.Add(c.ToFormData());
							c = new FormDataBuilder();
						}
						c.Type = FormDataType.SetVariable;
						c.Status = reader.EOF ? 0 : reader.ReadByte();
						break;

					case "VN":
						c.Name = reader.ReadString(length);
						break;

					case "VV":
						// A name starting with "spd" keeps its value only as a SecretString and
						// Value stays null, so the field never reaches Items or AllItems.
						if (c.Name.StartsWith("spd"))
							c.SecretValue = reader.ReadSecretString(length);
						else
							c.Value = reader.ReadString(length);
						break;
				}
				// Jumping to endpos + 1 drops any bytes of the field not consumed above.
				reader.CurrentPosition = endpos + 1;
			}
			if (c.Type != FormDataType.Unknown)
				result.Add(c.ToFormData());

			return new PosPortalMessageData(result.ToArray());
		}


		private PosPortalMessageData(FormData[] rawData)
		{
			this.RawData = rawData;
			foreach (var fe in rawData) {
				switch (fe.Type)
				{
					default:
						this.ParseError = true;
						break;

					case FormDataType.FireEvent:

						// If several records match, the last one processed sets EventClass; names
						// starting with "Emv.Tag." only set HasEmvData.
						if (fe.Name == "event") this.EventClass = PosPortalEventClass.NormalEvent;
						else if (fe.Name == "Emv.Step") this.EventClass = PosPortalEventClass.EmvEvent;
						else if (fe.Name.StartsWith("Emv.Tag.")) this.HasEmvData = true;


						if (fe.Value != null)
							AllItems[fe.Name] = fe.Value;
						// AllItems keeps empty values and Items keeps only non-empty ones, so
						// Items returns null for both missing and empty names.
						if (fe.Value != null && fe.Value.Length > 0)
							Items[fe.Name] = fe.Value;
						break;

					case FormDataType.GetVariable:
						// A get whose status byte is not 0x30 is listed by name in ErrorFields and
						// contributes no value.
						if (fe.Status != 0x30)
							this.ErrorFields.Add(fe.Name);
						else {
							if (fe.Name.StartsWith("Emv.Tag.")) this.HasEmvData = true;
							if (fe.Value != null)
								AllItems[fe.Name] = fe.Value;
							if (fe.Value != null && fe.Value.Length > 0)
								Items[fe.Name] = fe.Value;
						}
						break;

					case FormDataType.SetVariable:
						if (fe.Status != 0x30)
							this.ErrorFields.Add(fe.Name);
						break;

					case FormDataType.FormName:
						if (fe.Status == 0x31)
							InvalidForm = true;
						break;
				}
			}
		}

		public bool TryGetValue(string key, out string value) {
			value = Items[key];
			return value != null;
		}

		public void Clear() {
			foreach (var fd in RawData)
				fd.Clear();
		}

		public void Dispose() { Clear(); }
	}

	internal struct PosPortalMessageBuilder
	{
		readonly ByteArrayBuilder _bab;

		private static readonly byte[]
			GV = { 71, 86 },
			SV = { 83, 86 },
			VN = { 86, 78 },
			VV = { 86, 86 },
			FN = { 70, 78 },
			EMV_Tag_ = { 69, 77, 86, 46, 84, 97, 103, 46 };
		const byte FS = 28;

		public PosPortalMessageBuilder SetEmvEQTag(string tagId, string value)
		{
			_bab.Append(FS).Append(SV)
				.Append(FS).Append(VN).Append(EMV_Tag_).Append(tagId)
				.Append(FS).Append(VV).Append(value);
			return this;
		}

		public PosPortalMessageBuilder SetEmvTag(int tagId, String value) {
			// The string is converted to Latin-1 bytes and passed through HexUtil.HexFromBytes
			// before it is appended.
			value = HexUtil.HexFromBytes(GarlerixData.TextEncoding.GetBytes(value));
			_bab.Append(FS).Append(SV)
				.Append(FS).Append(VN).Append(EMV_Tag_).AppendHex(tagId, tagId >= 256 ? 4 : 2)
				.Append(FS).Append(VV).Append(value);
			return this;
		}

		public PosPortalMessageBuilder SetEmvTag(int tagId, long value, int size)
		{
			_bab.Append(FS).Append(SV)
				.Append(FS).Append(VN).Append(EMV_Tag_).AppendHex(tagId, tagId >= 256 ? 4 : 2)
				.Append(FS).Append(VV).AppendDec(value, size);
			return this;
		}

		public PosPortalMessageBuilder SetEmvTag(int tagId, int value, int size)
		{
			_bab.Append(FS).Append(SV)
				.Append(FS).Append(VN).Append(EMV_Tag_).AppendHex(tagId, tagId >= 256 ? 4 : 2)
				.Append(FS).Append(VV).AppendDec(value, size);
			return this;
		}

		public PosPortalMessageBuilder SetVariable(string name, string value)
		{
			_bab.Append(FS).Append(SV).Append(FS).Append(VN).Append(name).Append(FS).Append(VV).Append(value);
			return this;
		}

		public PosPortalMessageBuilder GetVariable(string name)
		{
			_bab.Append(FS).Append(GV).Append(FS).Append(VN).Append(name);
			return this;
		}

		public PosPortalMessageBuilder GotoScreen(string name)
		{
			_bab.Append(FS).Append(FN).Append(name);
			return this;
		}
		

		public static PosPortalMessageBuilder Create() {
			var bab = new ByteArrayBuilder(GarlerixData.TextEncoding);
			bab.Append((byte)'v');
			return new PosPortalMessageBuilder(bab);
		}

		public PosPortalMessageBuilder(ByteArrayBuilder bab)
		{
			_bab = bab;
		}

		public byte[] ToByteArray() { return _bab.ToByteArray(); }

		public void WriteIssuerScriptTag(ChipDataElement cde)
		{
			_bab.Append(FS).Append(SV)
				.Append(FS).Append(VN).Append(EMV_Tag_).Append("EQ12")
				.Append(FS).Append(VV).AppendHex(cde.SerializeTLV());
		}

		public void WriteEmvTag(ChipDataElement cde)
		{
			if (cde == null) return;
			// Tags 0x71 and 0x72 go out under the fixed name EQ12, with the whole serialized TLV
			// as a hex value. For other tags, 0x8A is appended as its raw value and every other
			// value as hex.
			if (cde.TagId == 0x71 ||
			    cde.TagId == 0x72) {
				WriteIssuerScriptTag(cde);
				return;
			}
			int tag = cde.TagId;
			var value = cde.Value;
			_bab.Append(FS).Append(SV)
				.Append(FS).Append(VN).Append(EMV_Tag_).AppendHex(tag, tag >= 256 ? 4 : 2)
				.Append(FS).Append(VV);

			// special cases:
			if (tag == 0x8A)
			{
				_bab.Append(value);
			} else {
				_bab.AppendHex(value);
			}
		}

	}
}
