-- Stand-in for the DM2 and CommServ databases (SQL Server in the real product): the tables that
-- the DM2Web stand-in reads and writes. Applied each time a program opens the file. Times are Unix seconds.
CREATE TABLE IF NOT EXISTS setting (name TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS syncUploadInfo (id INTEGER PRIMARY KEY, localPath TEXT, isBackedup INTEGER NOT NULL DEFAULT 0);
-- Result items of the containers (review sets, download sets, recall): local_path is the item's cache file.
CREATE TABLE IF NOT EXISTS containerItem (id INTEGER PRIMARY KEY, containerGuid TEXT, containerType TEXT, resultSetId TEXT, local_path TEXT,
    isDownloaded INTEGER NOT NULL DEFAULT 0, isBackedup INTEGER NOT NULL DEFAULT 0, isRecall INTEGER NOT NULL DEFAULT 0,
    created INTEGER NOT NULL DEFAULT (strftime('%s', 'now')));
CREATE TABLE IF NOT EXISTS container (guid TEXT PRIMARY KEY, entityType TEXT, isDefault INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS itemSyncWithIndex (itemId INTEGER);
CREATE TABLE IF NOT EXISTS download (id TEXT PRIMARY KEY, filePath TEXT, expiry INTEGER);
CREATE TABLE IF NOT EXISTS userSession (token TEXT PRIMARY KEY, expiry INTEGER);
CREATE TABLE IF NOT EXISTS userQuery (id INTEGER PRIMARY KEY, token TEXT, query TEXT);
CREATE TABLE IF NOT EXISTS package (id INTEGER PRIMARY KEY, filePath TEXT, checksum TEXT, expiry INTEGER, isDeleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS command (id INTEGER PRIMARY KEY, expiry INTEGER);
CREATE TABLE IF NOT EXISTS indexServer (url TEXT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS indexServerStats (clientId INTEGER, statTime INTEGER);
CREATE TABLE IF NOT EXISTS clientProp (clientId INTEGER, name TEXT, value TEXT, PRIMARY KEY (clientId, name));
CREATE TABLE IF NOT EXISTS infoManagementJob (jobId INTEGER PRIMARY KEY, isLegalHold INTEGER NOT NULL DEFAULT 0, status TEXT, cacheFolder TEXT);
CREATE TABLE IF NOT EXISTS restoreJob (jobId INTEGER PRIMARY KEY, status TEXT);
-- The CommServ's job table.
CREATE TABLE IF NOT EXISTS csJob (jobId INTEGER PRIMARY KEY, status TEXT);
-- Every cache file path that a row refers to.
CREATE VIEW IF NOT EXISTS referencedPath AS SELECT path FROM (
    SELECT local_path AS path FROM containerItem UNION SELECT localPath FROM syncUploadInfo
    UNION SELECT filePath FROM download UNION SELECT filePath FROM package) WHERE path IS NOT NULL;
