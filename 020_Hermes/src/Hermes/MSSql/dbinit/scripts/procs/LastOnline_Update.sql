-- Records an online success now.
IF OBJECT_ID(N'hermes.LastOnline_Update', N'P') IS NOT NULL
    DROP PROCEDURE hermes.LastOnline_Update
GO
CREATE PROCEDURE hermes.LastOnline_Update
AS
BEGIN
    SET NOCOUNT ON

    BEGIN TRANSACTION

    UPDATE hermes.LastOnline WITH (UPDLOCK, HOLDLOCK) SET lastOnlineTrans = GETUTCDATE() WHERE id = 1
    IF @@ROWCOUNT = 0
        INSERT INTO hermes.LastOnline (id, lastOnlineTrans) VALUES (1, GETUTCDATE())

    COMMIT TRANSACTION
END
GO
GRANT EXECUTE ON hermes.LastOnline_Update TO r_hermes
GO
