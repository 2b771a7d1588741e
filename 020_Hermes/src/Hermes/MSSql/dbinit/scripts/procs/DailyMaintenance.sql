-- Purges answered records not updated since @slidingExpiration (records that never got a response
-- are kept), then records left waiting on a purged parent known by SAF id, one level per pass
-- for at most 100 passes, then CBR entries older than 30 minutes.
IF OBJECT_ID(N'hermes.DailyMaintenance', N'P') IS NOT NULL
    DROP PROCEDURE hermes.DailyMaintenance
GO
CREATE PROCEDURE hermes.DailyMaintenance
    @slidingExpiration datetime
AS
BEGIN
    SET NOCOUNT ON

    DECLARE @pass int = 0, @removed int = 1

    DELETE FROM hermes.SafTrans
    WHERE updateDtUtc < @slidingExpiration AND responseStatusId > 1

    WHILE @pass < 100 AND @removed > 0
    BEGIN
        DELETE c FROM hermes.SafTrans c
        WHERE c.parentRequestIdTypeId = 2
            AND NOT EXISTS (SELECT 1 FROM hermes.SafTrans p
                            WHERE p.requestTypeId = c.requestTypeId AND p.safRequestId = c.parentRequestId)
        SET @removed = @@ROWCOUNT
        SET @pass = @pass + 1
    END

    DELETE FROM hermes.CbrCache WHERE timeBlock < DATEADD(minute, -30, GETUTCDATE())
END
GO
GRANT EXECUTE ON hermes.DailyMaintenance TO r_hermes
GO
