/*
 * Runs the program with no options against an instance connected to the shared SqlServer fixture
 * and checks the housekeeping of one default run. It covers review-set, recall and sync-with-index
 * rows, expired downloads, sessions, commands and stats, packages with their index sync, and dated
 * cache folders. The first two tests share the Items seed: one checks what the default run
 * deletes, the other checks that the same rows stay when each of those prunes is turned off by
 * setting.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace PruneDM2Cache.Tests
{
    [Collection("sql")]
    public class MaintenanceTests
    {
        readonly SqlServer sql;

        public MaintenanceTests(SqlServer sql) => this.sql = sql;

        /// <summary>
        /// Item 1 belongs to rsDefault, whose container row differs from rsLive's only in the last
        /// column. Items 3 and 4 belong to rsGone, which has no container row, and items 6 and 7
        /// are recall items created 100 hours ago and now. The itemSyncWithIndex row 999 names no
        /// item, while row 2 does.
        /// </summary>
        const string Items = @"INSERT INTO container VALUES ('rsDefault', 'REVIEWSET', 1), ('rsLive', 'REVIEWSET', 0);
            INSERT INTO containerItem (id, containerGuid, containerType, resultSetId, isRecall, created) VALUES
                (1, 'rsDefault', 'REVIEWSET', 'r1', 0, 0), (2, 'rsLive', 'REVIEWSET', 'r2', 0, 0),
                (3, 'rsGone', 'REVIEWSET', 'r3', 0, 0), (4, 'rsGone', 'REVIEWSET', 'r4', 0, 0), (5, 'ds1', 'DOWNLOADSET', 'r5', 0, 0),
                (6, 'recall1', 'RECALL', 'r6', 1, strftime('%s', 'now', '-100 hours')), (7, 'recall1', 'RECALL', 'r7', 1, strftime('%s', 'now'));
            INSERT INTO itemSyncWithIndex VALUES (2), (999)";

        /// <summary>
        /// The inner ORDER BY fixes the order of the concatenated ids, so the result compares as a
        /// plain string such as "2,5,7".
        /// </summary>
        static string Ids(Instance instance, string sql) => Convert.ToString(instance.Scalar($"SELECT group_concat(id) FROM (SELECT id FROM {sql} ORDER BY id)"));

        [Fact]
        public void ReviewSetRecallAndSyncWithIndexPrunes_DeleteTheirItemsAndFiles()
        {
            using var instance = new Instance(sql.Port);
            instance.Sql(Items);
            instance.Setting("PRUNE_FILE_SIZE_IN_BYTES", "10");
            // With the 10-byte limit, the 100-hour file goes by age and the 3-hour 20-byte file by
            // size, while the 1-hour 20-byte and 10-hour 1-byte files stay. The size rule
            // therefore applies only past an age between 1 and 3 hours, and the age limit lies
            // between 10 and 100 hours.
            string oldRecall = instance.CacheFile("CVRecall/old", hoursOld: 100);
            string largeRecall = instance.CacheFile("CVRecall/large", hoursOld: 3, size: 20);
            string newLargeRecall = instance.CacheFile("CVRecall/newlarge", hoursOld: 1, size: 20);
            string recentRecall = instance.CacheFile("CVRecall/recent", hoursOld: 10);

            instance.Run();

            // Left are 2 in the live review set, 5 in the download set and the new recall 7. Items
            // 1, 3, 4 and the 100-hour recall 6 are gone, and the logged 2 items of 1 orphan set
            // are 3 and 4 of rsGone.
            Assert.Equal("2,5,7", Ids(instance, "containerItem"));
            Assert.Contains("Deleted [2] result items of [1] orphan review sets", instance.LogText);
            Assert.Equal("2", Convert.ToString(instance.Scalar("SELECT group_concat(itemId) FROM itemSyncWithIndex")));
            Assert.False(File.Exists(oldRecall) || File.Exists(largeRecall));
            Assert.True(File.Exists(newLargeRecall) && File.Exists(recentRecall));
        }

        [Fact]
        public void DisabledPrunes_LeaveTheirRowsAlone()
        {
            using var instance = new Instance(sql.Port);
            // Deleting item 2 leaves both sync rows naming no item, yet both must stay while the
            // sync prune is off.
            instance.Sql(Items + "; DELETE FROM containerItem WHERE id = 2");
            foreach (string flag in new[] { "ENABLE_DEFAULT_REVIEWSET_PRUNE", "ENABLE_ORPHAN_RS_RESULTSET_PRUNE", "ENABLE_RECALL_ITEMS_PRUNE", "ENABLE_PRUNE_ITEMS_SYNC_WITH_INDEX" })
                instance.Setting(flag, "false");

            instance.Run();

            Assert.Equal("1,3,4,5,6,7", Ids(instance, "containerItem"));
            Assert.Equal(2L, instance.Scalar("SELECT COUNT(*) FROM itemSyncWithIndex"));
        }

        [Fact]
        public void ExpiredRowsPrunes_DeleteDownloadsSessionsCommandsAndStats_AndSyncRestoreJobs()
        {
            using var instance = new Instance(sql.Port);
            string expiredFile = instance.CacheFile("downloads/d1.zip");
            string liveFile = instance.CacheFile("downloads/d2.zip");
            // Each table pairs an expired row with a live one. Query 1 belongs to the expired
            // session s1. Restore job 1 is Running with a Completed csJob, job 2 has no csJob, and
            // job 3 is already Failed. Client 2 has stats 10 and 1 days old, client 3 only a
            // 10-day-old row.
            instance.Sql($@"INSERT INTO download VALUES ('d1', '{expiredFile}', strftime('%s', 'now', '-1 hour')), ('d2', '{liveFile}', strftime('%s', 'now', '+1 hour'));
                INSERT INTO userSession VALUES ('s1', strftime('%s', 'now', '-1 hour')), ('s2', strftime('%s', 'now', '+1 hour'));
                INSERT INTO userQuery (id, token) VALUES (1, 's1'), (2, 's2');
                INSERT INTO restoreJob VALUES (1, 'Running'), (2, 'Running'), (3, 'Failed');
                INSERT INTO csJob VALUES (1, 'Completed'), (3, 'Completed');
                INSERT INTO command VALUES (1, strftime('%s', 'now', '-1 hour')), (2, strftime('%s', 'now', '+1 hour'));
                INSERT INTO indexServerStats VALUES (2, strftime('%s', 'now', '-10 days')), (2, strftime('%s', 'now', '-1 day')), (3, strftime('%s', 'now', '-10 days'))");

            instance.Run();

            Assert.Equal("d2", instance.Scalar("SELECT group_concat(id) FROM download"));
            Assert.False(File.Exists(expiredFile));
            Assert.True(File.Exists(liveFile));
            Assert.Equal("s2", instance.Scalar("SELECT group_concat(token) FROM userSession"));
            Assert.Equal("2", Ids(instance, "userQuery"));
            // Only job 1 takes the Completed status from its csJob. Job 3 keeps Failed although
            // csJob 3 is Completed.
            Assert.Equal("Completed,Running,Failed", instance.Scalar("SELECT group_concat(status) FROM (SELECT status FROM restoreJob ORDER BY jobId)"));
            Assert.Equal("2", Ids(instance, "command"));
            Assert.Contains("Deleted [1] number of expired commands", instance.LogText);
            // Client 2 loses its 10-day-old row, but client 3 keeps its only row though it is just
            // as old.
            Assert.Equal("1,1", Convert.ToString(instance.Scalar("SELECT group_concat(n) FROM (SELECT COUNT(*) AS n FROM indexServerStats GROUP BY clientId ORDER BY clientId)")));
        }

        [Fact]
        public void PackagePrune_PurgesDeletedMarksExpiredFillsChecksums_AndSyncsTheIndex()
        {
            using var instance = new Instance(sql.Port);
            using var indexServer = new IndexServer();
            string deletedFile = instance.CacheFile("packages/p1");
            string unsummedFile = instance.CacheFile("packages/p3", size: 5);
            // The package columns are read as id, file, checksum, expiry time and deleted flag.
            // Package 1 is deleted with a file, 2 is expired, 3 has a file but no checksum, and 4
            // is live with a checksum. The second index server URL is a free port with nothing
            // listening.
            instance.Sql($@"INSERT INTO package VALUES (1, '{deletedFile}', 'x', NULL, 1), (2, NULL, 'y', strftime('%s', 'now', '-1 hour'), 0),
                    (3, '{unsummedFile}', NULL, NULL, 0), (4, NULL, 'abc', strftime('%s', 'now', '+1 hour'), 0);
                INSERT INTO indexServer VALUES ('{indexServer.Url}'), ('http://127.0.0.1:{Instance.FreePort()}')");

            instance.Run();

            Assert.False(File.Exists(deletedFile));
            Assert.Equal("2,3,4", Ids(instance, "package"));
            Assert.Equal(1L, instance.Scalar("SELECT isDeleted FROM package WHERE id = 2"));
            // The checksum is expected as the uppercase hex SHA-256 of the five zero bytes
            // CacheFile wrote.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(new byte[5])), instance.Scalar("SELECT checksum FROM package WHERE id = 3"));
            Assert.Equal("abc", instance.Scalar("SELECT checksum FROM package WHERE id = 4"));
            // The 1 expired package is package 2, which is only marked, and the 1 pruned deleted
            // package is package 1, whose row and file are both gone.
            Assert.Contains("Deleted [1] number of expired packages and pruned [1] number of deleted packages", instance.LogText);
            Assert.Contains("Download center index sync call failed, manual index sync needed. ErrorCode:[1]", instance.LogText);
            // The listening server receives exactly one sync request, which names package 3 but
            // not the expired package 2. The unreachable server gives the logged ErrorCode [1].
            string sync = Assert.Single(indexServer.Requests);
            Assert.StartsWith("POST /downloadcenter ", sync);
            Assert.Contains("\"id\":3", sync);
            Assert.DoesNotContain("\"id\":2", sync);
        }

        [Fact]
        public void FolderPrunes_DeleteOldScvmmPackagesCICacheAndEDiscoveryExports()
        {
            using var instance = new Instance(sql.Port);
            // The 1-hour CI limit makes channel1 old, since its folder was written 3 hours and
            // read 2 hours ago, while channel2's file was written just now.
            instance.Setting("PRUNE_CI_ITEMS_InHrs", "1");
            instance.CacheFile("ScvmmPackage/old/package.zip");
            instance.CacheFile("ScvmmPackage/new/package.zip");
            // Folder times are set after the files are created, because creating a file inside
            // would reset the folder's write time.
            Directory.SetLastWriteTimeUtc(Path.Combine(instance.Cache, "ScvmmPackage", "old"), DateTime.UtcNow.AddDays(-10));
            instance.CacheFile("CICache/channel1/index.db", hoursOld: 2);
            string channel1 = Path.Combine(instance.Cache, "CICache", "channel1");
            Directory.SetLastWriteTimeUtc(channel1, DateTime.UtcNow.AddHours(-3));
            Directory.SetLastAccessTimeUtc(channel1, DateTime.UtcNow.AddHours(-2));
            string accessed = instance.CacheFile("CICache/channel2/index.db");
            // The 200-hour export goes and the 100-hour one stays, so the export age limit lies
            // between them.
            string oldExport = instance.CacheFile("EDiscoveryExportCache/e/old.zip", hoursOld: 200);
            string newExport = instance.CacheFile("EDiscoveryExportCache/e/new.zip", hoursOld: 100);

            instance.Run();

            Assert.False(Directory.Exists(Path.Combine(instance.Cache, "ScvmmPackage", "old")));
            Assert.True(Directory.Exists(Path.Combine(instance.Cache, "ScvmmPackage", "new")));
            Assert.False(Directory.Exists(channel1));
            Assert.True(File.Exists(accessed));
            Assert.False(File.Exists(oldExport));
            Assert.True(File.Exists(newExport));
        }
    }
}
