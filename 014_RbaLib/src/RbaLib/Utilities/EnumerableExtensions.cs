/*
 * Folds each item's hash code into one order-sensitive value for a whole sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace RbaLib.Utilities
{
    internal static class EnumerableExtensions
    {
        public static int GetSequenceHashCode<T>(this IEnumerable<T> sequence)
        {
            // An empty sequence returns the seed unchanged.
            return sequence.Aggregate(
                -1551861645,
                (current, item) => current * -1521134295 + item.GetHashCode());
        }
    }
}
