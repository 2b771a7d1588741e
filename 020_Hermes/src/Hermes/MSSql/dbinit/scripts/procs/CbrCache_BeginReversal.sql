-- Looks for a request with the same match hash in the current or previous 15-minute block.
-- An in-progress match is claimed (status 3) and reported as status 0 with no row, so the
-- request itself is answered as reversed. A completed match becomes reversal requested (2) and is
-- returned with status 2. No match gives status 0 and no row. Runs in the caller's transaction.
IF OBJECT_ID(N'hermes.CbrCache_BeginReversal', N'P') IS NOT NULL
    DROP PROCEDURE hermes.CbrCache_BeginReversal
GO
CREATE PROCEDURE hermes.CbrCache_BeginReversal
    @searchHash varbinary(32),
    @timeBlock datetime,
    @prevTimeBlock datetime,
    @rowid bigint OUTPUT,
    @statusId int OUTPUT,
    @requestId varchar(100) OUTPUT
AS
BEGIN
    SET NOCOUNT ON

    DECLARE @status int

    SET @rowid = NULL
    SET @statusId = 0
    SET @requestId = NULL

    SELECT TOP 1 @rowid = rowid, @status = status, @requestId = requestId
    FROM hermes.CbrCache WITH (UPDLOCK, HOLDLOCK)
    WHERE (timeBlock = @timeBlock OR timeBlock = @prevTimeBlock)
        AND searchHash = @searchHash
        AND status IN (0, 1, 2)
        AND insertTime >= DATEADD(minute, -15, GETUTCDATE())

    IF @rowid IS NULL
        RETURN

    IF @status = 0
    BEGIN
        UPDATE hermes.CbrCache SET status = 3 WHERE rowid = @rowid
        SET @rowid = NULL
        SET @requestId = NULL
        RETURN
    END

    IF @status = 1
        UPDATE hermes.CbrCache SET status = 2 WHERE rowid = @rowid

    SET @statusId = 2
END
GO
GRANT EXECUTE ON hermes.CbrCache_BeginReversal TO r_hermes
GO
