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
    }
}
