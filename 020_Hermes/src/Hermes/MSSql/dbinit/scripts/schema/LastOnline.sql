-- Time of the last online success; at most one row (id 1).
CREATE TABLE hermes.LastOnline (
    id int NOT NULL CONSTRAINT PK_LastOnline PRIMARY KEY CONSTRAINT CK_LastOnline_id CHECK (id = 1),
    lastOnlineTrans datetime NOT NULL
)
GO
