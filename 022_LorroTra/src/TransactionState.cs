/*
 * The states are grouped by card path: idle and waiting, contact EMV insertion, removal and
 * unknown AID, contactless reads, fallback swipe, and swipe reads with reswipe.
 */
namespace LorroTra
{
    /// <summary>
    /// Roam States that can occur during a transaction
    /// </summary>
    public enum TransactionState
    {
        Idle,
        WaitingForCardReadResponse,

        EmvContactCardInserted,
        EmvContactWaitForCardRemoval,
        EmvContactBadReadWaitForCardRemoval,
        EmvContactRemoveCardAlreadySent,
        EmvContactWaitForUnknownAid,
        EmvContactUnknownAidWaitForIccError,

        EmvContactlessCardRead,
        EmvContactlessBadRead,

        WaitForFallbackSwipeRead,

        SwipeCardRead,
        SwipeBadReadReswipe,
        SwipeBadRead
    };
}
