/*
 * Maps a card number to a one-character card type using masks parsed, in order, from a
 * semicolon-separated definition. The first matching entry wins, and the code '-' marks a chip
 * card.
 */
using MsrLib;
using System.Collections.Generic;

namespace RbaLib {
  internal class RbaBinMap {
    struct CardTypeMapEntry {
      public string Mask;
      public char CardTypeCode;

      public static CardTypeMapEntry Parse(string entry_def) {
        CardTypeMapEntry result;
        result = new CardTypeMapEntry();

        // Only entries of exactly 10 characters fill the fields: a nine-character mask, then the
        // type code. Other lengths still add an entry with the default values.
        if (entry_def.Length == 10) {
          result.Mask = entry_def.Substring(0, 9);
          result.CardTypeCode = entry_def[9];
        }

        return result;
      }
    }

    private CardTypeMapEntry[] _map;

    public RbaBinMap(string map_definition) {
      _map = ParseCardTypeMapDef(map_definition);
    }

    public char GetCardType(string bin, string src, char default_value, bool fallback_mode, out bool is_chip_card) {
      var full_pan = bin + src;

      is_chip_card = false;
      foreach (var entry in _map) {
        if (MsrLibUtil.IsMaskMatch(entry.Mask, full_pan)) {
          // In fallback mode a '-' match only sets is_chip_card. The search then continues, so a
          // later entry or default_value supplies the type.
          if (entry.CardTypeCode == '-') {
            is_chip_card = true;
            if (fallback_mode) {
              continue;
            }
          }
          return entry.CardTypeCode;
        }
      }

      return default_value;
    }

    private static CardTypeMapEntry[] ParseCardTypeMapDef(string s) {
      var list = new List<CardTypeMapEntry>();
      foreach (var def in s.Split(';')) {
        if (def.Length == 0) {
          continue;
        }
        var map = CardTypeMapEntry.Parse(def);
        list.Add(map);
      }

      return list.ToArray();
    }
  }
}
