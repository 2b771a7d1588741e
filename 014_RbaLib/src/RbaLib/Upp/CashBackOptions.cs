using System;
using System.Collections.Generic;

namespace RbaLib.Upp
{
    /// <summary>
    /// The cashback settings of the terminal (configuration group 2): the maximum amount and the
    /// four quick-select amounts, all in minor units, and whether amounts are shown without cents.
    /// Cashback is enabled when a maximum is set.
    /// </summary>
    internal sealed class CashBackOptions
    {
        private readonly int[] _quickSelectOptions;

        public int MaxCashback { get; }

        public bool Enabled
        {
            get { return MaxCashback > 0; }
        }

        public bool HideCents { get; }

        public CashBackOptions(int maxCashback, IList<int> quickSelectOptions, bool hideCents)
        {
            MaxCashback = maxCashback;
            HideCents = hideCents;
            _quickSelectOptions = new int[quickSelectOptions.Count];
            quickSelectOptions.CopyTo(_quickSelectOptions, 0);
        }

        /// <summary>The amount of quick-select key 1 to 4.</summary>
        public int GetQuickSelectOption(int selection)
        {
            if (selection < 1 || selection > _quickSelectOptions.Length)
                throw new ArgumentOutOfRangeException("selection", selection, "Quick select option must be 1 to " + _quickSelectOptions.Length);
            return _quickSelectOptions[selection - 1];
        }
    }
}
