/*
 * Runs one full cleanup pass of the DM2 cache folder and its database tables, and the pass starts
 * as soon as the class is constructed. Prune first checks both databases through
 * assertDM2Connection and may warm up the search servers. It then starts a worker thread that runs
 * a fixed series of table and subfolder prunes, while the calling thread deletes old orphan cache
 * files. That deletion uses either database staging tables (PruneOrphanFiles) or the in-memory
 * cacheFilePathList filled by getCacheFileList (CheckAndRemoveCacheList), and then removes empty
 * directories. The worker thread and the calling thread both read cacheFilePath. The static
 * NDaysToCheck and isSearchServerWarmUpOnly must be set before an instance is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using DM2WebDB;
using DM2WebDB.DownloadCenter;
using AppMsg;
using System.Data;
using System.Xml.Linq;
using DM2WebLib;
using DM2ContentIndexingMsg;
using DM2ContentIndexingDataContract;
using com.pelvevel.biz.container.core;
using com.pelvevel.biz.jobStatus;
using com.pelvevel.biz.legacy;
using pelvevel.utils;
using com.pelvevel.biz.search;
using com.pelvevel.biz.common;
using DM2WebDB.indexserver;
using com.pelvevel.biz.downloadCenter;
using com.pelvevel.biz.container.type;
using com.pelvevel.CAF;

namespace PruneDM2Cache
{
    /// <summary>
    /// Each instance does its work once, from its constructor, so creating a second instance starts
    /// a second full pass. No public method restarts pruning on an existing object.
    /// </summary>
    class PerformPruning
    {
        /// <summary>
        /// Used only by the old pruning logic. getCacheFileList fills it with files older than
        /// NDaysToCheck that lie outside the ignored folders. PrunningForCDPolicy then removes the
        /// legal-hold files it has already deleted. CheckAndRemoveCacheList copies the list into a
        /// table, clears it, and refills it with the paths the database confirms for deletion.
        /// </summary>
        List<String> cacheFilePathList;

        /// <summary>
        /// Age limit in days for the cache-file checks in getCacheFileList, PruneOrphanFiles and
        /// PruneScvmmPackage. Because the field is static, one value applies to every instance in
        /// the process.
        /// </summary>
        private static long nDaysToCheck = 7;

        /// <summary>
        /// When true, Prune runs the search server warm-up and returns before the background thread
        /// starts and before any file is deleted. The connection check in assertDM2Connection still
        /// runs first.
        /// </summary>
        static public bool isSearchServerWarmUpOnly { get; set; }
        /// <summary>
        /// A set must happen before construction to affect a run. For example, a value of 3 makes a
        /// file whose last write was 4 days ago eligible, and a file written 2 days ago is kept.
        /// </summary>
        public static long NDaysToCheck
        {
            get
            {
                return nDaysToCheck;
            }
            set
            {
                nDaysToCheck = value;
            }
        }
        /// <summary>
        /// Empty until Prune assigns the restore folder path. The assignment happens just before
        /// SpawnThread, so the background prunes that combine subfolder names with this value see
        /// the resolved path. getCacheFileList assigns it again from the same call.
        /// </summary>
        private string cacheFilePath = string.Empty;
        /// <summary>
        /// The field initializer runs before the constructor body, so the log level is read once,
        /// before Prune starts. At level 3 or higher, PruneDMDownloadTable also serializes and logs
        /// the delete response.
        /// </summary>
        protected bool TRACING = GlobalInitializer.getLogger().GetLogLevel() >= 3;
        /// <summary>
        /// Recall-framework files larger than EdgePruning.pruneFileSize are deleted early, but only
        /// once they have gone this many hours without a write.
        /// </summary>
        private const int nHoursToSkip = 2;

        /// <summary>
        /// Client property name under which assertDM2Connection stores the resolved cache folder
        /// path for the destination client.
        /// </summary>
        public const String CLIENT_DM2_CACHE_DIRECTORY = "DM2Cache Directory";
        /// <summary>
        /// Used only when the PRUNE_EDISCOVERY_EXPORT_FILE_InHours setting is absent. 168 hours is
        /// 7 × 24.
        /// </summary>
        private const int DEFAULT_EDISCOVERY_EXPORT_CACHE_PRUNE_IN_HRS = 168; // 7 days

        /// <summary>
        /// The list must exist before Prune runs, because getCacheFileList and PrunningForCDPolicy
        /// add to it and remove from it. The constructor returns only after the calling-thread part
        /// of the pass finishes, while the spawned thread may still be running.
        /// </summary>
        public PerformPruning()
        {
            cacheFilePathList = new List<string>();

            Prune();
        }


        /// <summary>
        /// Every exception is caught here and only logged, so construction never throws from
        /// pruning. The final "Response Sent" line is logged on every path, including the early
        /// return after a warm-up-only run and the connection-failure branch.
        /// </summary>
        void Prune()
        {
            String function = "PruneCache:Prune";
            try
            {
                Util.getLogger().DebugLvl(function, 3, "Request Received..");
                // This check must come first because, on success, it also calls SetDBInfo. Every
                // later database call depends on that setup. On failure, nothing is pruned.
                if (assertDM2Connection())
                {
                    bool isConnected = false;
                    EvDebugDM2Wrapper log = Util.getLogger();
                    try
                    {
                        // A failed or throwing UNC connection is only logged. The run continues,
                        // and the file operations that follow may then find the cache path
                        // missing.
                        isConnected = WebUtilities.InitializeUncConnection();
                    }
                    catch (Exception e)
                    {
                        log.DebugLvl(function, 1, "Unable to open a connection to Dm2 cache folder: ", e.Message);
                    }

                    if (!isConnected)
                    {
                        log.DebugLvl(function, 1, "Connection to Dm2 cache is not available");
                    }
               
                    // Check if Index server warmup should be done instead of regular jobs.
                    if (dmConf.GetGenericBoolVal("EnableCIServerWarmup", false) || PerformPruning.isSearchServerWarmUpOnly == true)
                    {
                        SearchImpl.WarmupSearchServers();
                        if (PerformPruning.isSearchServerWarmUpOnly == true)
                        {
                            return;
                        }
                    }
                    // Assigned before SpawnThread so that the thread's ScvmmPackage, CICache,
                    // CVRecall and EDiscoveryExportCache paths are built under the resolved
                    // folder.
                    cacheFilePath = DM2WebLib.dmConf.getRestoreFolderPath(Util.InstanceName);
                    // The thread is started but never joined. Its database and subfolder prunes
                    // run in parallel with the orphan-file work below on this thread.
                    SpawnThread();
                    // When DISABLE_ORPHAN_PRUNE_FILES is true, this branch skips the orphan-file
                    // deletion, the EdgePruning pass and the empty-directory sweep. The background
                    // thread has already been started either way.
                    bool disablePruneFile = DM2WebDB.dmSetting.GetSettingBoolValue("DISABLE_ORPHAN_PRUNE_FILES", false);
                    if (!disablePruneFile)
                    {
                        bool useOldPruneLogic = DM2WebDB.dmSetting.GetSettingBoolValue("USE_OLD_PRUNING_METHOD", false);
                        // Besides building the candidate list, this call also deletes the files of
                        // completed legal-hold jobs through PrunningForCDPolicy. Under the new
                        // logic it returns true whenever the cache folder exists and is not empty.
                        if (getCacheFileList(useOldPruneLogic))
                        {
                            // EdgePruning runs only when getCacheFileList succeeded, before either
                            // orphan strategy.
                            new EdgePruning().Prune();
                            Util.logAndPrint(function, "Processing Cache files...", TRACING_LEVEL.VERBOSE);
                            if (!useOldPruneLogic)
                            {
                                Util.logAndPrint(function, "Using new pruning orphan logic", TRACING_LEVEL.TERSE);
                                PruneOrphanFiles();
                            }
                            else
                            {
                                Util.logAndPrint(function, "Using old pruning orphan logic", TRACING_LEVEL.TERSE);
                                CheckAndRemoveCacheList();
                            }
                            Util.logAndPrint(function, "Completed cache files list", TRACING_LEVEL.VERBOSE);
                        }
                        else
                        {
                            Util.getLogger().DebugLvl(function, 2, "getCacheFileList() returned false.");
                        }

                        Util.logAndPrint(function, String.Format("Removing empty directory in the cache path : [{0}]", cacheFilePath), TRACING_LEVEL.VERBOSE);
                        // This sweep runs even when getCacheFileList returned false. Folders from
                        // getIgnoreEmptyFolderList are kept even if they are empty.
                        CVDirectory.DeleteEmptyDirectoryRecursive(cacheFilePath, getIgnoreEmptyFolderList(), true);
                    }
                    else
                    {
                        Util.logAndPrint(function, String.Format("DISABLE_ORPHAN_PRUNE_FILES flag is enabled. Skipping deleting orphan entries..emoving empty directory in the cache path : [{0}]", cacheFilePath), TRACING_LEVEL.VERBOSE);
                    }

                }
                else
                {
                    Util.logAndPrint(function, "Connection Failed..", TRACING_LEVEL.VERBOSE);
                }
            }
            catch (Exception e)
            {
                Util.logException(function, e);
            }
            Util.getLogger().DebugLvl(function, 3, "Response Sent..");
        }

        /// <summary>
        /// The thirteen steps run in the listed order inside one try block. Several of them catch
        /// their own errors, but PruneDownloadCenterTable, PruneDMCommand, PruneCICache and
        /// PruneIndexServerStatsPropTable do not. An exception from any of those four reaches the
        /// catch at the lambda's end and skips every step after it. The thread keeps the .NET
        /// default of a foreground thread, so the process does not exit before it finishes.
        /// </summary>
        private void SpawnThread()
        {
            String function = "CreateThread";

            Util.getLogger().DebugLvl(function, 1, " Separate Threads will be spawned for pruning downloads, result items and sync job status..");
            // Create thread and delete the download and result set items from table

            try
            {
                Thread t = new Thread(() =>
                {
                    try
                    {
                        PruneDefaultcontainer();
                        PruneOrphanReviewSetAndResultItem();
                        PruneDMDownloadTable();
                        SyncOrphanJobs();
                        PruneDMContainerItemForRecallFramework();
                        PruneItemsSyncWithIndex();
                        PruneUserSessionAndQuery();
                        PruneDownloadCenterTable();
                        PruneScvmmPackage();
                        PruneDMCommand();
                        PruneCICache();
                        PruneEDiscoveryExportCache();
                        PruneIndexServerStatsPropTable();
                    }
                    catch (Exception ex)
                    {
                        Util.getLogger().logException(function, ex);
                    }
                });
                t.Start();
            }
            catch (Exception e)
            {
                Util.logAndPrint(function, string.Format("Exception happened in processing thread.."), TRACING_LEVEL.TERSE);
                Util.getLogger().logException(function, e);
            }
        }
        /// <summary>
        /// The instance name is set on dmConf before the connection strings are read. Both
        /// databases must answer, and because &amp;&amp; short-circuits, the CommServe string is
        /// not tested when the DM2 test fails. On success, SetDBInfo is called with an empty fourth
        /// argument. The cache path is then stored as a client property, but only when
        /// getDestinationClientID returns a positive id. Any exception yields false.
        /// </summary>
        bool assertDM2Connection()
        {
            String function = "PerformPruning:assertDM2Connection";
            bool returnValue = false;
            try
            {
                Util.logAndPrint(function, String.Format("Trying to get connection string for Instance [{0}]...", Util.InstanceName), TRACING_LEVEL.VERBOSE);
                dmConf.externalInstanceName = Util.InstanceName;
                string dm2ConnectionString = dmConf.GetDBConnectionString(Util.InstanceName);
                string csConnectionString = dmConf.GetCommServDBConnectionString(Util.InstanceName);
                Util.logAndPrint(function, "About to verify connectivity to DM2 and CS database...", TRACING_LEVEL.VERBOSE);
                returnValue = Util.checkConnection(dm2ConnectionString) && Util.checkConnection(csConnectionString);
                if (returnValue)
                {
                    string cacheFolderPath = DM2WebLib.dmConf.getRestoreFolderPath(Util.InstanceName);
                    DM2WebLib.dmConf.SetDBInfo(csConnectionString, dm2ConnectionString, cacheFolderPath, string.Empty, Util.InstanceName);
                    
                    // Update client prop table for client id of net client agent on DM2 cache folder.
                    DM2WebDB.dmClient clientProp = new DM2WebDB.dmClient();
                    // A client id of zero or below skips the property update but does not fail the
                    // connection check.
                    int clientID = WebUtilities.getDestinationClientID(false);
                    if(clientID > 0)
                    {
                        clientProp.SetClientProperty(clientID, PerformPruning.CLIENT_DM2_CACHE_DIRECTORY, cacheFolderPath);
                    }
                }
                string statusMsg = returnValue ? "Test Connection to DM2 and CS Database are successful." : "Connection not available to either DM2 or CS Database..";
                Util.logAndPrint(function, statusMsg, TRACING_LEVEL.TERSE);
            }
            catch (Exception e)
            {
                Util.logException(function, e);
            }
            return returnValue;
        }

        /// <summary>
        /// Returns full-path prefixes that the orphan logic skips: thirteen fixed subfolders, which
        /// are pruned elsewhere or kept, plus any entries from IGNORE_FOLDER_LIST_DURING_PRUNE.
        /// Matching is a case-insensitive StartsWith on the file path. An entry therefore has to be
        /// a full path prefix, and the prefix also catches sibling names that begin with the same
        /// text. For example, the CICache entry also matches a file under a folder named
        /// CICacheOld.
        /// </summary>
        List<string> getIgnoreFolderList()
        {
            String function = "PerformPruning:getIgnoreFolderList";
            List<string> ignoreFolder = new List<string>();
            ignoreFolder.Add(Path.Combine(cacheFilePath, "CVRecall"));
            ignoreFolder.Add(Path.Combine(cacheFilePath, "SyncUploadCache"));
            ignoreFolder.Add(Path.Combine(cacheFilePath, "EdgeDownloadCache"));
            ignoreFolder.Add(Path.Combine(cacheFilePath, "PreviewCache"));
            ignoreFolder.Add(Path.Combine(cacheFilePath, "EdgeCollect"));
            ignoreFolder.Add(Path.Combine(cacheFilePath, "AnalyticsIndex"));
            ignoreFolder.Add(Path.Combine(cacheFilePath, "BulkJobs"));
            ignoreFolder.Add(Path.Combine(cacheFilePath, "ScvmmPackage"));
            ignoreFolder.Add(Path.Combine(cacheFilePath, "DownloadCenterReadmePreviews"));
            ignoreFolder.Add(Path.Combine(cacheFilePath, "PreviewIndex"));
            ignoreFolder.Add(Path.Combine(cacheFilePath, "AuditInfo"));
            ignoreFolder.Add(Path.Combine(cacheFilePath, "CICache"));
            ignoreFolder.Add(Path.Combine(cacheFilePath, "EDiscoveryExportCache"));

            dmSetting setting = new dmSetting();
            object settingValue = setting.GetSetting("IGNORE_FOLDER_LIST_DURING_PRUNE");
            if (settingValue != null)
            {
                Util.logAndPrint(function, String.Format("Ignore folder list is provided. Value [{0}]", settingValue != null ? settingValue.ToString() : ""), TRACING_LEVEL.TERSE);

                // Split on every character of Constants.QUESTION_SEPARATOR. RemoveEmptyEntries
                // drops the empty pieces left by doubled or trailing separators, and Trim strips
                // the spaces around each entry. Entries are added as given, without being combined
                // with cacheFilePath.
                string[] ignoreFolderList = settingValue.ToString().Split(Constants.QUESTION_SEPARATOR.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                if (ignoreFolderList != null && ignoreFolderList.Count() > 0)
                {
                    ignoreFolder.AddRange(ignoreFolderList.Select(item => item.Trim()));
                }
            }

            if (ignoreFolder != null && ignoreFolder.Count > 0)
            {
                Util.logAndPrint(function, String.Format("Final Ignore folder list Value [{0}]", string.Join(",", ignoreFolder.ToArray())), TRACING_LEVEL.VERBOSE);
            }
            return ignoreFolder;
        }

        /// <summary>
        /// A smaller, separate list used only by DeleteEmptyDirectoryRecursive in Prune. It holds
        /// five fixed subfolders that must stay even when empty, plus entries from
        /// IGNORE_EMPTY_FOLDER_LIST_DURING_PRUNE, parsed the same way as in getIgnoreFolderList.
        /// </summary>
        List<string> getIgnoreEmptyFolderList()
        {
            String function = "PerformPruning:getIgnoreEmptyFolderList";
            List<string> ignoreFolders = new List<string>();
            ignoreFolders.Add(Path.Combine(cacheFilePath, "AnalyticsIndex"));
            ignoreFolders.Add(Path.Combine(cacheFilePath, "DownloadCenterReadmePreviews"));
            ignoreFolders.Add(Path.Combine(cacheFilePath, "PreviewIndex"));
            ignoreFolders.Add(Path.Combine(cacheFilePath, "AuditInfo"));
            ignoreFolders.Add(Path.Combine(cacheFilePath, "CICache"));

            dmSetting setting = new dmSetting();
            object settingValue = setting.GetSetting("IGNORE_EMPTY_FOLDER_LIST_DURING_PRUNE");
            if (settingValue != null)
            {
                Util.logAndPrint(function, String.Format("Ignore empty folder list is provided. Value [{0}]", settingValue != null ? settingValue.ToString() : ""), TRACING_LEVEL.TERSE);

                string[] ignoreFolderList = settingValue.ToString().Split(Constants.QUESTION_SEPARATOR.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                if (ignoreFolderList != null && ignoreFolderList.Count() > 0)
                {
                    ignoreFolders.AddRange(ignoreFolderList.Select(item => item.Trim()));
                }
            }

            if (ignoreFolders != null && ignoreFolders.Count > 0)
            {
                Util.logAndPrint(function, String.Format("Final Ignore empty folder list Value [{0}]", string.Join(",", ignoreFolders.ToArray())), TRACING_LEVEL.VERBOSE);
            }
            return ignoreFolders;
        }

        /// <summary>
        /// Reads the cache root again and works only when the root is set, exists and has at least
        /// one entry. The old logic collects aged files into cacheFilePathList, and both logics
        /// then run the legal-hold pass. The result is true for the new logic whenever the root
        /// check passes, and true for the old logic only if files remain in the list. Exceptions
        /// yield false.
        /// </summary>
        bool getCacheFileList(bool useOldPruneLogic)
        {
            String function = "PerformPruning:getCacheFileList";
            bool returnValue = false;
            try
            {
                cacheFilePath = DM2WebLib.dmConf.getRestoreFolderPath(Util.InstanceName);
                Util.logAndPrint(function, String.Format("Cache Directory : [{0}]", cacheFilePath), TRACING_LEVEL.TERSE);
                string[] cacheFilePathArray = null;
                // The && operands are evaluated left to right, so GetFileSystemEntries runs only
                // for a non-empty path that exists. The array is assigned inside the condition and
                // then checked for entries, so a root with no files or folders falls to the else
                // branch.
                if (!string.IsNullOrEmpty(cacheFilePath) && CVDirectory.Exists(cacheFilePath) && (cacheFilePathArray = CVDirectory.GetFileSystemEntries(cacheFilePath)) != null && cacheFilePathArray.Count() != 0)
                {
                    if (useOldPruneLogic)
                    {
                        // The cutoff is a UTC FILETIME tick count compared with each file's
                        // last-write FILETIME. With NDaysToCheck = 7, a file last written 8 days
                        // ago is below the cutoff and qualifies, and one written 6 days ago does
                        // not.
                        long nDaysOld = DateTime.Now.AddDays(-(PerformPruning.NDaysToCheck)).ToUniversalTime().ToFileTimeUtc();

                        List<string> ignoreFolder = getIgnoreFolderList();
                        DateTime dtStart = DateTime.Now;
                        // The whole tree is enumerated and filtered in memory. Each file must
                        // still exist, lie outside every ignored prefix, and be older than the
                        // cutoff. The result is materialized so the timing measurement covers the
                        // full scan.
                        string[] filePathArr = CVDirectory.GetAllFiles(cacheFilePath, true).Where(file => (CVFile.Exists(file) && !ignoreFolder.Any(s => file.StartsWith(s, StringComparison.InvariantCultureIgnoreCase)) && (CVFile.GetLastWriteTimeUtc(file).ToFileTimeUtc() < nDaysOld))).ToArray();
                        DateTime dtEnd = DateTime.Now;

                        Util.getLogger().DebugLvl(function, 1, "Time taken to populate list of valid cachefiles for processin : [{0}]ms ", (dtEnd - dtStart).TotalMilliseconds);
                        if (filePathArr != null && filePathArr.Count() > 0)
                        {
                            Util.getLogger().DebugLvl(function, 2, String.Format("Total Files in Cache directory : [{0}]", filePathArr.Count()));
                            cacheFilePathList.AddRange(filePathArr);
                        }
                        else
                        {
                            Util.getLogger().DebugLvl(function, 1, "Directory.GetFiles() retuned null or count 0");
                        }
                    }
                    else
                    {
                        Util.getLogger().DebugLvl(function, 2, "New prune logic, not required to populate cachePathList");
                    }

                    //Process for completed legalhold job
                    if (!PrunningForCDPolicy(useOldPruneLogic))
                    {
                        Util.getLogger().DebugLvl(function, 1, "Failed to get the completed legal hold job list and process it");
                    }

                    // Under the new logic the list is never filled, so success does not depend on
                    // it. PruneOrphanFiles does its own scan later.
                    if (!useOldPruneLogic)
                    {
                        Util.getLogger().DebugLvl(function, 1, "CacheFile path is not empty..");
                        returnValue = true;
                    }
                    else if (!isCacheListEmpty())
                    {
                        returnValue = true;
                        Util.logAndPrint(function, String.Format("Total Files in Cache to be considered : [{0}]", cacheFilePathList != null ? cacheFilePathList.Count : 0), TRACING_LEVEL.TERSE);
                    }
                    else
                    {
                        Util.getLogger().DebugLvl(function, 1, "FilePathList are empty after removing new files.");
                    }
                }
                else
                {
                    Util.logAndPrint(function, "Cache directory path is invalid ot not found or no files exists", TRACING_LEVEL.TERSE);
                }
            }
            catch (Exception e)
            {
                Util.logException(function, e);
            }

            return returnValue;
        }

        private bool isCacheListEmpty()
        {
            if (cacheFilePathList == null || cacheFilePathList.Count <= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// When the policy is off, the method returns true and does nothing. When it is on, it
        /// returns true only if the completed legal-hold job paths were fetched and the list is not
        /// empty. In that case it deletes every cache file whose parent folder is one of those
        /// paths and removes those files from the old-logic list. Enabled with no eligible jobs, or
        /// with a lookup failure, it returns false.
        /// </summary>
        private bool PrunningForCDPolicy(bool useOldPruneLogic)
        {
            String function = "PerformPruning:PrunningForCDPolicy";
            bool returnValue = false;
            try
            {
                bool isPruningForCDPolicyEnabled = dmConf.IsPrunningEnabledForCDPolicyWithLegalHold();
                if (isPruningForCDPolicyEnabled)
                {
                    if (useOldPruneLogic)
                    {
                        Util.getLogger().DebugLvl(function, 2, "CacheList count before processing: [{0}]", cacheFilePathList.Count);
                    }

                    List<string> aggressivePruneList = new List<string>();
                    List<string> completedLegalHoldJobPaths = new List<string>();

                    if (isPruningForCDPolicyEnabled && GetCompletedLegalHoldJobListPaths(completedLegalHoldJobPaths) && completedLegalHoldJobPaths != null && completedLegalHoldJobPaths.Count > 0)
                    {
                        Util.getLogger().DebugLvl(function, 2, "Pruning is enabled for CD Policy with legal hold items");

                        // A file matches when its parent folder, as returned by
                        // CVFile.GetParentDirectory, is an exact entry of the job path list.
                        // List.Contains uses ordinary case-sensitive string equality, so a path
                        // that differs only in letter case does not match.
                        var results = from file in CVDirectory.GetAllFiles(cacheFilePath, true)
                                      where (CVFile.Exists(file) && (completedLegalHoldJobPaths.Contains(GetParentFolderName(file))))//check if folder path is part of CD legalhold path
                                      select file;

                        if (results != null && results.Count() > 0)
                        {
                            aggressivePruneList.AddRange(results.ToArray());
                            Util.getLogger().DebugLvl(function, 2, "total count in aggressive pruning list [{0}]", aggressivePruneList.Count);
                        }

                        if (aggressivePruneList != null && aggressivePruneList.Count > 0)
                        {
                            if (useOldPruneLogic)
                            {
                                // Removing the files here keeps the old logic from trying to
                                // delete them a second time in CheckAndRemoveCacheList.
                                cacheFilePathList.RemoveAll(item => aggressivePruneList.Contains(item));
                            }

                            Util.logAndPrint(function, "Deleting Aggressive prune list...", TRACING_LEVEL.VERBOSE);
                            // DeleteFileList returns the count it deleted, which is logged and can
                            // be lower than the list size.
                            int deleteCount = CVFile.DeleteFileList(aggressivePruneList);
                            Util.logAndPrint(function, String.Format("Total deleted count : [{0}]", deleteCount), TRACING_LEVEL.VERBOSE);
                        }

                        if (useOldPruneLogic)
                        {
                            Util.getLogger().DebugLvl(function, 1, "CacheList count after removing Legalhold files: [{0}]", cacheFilePathList.Count);
                        }
                        returnValue = true;
                    }
                }
                else
                {
                    returnValue = true;
                    Util.getLogger().DebugLvl(function, 3, "Pruning for CD policy is not enabled or no jobs are eligible");
                }
            }
            catch (Exception e)
            {
                Util.logException(function, e);
            }
            return returnValue;
        }

        /// <summary>
        /// Used only to compare a file's folder with the completed legal-hold job paths.
        /// </summary>
        private String GetParentFolderName(String fileName)
        {
            return CVFile.GetParentDirectory(fileName, true, false);
        }

        /// <summary>
        /// Fills the caller's list in place. An exception is logged and returns false, and the list
        /// may then hold partial results.
        /// </summary>
        private bool GetCompletedLegalHoldJobListPaths(List<string> comepletedLegalHoldJobPaths)
        {
            String function = "PerformPruning:GetCompletedLegalHoldJobListPaths";
            bool returnValue = false;
            try
            {
                dmInfoManagementJobs infoManageJobs = new dmInfoManagementJobs();
                returnValue = infoManageJobs.GetCompletedLegalHoldJobList(comepletedLegalHoldJobPaths);
            }
            catch (Exception e)
            {
                Util.logException(function, e);
            }
            return returnValue;
        }

        /// <summary>
        /// New orphan logic. InitPruningProcess prepares the staging tables. Aged files outside the
        /// ignored folders are inserted as XML batches of PRUNE_BATCH_COUNT_TO_INSERT (default
        /// 10000). If nothing was inserted, the tables are dropped. Otherwise
        /// PopulateAndUpdateFiletoPrune marks the files to prune, and they are fetched in batches
        /// of PRUNE_BATCH_COUNT_TO_DELETE (default 5000), deleted from disk, and the tables are
        /// dropped. Any failure makes the method return false.
        /// </summary>
        bool PruneOrphanFiles()
        {
            bool returnValue = true;
            String function = "PerformPruning:PruneOrphanFiles";
            try
            {
                dmInterface.IdmContainerItem resultSet = dmRestoreBinItem.instance();
                string outputMessage = string.Empty;
                string sXMLInsert = string.Empty;
                int retCode = 0;

                int batchCount = DM2WebDB.dmSetting.GetSettingIntValue("PRUNE_BATCH_COUNT_TO_INSERT", 10000);
                int totalCount = 0;
                int insertTotalCount = 0;
                List<string> pageList = new List<string>();

                // Delete and create table for bulk insert and pruning
                if (resultSet.InitPruningProcess(ref outputMessage))
                {
                    #region FILE FILTER FOR RETRIEVAL
                    //get the nhr filter condition
                    long nDaysOld = DateTime.Now.AddDays(-(PerformPruning.NDaysToCheck)).ToUniversalTime().ToFileTimeUtc();
                    // The set is passed to GetAllFiles, and the prefix check inside the loop is
                    // still applied to every file it yields.
                    HashSet<string> ignoreFolder = new HashSet<string>(getIgnoreFolderList());

                    DateTime dtStart = DateTime.Now;
                    // totalCount counts every file enumerated, including files later filtered out,
                    // so it reflects the size of the scan rather than the number of candidates.
                    foreach (var file in CVDirectory.GetAllFiles(cacheFilePath, ignoreFolder, true))
                    {
                        totalCount++;
                        if (CVFile.Exists(file) && !ignoreFolder.Any(s => file.StartsWith(s, StringComparison.InvariantCultureIgnoreCase)) && (CVFile.GetLastWriteTimeUtc(file).ToFileTimeUtc() < nDaysOld))
                        {
                            pageList.Add(file);
                            // With 25000 qualifying files and a batch count of 10000, this flushes
                            // twice at 10000 each, and the block after the loop inserts the
                            // remaining 5000, giving insertTotalCount = 25000.
                            if (pageList.Count >= batchCount)
                            {
                                insertTotalCount += pageList.Count;
                                sXMLInsert = getFilePathXML(pageList);
                                if (!resultSet.AddCacheFileBulk(sXMLInsert, ref retCode, ref outputMessage))
                                {
                                    Util.getLogger().DebugLvl(function, 1, "Error happened while adding items to cache file tables. Output message [{0}]", outputMessage);
                                    returnValue = false;
                                    // The jump skips DeletePruneTables, so on an insert failure
                                    // the staging tables are not dropped by this run.
                                    goto ERROR;
                                }
                                sXMLInsert = string.Empty;
                                pageList.Clear();
                            }
                        }
                    }

                    if (pageList.Count > 0)
                    {
                        insertTotalCount += pageList.Count;
                        sXMLInsert = getFilePathXML(pageList);
                        if (!resultSet.AddCacheFileBulk(sXMLInsert, ref retCode, ref outputMessage))
                        {
                            Util.getLogger().DebugLvl(function, 1, "Error happened while adding items to cache file tables. Output message [{0}]", outputMessage);
                            returnValue = false;
                            goto ERROR;
                        }
                        sXMLInsert = string.Empty;
                        pageList.Clear();
                    }
                    DateTime dtEnd = DateTime.Now;
                    Util.getLogger().DebugLvl(function, 1, "Time taken to add cache files to database..: [{0}]ms. Total files in cache [{1}], totalFiles inserted [{2}] ", (dtEnd - dtStart).TotalMilliseconds, totalCount, insertTotalCount);

                    // With nothing inserted, no database pruning is needed. The result of dropping
                    // the tables becomes the method's return value.
                    if (insertTotalCount == 0)
                    {
                        returnValue = resultSet.DeletePruneTables();
                        Util.getLogger().DebugLvl(function, 2, "No entries got inserted..Prune tables are deleted.. and returned value [{0}]", returnValue);
                    }
                    else
                    {
                        if (!resultSet.PopulateAndUpdateFiletoPrune(ref retCode, ref outputMessage))
                        {
                            Util.getLogger().DebugLvl(function, 1, "Error happened while processing database level pruning adding items to cache file tables. Output message [{0}]", outputMessage);
                            returnValue = false;
                        }
                        else
                        {
                            int resultSetFileFetchBatchSize = DM2WebDB.dmSetting.GetSettingIntValue("PRUNE_BATCH_COUNT_TO_DELETE", 5000);
                            int totalToBeDeletedCount = 0;
                            int totalDeleteCount = 0;
                            int rowCount = 0;
                            // Each pass fetches up to resultSetFileFetchBatchSize paths, deletes
                            // them and records how many rows came back. The loop repeats while the
                            // count reported through totalToBeDeletedCount exceeds the rows just
                            // handled. For example, a report of 12000 with 5000 rows fetched loops
                            // again, while a report of 3000 with 3000 rows fetched stops. An empty
                            // fetch sets rowCount to 0, so it stops only when the reported count
                            // is 0 or less.
                            do
                            {
                                rowCount = 0;
                                DataTable dt = resultSet.GetCacheFileListToPrune(resultSetFileFetchBatchSize, ref totalToBeDeletedCount, ref outputMessage);
                                if (dt != null && dt.Rows.Count > 0)
                                {
                                    // Only the first column of each returned row is read as the
                                    // file path.
                                    pageList.AddRange(dt.AsEnumerable().Select(row => row.Field<string>(0)).ToArray());
                                    totalDeleteCount += CVFile.DeleteFileList(pageList);
                                    pageList.Clear();
                                    rowCount = dt.Rows.Count;
                                }
                                else
                                {
                                    Util.getLogger().DebugLvl(function, 1, "Total Count [{0}] and message [{1}]", totalToBeDeletedCount, outputMessage);
                                }
                            }
                            while (totalToBeDeletedCount - rowCount > 0);
                            Util.getLogger().DebugLvl(function, 1, "Total number of files deleted [{0}] for total files in cache directory [{1}]", totalDeleteCount, totalCount);

                            returnValue = resultSet.DeletePruneTables();
                            Util.getLogger().DebugLvl(function, 2, "Prune tables are deleted.. and returned value [{0}]", returnValue);
                        }
                    }
                    #endregion
                }
                else
                {
                    Util.getLogger().DebugLvl(function, 1, "Error happened while createing tables. Output message [{0}]", outputMessage);
                    returnValue = false;
                }
            }
            catch (Exception e)
            {
                Util.logException(function, e);
                returnValue = false;
            }

        // Reached both through the goto jumps and through normal fall-through, so the return value
        // is logged on every path.
        ERROR:
            Util.getLogger().DebugLvl(function, 5, "Return value :[{0}]", returnValue);
            return returnValue;
        }

        /// <summary>
        /// Builds the XML payload for AddCacheFileBulk as a PathList root holding one path element
        /// per entry, with the full path in its val attribute. XAttribute escapes characters such
        /// as &amp; and quotes. A null or empty list yields an empty string.
        /// </summary>
        string getFilePathXML(List<string> pageList)
        {
            string sXMLList = string.Empty;
            if (pageList != null && pageList.Count() > 0)
            {
                sXMLList = new XElement("PathList",
                        from s in pageList
                        select new XElement("path",
                                   new XAttribute("val", s))).ToString();
            }
            return sXMLList;
        }
        /// <summary>
        /// Old orphan logic. The candidate paths are sorted into a one-column DataTable and sent to
        /// GetPruneFileList in pages of 1000. The paths the database returns are collected and
        /// deleted whenever at least 100 have accumulated, and any remainder is deleted at the end.
        /// A null result from the database makes the method return false at once, without deleting
        /// the paths already collected from earlier pages.
        /// </summary>
        bool CheckAndRemoveCacheList()
        {
            bool returnValue = true;
            String function = "PerformPruning:CheckAndRemoveCacheList";
            try
            {
                int batchSize = 100;
                int retrive = 1000;
                // The count is taken before the list is cleared, and it bounds the number of
                // pages. For example, 2500 files give pages starting at 0, 1000 and 2000, holding
                // 1000, 1000 and 500 paths.
                int cacheFilePathlistCount = cacheFilePathList.Count;
                int deleteCount = 0;
                int startFrom = 0;

                dmInterface.IdmContainerItem resultSet = dmRestoreBinItem.instance();

                DataTable sourceTable = new DataTable();
                var filePathColName = "filePath";
                DataColumn filePathColumn = new DataColumn(filePathColName, typeof(string));
                sourceTable.Columns.Add(filePathColumn);
                // Sorting by the lowercased path fixes the page order, so paths in the same
                // folders tend to travel in the same request.
                foreach (string file in cacheFilePathList.OrderBy(item => item.ToLower()))
                {
                    sourceTable.Rows.Add(file);
                }
                // The list is emptied here and reused to hold the paths the database returns for
                // deletion, rather than the candidates.
                cacheFilePathList.Clear();

                #region FILE FILTER FOR RETRIEVAL
                while (startFrom < cacheFilePathlistCount)
                {
                    Util.getLogger().DebugLvl(function, 1, "Start count [{0}]", startFrom);
                    // Because the rows of the previous page are removed from the table after each
                    // pass, Take always reads the next unprocessed page from the front.
                    DataRow[] rows = sourceTable.AsEnumerable().Take(retrive).ToArray();
                    var pageList = rows.Select(row => row.Field<string>(filePathColumn)).ToArray();
                    if (pageList != null && pageList.Count() > 0)
                    {
                        XElement sXMLList = new XElement("PathList",
                                                    from s in pageList
                                                    select new XElement("path",
                                                                new XAttribute("val", s)));

                        DataTable dtResultSet = resultSet.GetPruneFileList(sXMLList.ToString());
                        if (dtResultSet == null)
                        {
                            returnValue = false;
                            Util.getLogger().DebugLvl(function, 1, "Exception while retrieveing the :[{0}]", returnValue);
                            Util.getLogger().DebugLvl(function, 5, "Return value :[{0}]", returnValue);
                            return returnValue;
                        }

                        if (dtResultSet.Rows != null && dtResultSet.Rows.Count > 0)
                        {
                            // Only the rows the database returns are deleted. Candidates it leaves
                            // out stay on disk.
                            cacheFilePathList.AddRange(dtResultSet.AsEnumerable().Select(row => row.Field<string>(filePathColName)).ToArray());
                            Util.getLogger().DebugLvl(function, 1, String.Format("Row count returned [{0}] , for the input count : [{1}]", dtResultSet.Rows.Count, pageList.Length));
                        }
                        else
                        {
                            Util.getLogger().DebugLvl(function, 1, String.Format("No rows returned from the database, for the total input count : [{0}]", pageList.Length));
                        }
                    }

                    // Removing the processed rows shrinks the table, and that is what moves the
                    // next Take forward. Without this step the same first page would be sent on
                    // every pass.
                    foreach (var row in rows)
                    {
                        sourceTable.Rows.Remove(row);
                    }

                    startFrom += retrive;

                    // Deletion happens in batches once 100 or more paths are pending, and
                    // DeleteFileList's return value adds to the running total.
                    if (cacheFilePathList.Count >= batchSize)
                    {
                        deleteCount += CVFile.DeleteFileList(cacheFilePathList);
                        cacheFilePathList.Clear();
                    }
                }

                if (cacheFilePathList.Count > 0)
                {
                    deleteCount += CVFile.DeleteFileList(cacheFilePathList);
                    cacheFilePathList.Clear();
                }

                Util.getLogger().DebugLvl(function, 1, "Total number of files deleted [{0}] and total files in cache directory [{1}]", deleteCount, cacheFilePathlistCount);
                #endregion
            }
            catch (Exception e)
            {
                Util.logException(function, e);
                returnValue = false;
            }
            Util.getLogger().DebugLvl(function, 5, "Return value :[{0}]", returnValue);
            return returnValue;
        }

        /// <summary>
        /// Fetches the download ids due for pruning and sends them all in one DELETE request
        /// through DownLoadSet.DeleteItems. Nothing is sent when no rows come back. Errors are
        /// logged, and the completion line is logged in every case.
        /// </summary>
        void PruneDMDownloadTable()
        {
            String function = "PruneCache:PruneDMDownloadTable";
            try
            {
                Util.getLogger().DebugLvl(function, 1, "Prune DMDownload table started..");

                DataTable dtDownload = dmDownload.instance().GetDownloadIdsToPrune();
                if (dtDownload != null && dtDownload.Rows != null && dtDownload.Rows.Count > 0)
                {
                    Util.getLogger().DebugLvl(function, 3, "Total row : [{0}] ", dtDownload.Rows.Count);
                    ContainerItemOpearationReq req = new ContainerItemOpearationReq();
                    req.operationType = ContainerItemOpType.DELETE;
                    req.downloadItems = new GDownLoadItems();
                    // The id column is addressed by the name of the dmDownload.Columns.ID enum
                    // value.
                    req.downloadItems.items = dtDownload.AsEnumerable().Select(row => new GDownLoadItem { downLoadID = row.Field<string>(dmDownload.Columns.ID.ToString()) }).ToList();
                    DM2ContentIndexingDataContract.GenericResp resp = new DownLoadSet().DeleteItems(req);
                    if (TRACING)
                    {
                        Util.getLogger().DebugLvl(function, 3, "Response returned : [{0}]", com.pelvevel.biz.common.utils.EncodeWrapper(resp));
                    }
                }

            }
            catch (Exception e)
            {
                Util.logException(function, e);
            }
            Util.getLogger().DebugLvl(function, 1, "Completed processing..");
        }


        /// <summary>
        /// Has no try block, so an exception here ends the background sequence before
        /// PruneScvmmPackage and the steps after it. The download center packages are re-imported
        /// only when something expired, was deleted or had its checksum upgraded. An import with a
        /// positive errorCode is only logged.
        /// </summary>
        void PruneDownloadCenterTable()
        {
            int expiredPackages;
            int deletedPackages;

            new DM2WebDB.DownloadCenter.dbPackage().PrunePackages(out expiredPackages, out deletedPackages);

            Util.getLogger().DebugLvl("PruneCache:PruneDownloadCenterTable", 1, "Deleted [{0}] number of expired packages and pruned [{1}] number of deleted packages", expiredPackages, deletedPackages);

            int checksumsUpgraded = PackageMgmt.ChecksumUpgrade();

            if (expiredPackages > 0 || deletedPackages > 0 || checksumsUpgraded > 0)
            {
                AppMsg.GenericResp result = PackageMgmt.importPackages(false);
                if (result != null && result.errorCode > 0)
                {
                    Util.getLogger().DebugLvl("PruneCache:PruneDownloadCenterTable", 1, "Download center index sync call failed, manual index sync needed. ErrorCode:[{0}] ErrorMsg:[{1}]", result.errorCode, result.errorMessage);
                }
            }

        }

        /// <summary>
        /// Checks only the top-level folders under ScvmmPackage, using each folder's own last-write
        /// time rather than the times of the files inside. A qualifying folder is deleted with all
        /// its contents. One try block wraps the loop, so a single failed delete stops the check of
        /// the remaining folders.
        /// </summary>
        void PruneScvmmPackage()
        {
            try
            {
                string folderPath = Path.Combine(cacheFilePath, "ScvmmPackage");
                long nDaysOld = DateTime.Now.AddDays(-(PerformPruning.NDaysToCheck)).ToUniversalTime().ToFileTimeUtc();
                if (Directory.Exists(folderPath))
                {
                    foreach (string directory in Directory.GetDirectories(folderPath))
                    {
                        Util.getLogger().DebugLvl("PruneCache:PruneScvmmPackage", 2, "Age for Folder {0} is {1} and ndaysOld is {2}", directory, Directory.GetLastWriteTimeUtc(directory).ToFileTimeUtc().ToString(), nDaysOld.ToString());
                        if (Directory.GetLastWriteTimeUtc(directory).ToFileTimeUtc() < nDaysOld)
                        {
                            Directory.Delete(directory, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Util.logException("PruneCache:PruneScvmmPackage", e);
            }
        }

        /// <summary>
        /// Has no try block, so an exception ends the background sequence before PruneCICache. The
        /// out value is logged as the number of expired commands deleted.
        /// </summary>
        void PruneDMCommand()
        {
            int unprocessedRows;
            new DM2WebDB.dmCommand().PruneCommands(out unprocessedRows);
            Util.getLogger().DebugLvl("PruneCache:PruneDMCommand", 1, "Deleted [{0}] number of expired commands ", unprocessedRows);
        }

        /// <summary>
        /// Works one child folder of CICache at a time and uses last-access time, not last-write
        /// time. The age comes from PRUNE_CI_ITEMS_InHrs, default 24, so a file last read 30 hours
        /// ago is deleted and one read 10 hours ago stays. Deletions are batched at 1000, with a
        /// flush after each folder. A folder whose own access time is past the cutoff then has its
        /// empty subfolders removed and is itself deleted if it is still there. There is no try
        /// block.
        /// </summary>
        void PruneCICache()
        {
            string folderPath = Path.Combine(cacheFilePath, "CICache");
            int nHoursOld = DM2WebDB.dmSetting.GetSettingIntValue("PRUNE_CI_ITEMS_InHrs", 24);
            long nHrsOld = DateTime.Now.AddHours(-(nHoursOld)).ToUniversalTime().ToFileTimeUtc();
            int retrieveBatchSize = 1000;
            int totalDeleteCount = 0;

            if (CVDirectory.Exists(folderPath))
            {
                List<string> pageList = new List<string>();
                foreach (string directory in CVDirectory.GetDirectories(folderPath) /* for all channeldb id folders */)
                {
                    foreach (var file in CVDirectory.GetAllFiles(directory, true) /* for all files in the channeldb folder */)
                    {
                        if (CVFile.Exists(file))
                        {
                            if (CVFile.GetLastAccessTimeUtc(file).ToFileTimeUtc() < nHrsOld)
                            {
                                pageList.Add(file);
                                if (pageList.Count >= retrieveBatchSize)
                                {
                                    int deleteCount = CVFile.DeleteFileList(pageList);
                                    totalDeleteCount += deleteCount;
                                    Util.getLogger().DebugLvl("PruneCache:PruneCICache", 1, String.Format("Total deleted count [{0}] for input [{1}]", deleteCount, pageList.Count));
                                    pageList.Clear();
                                }
                            }
                        }
                    }

                    // Flushes whatever is left for this folder, so the count logged next belongs
                    // to this folder alone.
                    if (pageList.Count > 0)
                    {
                        int deleteCount = CVFile.DeleteFileList(pageList);
                        totalDeleteCount += deleteCount;
                        Util.getLogger().DebugLvl("PruneCache:PruneCICache", 1, String.Format("Total deleted count [{0}] for directory [{1}]", deleteCount, directory));
                        pageList.Clear();
                    }

                    // The folder's own last-access time decides whether its empty subfolders, and
                    // the folder itself, are removed.
                    if (!string.IsNullOrWhiteSpace(directory))
                    {
                        if (CVDirectory.GetLastAccessTimeUtc(directory).ToFileTimeUtc() < nHrsOld)
                        {
                            CVDirectory.DeleteEmptyDirectoryRecursive(directory, true);
                            if (CVDirectory.Exists(directory))
                            {
                                Util.getLogger().DebugLvl("PruneCache:PruneCICache", 4, String.Format("Deleting empty directory [{0}]", directory));
                                CVDirectory.TryDelete(directory);
                            }
                        }
                    }
                }
                Util.getLogger().DebugLvl("PruneCache:PruneCICache", 1, String.Format("Total deleted count [{0}] for directory [{1}]", totalDeleteCount, folderPath));
            }
            Util.getLogger().DebugLvl("PruneCache:PruneCICache", 4, String.Format("Done."));
        }

        /// <summary>
        /// Deletes files under EDiscoveryExportCache whose last write is older than
        /// PRUNE_EDISCOVERY_EXPORT_FILE_InHours, default 168. Deletion runs in batches of 1000, and
        /// empty directories are removed afterwards. fileCount counts the files chosen and
        /// deleteCount the files actually removed, so the two can differ. A missing folder is only
        /// logged.
        /// </summary>
        void PruneEDiscoveryExportCache()
        {
            try
            {
                string folderPath = Path.Combine(cacheFilePath, "EDiscoveryExportCache");
                if (CVDirectory.Exists(folderPath))
                {
                    Util.getLogger().DebugLvl("EdgePruning:PruneEdgeDownloadCache", 1, "Starting processing pruning eDiscovery export files in folder: [{0}]", folderPath);
                    List<string> pageList = new List<string>();
                    int retrieveBatchSize = 1000;
                    int deleteCount = 0;
                    int fileCount = 0;

                    int pruneInHrs = dmSetting.GetSettingIntValue("PRUNE_EDISCOVERY_EXPORT_FILE_InHours", DEFAULT_EDISCOVERY_EXPORT_CACHE_PRUNE_IN_HRS);
                    long pruneToFileTimeUTCInHrs = DateTime.Now.AddHours(-(pruneInHrs)).ToUniversalTime().ToFileTimeUtc();

                    foreach (var file in CVDirectory.GetAllFiles(folderPath, true))
                    {
                        if (CVFile.Exists(file))
                        {
                            if (CVFile.GetLastWriteTimeUtc(file).ToFileTimeUtc() < pruneToFileTimeUTCInHrs)
                            {
                                Util.logAndPrint("EdgePruning:PruneEdgeDownloadCache", String.Format("Adding file [{0}] to prune list.", file), TRACING_LEVEL.VERVERBOSE);
                                pageList.Add(file);
                                fileCount++;
                                if (pageList.Count >= retrieveBatchSize)
                                {
                                    // DeleteFilesList empties pageList after each call, which lets
                                    // the list refill for the next batch.
                                    deleteCount += DeleteFilesList(pageList);
                                }
                            }
                        }
                    }

                    if (pageList.Count > 0)
                    {
                        deleteCount += DeleteFilesList(pageList);
                    }

                    Util.logAndPrint("EdgePruning:PruneEdgeDownloadCache", String.Format("Total files considered for deleting [{0}] and files that are deleted [{1}] under edge download cache folder [{2}]", fileCount, deleteCount, folderPath), TRACING_LEVEL.TERSE);

                    //delete empty dir
                    CVDirectory.DeleteEmptyDirectoryRecursive(folderPath, true);
                }
                else
                {
                    Util.getLogger().DebugLvl("EdgePruning:PruneEdgeDownloadCache", 1, "EDiscovery export cache folder does not exist. Folder [{0}]", folderPath);
                }

            }
            catch (Exception e)
            {
                Util.logException("EdgePruning:PruneEdgeDownloadCache", e);
            }
            Util.getLogger().DebugLvl("EdgePruning:PruneEdgeDownloadCache", 1, "Completed processing pruning eDiscovery export files");
        }

        /// <summary>
        /// Deletes the given files and then clears the caller's list, returning the deleted count.
        /// A null or empty list returns 0 without any call.
        /// </summary>
        private int DeleteFilesList(List<string> FilePathList)
        {
            int DeleteCount = 0;
            if (FilePathList != null && FilePathList.Count > 0)
            {
                DeleteCount = CVFile.DeleteFileList(FilePathList);
                FilePathList.Clear();
            }
            return DeleteCount;
        }

        /// <summary>
        /// Prunes the recall framework in two parts, and the PRUNE_RECALL_ITEMS_InHrs age (default
        /// 72) applies to both. First, files under CVRecall are deleted. Second, the database
        /// container items from GetPruneForRecallFramework are deleted per container. The second
        /// part runs even when the folder is missing. The whole method is skipped when
        /// ENABLE_RECALL_ITEMS_PRUNE is false.
        /// </summary>
        void PruneDMContainerItemForRecallFramework()
        {
            String function = "PruneCache:RecallFramework";
            try
            {
                bool enablePrune = DM2WebDB.dmSetting.GetSettingBoolValue("ENABLE_RECALL_ITEMS_PRUNE", true);
                if (enablePrune)
                {
                    int nHoursOld = DM2WebDB.dmSetting.GetSettingIntValue("PRUNE_RECALL_ITEMS_InHrs", 72);
                    Util.getLogger().DebugLvl(function, 1, "Prune for items added via Recall Framework started..");
                    string folderPath = Path.Combine(cacheFilePath, "CVRecall");
                    long nHrsOld = DateTime.Now.AddHours(-(nHoursOld)).ToUniversalTime().ToFileTimeUtc();
                    List<string> FileList = new List<string>();
                   
                    if (CVDirectory.Exists(folderPath))
                    {
                        long pruneTime = DateTime.Now.AddHours(-(nHoursToSkip)).ToUniversalTime().ToFileTimeUtc();
                        // A file goes when it is older than the recall age, or when it is larger
                        // than EdgePruning.pruneFileSize and older than nHoursToSkip. With 72
                        // hours, a large file written 3 hours ago is deleted, while a large file
                        // written 1 hour ago and a small file written 3 hours ago are kept. A file
                        // of any size written 80 hours ago is deleted.
                        var results = (from file in CVDirectory.GetAllFiles(folderPath, true)
                                      where (CVFile.Exists(file) && 
                                      ((CVFile.GetLastWriteTimeUtc(file).ToFileTimeUtc() < (nHrsOld)) || 
                                        (CVFile.GetSize(file) > EdgePruning.pruneFileSize) && CVFile.GetLastWriteTimeUtc(file).ToFileTimeUtc() < pruneTime))
                                      select file).ToArray();

                        if (results != null && results.Count() > 0)
                        {
                            FileList.AddRange(results);
                            Util.getLogger().DebugLvl(function, 1, "Total count in recall items pruning list [{0}]", FileList.Count);
                            Util.logAndPrint(function, "Deleting recall items prune list...", TRACING_LEVEL.TERSE);
                            int deleteCount = CVFile.DeleteFileList(FileList);
                            Util.logAndPrint(function, String.Format("Total deleted count : [{0}]", deleteCount), TRACING_LEVEL.TERSE);
                        }
                    }
                    else
                    {
                        Util.getLogger().DebugLvl(function, 1, "Recall framework folder doesnt exists. Folder [{0}]", folderPath);
                    }
                    dmInterface.IdmContainerItem resultSet = dmRestoreBinItem.instance();
                    DataTable dtContainerItems = resultSet.GetPruneForRecallFramework(nHoursOld);
                    if (dtContainerItems != null && dtContainerItems.Rows != null && dtContainerItems.Rows.Count > 0)
                    {
                        Util.getLogger().DebugLvl(function, 3, "Total row : [{0}] ", dtContainerItems.Rows.Count);
                        // Rows are grouped by container GUID, so each container gets one bulk
                        // delete with its result set ids joined by Constants.SEMICOLON_SEPARATOR.
                        var results = from item in dtContainerItems.AsEnumerable()
                                      group item by item.Field<string>(dmResultSet.DMContainerItem.CONTAINERGUID.ToString());
                        if (results != null && results.Count() > 0)
                        {
                            dmInterface.IdmContainerItem dm2ContainerItem = dmRestoreBinItem.instance();
                            foreach (var item in results)
                            {
                                string[] resultSetIds = item.Select(row => row.Field<string>(dmResultSet.DMContainerItem.RESULTSETID.ToString())).ToArray();
                                if (resultSetIds != null && resultSetIds.Count() != 0)
                                {
                                    string strResultSetIds = string.Join(Constants.SEMICOLON_SEPARATOR, resultSetIds);
                                    if (!dm2ContainerItem.deleteResultSetItemsBulk(strResultSetIds, item.Key))
                                    {
                                        Util.getLogger().DebugLvl(function, 1, "ERROR while deleting items for containerGuid [{0}] with resultSetIds [{1}]", item.Key, strResultSetIds);
                                        // The first failed container ends the loop, and the
                                        // containers after it are not processed in this run.
                                        break;
                                    }
                                    Util.getLogger().DebugLvl(function, 3, "Deleted items for containerGuid [{0}] and resultSetIds [{1}]", item.Key, strResultSetIds);
                                }
                            }
                        }
                    }
                }
                else
                {
                    Util.getLogger().DebugLvl(function, 1, "Ignoring pruning on recall , [ENABLE_RECALL_ITEMS_PRUNE] flag is not set");
                }
            }
            catch (Exception e)
            {
                Util.logException(function, e);
            }
            Util.getLogger().DebugLvl(function, 1, "Completed processing..");
        }

        /// <summary>
        /// Makes a single getRestoreJobStatus call. Any error is logged and does not stop the
        /// background sequence.
        /// </summary>
        void SyncOrphanJobs()
        {
            String function = "PerformPruning:SyncOrphanJobs";
            Util.getLogger().DebugLvl(function, 1, "Sync of orphan jobs process started..");
            try
            {
                JobStatus jobResult = new com.pelvevel.biz.jobStatus.JobStatus();
                jobResult.getRestoreJobStatus(null, 1, string.Empty);
            }
            catch (Exception e)
            {
                Util.logException(function, e);
            }
            Util.getLogger().DebugLvl(function, 1, "Completed processing..");
        }

        /// <summary>
        /// Gathers the default review set container GUIDs, joins them with semicolons and passes
        /// them to PruneReviewSets in one call. The step is skipped when
        /// ENABLE_DEFAULT_REVIEWSET_PRUNE is false or when no containers are found.
        /// </summary>
        void PruneDefaultcontainer()
        {
            String function = "PruneCache:PruneDefaultcontainer";
            try
            {
                bool enablePrune = DM2WebDB.dmSetting.GetSettingBoolValue("ENABLE_DEFAULT_REVIEWSET_PRUNE", true);
                if (enablePrune)
                {
                    Util.getLogger().DebugLvl(function, 1, "Prune default review set started..");
                    dmContainer container = new dmContainer();
                    List<string> containerList = container.GetAllDefaultSets((DM2EntityType.REVIEWSET));
                    if (containerList != null && containerList.Count > 0)
                    {
                        string strcontainerList = string.Join(";", containerList.ToArray());
                        Util.getLogger().DebugLvl(function, 3, "Total contaienrguid : [{0}]. ContainerList [{1}] ", containerList.Count, strcontainerList);
                        dmInterface.IdmContainerItem containerItem = dmRestoreBinItem.instance();
                        containerItem.PruneReviewSets(strcontainerList);
                    }
                }
                else
                {
                    Util.getLogger().DebugLvl(function, 1, "Ignoring review set pruning, [ENABLE_DEFAULT_REVIEWSET_PRUNE] flag is not set");
                }
            }
            catch (Exception e)
            {
                Util.logException(function, e);
            }
            Util.getLogger().DebugLvl(function, 1, "Completed processing..");
        }
        
        /// <summary>
        /// Runs a single PruneItemsSyncWithIndex call on the container item layer unless
        /// ENABLE_PRUNE_ITEMS_SYNC_WITH_INDEX is false. Errors are logged.
        /// </summary>
        void PruneItemsSyncWithIndex()
        {
            String function = "PruneCache:PruneItemsSyncWithIndex";
            try
            {
                bool enablePrune = DM2WebDB.dmSetting.GetSettingBoolValue("ENABLE_PRUNE_ITEMS_SYNC_WITH_INDEX", true);
                if (enablePrune)
                {
                    Util.getLogger().DebugLvl(function, 1, "Prune Items to sync with index..");
                    dmInterface.IdmContainerItem containerItem = dmRestoreBinItem.instance();
                    containerItem.PruneItemsSyncWithIndex();
                }
                else
                {
                    Util.getLogger().DebugLvl(function, 1, "Ignoring items to sync with index pruning, [ENABLE_PRUNE_ITEMS_SYNC_WITH_INDEX] flag is not set");
                }
            }
            catch (Exception e)
            {
                Util.logException(function, e);
            }
            Util.getLogger().DebugLvl(function, 1, "Completed processing..");
        }

        /// <summary>
        /// Sends every review set container GUID, joined by semicolons, to
        /// PruneOrphanReviewSetsAndResultItems. The message it returns is logged as is. Skipped
        /// when ENABLE_ORPHAN_RS_RESULTSET_PRUNE is false or when no GUIDs come back.
        /// </summary>
        void PruneOrphanReviewSetAndResultItem()
        {
            String function = "PruneCache:PruneOrphanReviewSetAndResultItem";
            try
            {
                bool enablePrune = DM2WebDB.dmSetting.GetSettingBoolValue("ENABLE_ORPHAN_RS_RESULTSET_PRUNE", true);
                if (enablePrune)
                {
                    Util.getLogger().DebugLvl(function, 1, "Prune default review set started..");
                    dmContainer container = new dmContainer();
                    List<string> containerList = container.GetAllContainerGuid((DM2EntityType.REVIEWSET));
                    if (containerList != null && containerList.Count > 0)
                    {
                        string strcontainerList = string.Join(";", containerList.ToArray());
                        Util.getLogger().DebugLvl(function, 3, "Total contaienrguid : [{0}]. ContainerList [{1}] ", containerList.Count, strcontainerList);
                        dmInterface.IdmContainerItem containerItem = dmRestoreBinItem.instance();
                        string message = string.Empty;
                        containerItem.PruneOrphanReviewSetsAndResultItems(strcontainerList, ref message);
                        Util.getLogger().DebugLvl(function, 1, message);
                    }
                }
                else
                {
                    Util.getLogger().DebugLvl(function, 1, "Ignoring review set pruning, [ENABLE_ORPHAN_RS_RESULTSET_PRUNE] flag is not set");
                }
            }
            catch (Exception e)
            {
                Util.logException(function, e);
            }
            Util.getLogger().DebugLvl(function, 1, "Completed processing..");
        }
        /// <summary>
        /// Makes a single dmUserSession.Delete call. Errors are logged, and the completion line
        /// follows either way.
        /// </summary>
        void PruneUserSessionAndQuery()
        {
            String function = "PruneCache:PruneUserSessionAndQuery";
            try
            {
                Util.getLogger().DebugLvl(function, 1, "Prune usersession and query started..");
                dmUserSession usrsession = new dmUserSession();
                usrsession.Delete(String.Empty);
            }
            catch (Exception e)
            {
                Util.logException(function, e);
            }
            Util.getLogger().DebugLvl(function, 1, "Completed processing..");
        }
        
        /// <summary>
        /// The last background step, with no try block. The destination client id is passed even
        /// when it is zero or below, which assertDM2Connection skips for the property update. The
        /// day count comes from nDaysUntilStatsPropPrune, default 7, and the number of affected
        /// rows is logged.
        /// </summary>
        void PruneIndexServerStatsPropTable()
        {
            int clientId = WebUtilities.getDestinationClientID(false);
            int nDaysUntilStatsPropPrune = dmConf.GetGenericIntVal("nDaysUntilStatsPropPrune", 7);
            dmCloud cloud = new DM2WebDB.dmCloud();
            int rowsAffected = cloud.PruneIndexServerStats(clientId, nDaysUntilStatsPropPrune);
            Util.getLogger().DebugLvl("PerformPruning:PruneIndexServerNodeStatsPropTable", 2, String.Format("Deleted [{0}] rows from SEIndexServerNodeStatsProp as part of pruning logic", rowsAffected));
        }
    }
}
