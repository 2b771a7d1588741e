-- Acknowledges one update of a record; a later update (another eventCounter) stays unacknowledged.
IF OBJECT_ID(N'hermes.SafTrans_AcknowledgeEvent', N'P') IS NOT NULL
    DROP PROCEDURE hermes.SafTrans_AcknowledgeEvent
GO
CREATE PROCEDURE hermes.SafTrans_AcknowledgeEvent
    @id bigint,
    @eventCounter int
AS
BEGIN
    SET NOCOUNT ON

    UPDATE hermes.SafTrans SET ackDtUtc = GETUTCDATE() WHERE id = @id AND eventCounter = @eventCounter
END
GO
GRANT EXECUTE ON hermes.SafTrans_AcknowledgeEvent TO r_hermes
GO
