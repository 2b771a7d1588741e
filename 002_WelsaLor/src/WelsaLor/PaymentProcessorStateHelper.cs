/*
 * Shared state for payment processors. Subclasses set _responseState, which starts as None, so
 * IsApproved is false until a subclass records Approved.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace WelsaLor
{
    abstract class PaymentProcessorStateHelper
    {
        protected enum ResponseState
        {
            None = 0,
            Approved,
            Declined,
            Aborted
        };

        protected ResponseState _responseState;
        protected readonly object _lock = new object();

        public bool IsApproved
        {
            get
            {
                return _responseState == ResponseState.Approved;
            }
        }
    };
}
