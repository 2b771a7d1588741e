/*
 * Maps card-number prefixes to BinMapEntry records. The constructor groups the entries by the
 * length of their Start string. LookupPrefix drops everything from the first X or x, then tries
 * the groups from the longest Start length down to the shortest and returns the first entry whose
 * range holds the number, so a longer prefix wins over a shorter one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelsaLor.Utilities
{
    public class BinMapEntry
    {
        public string Start { get; set; }
        public string End { get; set; }
        public string MinLen { get; set; }
        public string MaxLen { get; set; }
        public string Check { get; set; }
        public string CardType { get; set; }
        public string IssuerName { get; set; }
        public string PosiTouchValue { get; set; }
        public string IssuerEntryName { get; set; }
        public string BrandCode { get; set; }
    }

    
    [Serializable]
    public class BinMap : IBinMap 
    {
        readonly BinMapEntry[][] _entriesByLength; // jagged array indexed by Start length
        readonly bool _hasBrandCode;
        public bool UseBrandCode { get { return _hasBrandCode; } }

        

        private object ToDump()
        {
            return _entriesByLength;
        }

        // Returns matching BinMapEntry
        private static BinMapEntry BinSearch(BinMapEntry[] rangelst, string cardNumber)
        {
            if (rangelst == null || rangelst.Length == 0)
                return null;

            for (int i = 0; i < rangelst.Length; ++i)
            {
                BinMapEntry e = rangelst[i];
                // Each group must be sorted by Start in ordinal order. The scan stops at the first
                // Start above the number and returns the first entry whose End is above it. For
                // example, with Start "4000" and End "4001", "4000123" compares above "4000" and
                // below "4001", so it matches.
                if (string.CompareOrdinal(cardNumber, e.Start) < 0)
                    break; // not found
                if (string.CompareOrdinal(cardNumber, e.End) < 0)
                    return e; // found
            }
            return null;
        }

        public BinMap(BinMapEntry[] lst, bool hasBrandCode)
        {
            _hasBrandCode = hasBrandCode;
            // A null or empty list gives an empty table, and every lookup on it returns null.
            if (lst == null || lst.Length == 0)
            {
                this._entriesByLength = new BinMapEntry[0][];
                return;
            }

            // Split entries into separate arrays
            // identified by BinMapEntry.Start.Length
            int maxLng = lst[0].Start.Length;
            // The first entry's Start length sizes both arrays, so no entry may have a longer
            // Start. Lengths with no entries stay null, and LookupPrefix skips them.
            this._entriesByLength = new BinMapEntry[maxLng + 1][];

            // make temporary lists to avoid a separate iteration to count
            List<BinMapEntry>[] b = new List<BinMapEntry>[maxLng + 1];
            foreach (BinMapEntry bme in lst)
            {
                int idx = bme.Start.Length;
                if (b[idx] == null)
                    b[idx] = new List<BinMapEntry>();
                b[idx].Add(bme);
            }
            for (int i = 0; i <= maxLng; ++i)
            {
                if (b[i] != null)
                    _entriesByLength[i] = b[i].ToArray();
            }
        }

        public DateTime CreateDateTime { get; } = DateTime.Now;

        public BinMapEntry LookupPrefix(string cardNumber)
        {
            if (cardNumber == null)
                return null;

            // Ignore the masked part of the card number from the first X or x.
            // Since we don't know any details about it.
            int pos = cardNumber.IndexOfAny(new[] { 'X', 'x' });
            if (pos >= 0)
                cardNumber = cardNumber.Substring(0, pos);

            BinMapEntry ple = null;
            for (int i = _entriesByLength.Length - 1; i >= 0 && ple == null; --i)
            {
                if (_entriesByLength[i] != null)
                    ple = BinSearch(_entriesByLength[i], cardNumber);
            }

            return ple;
        }
     }
}
