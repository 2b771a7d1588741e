-- Duplicate-request matching by SHA-256 of the match data within 15-minute UTC blocks.
-- status: 0 in progress, 1 completed, 2 reversal requested, 3 reversal confirmed.
CREATE TABLE hermes.CbrCache (
    rowid bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_CbrCache PRIMARY KEY,
    timeBlock datetime NOT NULL,
    searchHash varbinary(32) NOT NULL,
    status int NOT NULL CONSTRAINT DF_CbrCache_status DEFAULT (0),
    requestId varchar(100) NOT NULL CONSTRAINT DF_CbrCache_requestId DEFAULT (''),
    insertTime datetime NOT NULL CONSTRAINT DF_CbrCache_insertTime DEFAULT (getutcdate())
)
GO
CREATE INDEX CbrCache_cleanup_IX ON hermes.CbrCache (timeBlock)
GO
CREATE UNIQUE INDEX CbrCache_match_IX ON hermes.CbrCache (timeBlock, searchHash)
GO
