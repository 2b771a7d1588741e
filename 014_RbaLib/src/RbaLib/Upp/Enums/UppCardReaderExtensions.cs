/*
 * Tests whether every reader flag in the target set is also set in the active readers; an empty
 * target always matches.
 */
using System;

namespace RbaLib.Upp.Enums
{
    internal static class UppCardReaderExtensions
    {
        public static Boolean MatchesAllReaders(this UppCardReader activeReaders, UppCardReader targetReaders)
        {
            return (activeReaders & targetReaders) == targetReaders;
        }
    }
}
