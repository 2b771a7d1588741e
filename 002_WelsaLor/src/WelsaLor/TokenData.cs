/*
 * A serializable holder for a request id, flags, URL, card fields and line items. IsToken tells a
 * token from a plain card number by its length.
 */
using System;
using Freeway.Clients.SoapWebReference;

namespace WelsaLor
{
    [Serializable]
    public class TokenData
    {
        public string RequestId { get; set; }

        public bool UseDcc { get; set; }

        public bool Void { get; set; }

        public string Url { get; set; }

        public string CardNumber { get; set; }

        public string ExpiryDate { get; set; }

        public string CvNumber { get; set; }

        public string ChipData { get; set; }

        public string SigData { get; set; }

        /// <summary>
        /// Anything longer than 19 characters counts as a token; for example, a 16-digit number
        /// gives false.
        /// </summary>
        public bool IsToken { get { return CardNumber.Length > 19; } }

        public Item[] Items { get; set; }
    }
}
