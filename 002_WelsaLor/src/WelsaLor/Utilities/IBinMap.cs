using System;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// A card-range table: the entry (card type, issuer, brand code) of a card number.
    /// </summary>
    public interface IBinMap
    {
        BinMapEntry LookupPrefix(string cardNumber);

        DateTime CreateDateTime { get; }

        /// <summary>
        /// True when the table carries brand codes.
        /// </summary>
        bool UseBrandCode { get; }
    }
}
