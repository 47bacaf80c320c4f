/*
 * Checks the default run's orphan pruning: cache files that no database row names and that are
 * past the day limit are deleted, while named, recent, preview-cache and ignored-folder files
 * stay. Empty folders are removed unless they are listed or named AnalyticsIndex. Further tests
 * cover the "-Z" option, the legal-hold registry key, the setting that turns orphan pruning off,
 * and a run whose database connection fails.
 */
using System.IO;
using Xunit;

namespace PruneDM2Cache.Tests
{
    [Collection("sql")]
    public class OrphanPruningTests
    {
        readonly SqlServer sql;

        public OrphanPruningTests(SqlServer sql) => this.sql = sql;

        [Theory]
        [InlineData("false")]
        [InlineData("true")]
        public void DefaultRun_DeletesOnlyOldFilesThatNothingNames_OutsideIgnoredFolders(string useOldPruningMethod)
        {
            using var instance = new Instance(sql.Port);
            // With "-N 3", that is 72 hours, the 100-hour file is old enough to go and the 48-hour
            // one is not.
            string orphan = instance.CacheFile("job1/orphan", hoursOld: 100);
            string named = instance.CacheFile("job1/named", hoursOld: 100);
            string newOrphan = instance.CacheFile("job1/new", hoursOld: 48);
            string inPreviewCache = instance.CacheFile("PreviewCache/old", hoursOld: 100);
            string inIgnoredFolder = instance.CacheFile("Custom/old", hoursOld: 100);
            // job2 holds only an empty folder, so both go, while AnalyticsIndex stays without
            // being listed and KeepEmpty stays through the setting.
            foreach (string folder in new[] { "job2/empty", "AnalyticsIndex", "KeepEmpty" })
                Directory.CreateDirectory(Path.Combine(instance.Cache, folder));
            instance.Sql($"INSERT INTO containerItem (local_path) VALUES ('{named}')");
            instance.Setting("IGNORE_FOLDER_LIST_DURING_PRUNE", Path.Combine(instance.Cache, "Custom"));
            instance.Setting("IGNORE_EMPTY_FOLDER_LIST_DURING_PRUNE", Path.Combine(instance.Cache, "KeepEmpty"));
            // The same outcome is required for both values of the setting.
            instance.Setting("USE_OLD_PRUNING_METHOD", useOldPruningMethod);

            string output = instance.Run("-N", "3");

            Assert.Contains("Test Connection to DM2 and CS Database are successful.", output);
            Assert.False(File.Exists(orphan));
            Assert.True(File.Exists(named) && File.Exists(newOrphan) && File.Exists(inPreviewCache) && File.Exists(inIgnoredFolder));
            Assert.False(Directory.Exists(Path.Combine(instance.Cache, "job2")));
            Assert.True(Directory.Exists(Path.Combine(instance.Cache, "AnalyticsIndex")) && Directory.Exists(Path.Combine(instance.Cache, "KeepEmpty")));
            // The run records the cache folder for client 2, the ClientId written into the
            // registry file.
            Assert.Equal(instance.Cache, instance.Scalar("SELECT value FROM clientProp WHERE clientId = 2 AND name = 'DM2Cache Directory'"));
        }

        [Fact]
        public void ZeroDaysHook_DeletesNewFilesThatNothingNames()
        {
            using var instance = new Instance(sql.Port);
            string newOrphan = instance.CacheFile("job1/new");
            string named = instance.CacheFile("job1/named");
            // The download row only names the file, with no expiry time, and that is enough to
            // keep the new file while "-Z true" removes the unnamed one.
            instance.Sql($"INSERT INTO download VALUES ('d1', '{named}', NULL)");

            instance.Run("-Z", "true");

            Assert.False(File.Exists(newOrphan));
            Assert.True(File.Exists(named));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LegalHoldFlag_DeletesTheFilesOfCompletedLegalHoldJobsWhateverTheirAge(bool enabled)
        {
            // The registry line turns on deletion of the completed hold's files even though a row
            // names them and they are new. The running hold's files stay either way.
            using var instance = new Instance(sql.Port, $"EnablePruningForCDPolicyWithLegalHold={enabled}");
            string completed = instance.CacheFile("hold1/named");
            string running = instance.CacheFile("hold2/named");
            instance.Sql($@"INSERT INTO containerItem (local_path) VALUES ('{completed}'), ('{running}');
                INSERT INTO infoManagementJob (isLegalHold, status, cacheFolder) VALUES (1, 'Completed', 'hold1'), (1, 'Running', 'hold2')");

            instance.Run();

            Assert.Equal(!enabled, File.Exists(completed));
            Assert.True(File.Exists(running));
        }

        [Fact]
        public void DisabledOrphanPrune_LeavesTheCacheFilesAlone_ButTheFolderPrunesRun()
        {
            using var instance = new Instance(sql.Port);
            string orphan = instance.CacheFile("job1/orphan", hoursOld: 500);
            string recalled = instance.CacheFile("CVRecall/old", hoursOld: 500);
            // Only the orphan pass is off: the 500-hour recall file still goes.
            instance.Setting("DISABLE_ORPHAN_PRUNE_FILES", "true");

            instance.Run();

            Assert.True(File.Exists(orphan));
            Assert.False(File.Exists(recalled));
        }

        [Fact]
        public void WithoutDatabaseConnection_NothingIsDeleted()
        {
            // Nothing listens on the free port, so the run stops before deleting anything,
            // including the recall file the folder prunes would remove.
            using var instance = new Instance(Instance.FreePort());
            string orphan = instance.CacheFile("job1/orphan", hoursOld: 500);
            string recalled = instance.CacheFile("CVRecall/old", hoursOld: 500);

            string output = instance.Run();

            Assert.Contains("Connection not available to either DM2 or CS Database..", output);
            Assert.Contains("Connection Failed..", output);
            Assert.True(File.Exists(orphan) && File.Exists(recalled));
        }
    }
}
