/*
 * Payment operation: a general operation that also updates the display and adds payment state,
 * card-read skipping, signature and cancel controls.
 */
using System;

namespace MsrLib {
    public interface IMsrPaymentOperation : IMsrOperation, IDisposable, IMsrUpdateDisplay {
        #region Payment Specific Methods

        PaymentState PaymentState { get;  }

        void SkipCardReadEvent(PaymentOptions updatedOptions);
        void CancelSignaturePrompt();
        void EnableUserCancel();

        #endregion
    }
}
