using System.Collections.Generic;

namespace WelsaLor.Utilities
{
    public static class LaneError
    {
        /// <summary>
        /// The error codes of an offline decline.
        /// </summary>
        public static readonly ICollection<string> OFFLINEDECLINES = new HashSet<string>
        {
            ErrorCode.OfflineDecline,
            ErrorCode.OfflineDeclineAmountExceeded,
            ErrorCode.OfflineDeclineDaysExceeded,
        };
    }
}
