using System;

namespace MsrLib.Mock
{
    /// <summary>
    /// BeginPayment and ContinuePayment of the mock device: the payment options in force.
    /// </summary>
    public class MockPaymentEventArgs : EventArgs
    {
        public MockPaymentEventArgs(PaymentOptions options)
        {
            Options = options;
        }

        public PaymentOptions Options { get; private set; }
    }
}
