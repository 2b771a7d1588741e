-- Version stamp of the hermes schema and of its procedures; one row.
CREATE TABLE hermes.SchemaVersion (
    schemaVersion int NOT NULL,
    procsVersion int NOT NULL,
    createDtUtc datetime NOT NULL CONSTRAINT DF_SchemaVersion_createDtUtc DEFAULT (getutcdate()),
    updateDtUtc datetime NOT NULL CONSTRAINT DF_SchemaVersion_updateDtUtc DEFAULT (getutcdate())
)
GO
-- A blank database starts at schema 0; the schema steps and procs follow.
INSERT INTO hermes.SchemaVersion (schemaVersion, procsVersion) VALUES (0, -1)
GO
GRANT SELECT ON hermes.SchemaVersion TO r_hermes
GO
