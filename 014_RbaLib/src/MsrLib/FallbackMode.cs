using System;

namespace MsrLib
{
    /// <summary>
    /// Why a chip card was read by another technology (swipe or key entry).
    /// </summary>
    [Serializable]
    public enum FallbackMode : int
    {
        NoFallback = 0,
        Technical = 1,
        BrandNotPresent = 2,

        // Other names the callers use: the receipt code is "B" for BrandNotPresent and "T" for
        // Technical (MsrEventArgs.MapFallbackMode).
        None = NoFallback,
        Manual = BrandNotPresent,
        SwipedFallback = BrandNotPresent,
        KeyedFallback = Technical,
        NONE = NoFallback,
        EMV_FALLBACK = Technical,
        CONTACTLESS_EMV_FAILURE = Technical,
    }
}
