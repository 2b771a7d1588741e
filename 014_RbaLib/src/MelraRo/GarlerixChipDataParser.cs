using System;
using System.Collections.Generic;
using System.Globalization;
using MsrLib;
using MsrLib.Logging;

namespace MelraRo
{
	/// <summary>
	/// The EMV data of a GARLERIX message: every "Emv.Tag.&lt;hex tag id&gt;" variable, its value in
	/// hex (tag 8A in plain text, as PosPortalMessageBuilder.WriteEmvTag sends it). The terminal's
	/// own EQ tags and the encrypted track are not EMV elements and are skipped. Tags 57 and 5A
	/// are filed as the masked track 2 and PAN (0x2057, 0x205A), as the RBA parser does.
	/// </summary>
	internal sealed class GarlerixChipDataParser
	{
		private const string EmvTagPrefix = "Emv.Tag.";

		private readonly List<ChipDataElement> _elements = new List<ChipDataElement>();

		private GarlerixChipDataParser()
		{
		}

		public static GarlerixChipDataParser ParseChipData(LogShim logger, PosPortalMessageData ppmd)
		{
			var parser = new GarlerixChipDataParser();
			foreach (FormData fd in ppmd.RawData)
			{
				if (fd.Name == null || fd.Value == null || !fd.Name.StartsWith(EmvTagPrefix, StringComparison.OrdinalIgnoreCase))
					continue;
				string tagText = fd.Name.Substring(EmvTagPrefix.Length);
				int tagId;
				if (!int.TryParse(tagText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out tagId))
					continue;
				byte[] value;
				try
				{
					value = tagId == 0x8A ? GarlerixData.TextEncoding.GetBytes(fd.Value) : HexUtil.HexToBytes(fd.Value);
				}
				catch (Exception ex)
				{
					logger.LogMessage(MsrLogLevel.Warning, "Ignoring EMV tag {0} with a bad value: {1}", tagText, ex.Message);
					continue;
				}
				if (tagId == 0x57 || tagId == 0x5A)
					tagId |= 0x2000;
				parser._elements.Add(new ChipDataElement(tagId, value));
			}
			return parser;
		}

		public ChipData GetChipData()
		{
			return new ChipData(_elements.ToArray());
		}
	}
}
