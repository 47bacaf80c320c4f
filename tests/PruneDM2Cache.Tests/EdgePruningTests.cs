/*
 * Runs the built pruning program with "-T edge" against a private instance and checks which cache
 * files, folders and database rows survive, plus the counts it prints and logs. Each test seeds
 * files of chosen age and size through Instance.CacheFile and settings through the instance's
 * SQLite setting table, then calls Instance.Run and inspects the cache. The pause test instead
 * starts processes with Instance.Start and reads their output while they are still running. The
 * class joins no collection, so it runs without the SqlServer fixture.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace PruneDM2Cache.Tests
{
    public class EdgePruningTests
    {
        [Fact]
        public void EdgePrune_DeletesBackedUpUploadsLocksOldPreviewsAndOldDownloadsNotExcluded()
        {
            using var instance = new Instance();
            string backedUp = instance.CacheFile("SyncUploadCache/a/backedup");
            string notBackedUp = instance.CacheFile("SyncUploadCache/a/pending");
            string lck = instance.CacheFile("SyncUploadCache/a/pending.lck");
            string mdataLck = instance.CacheFile("SyncUploadCache/a/pending.mdata.lck");
            Directory.CreateDirectory(Path.Combine(instance.Cache, "SyncUploadCache", "empty"));
            // With the 24-hour aggressive age and the 10-byte size limit, the 30-hour file goes by
            // age and the new 20-byte file goes by size, while the 20-hour 1-byte file stays.
            string oldPreview = instance.CacheFile("PreviewCache/p/old", hoursOld: 30);
            string largePreview = instance.CacheFile("PreviewCache/p/large", size: 20);
            string newPreview = instance.CacheFile("PreviewCache/p/new", hoursOld: 20);
            // The three 3-hour-old downloads are the ones past the age limit, and the 1-hour-old
            // one is too new to count. Of the three, the one whose row is downloaded but not
            // backed up is kept, which gives the 3 considered and 2 deleted checked below.
            string oldDownload = instance.CacheFile("EdgeDownloadCache/d/old", hoursOld: 3);
            string excludedDownload = instance.CacheFile("EdgeDownloadCache/d/excluded", hoursOld: 3);
            string backedUpDownload = instance.CacheFile("EdgeDownloadCache/d/backedup", hoursOld: 3);
            string newDownload = instance.CacheFile("EdgeDownloadCache/d/new", hoursOld: 1);
            // The row with an empty localPath is left out of the count below, so the test only
            // demands that rows naming a file are gone, including the not-backed-up one whose file
            // is kept.
            instance.Sql($@"INSERT INTO syncUploadInfo (localPath, isBackedup) VALUES ('', 1), ('{backedUp}', 1), ('{notBackedUp}', 0);
                INSERT INTO containerItem (local_path, isDownloaded, isBackedup) VALUES ('{excludedDownload}', 1, 0), ('{backedUpDownload}', 1, 1)");
            instance.Setting("BATCH_COUNT_FOR_SYNCUPLOADCACHE_FOLDER", "1"); // full batches, the first of them deleting no row
            instance.Setting("ENABLE_EDGE_PREVIEW_CACHE_ITEMS_PRUNE", "true");
            instance.Setting("PRUNE_AGGRESSIVE_PREVIEWCACHE_ITEMS_InHrs", "24");
            instance.Setting("PRUNE_FILE_SIZE_IN_BYTES", "10");

            // Compared with the next test, which runs without -A, "-A true" is the run option
            // under which the 30-hour preview falls past the 24-hour age.
            string output = instance.Run("-T", "edge", "-A", "true");

            Assert.False(File.Exists(backedUp));
            Assert.True(File.Exists(notBackedUp));
            // The lock files are removed even though the upload they sit beside is kept.
            Assert.False(File.Exists(lck) || File.Exists(mdataLck));
            Assert.Equal(0L, instance.Scalar("SELECT COUNT(*) FROM syncUploadInfo WHERE localPath <> ''"));
            Assert.False(Directory.Exists(Path.Combine(instance.Cache, "SyncUploadCache", "empty")));
            Assert.False(File.Exists(oldPreview) || File.Exists(largePreview));
            Assert.True(File.Exists(newPreview));
            Assert.False(File.Exists(oldDownload) || File.Exists(backedUpDownload));
            Assert.True(File.Exists(excludedDownload) && File.Exists(newDownload));
            Assert.Contains("Total files considered for deleting [2] and files that are deleted [2] under preview cache folder", output);
            Assert.Contains("Total files considered for deleting [3] and files that are deleted [2] under edge download cache folder", output);
            Assert.Contains("Completed Edge Pruning", output);
            // The total of 3 is the sum of the three kinds, each with one file: the backed-up
            // upload, the .lck and the .mdata.lck.
            Assert.Contains("Delete summary: Total deleted files count - [3].(BackedUp - [1], Lck - [1], Mdata - [1] )", instance.LogText);
        }

        [Fact]
        public void EdgePrune_LeavesPreviewCacheAloneUnlessEnabled_AndKeepsToTheDefaultAgeWithoutAggresive()
        {
            using var instance = new Instance();
            // The run without the enable setting keeps even the 200-hour file. Once the setting is
            // on, the 200-hour file goes and the 100-hour file stays, so the default age lies
            // between those two.
            string newerThanDefault = instance.CacheFile("PreviewCache/p/week", hoursOld: 100);
            string olderThanDefault = instance.CacheFile("PreviewCache/p/old", hoursOld: 200);

            instance.Run("-T", "edge");
            Assert.True(File.Exists(olderThanDefault));

            instance.Setting("ENABLE_EDGE_PREVIEW_CACHE_ITEMS_PRUNE", "true");
            instance.Run("-T", "edge");
            Assert.False(File.Exists(olderThanDefault));
            Assert.True(File.Exists(newerThanDefault));
        }

        [Fact]
        public void EdgePrune_WithoutCacheFolder_SaysSoAndEnds()
        {
            using var instance = new Instance();
            // The constructor created the cache folder empty, so this non-recursive delete
            // succeeds and the run finds no cache folder.
            Directory.Delete(instance.Cache);

            string output = instance.Run("-T", "edge");

            Assert.Contains($"Cache directory path [{instance.Cache}] is doesnt exists or no files exists", output);
            Assert.Contains("Completed Edge Pruning", output);
        }

        [Fact]
        public void PauseFileHoldsTheRun_AndASecondRunExitsUnlessMultiInstance()
        {
            using var instance = new Instance();
            string pauseFile = Path.Combine(instance.Root, "C:\\pruneDM2Cache.txt");
            // The pause file exists before the run starts, so the first line the paused run prints
            // is its wait message.
            File.WriteAllText(pauseFile, "");
            using var paused = instance.Start(instance.Root, "-T", "edge");
            Assert.Contains("File [C:\\pruneDM2Cache.txt] exists. Rename to proceed further", paused.StandardOutput.ReadLine());

            string other = Path.Combine(instance.Root, "other");
            // The second run starts from another working folder, so it is refused for the running
            // process alone and not for a shared pause file.
            using (var second = instance.Start(other, "-T", "edge"))
            {
                Assert.Contains("Prunedm2cache.exe process is already running. So exiting this current process", second.StandardOutput.ReadToEnd());
                Assert.True(second.WaitForExit(60000));
            }
            // With "-M true" a further run goes through to the end while the first is still held.
            using (var multi = instance.Start(other, "-T", "edge", "-M", "true"))
                Assert.Contains("Completed Edge Pruning", multi.StandardOutput.ReadToEnd());

            // The wait gives the paused run time to go on if it were not held, so the next check
            // shows it is really waiting for the file.
            Thread.Sleep(1500);
            Assert.False(paused.HasExited);
            // Renaming the pause file away is what lets the held run continue to its end.
            File.Move(pauseFile, pauseFile + ".renamed");
            Assert.Contains("Completed Edge Pruning", paused.StandardOutput.ReadToEnd());
            Assert.True(paused.WaitForExit(60000));
        }
    }
}
