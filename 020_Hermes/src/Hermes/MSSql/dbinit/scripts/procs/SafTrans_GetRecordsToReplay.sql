-- Ids of pending or archive-pending records due for replay and within the reject and poison
-- limits; records waiting on a SAF-id parent come last, then the least recently replayed first.
-- A NULL retry time turns replay off.
IF OBJECT_ID(N'hermes.SafTrans_GetRecordsToReplay', N'P') IS NOT NULL
    DROP PROCEDURE hermes.SafTrans_GetRecordsToReplay
GO
CREATE PROCEDURE hermes.SafTrans_GetRecordsToReplay
    @maxRejectCount int,
    @maxPoisonCount int
AS
BEGIN
    SET NOCOUNT ON

    SELECT id
    FROM hermes.SafTrans
    WHERE statusId IN (1, 5)
        AND retryAfterDtUtc <= GETUTCDATE()
        AND rejectCount <= @maxRejectCount
        AND poisonCount <= @maxPoisonCount
    ORDER BY replayGroup, replayDtUtc, id
END
GO
GRANT EXECUTE ON hermes.SafTrans_GetRecordsToReplay TO r_hermes
GO
