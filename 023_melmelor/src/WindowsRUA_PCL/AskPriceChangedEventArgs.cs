/*
 * Carries the new ask price, as an untyped object, to AskPriceChanged subscribers; the value is
 * fixed at construction.
 */
using System;

namespace WindowsRUA_PCL
{
    public class AskPriceChangedEventArgs : EventArgs
    {
        private object _askPrice;

        public AskPriceChangedEventArgs(object askPrice)
        {
            _askPrice = askPrice;
        }

        public object AskPrice
        {
            get { return _askPrice; }
        }
    }
}
