/*
 * Data holder for a check result: identifiers, status, return fee and note, and approval and
 * denial values, all stored as strings.
 */
namespace WelsaLor
{
    public class CheckResponse
    {
        public string checkNumber;
        public string merchantId;
        public string terminalId;
        public string traceId;
        public string transactionStatus;
        public string returnFee;
        public string returnNote;
        public string approvalCode;
        public string denialRecordNumber;
    }
}
