namespace WelsaLor
{
    /// <summary>
    /// The decision of a transaction response; ToShortString gives its one-letter wire code.
    /// </summary>
    public enum TransactionDecision
    {
        Approval,
        Error,
        Failure,
        UnableToComplete,
    }

    public static class TransactionDecisionExtensions
    {
        /// <summary>
        /// A, E, F, and R for a transaction that could not be carried out (as for a lane with no
        /// device).
        /// </summary>
        public static string ToShortString(this TransactionDecision decision)
        {
            switch (decision)
            {
                case TransactionDecision.Approval: return "A";
                case TransactionDecision.Error: return "E";
                case TransactionDecision.Failure: return "F";
                default: return "R";
            }
        }
    }
}
