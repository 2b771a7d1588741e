-- Resolves the SAF request id of an earlier request for a follow-on. Result codes: 0 complete (with
-- the real request id), 1 unknown, 2 not found or archived, 3 pending, 4 voided, 5 voiding,
-- 6 declined (with the real request id). The record is not changed.
IF OBJECT_ID(N'hermes.SafTrans_BeginFollowOn', N'P') IS NOT NULL
    DROP PROCEDURE hermes.SafTrans_BeginFollowOn
GO
CREATE PROCEDURE hermes.SafTrans_BeginFollowOn
    @requestTypeId int,
    @safRequestId varchar(100),
    @result int OUTPUT,
    @realRequestId varchar(100) OUTPUT
AS
BEGIN
    SET NOCOUNT ON

    DECLARE @statusId int, @responseStatusId int, @real varchar(100)

    SET @realRequestId = NULL

    SELECT @statusId = t.statusId, @responseStatusId = t.responseStatusId, @real = r.realRequestId
    FROM hermes.SafTrans t
        LEFT JOIN hermes.SafTransResult r ON r.id = t.id
    WHERE t.requestTypeId = @requestTypeId AND t.safRequestId = @safRequestId

    IF @statusId IS NULL OR @statusId IN (5, 6)
        SET @result = 2
    ELSE IF @statusId = 1
    BEGIN
        IF @responseStatusId IN (1, 2, 5)
            SET @result = 3
        ELSE IF @responseStatusId = 3
        BEGIN
            SET @result = 6
            SET @realRequestId = @real
        END
        ELSE
            SET @result = 1
    END
    ELSE IF @statusId = 2
    BEGIN
        SET @result = 0
        SET @realRequestId = @real
    END
    ELSE IF @statusId = 3
        SET @result = 5
    ELSE IF @statusId = 4
        SET @result = 4
    ELSE
        SET @result = 1
END
GO
GRANT EXECUTE ON hermes.SafTrans_BeginFollowOn TO r_hermes
GO
