-- Records with an update not yet acknowledged.
IF OBJECT_ID(N'hermes.SafTrans_GetUpdatedRecords', N'P') IS NOT NULL
    DROP PROCEDURE hermes.SafTrans_GetUpdatedRecords
GO
CREATE PROCEDURE hermes.SafTrans_GetUpdatedRecords
AS
BEGIN
    SET NOCOUNT ON

    SELECT t.id, t.safRequestId, t.requestTypeId, t.noVoidCode, t.requestDataFormat, t.requestData,
        t.statusId,
        CASE WHEN t.lockInstanceId > 0 AND t.lockDtUtc >= DATEADD(minute, -15, GETUTCDATE()) THEN 1 ELSE 0 END AS lockStatusId,
        t.responseStatusId, t.parentRequestIdTypeId, t.parentRequestId, t.rejectCount, t.poisonCount,
        t.retryAfterDtUtc, t.eventCounter, t.ackDtUtc, t.createDtUtc, t.updateDtUtc, t.replayDtUtc,
        r.responseDataFormat, r.responseData, r.realRequestId
    FROM hermes.SafTrans t
        LEFT JOIN hermes.SafTransResult r ON r.id = t.id
    WHERE t.ackDtUtc IS NULL
END
GO
GRANT EXECUTE ON hermes.SafTrans_GetUpdatedRecords TO r_hermes
GO
