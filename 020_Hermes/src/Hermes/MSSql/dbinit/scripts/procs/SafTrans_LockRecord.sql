-- Takes a 15-minute lease on a pending or archive-pending record that is not waiting on a SAF-id
-- parent; an older lease counts as abandoned. On success (0) the lease time is the handle
-- SafTrans_UnlockRecord must be given. Otherwise: 2 not found, 9 locked, 10 complete, 5 voiding,
-- 4 voided, 3 waiting on its parent, 1 anything else.
IF OBJECT_ID(N'hermes.SafTrans_LockRecord', N'P') IS NOT NULL
    DROP PROCEDURE hermes.SafTrans_LockRecord
GO
CREATE PROCEDURE hermes.SafTrans_LockRecord
    @id bigint,
    @lock_handle datetime OUTPUT,
    @result int OUTPUT
AS
BEGIN
    SET NOCOUNT ON

    DECLARE @now datetime = GETUTCDATE(), @statusId int, @parentType int, @locked int

    SET @lock_handle = NULL

    BEGIN TRANSACTION

    UPDATE hermes.SafTrans
    SET updateDtUtc = @now, replayDtUtc = @now, lockInstanceId = 1, lockDtUtc = @now
    WHERE id = @id
        AND NOT (lockInstanceId > 0 AND lockDtUtc >= DATEADD(minute, -15, @now))
        AND statusId IN (1, 5)
        AND parentRequestIdTypeId <> 2

    IF @@ROWCOUNT = 1
    BEGIN
        COMMIT TRANSACTION
        SET @lock_handle = @now
        SET @result = 0
        RETURN
    END

    SELECT @statusId = statusId, @parentType = parentRequestIdTypeId,
        @locked = CASE WHEN lockInstanceId > 0 AND lockDtUtc >= DATEADD(minute, -15, @now) THEN 1 ELSE 0 END
    FROM hermes.SafTrans
    WHERE id = @id

    COMMIT TRANSACTION

    SET @result = CASE
        WHEN @statusId IS NULL THEN 2
        WHEN @locked = 1 THEN 9
        WHEN @statusId = 2 THEN 10
        WHEN @statusId = 3 THEN 5
        WHEN @statusId = 4 THEN 4
        WHEN @parentType = 2 THEN 3
        ELSE 1 END
END
GO
GRANT EXECUTE ON hermes.SafTrans_LockRecord TO r_hermes
GO
