using System.Threading;

namespace WelsaLor
{
    /// <summary>
    /// Asks the customer for a tip on BaseAmount: three preset buttons (percentages when
    /// PercentTip is set) or another amount.
    /// </summary>
    public class PromptForTipRequest
    {
        public CancellationToken CancellationToken;
        public decimal BaseAmount;
        public bool PercentTip;
        public TipLabelAndValue Value1;
        public TipLabelAndValue Value2;
        public TipLabelAndValue Value3;
        public int Timeout = System.Threading.Timeout.Infinite;
    }
}
