-- Whether any record has an update not yet acknowledged.
IF OBJECT_ID(N'hermes.SafTrans_HasUpdatedRecords', N'P') IS NOT NULL
    DROP PROCEDURE hermes.SafTrans_HasUpdatedRecords
GO
CREATE PROCEDURE hermes.SafTrans_HasUpdatedRecords
    @found bit OUTPUT
AS
BEGIN
    SET NOCOUNT ON

    SET @found = CASE WHEN EXISTS (SELECT 1 FROM hermes.SafTrans WHERE ackDtUtc IS NULL) THEN 1 ELSE 0 END
END
GO
GRANT EXECUTE ON hermes.SafTrans_HasUpdatedRecords TO r_hermes
GO
