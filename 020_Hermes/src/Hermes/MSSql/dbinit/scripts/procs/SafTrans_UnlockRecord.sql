-- Stores a replay result and releases the lease taken with @lock_handle (11 when the lease was
-- lost). A result no weaker than the stored one, up to online complete (4), is saved. Archived
-- (6) is stored as offline complete (5) and moves SAF-id children to archive mode; online
-- complete re-points SAF-id children to the real id; a voiding record's void child is completed.
-- Then the record moves 1 -> 2 on 4, 3 -> 4 below 4, any -> 6 on 5; a reject (3) adds to
-- rejectCount and clears poisonCount, a failure (2) adds to poisonCount; the update is flagged
-- for acknowledgement and @retryAfter (NULL: never) is the next replay time.
IF OBJECT_ID(N'hermes.SafTrans_UnlockRecord', N'P') IS NOT NULL
    DROP PROCEDURE hermes.SafTrans_UnlockRecord
GO
CREATE PROCEDURE hermes.SafTrans_UnlockRecord
    @id bigint,
    @lock_handle datetime,
    @responseStatusId int,
    @responseDataFormat int,
    @responseData varbinary(max) = NULL,
    @realRequestId varchar(100) = NULL,
    @retryAfter datetime,
    @result int OUTPUT
AS
BEGIN
    SET NOCOUNT ON

    DECLARE @archived bit = 0, @oldResponse int, @oldStatus int, @safRequestId varchar(100), @requestTypeId int

    IF @responseStatusId = 6
    BEGIN
        SET @archived = 1
        SET @responseStatusId = 5
    END

    BEGIN TRANSACTION

    SELECT @oldResponse = responseStatusId, @oldStatus = statusId, @safRequestId = safRequestId, @requestTypeId = requestTypeId
    FROM hermes.SafTrans WITH (UPDLOCK, HOLDLOCK)
    WHERE id = @id AND lockInstanceId = 1 AND lockDtUtc = @lock_handle

    IF @oldStatus IS NULL
    BEGIN
        COMMIT TRANSACTION
        SET @result = 11
        RETURN
    END

    IF @oldStatus NOT IN (1, 3, 5) OR @oldResponse NOT IN (1, 2, 3)
    BEGIN
        COMMIT TRANSACTION
        RAISERROR('Unexpected status in UnlockRecord(%I64d): status %d, response status %d', 16, 1, @id, @oldStatus, @oldResponse)
        RETURN
    END

    IF @responseStatusId <> 1 AND @responseStatusId >= @oldResponse AND @responseStatusId <= 4
    BEGIN
        UPDATE hermes.SafTransResult
        SET responseDataFormat = @responseDataFormat, responseData = @responseData, realRequestId = @realRequestId
        WHERE id = @id
        IF @@ROWCOUNT = 0
            INSERT INTO hermes.SafTransResult (id, responseDataFormat, responseData, realRequestId)
            VALUES (@id, @responseDataFormat, @responseData, @realRequestId)
    END

    IF @archived = 1
        UPDATE hermes.SafTrans
        SET updateDtUtc = GETUTCDATE(), parentRequestIdTypeId = 3,
            parentRequestId = COALESCE(@realRequestId, parentRequestId), statusId = 5
        WHERE requestTypeId = @requestTypeId AND parentRequestIdTypeId = 2 AND parentRequestId = @safRequestId
            AND statusId = 1 AND retryAfterDtUtc IS NOT NULL
    ELSE IF @responseStatusId = 4
        UPDATE hermes.SafTrans
        SET updateDtUtc = GETUTCDATE(), parentRequestIdTypeId = 1, parentRequestId = @realRequestId
        WHERE requestTypeId = @requestTypeId AND parentRequestIdTypeId = 2 AND parentRequestId = @safRequestId
            AND statusId = 1 AND retryAfterDtUtc IS NOT NULL
    ELSE IF @oldStatus = 3
        UPDATE hermes.SafTrans
        SET updateDtUtc = GETUTCDATE(), statusId = 2, responseStatusId = 5,
            eventCounter = eventCounter + 1, ackDtUtc = NULL, retryAfterDtUtc = NULL
        WHERE requestTypeId = @requestTypeId AND parentRequestIdTypeId = 2 AND parentRequestId = @safRequestId
            AND statusId = 1

    UPDATE hermes.SafTrans
    SET updateDtUtc = GETUTCDATE(),
        statusId = CASE WHEN statusId = 1 AND @responseStatusId = 4 THEN 2
                        WHEN statusId = 3 AND @responseStatusId < 4 THEN 4
                        WHEN @responseStatusId = 5 THEN 6
                        ELSE statusId END,
        responseStatusId = CASE WHEN @responseStatusId > responseStatusId THEN @responseStatusId ELSE responseStatusId END,
        rejectCount = CASE @responseStatusId WHEN 3 THEN rejectCount + 1 ELSE rejectCount END,
        poisonCount = CASE @responseStatusId WHEN 3 THEN 0 WHEN 2 THEN poisonCount + 1 ELSE poisonCount END,
        eventCounter = eventCounter + 1,
        ackDtUtc = NULL,
        retryAfterDtUtc = @retryAfter,
        lockInstanceId = 0
    WHERE id = @id

    COMMIT TRANSACTION
    SET @result = 0
END
GO
GRANT EXECUTE ON hermes.SafTrans_UnlockRecord TO r_hermes
GO
