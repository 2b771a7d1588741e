/*
 * Maps a card number to a CardBrand by matching its leading digits against inclusive prefix
 * ranges. Ranges are grouped by prefix length in a SortedList ordered longest first, so GetBrand
 * tries 6-digit ranges before 4-, 3-, 2- and 1-digit ones. Within one length, ranges are checked
 * in the order they were added, and the first match wins. The static constructor loads a default
 * table, and ClearBinMap with the public string-brand AddBrand lets callers replace or extend it
 * for all users of this static class.
 */
using System;
using System.Collections.Generic;
using MsrLib.Enums;
using System.Resources;

namespace RbaLib.Utilities
{
    internal static class BinMap
    {
        // The int key is the number of characters to match against
        // This allows us to perform different length matches against the card string.
        private static SortedList<int, List<BinMapNode>> _nodes;

        static BinMap()
        {
            // BinMapComparer reverses integer order, so the longest prefixes come first.
            _nodes = new SortedList<int, List<BinMapNode>>(new BinMapComparer());

            // Mastercard
            AddBrand(CardBrand.MasterCard, "2221", "2720");
            
            //DinersClub
            AddBrand(CardBrand.DinersClub, "300", "305");

            // Amex
            AddBrand(CardBrand.AmericanExpress, "34");

            // JCB
            AddBrand(CardBrand.JCB, "3528", "3589");

            //DinersClub
            AddBrand(CardBrand.DinersClub, "36");

            // Amex
            AddBrand(CardBrand.AmericanExpress, "37");

            //DinersClub
            AddBrand(CardBrand.DinersClub, "38");

            // Visa
            AddBrand(CardBrand.Visa, "4");

            // Mastercard
            AddBrand(CardBrand.MasterCard, "51", "55");
            

            // Discover
            AddBrand(CardBrand.Discover, "6011");
            // NOTE: ranges might require special criteria (based on bank identification, e.g. 622126 to 622925 covers
            // several different types of cards with different behaviors and capabilities)
            AddBrand(CardBrand.UnionPay, "622126", "622925");
            // These six-digit ranges are checked before any shorter prefix, whatever order they
            // were added in.
            AddBrand(CardBrand.UnionPay, "624000", "626999");
            AddBrand(CardBrand.UnionPay, "628200", "628899");
            AddBrand(CardBrand.UnionPay, "810000", "810999");
            AddBrand(CardBrand.UnionPay, "811000", "813199");
            AddBrand(CardBrand.UnionPay, "813200", "815199");
            AddBrand(CardBrand.UnionPay, "815200", "816399");
            AddBrand(CardBrand.UnionPay, "816400", "817199");

            // Discover
            AddBrand(CardBrand.Discover, "644", "649");
            AddBrand(CardBrand.Discover, "65");
        }


        public static CardBrand GetBrand(string cardNumber)
        {
            // Null or empty input yields Unknown rather than an exception.
            if (String.IsNullOrEmpty(cardNumber))
            {
                return CardBrand.Unknown;
            }

            foreach (var iin in _nodes)
            {
                // Prefix lengths longer than the card number are skipped, so a 3-digit input never
                // matches a 4-digit range.
                if (iin.Key <= cardNumber.Length)
                {
                    foreach (var brand in iin.Value)
                    {
                        string value = cardNumber.Substring(0, iin.Key);
                        // Ordinal comparison of equal-length digit strings follows numeric order.
                        // For example, "2230" lies within "2221" to "2720", while "2721" does not.
                        if (String.CompareOrdinal(value, brand.Start) >= 0
                            && String.CompareOrdinal(value, brand.End) <= 0)
                        {
                            return brand.Brand;
                        }
                    }
                }
            }
            return CardBrand.Unknown;
        }


        /// <summary>
        /// A single prefix is stored as a range whose start and end are the same.
        /// </summary>
        private static void AddBrand(CardBrand brand, string prefix)
        {
            AddBrand(brand, prefix, prefix);
        }

        private static void AddBrand(CardBrand brand, string start, string end)
        {
            if (String.IsNullOrEmpty(start))
            {
                throw new ArgumentNullException("start");
            }

            if (String.IsNullOrEmpty(end))
            {
                throw new ArgumentNullException("end");
            }

            // Equal lengths are required because ranges are grouped and compared by length.
            if (start.Length != end.Length)
            {
                throw new ArgumentOutOfRangeException("Start and end lengths must be equal");
            }

            // Reversed bounds are swapped rather than rejected.
            if (String.CompareOrdinal(start, end) > 0)
            {
                string temp = start;
                start = end;
                end = temp;
            }

            BinMapNode n = new BinMapNode(brand, start, end);

            // Duplicates and overlaps are accepted. For the same length, the range added earlier
            // wins in GetBrand.
            if (_nodes.ContainsKey(start.Length))
            {
                _nodes[start.Length].Add(n);
            }
            else
            {
                _nodes.Add(start.Length, new List<BinMapNode>() { n });
            }
        }

        private struct BinMapNode
        {
            public readonly string Start;
            public readonly string End;
            public readonly CardBrand Brand;

            public BinMapNode(CardBrand brand, string start, string end)
            {
                this.Start = start;
                this.End = end;
                this.Brand = brand;
            }
        }

        private class BinMapComparer : Comparer<int>
        {
            public override int Compare(int x, int y)
            {
                // y.CompareTo(x) sorts keys in descending order.
                return y.CompareTo(x);
            }
        }

        
        /// <summary>
        /// After clearing, every number maps to Unknown until ranges are added again.
        /// </summary>
        public static void ClearBinMap()
        {
            _nodes.Clear();
        }

        /// <summary>
        /// Adds a range by brand name. An unrecognized name becomes Unknown, and such a range still
        /// matches and ends the search with Unknown.
        /// </summary>
        public static void AddBrand(string brand, string start, string end)
        {
            AddBrand(TranslateBrand(brand), start, end);
        }


        private static CardBrand TranslateBrand(string brand)
        {
            // Matching is case-insensitive through ToUpper; a null brand throws
            // NullReferenceException.
            switch (brand.ToUpper())
            {
            case "MC":
            case "MASTERCARD":
                return CardBrand.MasterCard;
            case "VI":
            case "VISA":
                return CardBrand.Visa;
            case "INTERAC":
                return CardBrand.Interac;
            case "AMEX":
            case "AMERICANEXPRESS":
                return CardBrand.AmericanExpress;
            case "DISC":
            case "DISCOVER":
                return CardBrand.Discover;
            case "DINERSCLUB":
                return CardBrand.DinersClub;
            case "USDEBIT":
                return CardBrand.UsDebit;
            case "UNIONPAY":
            case "CHINAUNIONPAY":
                return CardBrand.UnionPay;
            case "JCB":
                return CardBrand.JCB;
            case "UNKNOWN":
            default:
                return CardBrand.Unknown;
            }
        }
    }
}
