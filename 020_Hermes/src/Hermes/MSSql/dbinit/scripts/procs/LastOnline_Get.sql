-- Time of the last online success, NULL when none was recorded.
IF OBJECT_ID(N'hermes.LastOnline_Get', N'P') IS NOT NULL
    DROP PROCEDURE hermes.LastOnline_Get
GO
CREATE PROCEDURE hermes.LastOnline_Get
    @lastOnline datetime OUTPUT
AS
BEGIN
    SET NOCOUNT ON

    SET @lastOnline = NULL
    SELECT @lastOnline = lastOnlineTrans FROM hermes.LastOnline WHERE id = 1
END
GO
GRANT EXECUTE ON hermes.LastOnline_Get TO r_hermes
GO
