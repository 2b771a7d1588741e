-- Marks a requested reversal as confirmed.
IF OBJECT_ID(N'hermes.CbrCache_ReversalComplete', N'P') IS NOT NULL
    DROP PROCEDURE hermes.CbrCache_ReversalComplete
GO
CREATE PROCEDURE hermes.CbrCache_ReversalComplete
    @rowid bigint
AS
BEGIN
    SET NOCOUNT ON

    UPDATE hermes.CbrCache SET status = 3 WHERE rowid = @rowid
END
GO
GRANT EXECUTE ON hermes.CbrCache_ReversalComplete TO r_hermes
GO
