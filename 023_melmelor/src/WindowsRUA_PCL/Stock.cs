/*
 * Holds a write-only ask price: each assignment stores the value and then raises AskPriceChanged
 * with it, even when the new value equals the old one.
 */
namespace WindowsRUA_PCL
{
    public class Stock
    {
        private object _askPrice;

        public object AskPrice
        {
            set
            {
                _askPrice = value;
                OnAskPriceChanged();
            }
        }

        public delegate void AskPriceChangedHandler(object sender,
            AskPriceChangedEventArgs e);

        public event AskPriceChangedHandler AskPriceChanged;

        protected void OnAskPriceChanged()
        {
            AskPriceChanged?.Invoke(this, new AskPriceChangedEventArgs(_askPrice));
        }
    }
}
