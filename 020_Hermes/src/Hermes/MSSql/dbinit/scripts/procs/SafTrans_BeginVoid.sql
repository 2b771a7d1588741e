-- Voids a stored request by its SAF request id. A pending record that is not locked and is not
-- itself a void is voided at once (4); otherwise it is reported pending (3). A complete record
-- gives 0 and its real request id; a voiding one gives 5 and the SAF id of the void that names
-- it. The record's parent is returned in @prevRequestIdTypeId/@prevRequestId.
IF OBJECT_ID(N'hermes.SafTrans_BeginVoid', N'P') IS NOT NULL
    DROP PROCEDURE hermes.SafTrans_BeginVoid
GO
CREATE PROCEDURE hermes.SafTrans_BeginVoid
    @requestTypeId int,
    @safRequestId varchar(100),
    @result int OUTPUT,
    @realRequestId varchar(100) OUTPUT,
    @prevRequestIdTypeId int OUTPUT,
    @prevRequestId varchar(100) OUTPUT
AS
BEGIN
    SET NOCOUNT ON

    DECLARE @id bigint, @noVoidCode int, @statusId int, @locked int,
        @real varchar(100), @parentType int, @parentId varchar(100)

    SET @realRequestId = NULL
    SET @prevRequestIdTypeId = 0
    SET @prevRequestId = NULL

    BEGIN TRANSACTION

    SELECT @id = t.id, @noVoidCode = t.noVoidCode, @statusId = t.statusId,
        @parentType = t.parentRequestIdTypeId, @parentId = t.parentRequestId, @real = r.realRequestId,
        @locked = CASE WHEN t.lockInstanceId > 0 AND t.lockDtUtc >= DATEADD(minute, -15, GETUTCDATE()) THEN 1 ELSE 0 END
    FROM hermes.SafTrans t WITH (UPDLOCK, HOLDLOCK)
        LEFT JOIN hermes.SafTransResult r ON r.id = t.id
    WHERE t.requestTypeId = @requestTypeId AND t.safRequestId = @safRequestId

    IF @id IS NULL
    BEGIN
        COMMIT TRANSACTION
        SET @result = 2
        RETURN
    END

    IF @noVoidCode NOT IN (0, 1)
    BEGIN
        COMMIT TRANSACTION
        SET @result = 7
        RETURN
    END

    SET @prevRequestIdTypeId = @parentType
    SET @prevRequestId = @parentId

    IF @statusId = 1
    BEGIN
        IF @locked = 0 AND @noVoidCode <> 1
        BEGIN
            UPDATE hermes.SafTrans
            SET updateDtUtc = GETUTCDATE(), lockInstanceId = 0, lockDtUtc = '19700101', statusId = 4
            WHERE id = @id
            SET @result = 4
        END
        ELSE
            SET @result = 3
    END
    ELSE IF @statusId = 2
    BEGIN
        SET @realRequestId = @real
        SET @result = 0
    END
    ELSE IF @statusId = 3
    BEGIN
        SELECT TOP 1 @realRequestId = safRequestId FROM hermes.SafTrans
        WHERE requestTypeId = @requestTypeId AND parentRequestId = @safRequestId
        SET @result = 5
    END
    ELSE IF @statusId = 4
        SET @result = 4
    ELSE IF @statusId IN (5, 6)
        SET @result = 2
    ELSE
        SET @result = 1

    COMMIT TRANSACTION
END
GO
GRANT EXECUTE ON hermes.SafTrans_BeginVoid TO r_hermes
GO
