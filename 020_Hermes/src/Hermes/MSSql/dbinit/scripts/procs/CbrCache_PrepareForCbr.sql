-- Starts tracking a request by the hash of its match data. An earlier entry with the same hash in
-- the current or previous block is dropped first, so the unique index accepts the new one.
IF OBJECT_ID(N'hermes.CbrCache_PrepareForCbr', N'P') IS NOT NULL
    DROP PROCEDURE hermes.CbrCache_PrepareForCbr
GO
CREATE PROCEDURE hermes.CbrCache_PrepareForCbr
    @searchHash varbinary(32),
    @timeBlock datetime,
    @prevTimeBlock datetime,
    @placeholderRequestId nvarchar(100) = NULL,
    @rowid bigint OUTPUT
AS
BEGIN
    SET NOCOUNT ON

    BEGIN TRANSACTION

    DELETE FROM hermes.CbrCache
    WHERE searchHash = @searchHash AND (timeBlock = @timeBlock OR timeBlock = @prevTimeBlock)

    INSERT INTO hermes.CbrCache (timeBlock, searchHash, requestId)
    VALUES (@timeBlock, @searchHash, COALESCE(@placeholderRequestId, N''))

    SET @rowid = SCOPE_IDENTITY()

    COMMIT TRANSACTION
END
GO
GRANT EXECUTE ON hermes.CbrCache_PrepareForCbr TO r_hermes
GO
