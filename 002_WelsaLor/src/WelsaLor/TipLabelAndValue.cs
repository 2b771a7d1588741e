namespace WelsaLor
{
    /// <summary>
    /// One preset tip button: a percentage (15 gives 0.15 and "15%") or a flat amount.
    /// </summary>
    public struct TipLabelAndValue
    {
        public string Text;
        public decimal Value;

        public TipLabelAndValue(int prompt, bool percent)
        {
            if (percent)
            {
                Value = prompt / 100m;
                Text = prompt + "%";
            }
            else
            {
                Value = prompt;
                Text = ReceiptData.ReceiptUtil.FormatCurrency(Value);
            }
        }
    }
}
