-- Records the outcome of a request prepared for CBR. A success completes the entry unless a
-- reversal already claimed it, which is reported through @reversed. A failure drops the entry.
IF OBJECT_ID(N'hermes.CbrCache_FinalizeForCbr', N'P') IS NOT NULL
    DROP PROCEDURE hermes.CbrCache_FinalizeForCbr
GO
CREATE PROCEDURE hermes.CbrCache_FinalizeForCbr
    @rowid bigint,
    @requestId nvarchar(100) = NULL,
    @success bit,
    @reversed bit OUTPUT
AS
BEGIN
    SET NOCOUNT ON

    IF @success = 1
    BEGIN
        UPDATE hermes.CbrCache SET status = 1, requestId = @requestId WHERE rowid = @rowid AND status = 0
        SET @reversed = CASE WHEN @@ROWCOUNT > 0 THEN 0 ELSE 1 END
    END
    ELSE
    BEGIN
        DELETE FROM hermes.CbrCache WHERE rowid = @rowid
        SET @reversed = 0
    END
END
GO
GRANT EXECUTE ON hermes.CbrCache_FinalizeForCbr TO r_hermes
GO
