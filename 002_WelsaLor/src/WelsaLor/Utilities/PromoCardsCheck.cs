using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using MsrLib.Logging;
using Freeway.Clients.SoapWebReference;

namespace WelsaLor.Utilities
{
    public class PromoCardsCheckEntry
    {
        private string _start;
        public string Start
        {
            get { return _start; }
            set { _start = value; }
        }

        private string _end;
        public string End
        {
            get { return _end; }
            set { _end = value;  }
        }

        private string _productType;
        public string ProductType
        {
            get { return _productType; }
            set { _productType = value; } 
        }
    }

    /// <summary>
    /// Ranges are grouped by the length of Start so longer, more specific prefixes are tried first.
    /// </summary>
    [Serializable]
    public class PromoCardsCheck
    {
  
        /*
         * The array is indexed by the length of the range prefix; each slot holds the
         * entries of that length, sorted ascending by "Start". Lookups go from the
         * longest prefix to the shortest.
        */
        PromoCardsCheckEntry[][] _ranges;
        public PromoCardsCheck()
        {
        }

        public PromoCardsCheck(PromoCardsCheckEntry[] lst)
        {
            if ((lst == null) || ((lst.Length) == 0))
            {
                _ranges = new PromoCardsCheckEntry[0][] { };
                return;
            }

            // The first entry must have the longest Start, since it sizes the array; the loader
            // sorts by descending length to make that true, and a longer later entry would index
            // past the end.
            int maxlen = lst[0].Start.Length;
            _ranges = new PromoCardsCheckEntry[maxlen + 1][];

            // A slot stays null when no range has that prefix length; the lookups skip null slots.
            List<PromoCardsCheckEntry>[] lg = new List<PromoCardsCheckEntry>[maxlen + 1];
            foreach (PromoCardsCheckEntry r in lst)
            {
                int bin_prefix_length = r.Start.Length;
                if (lg[bin_prefix_length] == null)
                {
                    lg[bin_prefix_length] = new List<PromoCardsCheckEntry>();
                }
                lg[bin_prefix_length].Add(r);
            }
            for (int i = 0; i <= maxlen; i++)
            {
                if (lg[i] != null)
                {
                    _ranges[i] = lg[i].ToArray();
                }
            }
        }

        public DateTime CreateDateTime;

        /// <summary>
        /// searches the sorted ranges for the one holding the card number
        /// </summary>
        /// <param name="rangelst"></param>
        /// <param name="cardNumber"></param>
        /// <returns></returns>
        PromoCardsCheckEntry BinSearch(PromoCardsCheckEntry[] rangelst, string cardNumber)
        {
            // Linear scan, relying on each slot being sorted ascending by Start.
            if (rangelst == null || (rangelst).Length == 0)
                return null;

            for (int j = 0; j < rangelst.Length; j++)
            {
                PromoCardsCheckEntry cardRange = rangelst[j];

                // ranges are sorted by start, so once the card is below a start there is no match
                if (string.CompareOrdinal(cardNumber, cardRange.Start) < 0)
                    break;

                // End is exclusive: a card equal to End does not match this range.
                if (string.CompareOrdinal(cardNumber, cardRange.End) < 0)
                    return cardRange;
            }
            return null;
        }

        /// <summary>
        ///  when any item carries a promo code, checks that the card number
        ///  falls within one of the allowed ranges.
        /// </summary>
        /// <param name="cardNumber"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        public virtual bool Allow(string cardNumber, Item[] items)
        {
            // Null card, null items or no loaded ranges all allow the card, so an absent or empty
            // Promo file never blocks a sale.
            if (cardNumber == null)
                return true;

            if (items == null)
                return true;

            // no ranges loaded, then go ahead
            if (_ranges == null || _ranges.Length == 0)
                return true;

            bool isPromo = false;

            // The range check is done only when at least one item has a non-empty promo code.
            foreach (var i in items)
            {
                if (string.IsNullOrEmpty(i.promoCode))
                    continue;

                isPromo = true;
                break;
            }

            if (!isPromo)
                return true;

            // now let's check

            PromoCardsCheckEntry lookup = null;
        
            // Walks from the longest prefix length down and stops at the first slot that yields a
            // match.
            for (int i = _ranges.Length - 1; (i >= 0) && (lookup == null); i--)
            {
                if (_ranges[i] != null)
                {
                    lookup = BinSearch(_ranges[i], cardNumber);
                }
            }

            if (lookup == null)
                return false;

            return true;
        }

        /// <summary>
        /// Returns the range entry holding the card number, or null if there is none
        /// </summary>
        /// <param name="cardNumber"></param>
        /// <returns></returns>
        public virtual PromoCardsCheckEntry LookupPrefix(string cardNumber) 
        {
            // Unlike Allow, this returns null rather than allowing when nothing is loaded.
            if (cardNumber == null || _ranges == null)
                return null;

            PromoCardsCheckEntry lookup = null;
            for (int i = _ranges.Length - 1; (i >= 0) && (lookup == null); i--)
            {
                if (_ranges[i] != null)
                {
                    lookup = BinSearch(_ranges[i], cardNumber);
                }
            }

            return lookup;
        }
    }

    public class PromoCardsCheckManager
    {
        const string DEFAULT_PromoFile = @"%PROGRAMDATA%\PellaRen\Freeway Commerce Connect\Promo.DAT";

        static  IMsrLogger _logger = null;
           
        static PromoCardsCheck _PromoCardsCheck = null;

        /// <summary>
        /// First access creates an empty check and tries to load the file; a missing file leaves
        /// the empty check, which allows every card.
        /// </summary>
        public static PromoCardsCheck PromoCardsCheck
        {
            get
            {
                // No lock: concurrent first reads may each create and load an instance, and the
                // last assignment wins.
                if (_PromoCardsCheck == null)
                {
                    _PromoCardsCheck = new PromoCardsCheck();

                    Update();
                }
                return _PromoCardsCheck;
            }
        }

        private static void LoadFromFile(string fileName)
        {
            // Tab-separated file with Start, End and ProductType columns.
            DataTable invTab = CsvReader.ReadFile(fileName, '\t');

            List<PromoCardsCheckEntry> lst = new List<PromoCardsCheckEntry>();

            foreach (DataRow r in invTab.Rows)
            {
                PromoCardsCheckEntry c = new PromoCardsCheckEntry()
                {
                    Start = r?["Start"].ToString(),
                    End = r?["End"].ToString(),
                    ProductType = r?["ProductType"].ToString()
                };

                lst.Add(c);
            }

            // now sort them by length of bin, and then by range of bin,
            // essential for the search by the range, then by the length...
            _PromoCardsCheck = new PromoCardsCheck(lst.OrderByDescending(p => p.Start.Length).ThenBy(p => p.Start).ToArray());
            // Marks the check as loaded so Update does not read the file again.
            _PromoCardsCheck.CreateDateTime = DateTime.Now;
        }

        // reads from a file and updates the current contents
        private static void Update()
        {
            // the file is only read once
            if (_PromoCardsCheck.CreateDateTime == DateTime.MinValue)
            {
                string filename = ConfigurationManagerEx.GetStringSetting("PromoFile", DEFAULT_PromoFile);

                // Expands %PROGRAMDATA% and similar variables in either the default or the
                // configured path.
                var fileName = Environment.ExpandEnvironmentVariables(filename);

                FileInfo fi = new FileInfo(fileName);
                if (fi.Exists)
                {
                    LoadFromFile(fi.FullName);
                }
            }
        }
    }

}
