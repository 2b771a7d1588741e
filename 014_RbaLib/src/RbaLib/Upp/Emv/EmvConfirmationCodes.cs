/*
 * Defines one-letter confirmation codes; any use of FallbackToSwipe fails to compile, because its
 * Obsolete attribute sets error to true.
 */
using System;

namespace RbaLib.Upp.Emv
{
    internal static class EmvConfirmationCodes
    {
        public const string Approved = "A";
        public const string Declined = "D";
        public const string RefundCompleted = "C";
        public const string Error = "E";

        [Obsolete("Not implemented on UPP", true)]
        public const string FallbackToSwipe = "F";
    }
}
