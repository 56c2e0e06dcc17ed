-- Tables and data of the package (SQLite). Guids are lower-case text.
CREATE TABLE PtStorageFileType (Id TEXT PRIMARY KEY DEFAULT (lower(hex(randomblob(16)))), Name TEXT NOT NULL,
	ClientId TEXT NOT NULL DEFAULT '', ClientSecret TEXT NOT NULL DEFAULT '');
CREATE TABLE PtCloudProviderToken (Id TEXT PRIMARY KEY DEFAULT (lower(hex(randomblob(16)))), ClientId TEXT NOT NULL,
	AccessToken TEXT NOT NULL, RefreshToken TEXT NOT NULL, ExpiresOn TEXT NOT NULL);
CREATE TABLE PtStorageFileState (Id TEXT PRIMARY KEY DEFAULT (lower(hex(randomblob(16)))), FileId TEXT NOT NULL,
	StorageTypeId TEXT NOT NULL, RemoteFileId TEXT NOT NULL DEFAULT '');
CREATE TABLE PtFtpServer (Id TEXT PRIMARY KEY DEFAULT (lower(hex(randomblob(16)))), URL TEXT NOT NULL,
	"User" TEXT NOT NULL DEFAULT '', Password TEXT NOT NULL DEFAULT '', UploadPath TEXT NOT NULL DEFAULT '',
	Port INTEGER NOT NULL DEFAULT 21);
CREATE TABLE PtDefaultFileStorage (Id TEXT PRIMARY KEY DEFAULT (lower(hex(randomblob(16)))), SectionId TEXT NOT NULL,
	SysAdminUnitId TEXT, ProviderId TEXT NOT NULL);
CREATE TABLE PtStorageStructure (Id TEXT PRIMARY KEY DEFAULT (lower(hex(randomblob(16)))), SectionId TEXT NOT NULL,
	Level2 TEXT NOT NULL DEFAULT '', Level3 TEXT NOT NULL DEFAULT '');

INSERT INTO PtStorageFileType (Id, Name) VALUES
	('ca232610-d7d4-4824-a7f5-8b17cd72f643', 'File system'),
	('163b006c-608d-4d08-9b79-f29ea03055b4', 'Database'),
	('21d5c8ed-20ad-4d87-893f-e0d850562239', 'Google Drive'),
	('721e00c5-e2c4-4d9f-844f-38b427afbdba', 'Microsoft OneDrive'),
	('4aea9031-61e4-4ccf-b79c-d4a9bf146b4c', 'FTP');
INSERT INTO SysSettings (Code, Value) VALUES ('PtCurrentFtpServer', NULL);
