/*
 * Mutable value type holding one payment's invoice, masked PAN, amount, mode, request ID and
 * response, with a reset, a field-by-field copy and a text form for logging.
 */
using WelsaLor.TransFlow;

namespace OperaServiceLibrary.VSCA
{
    internal struct PaymentInfo
    {
        public string invoice;
        public string panMasked;
        public decimal amount;
        public TransMode trxnMode;
        public string requestID;
        public VscaPaymentRespMessage response;

        public void Clear()
        {
            this.amount = 0.0M;
            this.invoice = null;
            this.panMasked = null;
            this.requestID = null;
            this.response = null;
            this.trxnMode = TransMode.Unspecified;
        }

        /// <summary>
        /// Overwrites all six fields of this instance; since this is a struct, calling it on a
        /// temporary copy leaves the original unchanged.
        /// </summary>
        public void Copy(PaymentInfo other)
        {
            this.amount = other.amount;
            this.invoice = other.invoice;
            this.panMasked = other.panMasked;
            this.requestID = other.requestID;
            this.response = other.response;
            this.trxnMode = other.trxnMode;
        }

        /// <summary>
        /// Shows N/A for a null invoice or PAN; requestID and response are left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format("invoice = {0}, panMasked = {1}, trxnMode = {2}, amount = {3}",
                this.invoice == null ? "N/A" : this.invoice,
                this.panMasked == null ? "N/A" : this.panMasked,
                this.trxnMode,
                this.amount);
        }
    }
}
