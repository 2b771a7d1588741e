using MsrLib.Enums;

namespace MsrLib {
    /// <summary>
    /// Callbacks of a BinmapLookupRequest event: the caller looks the card range up and answers
    /// with the card type and brand.
    /// </summary>
    public interface IBinmapLookupEventCallbacks : IMsrEventCallbacks
    {
        string CardType { get; }

        CardBrand CardBrand { get; }

        object State { get; }

        void ProcessBinmapLookupResponse(string cardType, CardBrand cardBrand);
    }
}
