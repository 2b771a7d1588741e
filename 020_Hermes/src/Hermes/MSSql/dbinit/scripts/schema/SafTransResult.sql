-- The response to a stored request; one row per SafTrans row that has one.
CREATE TABLE hermes.SafTransResult (
    id bigint NOT NULL CONSTRAINT PK_SafTransResult PRIMARY KEY,
    responseDataFormat int NOT NULL,
    responseData varbinary(max) NOT NULL,
    realRequestId varchar(100) NOT NULL,
    CONSTRAINT FK_SafTransResult_SafTrans FOREIGN KEY (id) REFERENCES hermes.SafTrans (id) ON DELETE CASCADE
)
GO
