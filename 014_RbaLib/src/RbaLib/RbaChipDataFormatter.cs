/*
 * Renders chip data elements as text records: a 'D' or 'T' prefix, the tag, the value length in
 * hex, then 'h' and the hex value. Each record ends with a 0x1C separator.
 */
using MsrLib;
using System.Collections.Generic;
using System.Text;

namespace RbaLib {
  internal sealed class RbaChipDataFormatter {
    public static string FormatChipData(IEnumerable<ChipDataElement> data) {
      var sb = new StringBuilder();

      foreach (var cde in data) {
        var value = cde.Value;

        var tagInfo = cde.GetTagInfo(true);

        if (tagInfo.IsInteracTag) {
          sb.Append('D');
        }
        else {
          sb.Append('T');
        }

        sb.Append(tagInfo.TagIdString);
        sb.Append(':');

        // The length uses two hex digits below 256 and four from there up, so a 300-byte value
        // gives "012c".
        if (value.Length >= 256) {
          sb.Append(value.Length.ToString("x4"));
        }
        else {
          sb.Append(value.Length.ToString("x2"));
        }
        sb.Append(':');
        sb.Append('h');
        sb.Append(HexUtil.HexFromBytes(value));

        sb.Append('\x001C');
      }

      return sb.ToString();
    }
  }
}
