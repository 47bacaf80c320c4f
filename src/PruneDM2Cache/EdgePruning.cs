/*
 * Prunes three cache areas under an instance's restore folder: sync-upload leftovers tracked in a
 * database table, preview files that are old or oversized, and download-cache files older than two
 * hours that the database does not list as downloaded but not yet backed up. Prune is the entry
 * point. It resolves cacheFilePath, tries a UNC connection and returns early when the folder is
 * missing or empty, then runs the three passes in a fixed order. Each pass catches and logs its
 * own exceptions, so a failure in one does not stop the next. The passes read cacheFilePath, which
 * only Prune assigns, so they need Prune to run first.
 */
using pelvevel.utils;
using CVDM2WebBusiness;
using DM2WebDB;
using DM2WebLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using static DM2WebLib.CVFile;

namespace PruneDM2Cache
{
    class EdgePruning
    {
        /// <summary>
        /// Assigned only in Prune; every pass builds its subfolder path from it, so an empty value
        /// would make those paths relative.
        /// </summary>
        private string cacheFilePath = string.Empty;
        /// <summary>
        /// Backing field for EnableAggresive; it only selects which preview retention setting is
        /// read.
        /// </summary>
        private bool enableAggresive;
        /// <summary>
        /// 168 hours is seven days, the normal preview retention when no setting overrides it.
        /// </summary>
        private const int DEFAULT_PREVIEW_CACHE_IN_HRS = 168;
        /// <summary>
        /// 48 hours is two days, the aggressive preview retention default.
        /// </summary>
        private const int DEFAULT_AGGRESIVE_PREVIEW_CACHE_IN_HRS = 48;
        /// <summary>
        /// Fixed download-cache age limit; unlike the others it is never read from a setting.
        /// </summary>
        private const int DEFAULT_DOWNLOAD_CACHE_PRUNE_IN_HRS = 2;
        /// <summary>
        /// 524288000 bytes is 500 MiB (500 * 1024 * 1024).
        /// </summary>
        private const ulong DEFAULT_PRUNE_FILE_SIZE_IN_BYTES = 524288000;
        /// <summary>
        /// Static initializer, so the setting is read once when the class is first used and not
        /// again on later Prune calls; only the preview pass uses it.
        /// </summary>
        public static ulong pruneFileSize = dmSetting.GetSettingUlongValue("PRUNE_FILE_SIZE_IN_BYTES", DEFAULT_PRUNE_FILE_SIZE_IN_BYTES);
        /// <summary>
        /// Set before calling Prune to make the preview pass use the 48-hour setting instead of the
        /// 168-hour one.
        /// </summary>
        public bool EnableAggresive { get => enableAggresive; set => enableAggresive = value; }
        
        /// <summary>
        /// Runs the whole prune: resolves the restore folder for the current instance, checks it,
        /// then runs sync-upload, preview and download pruning in that order.
        /// </summary>
        public void Prune()
        {
            string fn = "EdgePruning:Prune";
            Util.logAndPrint(fn, "Processing Edge related pruning", 1);
            cacheFilePath = dmConf.getRestoreFolderPath(Util.InstanceName);
            string[] filePaths = null;
            bool bInitUNC = false;
            EvDebugDM2Wrapper logger = Util.getLogger();
            try
            {
                // A failed or throwing UNC setup is only logged; pruning still goes on to the
                // directory check below.
                bInitUNC = WebUtilities.InitializeUncConnection();
            }
            catch (Exception e) 
            {
                logger.DebugLvl(fn, 1, "Unable to open a connection to Dm2 cache folder: ", e.Message);
            }
            if (!bInitUNC)
            {
                logger.DebugLvl(fn, 1, "Connection to Dm2 cache is not available");
            }
            // The assignment inside the condition runs only if the folder exists; filePaths is
            // used only to test for emptiness, and since it holds file system entries, a folder
            // with only subfolders still passes.
            if (string.IsNullOrEmpty(cacheFilePath) || !CVDirectory.Exists(cacheFilePath) || (filePaths = CVDirectory.GetFileSystemEntries(cacheFilePath)) == null || filePaths.Count() == 0)
            {
                Util.logAndPrint(fn, string.Format("Cache directory path [{0}] is doesnt exists or no files exists", cacheFilePath), 1);
                Util.logAndPrint(fn, "Completed Edge Pruning");
                return;
            }
            Util.logAndPrint(fn, string.Format("Cache Directory : [{0}], Prune File Size : [{1}]", cacheFilePath, pruneFileSize), 1);
            // Sync-upload pruning runs regardless of settings order; the preview pass is off
            // unless its setting is true, and the download pass has no on/off setting.
            PruneSyncUploadFiles();
            PrunePreviewCache();
            PruneEdgeDownloadCache();
            Util.logAndPrint(fn, "Completed Edge Pruning");
        }

