/*
 * Holds a fixed set of processor response codes for which a receipt should be printed; ShouldPrint
 * is an exact, case-sensitive membership test.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace WelsaLor.GiftCardUtilities.GiveX
{
    internal class GivexErrorCodes
    {
        private readonly ReadOnlyCollection<string> errorCodesToPrint;

        public GivexErrorCodes(IEnumerable<string> errorCodes)
        {
            // ToList copies the codes, so later changes to the source don't affect this set.
            errorCodesToPrint = new ReadOnlyCollection<string>(errorCodes.ToList());
        }

        public bool ShouldPrint(string givexerrorcode)
        {
            return errorCodesToPrint.Contains(givexerrorcode);
        }
    }
}
