-- Stand-in of the platform's own tables that the package reads, with one user in one role and one
-- section, Account, whose files are kept in AccountFile. Guids are lower-case text.
CREATE TABLE SysModule (Id TEXT PRIMARY KEY, Code TEXT NOT NULL);
CREATE TABLE SysAdminUnit (Id TEXT PRIMARY KEY, Name TEXT NOT NULL, ContactId TEXT);
CREATE TABLE SysAdminUnitInRole (Id TEXT PRIMARY KEY DEFAULT (lower(hex(randomblob(16)))),
	SysAdminUnitId TEXT NOT NULL, SysAdminUnitRoleId TEXT NOT NULL);
CREATE TABLE SysSettings (Code TEXT PRIMARY KEY, Value TEXT);
CREATE TABLE SysSchema (UId TEXT PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE Account (Id TEXT PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE AccountFile (Id TEXT PRIMARY KEY, AccountId TEXT, Name TEXT NOT NULL, Size INTEGER NOT NULL DEFAULT 0,
	Data BLOB, TypeId TEXT, Version INTEGER NOT NULL DEFAULT 1, CreatedOn TEXT, CreatedById TEXT, ModifiedOn TEXT,
	ModifiedById TEXT);

INSERT INTO SysModule (Id, Code) VALUES ('62731044-fe62-4c19-8838-af6abcbf17dc', 'Account');
INSERT INTO SysAdminUnit (Id, Name, ContactId) VALUES
	('5e81c071-72ac-462c-8149-ef2835383045', 'All employees', NULL),
	('e94c2b25-2027-495b-9352-4b902b12bc2c', 'Supervisor', 'e3c6e964-e1f7-4d97-9b08-ba149f13ca5d');
INSERT INTO SysAdminUnitInRole (SysAdminUnitId, SysAdminUnitRoleId) VALUES
	('e94c2b25-2027-495b-9352-4b902b12bc2c', '5e81c071-72ac-462c-8149-ef2835383045');
INSERT INTO SysSettings (Code, Value) VALUES ('ServerFilesFolder', '/tmp/QuasarelFiles');
INSERT INTO SysSchema (UId, Name) VALUES ('09515f9a-e866-4372-892e-237c2526b488', 'AccountFile');
INSERT INTO Account (Id, Name) VALUES ('efb9fd73-e7c5-4726-879c-f929f89426c8', 'Our company');
