// Stand-in for the maker's DM2 database layer (DM2WebDB): its tables live in the SQLite file that the
// instance setting DM2Database names, with the schema of schema.sql.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using com.pelvevel.biz.container.type;
using DM2WebLib;
using Microsoft.Data.Sqlite;

namespace DM2WebDB
{
    internal static class Db
    {
        internal const string Now = "CAST(strftime('%s', 'now') AS INTEGER)";
        private static readonly HashSet<string> schemaApplied = new HashSet<string>();

        private static SqliteConnection Open()
        {
            string file = Path.GetFullPath(dmConf.Get(dmConf.CurrentInstance, "DM2Database"));
            var connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
            lock (schemaApplied)
            {
                if (!schemaApplied.Contains(file))
                {
                    using (var schema = new StreamReader(typeof(Db).Assembly.GetManifestResourceStream("schema.sql")))
                    using (var command = Command(connection, schema.ReadToEnd(), new object[0]))
                        command.ExecuteNonQuery();
                    schemaApplied.Add(file);
                }
            }
            return connection;
        }

        // Parameters are named @p0, @p1, ... in the order given.
        private static SqliteCommand Command(SqliteConnection connection, string sql, object[] args)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            return command;
        }

        internal static int Exec(string sql, params object[] args)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, args))
                return command.ExecuteNonQuery();
        }

        internal static object Scalar(string sql, params object[] args)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, args))
            {
                object value = command.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        // SQLite gives integers as Int64; the callers read them as Int32.
        internal static DataTable Query(string sql, params object[] args)
        {
            var rows = new List<object[]>();
            var table = new DataTable();
            using (var connection = Open())
            using (var command = Command(connection, sql, args))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    rows.Add(values.Select(value => value is long number ? (object)(int)number : value).ToArray());
                }
                for (int i = 0; i < reader.FieldCount; i++)
                    table.Columns.Add(reader.GetName(i), rows.Select(row => row[i]).FirstOrDefault(value => value != DBNull.Value)?.GetType() ?? typeof(string));
            }
            foreach (var row in rows)
                table.Rows.Add(row);
            return table;
        }

        internal static List<string> Strings(string sql, params object[] args) => Query(sql, args).AsEnumerable().Select(row => Convert.ToString(row[0])).ToList();

        // The paths of a <PathList><path val="..."/></PathList> as a JSON array, for json_each.
        internal static string PathsOf(string xml) => JsonSerializer.Serialize(XElement.Parse(xml).Elements("path").Select(path => (string)path.Attribute("val")));
    }

    public class dmSetting
    {
        public object GetSetting(string name) => Db.Scalar("SELECT value FROM setting WHERE name = @p0", name);

        private static string Value(string name) => Convert.ToString(new dmSetting().GetSetting(name));

        public static bool GetSettingBoolValue(string name, bool defaultValue) => bool.TryParse(Value(name), out bool value) ? value : defaultValue;

        public static int GetSettingIntValue(string name, int defaultValue) => int.TryParse(Value(name), out int value) ? value : defaultValue;

        public static int GetIntegerDMSetting(string name, int defaultValue) => GetSettingIntValue(name, defaultValue);

        public static ulong GetSettingUlongValue(string name, ulong defaultValue) => ulong.TryParse(Value(name), out ulong value) ? value : defaultValue;
    }

    public class dmSyncUploadInfo
    {
        public DataTable GetSyncUploadCacheFilesToPrune(int batchSize, int lastId) =>
            Db.Query("SELECT id, localPath, isBackedup FROM syncUploadInfo WHERE id > @p0 ORDER BY id LIMIT @p1", lastId, batchSize);

        public int DeleteSyncInfoByIds(List<int> ids) => Db.Exec($"DELETE FROM syncUploadInfo WHERE id IN ({string.Join(",", ids)})");
    }

    public class dmResultSet
    {
        public enum Columns { rowid, local_path }
        public enum DMContainerItem { CONTAINERGUID, RESULTSETID }

        public DataTable GetEdgeDownloadCacheItemsNotYetBackedUp(int lastId, int count) =>
            Db.Query("SELECT id AS rowid, local_path FROM containerItem WHERE isDownloaded = 1 AND isBackedup = 0 AND local_path IS NOT NULL AND id > @p0 ORDER BY id LIMIT @p1", lastId, count);
    }

    public class dmInterface
    {
        public interface IdmContainerItem
        {
            DataTable GetPruneForRecallFramework(int hours);
            bool deleteResultSetItemsBulk(string resultSetIds, string containerGuid);
            int PruneReviewSets(string containerGuids);
            bool PruneOrphanReviewSetsAndResultItems(string liveContainerGuids, ref string message);
            int PruneItemsSyncWithIndex();
            bool InitPruningProcess(ref string message);
            bool AddCacheFileBulk(string pathListXml, ref int returnCode, ref string message);
            bool PopulateAndUpdateFiletoPrune(ref int returnCode, ref string message);
            DataTable GetCacheFileListToPrune(int batchSize, ref int totalCount, ref string message);
            bool DeletePruneTables();
            DataTable GetPruneFileList(string pathListXml);
        }
    }

    public class dmRestoreBinItem : dmInterface.IdmContainerItem
    {
        // ids and guids are joined by ';': matches a value against such a list.
        private const string InList = "instr(';' || @p0 || ';', ';' || {0} || ';') > 0";

        public static dmInterface.IdmContainerItem instance() => new dmRestoreBinItem();

        public DataTable GetPruneForRecallFramework(int hours) =>
            Db.Query($"SELECT containerGuid AS CONTAINERGUID, resultSetId AS RESULTSETID FROM containerItem WHERE isRecall = 1 AND created < {Db.Now} - @p0 * 3600", hours);

        public bool deleteResultSetItemsBulk(string resultSetIds, string containerGuid)
        {
            Db.Exec("DELETE FROM containerItem WHERE containerGuid = @p1 AND " + string.Format(InList, "resultSetId"), resultSetIds, containerGuid);
            return true;
        }

        public int PruneReviewSets(string containerGuids) => Db.Exec("DELETE FROM containerItem WHERE " + string.Format(InList, "containerGuid"), containerGuids);

        public bool PruneOrphanReviewSetsAndResultItems(string liveContainerGuids, ref string message)
        {
            var orphans = Db.Strings($"SELECT DISTINCT containerGuid FROM containerItem WHERE containerType = '{DM2EntityType.REVIEWSET}' AND NOT " + string.Format(InList, "containerGuid"), liveContainerGuids);
            int deleted = Db.Exec("DELETE FROM containerItem WHERE " + string.Format(InList, "containerGuid"), string.Join(";", orphans));
            message = $"Deleted [{deleted}] result items of [{orphans.Count}] orphan review sets";
            return true;
        }

        // The entries whose item is gone.
        public int PruneItemsSyncWithIndex() => Db.Exec("DELETE FROM itemSyncWithIndex WHERE itemId NOT IN (SELECT id FROM containerItem)");

        public bool InitPruningProcess(ref string message)
        {
            Db.Exec("DROP TABLE IF EXISTS pruneFile; CREATE TABLE pruneFile (path TEXT PRIMARY KEY, toPrune INTEGER NOT NULL DEFAULT 0)");
            return true;
        }

        public bool AddCacheFileBulk(string pathListXml, ref int returnCode, ref string message)
        {
            returnCode = Db.Exec("INSERT OR IGNORE INTO pruneFile (path) SELECT value FROM json_each(@p0)", Db.PathsOf(pathListXml));
            return true;
        }

        // Marks the listed files that no row refers to.
        public bool PopulateAndUpdateFiletoPrune(ref int returnCode, ref string message)
        {
            returnCode = Db.Exec("UPDATE pruneFile SET toPrune = 1 WHERE path NOT IN (SELECT path FROM referencedPath)");
            message = $"[{returnCode}] files to prune";
            return true;
        }

        // Takes at most batchSize of the marked files off the list; totalCount is how many were marked.
        public DataTable GetCacheFileListToPrune(int batchSize, ref int totalCount, ref string message)
        {
            totalCount = Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM pruneFile WHERE toPrune = 1"));
            DataTable files = Db.Query("SELECT path FROM pruneFile WHERE toPrune = 1 ORDER BY path LIMIT @p0", batchSize);
            Db.Exec("DELETE FROM pruneFile WHERE path IN (SELECT path FROM pruneFile WHERE toPrune = 1 ORDER BY path LIMIT @p0)", batchSize);
            message = $"[{totalCount}] files left to prune";
            return files;
        }

        public bool DeletePruneTables()
        {
            Db.Exec("DROP TABLE IF EXISTS pruneFile");
            return true;
        }

        public DataTable GetPruneFileList(string pathListXml) =>
            Db.Query("SELECT value AS filePath FROM json_each(@p0) WHERE value NOT IN (SELECT path FROM referencedPath)", Db.PathsOf(pathListXml));
    }

    public class dmContainer
    {
        public List<string> GetAllDefaultSets(DM2EntityType type) => Db.Strings("SELECT guid FROM container WHERE entityType = @p0 AND isDefault = 1", type.ToString());

        public List<string> GetAllContainerGuid(DM2EntityType type) => Db.Strings("SELECT guid FROM container WHERE entityType = @p0", type.ToString());
    }

    public class dmUserSession
    {
        // An empty token deletes every expired session; the queries go with their session.
        public int Delete(string token)
        {
            string sessions = $"SELECT token FROM userSession WHERE (@p0 = '' AND expiry < {Db.Now}) OR token = @p0";
            return Db.Exec($"DELETE FROM userQuery WHERE token IN ({sessions}); DELETE FROM userSession WHERE token IN ({sessions})", token);
        }
    }

    public class dmDownload
    {
        public enum Columns { ID }

        public static dmDownload instance() => new dmDownload();

        public DataTable GetDownloadIdsToPrune() => Db.Query($"SELECT id AS ID FROM download WHERE expiry < {Db.Now}");

        internal static string GetFilePath(string id) => Convert.ToString(Db.Scalar("SELECT filePath FROM download WHERE id = @p0", id));

        internal static int Delete(string id) => Db.Exec("DELETE FROM download WHERE id = @p0", id);
    }

    public class dmCommand
    {
        public void PruneCommands(out int deletedCount) => deletedCount = Db.Exec($"DELETE FROM command WHERE expiry < {Db.Now}");
    }

    public class dmCloud
    {
        public int PruneIndexServerStats(int clientId, int days) =>
            Db.Exec($"DELETE FROM indexServerStats WHERE clientId = @p0 AND statTime < {Db.Now} - @p1 * 86400", clientId, days);
    }

    public class dmClient
    {
        public void SetClientProperty(int clientId, string name, string value) =>
            Db.Exec("INSERT OR REPLACE INTO clientProp (clientId, name, value) VALUES (@p0, @p1, @p2)", clientId, name, value);
    }

    public class dmInfoManagementJobs
    {
        // Adds the cache folders of the completed legal-hold jobs, as full paths.
        public bool GetCompletedLegalHoldJobList(List<string> folders)
        {
            string cacheFolder = dmConf.getRestoreFolderPath(dmConf.CurrentInstance);
            folders.AddRange(Db.Strings("SELECT cacheFolder FROM infoManagementJob WHERE isLegalHold = 1 AND status = 'Completed'")
                .Select(folder => Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(cacheFolder, folder)))));
            return true;
        }
    }

    internal static class IndexServers
    {
        internal static List<string> Urls() => Db.Strings("SELECT url FROM indexServer");
    }
}

namespace DM2WebDB.DownloadCenter
{
    public class dbPackage
    {
        // Purges the packages deleted before, files and rows, then marks the expired ones deleted.
        public void PrunePackages(out int expiredPackages, out int deletedPackages)
        {
            foreach (string file in Db.Strings("SELECT filePath FROM package WHERE isDeleted = 1 AND filePath IS NOT NULL"))
                CVFile.TryDelete(file);
            deletedPackages = Db.Exec("DELETE FROM package WHERE isDeleted = 1");
            expiredPackages = Db.Exec($"UPDATE package SET isDeleted = 1 WHERE isDeleted = 0 AND expiry < {Db.Now}");
        }

        internal static DataTable GetLivePackages() => Db.Query("SELECT id, filePath, checksum FROM package WHERE isDeleted = 0");

        internal static void SetChecksum(int id, string checksum) => Db.Exec("UPDATE package SET checksum = @p1 WHERE id = @p0", id, checksum);
    }
}