        /// <summary>
        /// Pages through sync-upload records in id order, deletes the files each row points to, and
        /// removes a row from the table only after its files are gone.
        /// </summary>
        private void PruneSyncUploadFiles()
        {
            try
            {
                if (!dmSetting.GetSettingBoolValue("ENABLE_EDGE_SYNCUPLOAD_CACHE_ITEMS_PRUNE", true))
                {
                    Util.getLogger().DebugLvl("EdgePruning:PruneSyncUploadFiles", 1, "SyncUploadCache folder pruning is disabled..");
                    return;
                }
                Util.getLogger().DebugLvl("EdgePruning:PruneSyncUploadFiles", 1, "Prune SyncUploadCache folder started..");

                var objDmSyncUploadInfo = new dmSyncUploadInfo();
                DataTable syncuploadTable = null;
                // Page size defaults to 1000 rows; pages are requested after lastResultId, so
                // processed rows are never fetched twice in one run.
                int batchSizeToPrune = dmSetting.GetIntegerDMSetting("BATCH_COUNT_FOR_SYNCUPLOADCACHE_FOLDER", 1000);
                int currentResultCount = 0;
                List<int> lstSyncinfoIdsToDelete = new List<int>();
                int lastResultId = 0;
                int totalBackedupFilesCount = 0, totalLckFilesCount = 0, totalMdataFilesCount = 0;
                // The loop repeats while a page comes back full; with a page size of 1000 and 2500
                // rows it reads 1000, 1000, then 500 and stops, and with exactly 2000 rows a third
                // query returns nothing and ends it.
                do
                {
                    // Reset so an empty or null page ends the loop instead of reusing the previous
                    // count.
                    currentResultCount = 0;
                    syncuploadTable = objDmSyncUploadInfo.GetSyncUploadCacheFilesToPrune(batchSizeToPrune, lastResultId);
                    if (!(syncuploadTable == null || syncuploadTable.Rows == null || syncuploadTable.Rows.Count <= 0))
                    {
                        currentResultCount = syncuploadTable.Rows.Count;
                        Util.getLogger().DebugLvl("EdgePruning:PruneSyncUploadFiles", 2, "Total row [{0}] with maxId [{1}] ", currentResultCount, lastResultId);
                        foreach (DataRow row in syncuploadTable.Rows)
                        {
                            bool bDeleteRow = true;
                            // A null id becomes 0, which skips the row below; Math.Max keeps
                            // lastResultId moving forward even if a page is not sorted.
                            int rowId = row.Field<int?>("id") ?? 0;
                            lastResultId = Math.Max(lastResultId, rowId);
                            string sPath = row.Field<string>("localPath") ?? string.Empty;
                            // A null isBackedup value counts as not backed up.
                            bool bBackedup = row.Field<int?>("isBackedup") == 1;
                            if (rowId > 0 && !string.IsNullOrWhiteSpace(sPath))
                            {
                                // For a backed-up row the cached file itself is removed; if it no
                                // longer exists the row is still deleted.
                                if (bBackedup && CVFile.Exists(sPath))
                                {
                                    if (!CVFile.TryDelete(sPath))
                                    {
                                        Util.getLogger().DebugLvl("EdgePruning:PruneSyncUploadFiles", 2, "Failed to delete file [{0}] ", sPath);
                                        bDeleteRow = false;
                                    }
                                    else
                                        totalBackedupFilesCount++;
                                }
                                // For a row not yet backed up the data file is kept and only its
                                // lock sidecars are removed, for example a.txt gives a.txt.lck and
                                // a.txt.mdata.lck; trailing backslashes are trimmed first.
                                if (!bBackedup)
                                {
                                    string lckFile = sPath.TrimEnd('\\') + ".lck";
                                    string mdataLckFile = sPath.TrimEnd('\\') + ".mdata.lck";
                                    if (CVFile.Exists(lckFile))
                                    {
                                        if (!CVFile.TryDelete(lckFile))
                                        {
                                            Util.getLogger().DebugLvl("EdgePruning:PruneSyncUploadFiles", 2, "Failed to delete lck file [{0}] ", lckFile);
                                            bDeleteRow = false;
                                        }
                                        else
                                            totalLckFilesCount++;
                                    }
                                    if (CVFile.Exists(mdataLckFile))
                                    {
                                        if (!CVFile.TryDelete(mdataLckFile))
                                        {
                                            Util.getLogger().DebugLvl("EdgePruning:PruneSyncUploadFiles", 2, "Failed to delete mdata file [{0}] ", mdataLckFile);
                                            bDeleteRow = false;
                                        }
                                        else
                                            totalMdataFilesCount++;
                                    }
                                }

                                // A row is dropped from the table only when every delete it tried
                                // succeeded, so rows with failed deletes stay and are picked up
                                // again on a later run.
                                if (bDeleteRow)
                                {
                                    lstSyncinfoIdsToDelete.Add(rowId);
                                }
                            }
                        }
                        // Rows are deleted once per page, after all its files have been handled.
                        if (lstSyncinfoIdsToDelete.Any())
                        {
                            objDmSyncUploadInfo.DeleteSyncInfoByIds(lstSyncinfoIdsToDelete);
                        }
                    }
                    // Cleared every page so ids already deleted are not sent again.
                    lstSyncinfoIdsToDelete.Clear();
                }
                while (currentResultCount == batchSizeToPrune);
                Util.getLogger().DebugLvl("EdgePruning:PruneSyncUploadFiles", 1, "Delete summary: Total deleted files count - [{0}].(BackedUp - [{1}], Lck - [{2}], Mdata - [{3}] )",
                                          (totalBackedupFilesCount + totalLckFilesCount + totalMdataFilesCount), totalBackedupFilesCount, totalLckFilesCount, totalMdataFilesCount);

                // Runs after all pages, so directories emptied by the deletes above can be removed
                // too.
                CVDirectory.DeleteEmptyDirectoryRecursive(Path.Combine(cacheFilePath, "SyncUploadCache"), true);
            }
            catch (Exception e)
            {
                Util.logException("EdgePruning:PruneSyncUploadFiles", e);
            }
            Util.getLogger().DebugLvl("EdgePruning:PruneSyncUploadFiles", 1, "Completed processing..");
        }
        /// <summary>
        /// Deletes preview-cache files that are older than the retention window or larger than
        /// pruneFileSize, in batches of 1000.
        /// </summary>
        private void PrunePreviewCache()
        {
            string fn = "EdgePruning:PrunePreviewCache";
            try
            {
                Util.getLogger().DebugLvl(fn, 1, "Prune PreviewCache folder started..");
                // Off by default; only an explicit true setting enables this pass.
                if (dmSetting.GetSettingBoolValue("ENABLE_EDGE_PREVIEW_CACHE_ITEMS_PRUNE", false) == true)
                {
                    string previewCachePath = Path.Combine(cacheFilePath, "PreviewCache");
                    int hrs = 0;
                    if (EnableAggresive)
                        hrs = dmSetting.GetSettingIntValue("PRUNE_AGGRESSIVE_PREVIEWCACHE_ITEMS_InHrs", DEFAULT_AGGRESIVE_PREVIEW_CACHE_IN_HRS);
                    else
                        hrs = dmSetting.GetSettingIntValue("PRUNE_PREVIEWCACHE_ITEMS_InHrs", DEFAULT_PREVIEW_CACHE_IN_HRS);
                    Util.getLogger().DebugLvl(fn, 1, "Prune for Preview cache folder items started, with interval [{0}] for path [{1}]..", hrs, previewCachePath);
                    // Cutoff as a UTC file time; with 168 hours it is seven days before now, and
                    // files last written earlier than that qualify.
                    long interval = DateTime.Now.AddHours(-hrs).ToUniversalTime().ToFileTimeUtc();
                    if (CVDirectory.Exists(previewCachePath))
                    {
                        List<string> previewcacheItemsPruneList = new List<string>();
                        int batchPruneCount = 1000;
                        int totalDeletedCount = 0;
                        int totalIdentifiedCount = 0;
                        foreach (string file in CVDirectory.GetAllFiles(previewCachePath, true))
                        {
                            if (CVFile.Exists(file))
                            {                                
                                // Either test is enough, so a 600 MB file written an hour ago is
                                // deleted when pruneFileSize is 500 MiB.
                                if (CVFile.GetLastWriteTimeUtc(file).ToFileTimeUtc() < interval || CVFile.GetSize(file) > pruneFileSize)
                                {
                                    previewcacheItemsPruneList.Add(file);
                                    totalIdentifiedCount++;
                                    // Deletes in batches of 1000 to bound the list size; delCount
                                    // can be lower than the input count when some deletes fail.
                                    if (previewcacheItemsPruneList.Count >= batchPruneCount)
                                    {
                                        var delCount = CVFile.DeleteFileList(previewcacheItemsPruneList);
                                        Util.getLogger().DebugLvl(fn, 5, string.Format("Total deleted count [{0}] for input [{1}]", delCount, previewcacheItemsPruneList.Count));
                                        totalDeletedCount += delCount;
                                        previewcacheItemsPruneList.Clear();
                                    }
                                }
                            }
                        }
                        // Flushes the last partial batch left after the scan.
                        if (previewcacheItemsPruneList.Count > 0)
                        {
                            var delCount = CVFile.DeleteFileList(previewcacheItemsPruneList);
                            Util.getLogger().DebugLvl(fn, 5, string.Format("Total deleted count [{0}] for input [{1}]", delCount, previewcacheItemsPruneList.Count));
                            totalDeletedCount += delCount;
                            previewcacheItemsPruneList.Clear();
                        }
                        // Identified minus deleted gives the number of failed deletes in this
                        // pass.
                        Util.logAndPrint(fn, string.Format("Total files considered for deleting [{0}] and files that are deleted [{1}] under preview cache folder [{2}]",
                                                           totalIdentifiedCount, totalDeletedCount, previewCachePath));
                        // Clears directories left empty after the files were removed.
                        CVDirectory.DeleteEmptyDirectoryRecursive(previewCachePath, true);
                    }
                    else
                    {
                        Util.getLogger().DebugLvl(fn, 1, "Preview cache folder doesnt exists. Folder [{0}]", previewCachePath);
                    }
                }
                else
                {
                    Util.getLogger().DebugLvl(fn, 1, "Pruning of Previewcache folder is not enabled");
                }
            }
            catch (Exception e)
            {
                Util.logException(fn, e);
            }
            Util.getLogger().DebugLvl(fn, 1, "Completed processing..");
        }

