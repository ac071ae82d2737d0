CREATE TABLE MediaObject (
    PKMediaObject INTEGER PRIMARY KEY,
    ObjectId TEXT NOT NULL UNIQUE,
    IsDeleted INTEGER,
    LastChangedIndex INTEGER,
    Metadata BLOB,
    Size INTEGER,
    FileModificationTime INTEGER,
    IsPoisoned INTEGER,
    IsLimitedByLicense INTEGER,
    ExtractedFields BLOB,
    ExtractorVersion INTEGER,
    DeletedFields BLOB,
    SourceTypes BLOB
);
CREATE TABLE Configuration (
    VKey TEXT PRIMARY KEY,
    VValue TEXT
);
CREATE TABLE ExtractorVersionHistory (
    ExtractorVersion INTEGER,
    FixedContent BLOB
);
PRAGMA user_version = 1;
