/*
 * Lists transaction-flow commands with fixed numeric values 0 to 10, from sign-on and sign-off to
 * ending a transaction.
 */
namespace WelsaLor.TransFlow
{
    public enum TransactionFlowCommands
    {
        SignOn = 0,
        SignOff = 1,
        BeginTrans = 2,
        BeginRead = 3,
        BeginPayment = 4,
        UpdateDisplay = 5,
        CompleteReferral = 6,
        CompleteSignature = 7,
        WaitEvent = 8,
        AbortFlow = 9,
        EndTrans = 10,
    }
}