        /// <summary>
        /// Fetches one page of up to 10000 download records not yet backed up, starting after
        /// lastResultId, and removes their local paths from itemsPruneList so those files are kept.
        /// </summary>
        private void RemoveExcludedItemsFromDownloadCachePruneList(ref List<string> itemsPruneList, ref int lastResultId, out bool isMoreItemsAvailable)
        {
            isMoreItemsAvailable = false;
            var dmResultSetObj = new dmResultSet();
            //select all items which got downloaded but not yet backed up
            DataTable downloadedNotBackedupCacheItemsTable = dmResultSetObj.GetEdgeDownloadCacheItemsNotYetBackedUp(lastResultId, 10000);

            if (downloadedNotBackedupCacheItemsTable != null && downloadedNotBackedupCacheItemsTable.Rows != null && downloadedNotBackedupCacheItemsTable.Rows.Count > 0)
            {
                // A full page means more rows may follow: 10000 rows sets it true, 9999 sets it
                // false and ends the caller's loop.
                isMoreItemsAvailable = downloadedNotBackedupCacheItemsTable.Rows.Count == 10000;
                // The next page starts after the last row's rowid, so the query's row order
                // decides where paging resumes.
                lastResultId = Convert.ToInt32(downloadedNotBackedupCacheItemsTable.Rows[downloadedNotBackedupCacheItemsTable.Rows.Count - 1][dmResultSet.Columns.rowid.ToString()]);
                Util.logAndPrint("RemoveExcludedItemsFromDownloadCachePruneList", string.Format("Downloaded files not yet backed up count: [{0}], lastResultId: [{1}]",
                    downloadedNotBackedupCacheItemsTable.Rows.Count, lastResultId));

                // Keeps only paths containing the EdgeDownloadCache folder path as a substring;
                // rows for other folders cannot affect this list.
                List<string> itemsExclusionList = (from row in downloadedNotBackedupCacheItemsTable.AsEnumerable()
                                      select row.Field<string>(dmResultSet.Columns.local_path.ToString()))
                                      .Where(path => path.Contains(Path.Combine(cacheFilePath, "EdgeDownloadCache"))).ToList();

                //from the download cache prune list we are trying to remove excluded items which got downloaded but not-yet-backedup-items
                itemsPruneList.RemoveAll(item => itemsExclusionList.Contains(item));

            }
        }
        /// <summary>
        /// Deletes download-cache files older than two hours, except those the database lists as
        /// downloaded but not backed up; it runs whenever the folder exists.
        /// </summary>
        private void PruneEdgeDownloadCache()
        {
            try
            {
                string downloadCachePath = Path.Combine(cacheFilePath, "EdgeDownloadCache");
                if (CVDirectory.Exists(downloadCachePath))
                {
                    Util.getLogger().DebugLvl("EdgePruning:PruneEdgeDownloadCache", 1, "Prune for items got downloaded when not backed up..");

                    List<string> itemsPruneList = new List<string>();
                    int batchPruneCount = 1000;
                    int totalDeletedCount = 0;
                    int totalIdentifiedCount = 0;
                    int lastResultId = 0;
                    long intervalTimePeriod = 0;
                    bool isMoreItemsAvailable = false;

                    foreach (string file in CVDirectory.GetAllFiles(downloadCachePath, true))
                    {
                        // Recomputed for each file, so during a long scan the cutoff moves forward
                        // with the clock.
                        intervalTimePeriod = DateTime.Now.AddHours(-DEFAULT_DOWNLOAD_CACHE_PRUNE_IN_HRS).ToUniversalTime().ToFileTimeUtc();
                        if (CVFile.Exists(file))
                        {
                            if (CVFile.GetLastWriteTimeUtc(file).ToFileTimeUtc() < intervalTimePeriod)
                            {
                                Util.logAndPrint("EdgePruning:PruneEdgeDownloadCache", string.Format("Adding file [{0}] to prune list.", file), 5);
                                itemsPruneList.Add(file);
                                // Counted before exclusions, so the final identified count
                                // includes files later kept because they are awaiting backup.
                                totalIdentifiedCount++;
                                // When a batch reaches 1000 files, every page of the not-backed-up
                                // table is checked against it before any delete, so a kept file
                                // cannot slip through on a later page.
                                if (itemsPruneList.Count >= batchPruneCount)
                                {
                                    do
                                    {
                                        RemoveExcludedItemsFromDownloadCachePruneList(ref itemsPruneList, ref lastResultId, out isMoreItemsAvailable);
                                    }
                                    while (isMoreItemsAvailable);

                                    var delCount = CVFile.DeleteFileList(itemsPruneList);
                                    //set lastResultId to 0 to restart again for next batch
                                    lastResultId = 0;
                                    Util.logAndPrint("EdgePruning:PruneEdgeDownloadCache", string.Format("Total deleted count [{0}] for input [{1}]", delCount, itemsPruneList.Count));
                                    totalDeletedCount += delCount;
                                    itemsPruneList.Clear();
                                }
                            }
                        }
                    }
                    // The final partial batch gets the same full exclusion check; lastResultId is
                    // already 0 here, either from its start value or from the reset after the last
                    // full batch.
                    if (itemsPruneList.Count > 0)
                    {
                        do
                        {
                            RemoveExcludedItemsFromDownloadCachePruneList(ref itemsPruneList, ref lastResultId, out isMoreItemsAvailable);
                        }
                        while (isMoreItemsAvailable);

                        var delCount = CVFile.DeleteFileList(itemsPruneList);
                        Util.logAndPrint("EdgePruning:PruneEdgeDownloadCache", string.Format("Total deleted count [{0}] for input [{1}]", delCount, itemsPruneList.Count));
                        totalDeletedCount += delCount;
                        itemsPruneList.Clear();
                    }
                    Util.logAndPrint("EdgePruning:PruneEdgeDownloadCache", string.Format("Total files considered for deleting [{0}] and files that are deleted [{1}] under edge download cache folder [{2}]",
                                                       totalIdentifiedCount, totalDeletedCount, downloadCachePath));
                    // Clears directories left empty after the deletes.
                    CVDirectory.DeleteEmptyDirectoryRecursive(downloadCachePath, true);
                }
                else
                {
                    Util.getLogger().DebugLvl("EdgePruning:PruneEdgeDownloadCache", 1, "Edge download cache folder doesnt exists. Folder [{0}]", downloadCachePath);
                }
            }
            catch (Exception ex)
            {
                Util.logException("EdgePruning:PruneEdgeDownloadCache", ex);
            }
            Util.getLogger().DebugLvl("EdgePruning:PruneEdgeDownloadCache", 1, "Completed processing..");
        }
    }
}
