/*
 * Converts between byte buffers and ChipDataElement lists in a fixed layout: a two-byte tag and a
 * two-byte length, both big-endian, then the value. ParseTlvData walks the records and drops some
 * card-data tags once the E2EE tag has appeared. The encode methods write elements back in the
 * same layout.
 */
using MsrLib;
using System;
using System.Collections.Generic;
using System.IO;

namespace RbaLib {
  internal static class CpxTlvParser {
    /// <summary>
    /// These tags are skipped only when they come after a 0xFF1D record. Earlier occurrences in the
    /// buffer are kept.
    /// </summary>
    private static readonly int[] E2EEIgnoreTags = new[]
    {
                    0x57,
                    0x5A,
                    0x5F24,
    };

    public const int ChipTag_VegaE2EEData = 0xFF1D;

    public const int ChipTag_VegaIssuerScriptResults = 0xDF11;

    public const int ChipTag_Vega_TACDefault = 0xDF03;

    public const int ChipTag_Vega_TACDenial = 0xDF04;

    public const int ChipTag_Vega_TACOnline = 0xDF05;

    public static ChipDataElement[] ParseTlvData(byte[] buffer, int offset, int count) {
      var list = new List<ChipDataElement>();

      bool hasE2EE = false;

      // Comparing offset with Length - count avoids overflowing offset + count for large inputs.
      if (offset < 0 || count < 0 || offset > buffer.Length - count) {
        throw new ArgumentOutOfRangeException(nameof(count), "TLV data range exceeds the buffer.");
      }

      int endOffset = offset + count;
      while (offset < endOffset) {
        // Each record needs four header bytes. Three trailing bytes throw instead of being read
        // past the end.
        if (endOffset - offset < 4) {
          throw new ArgumentException("TLV record header is truncated.", nameof(buffer));
        }

        // tag is two bytes big-endian
        int tag = (buffer[offset++] << 8);
        tag |= buffer[offset++];

        // length is two bytes big-endian

        int length = (buffer[offset++] << 8);
        length |= buffer[offset++];

        if (length > endOffset - offset) {
          throw new ArgumentException("TLV record length exceeds the available data.", nameof(buffer));
        }

        if (tag == ChipTag_VegaE2EEData) {
          hasE2EE = true;
        }
        else if (hasE2EE && Array.IndexOf(E2EEIgnoreTags, tag) >= 0) {
          offset += length;
          continue;
        }

        var cde = new ChipDataElement(tag, new ArraySegment<byte>(buffer, offset, length));

        list.Add(cde);

        offset += length;
      }

      return list.ToArray();
    }

    public static void EncodeTlvElement(Stream ms, ChipDataElement cde) {
      if (cde == null) {
        return;
      }
      ms.WriteByte((byte)(cde.TagId >> 8));
      ms.WriteByte((byte)(cde.TagId & 0xff));
      var buffer = cde.Value;
      ms.WriteByte((byte)(buffer.Length >> 8));
      ms.WriteByte((byte)(buffer.Length & 0xff));
      ms.Write(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// A null sequence yields null, while an empty one yields an empty array. Null entries are
    /// skipped by EncodeTlvElement.
    /// </summary>
    public static byte[] EncodeTlvData(IEnumerable<ChipDataElement> elements) {
      if (elements == null) {
        return null;
      }
      var ms = new MemoryStream();
      EncodeTlvDataTo(ms, elements);
      return ms.ToArray();
    }

    public static void EncodeTlvDataTo(Stream ms, IEnumerable<ChipDataElement> elements) {
      foreach (var cde in elements) {
        EncodeTlvElement(ms, cde);
      }
    }
  }
}
