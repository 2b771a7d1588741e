-- Stores a request for replay. A void of a request known by SAF id is resolved in the same
-- transaction: an unlocked pending target is voided and no record is made (4); a locked one is
-- marked voiding and the void is stored; a complete one re-parents the void to its real id.
-- Any other request with a SAF-id parent is re-parented once the parent is complete, and is
-- refused unless the parent is complete, pending or declined. Result 0 gives the new @id.
IF OBJECT_ID(N'hermes.SafTrans_CreateRecord', N'P') IS NOT NULL
    DROP PROCEDURE hermes.SafTrans_CreateRecord
GO
CREATE PROCEDURE hermes.SafTrans_CreateRecord
    @requestTypeId int,
    @safRequestId varchar(100),
    @noVoidCode int,
    @requestDataFormat int,
    @requestData varbinary(max),
    @parentRequestIdType int,
    @parentRequestId varchar(100) = NULL,
    @retryAfter datetime,
    @responseStatusId int,
    @realRequestId varchar(100) = NULL,
    @responseDataFormat int,
    @responseData varbinary(max) = NULL,
    @result int OUTPUT,
    @id bigint OUTPUT
AS
BEGIN
    SET NOCOUNT ON

    DECLARE @voideeId bigint, @voideeStatus int, @voideeNoVoid int, @voideeLocked int,
        @voideeReal varchar(100), @err int, @newParent varchar(100)

    SET @id = NULL

    BEGIN TRANSACTION

    IF @noVoidCode = 1 AND @parentRequestIdType = 2
    BEGIN
        SELECT @voideeId = t.id, @voideeStatus = t.statusId, @voideeNoVoid = t.noVoidCode, @voideeReal = r.realRequestId,
            @voideeLocked = CASE WHEN t.lockInstanceId > 0 AND t.lockDtUtc >= DATEADD(minute, -15, GETUTCDATE()) THEN 1 ELSE 0 END
        FROM hermes.SafTrans t WITH (UPDLOCK, HOLDLOCK)
            LEFT JOIN hermes.SafTransResult r ON r.id = t.id
        WHERE t.requestTypeId = @requestTypeId AND t.safRequestId = @parentRequestId

        IF @voideeId IS NULL OR @voideeStatus IN (5, 6)
        BEGIN
            COMMIT TRANSACTION
            SET @result = 2
            RETURN
        END

        IF @voideeStatus = 4
        BEGIN
            COMMIT TRANSACTION
            SET @result = 4
            RETURN
        END

        IF @voideeStatus = 3
        BEGIN
            COMMIT TRANSACTION
            SET @result = 5
            RETURN
        END

        IF @voideeStatus = 1
        BEGIN
            IF @voideeNoVoid <> 1
            BEGIN
                UPDATE hermes.SafTrans
                SET updateDtUtc = GETUTCDATE(), statusId = CASE WHEN @voideeLocked = 1 THEN 3 ELSE 4 END
                WHERE id = @voideeId

                IF @voideeLocked = 0
                BEGIN
                    COMMIT TRANSACTION
                    SET @result = 4
                    RETURN
                END
            END
        END
        ELSE IF @voideeStatus = 2
        BEGIN
            SET @parentRequestId = @voideeReal
            SET @parentRequestIdType = 1
        END
        ELSE
        BEGIN
            COMMIT TRANSACTION
            SET @result = 1
            RETURN
        END
    END
    ELSE IF @parentRequestIdType = 2
    BEGIN
        EXEC hermes.SafTrans_BeginFollowOn @requestTypeId, @parentRequestId, @err OUTPUT, @newParent OUTPUT

        IF @err = 0
        BEGIN
            SET @parentRequestIdType = 1
            SET @parentRequestId = @newParent
        END
        ELSE IF @err NOT IN (3, 6)
        BEGIN
            COMMIT TRANSACTION
            SET @result = @err
            RETURN
        END
    END

    INSERT INTO hermes.SafTrans (safRequestId, requestTypeId, noVoidCode, requestDataFormat, requestData,
        statusId, responseStatusId, parentRequestIdTypeId, parentRequestId, retryAfterDtUtc)
    VALUES (@safRequestId, @requestTypeId, @noVoidCode, @requestDataFormat, @requestData,
        1, @responseStatusId, @parentRequestIdType, @parentRequestId, @retryAfter)

    SET @id = SCOPE_IDENTITY()

    -- A result row only for a record created with a response.
    IF @responseStatusId <> 1
        INSERT INTO hermes.SafTransResult (id, responseDataFormat, responseData, realRequestId)
        VALUES (@id, @responseDataFormat, @responseData, @realRequestId)

    COMMIT TRANSACTION
    SET @result = 0
END
GO
GRANT EXECUTE ON hermes.SafTrans_CreateRecord TO r_hermes
GO
