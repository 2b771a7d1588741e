namespace WelsaLor
{
    public static class RequestChecker
    {
        /// <summary>
        /// True for a request that was approved offline (and is now replayed or completed).
        /// </summary>
        public static bool IsTransactionRequestOfflineAndNotNull(TransactionRequest request)
        {
            return request != null && request.Offline;
        }
    }
}
