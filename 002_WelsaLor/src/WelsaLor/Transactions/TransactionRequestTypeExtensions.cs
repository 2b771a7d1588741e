/*
 * Sorts a TransactionRequest into exactly one TransactionRequestType by testing its flags in a
 * fixed priority order, and the first match wins. A request with none of them set is a
 * PaymentFlow. The order matters: a request with both CreateTokenOnly and CardRead set is classed
 * as CreateTokenOnly, and DCCInquiryOnly outranks an Inquiry transaction type.
 */
namespace WelsaLor.Transactions
{
    public static class TransactionRequestTypeExtensions
    {
        public static TransactionRequestType GetTransactionRequestType(this TransactionRequest self)
        {
            if (self.DCCInquiryOnly)
            {
                return TransactionRequestType.DccInquiryOnly;
            }
            if (self.TransactionType == TransactionType.Inquiry)
            {
                return TransactionRequestType.Inquiry;
            }
            if (self.CreateTokenOnly)
            {
                return TransactionRequestType.CreateTokenOnly;
            }
            if (self.ForceDeviceUpdate)
            {
                return TransactionRequestType.ForceDeviceUpdate;
            }
            // Case-insensitive, so "Check" or "CHECK" also match. A null CardType skips this test.
            if (self.CardType?.ToLower() == "check")
            {
                return TransactionRequestType.CardTypeIsCheck;
            }
            if (self.CardRead)
            {
                return TransactionRequestType.CardRead;
            }
            if (self.GetSignature)
            {
                return TransactionRequestType.GetSignature;
            }
            if (self.SupportDeviceInfo)
            {
                return TransactionRequestType.SupportDeviceInfo;
            }
            if (self.SupportDeviceReset)
            {
                return TransactionRequestType.SupportDeviceReset;
            }
            if (self.IsDccOnDeviceRequest)
            {
                return TransactionRequestType.RunDccAndCapture;
            }
            return TransactionRequestType.PaymentFlow;
        }
    }
}
