-- Stored requests. statusId: 1 pending, 2 complete, 3 voiding, 4 voided, 5 archive pending,
-- 6 archived. responseStatusId: 1 no response, 2 offline incomplete, 3 online incomplete,
-- 4 online complete, 5 offline complete. parentRequestIdTypeId: 0 none, 1 real, 2 SAF, 3 archive.
CREATE TABLE hermes.SafTrans (
    id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_SafTrans PRIMARY KEY,
    safRequestId varchar(100) NOT NULL,
    requestTypeId int NOT NULL,
    noVoidCode int NOT NULL,
    k int NOT NULL CONSTRAINT DF_SafTrans_k DEFAULT (0),
    requestDataFormat int NOT NULL,
    requestData varbinary(max) NOT NULL,
    statusId int NOT NULL,
    lockInstanceId int NOT NULL CONSTRAINT DF_SafTrans_lockInstanceId DEFAULT (0),
    lockDtUtc datetime NOT NULL CONSTRAINT DF_SafTrans_lockDtUtc DEFAULT ('19700101'),
    responseStatusId int NOT NULL,
    parentRequestIdTypeId int NOT NULL,
    parentRequestId varchar(100) NULL,
    rejectCount int NOT NULL CONSTRAINT DF_SafTrans_rejectCount DEFAULT (0),
    poisonCount int NOT NULL CONSTRAINT DF_SafTrans_poisonCount DEFAULT (0),
    retryAfterDtUtc datetime NULL,
    eventCounter int NOT NULL CONSTRAINT DF_SafTrans_eventCounter DEFAULT (0),
    ackDtUtc datetime NULL,
    createDtUtc datetime NOT NULL CONSTRAINT DF_SafTrans_createDtUtc DEFAULT (getutcdate()),
    updateDtUtc datetime NOT NULL CONSTRAINT DF_SafTrans_updateDtUtc DEFAULT (getutcdate()),
    replayDtUtc datetime NOT NULL CONSTRAINT DF_SafTrans_replayDtUtc DEFAULT (getutcdate()),
    -- Records waiting on a parent known only by SAF id replay after all others.
    replayGroup AS (CASE WHEN parentRequestIdTypeId = 2 THEN 2 ELSE 1 END) PERSISTED,
    CONSTRAINT AK_SafTrans UNIQUE (requestTypeId, safRequestId)
)
GO
CREATE INDEX SafTrans_parent_IX ON hermes.SafTrans (requestTypeId, parentRequestIdTypeId, parentRequestId)
GO
CREATE INDEX SafTrans_ackDtUtc_IX ON hermes.SafTrans (ackDtUtc)
GO
CREATE INDEX SafTrans_createDtUtc_IX ON hermes.SafTrans (createDtUtc)
GO
CREATE INDEX SafTrans_updateDtUtc_IX ON hermes.SafTrans (updateDtUtc)
GO
CREATE INDEX SafTrans_replayOrder_IX ON hermes.SafTrans (replayGroup, replayDtUtc, id)
GO
