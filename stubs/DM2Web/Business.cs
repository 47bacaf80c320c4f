// Stand-in for the maker's business layer (com.pelvevel.biz) and its message contracts. The index
// servers it talks to are outside hosts: any HTTP server at the URLs of the indexServer table stands in.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DM2ContentIndexingDataContract;
using DM2WebDB;
using DM2WebDB.DownloadCenter;
using DM2WebLib;
using DM2WebLib.Utils;

namespace AppMsg
{
    public class GenericResp
    {
        public int errorCode;
        public string errorMessage;
    }
}

namespace DM2ContentIndexingDataContract
{
    public enum ContainerItemOpType { DELETE }

    public class ContainerItemOpearationReq
    {
        public ContainerItemOpType operationType;
        public GDownLoadItems downloadItems;
    }

    public class GDownLoadItems
    {
        public List<GDownLoadItem> items;
    }

    public class GDownLoadItem
    {
        public string downLoadID;
    }

    public class GenericResp
    {
        public int errorCode;
        public string errorMessage;
    }
}

namespace com.pelvevel.biz.common
{
    public static class Constants
    {
        public const string QUESTION_SEPARATOR = "?";
        public const string SEMICOLON_SEPARATOR = ";";
    }

    public static class utils
    {
        public static string EncodeWrapper(object value) => JsonSerializer.Serialize(value, value.GetType(), new JsonSerializerOptions { IncludeFields = true });
    }
}

namespace com.pelvevel.biz.container.type
{
    public enum DM2EntityType { REVIEWSET }
}

namespace com.pelvevel.biz.jobStatus
{
    public class JobStatus
    {
        // Gives the restore jobs still marked running (all of them when jobId is null) the status of the CommServ's job table.
        public int getRestoreJobStatus(string jobId, int page, string userName) =>
            Db.Exec("UPDATE restoreJob SET status = (SELECT status FROM csJob WHERE csJob.jobId = restoreJob.jobId) " +
                    "WHERE status = 'Running' AND (@p0 IS NULL OR jobId = @p0) AND jobId IN (SELECT jobId FROM csJob)", jobId);
    }
}

namespace com.pelvevel.biz.search
{
    public static class SearchImpl
    {
        internal static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static void WarmupSearchServers()
        {
            foreach (string url in IndexServers.Urls())
            {
                try
                {
                    using (var answer = client.GetAsync(url.TrimEnd('/') + "/warmup").Result)
                        LogUtil.getLogger().DebugLvl("SearchImpl:WarmupSearchServers", 1, "Index server [{0}] answered the warm-up with [{1}]", url, (int)answer.StatusCode);
                }
                catch (Exception e)
                {
                    LogUtil.getLogger().DebugLvl("SearchImpl:WarmupSearchServers", 1, "Warm-up of index server [{0}] failed: [{1}]", url, e.GetBaseException().Message);
                }
            }
        }
    }
}

namespace com.pelvevel.biz.downloadCenter
{
    public class DownLoadSet
    {
        // Deletes the downloads, their files and rows.
        public DM2ContentIndexingDataContract.GenericResp DeleteItems(ContainerItemOpearationReq request)
        {
            int deleted = 0;
            foreach (GDownLoadItem item in request.downloadItems.items)
            {
                string file = dmDownload.GetFilePath(item.downLoadID);
                if (!string.IsNullOrEmpty(file))
                    CVFile.TryDelete(file);
                deleted += dmDownload.Delete(item.downLoadID);
            }
            return new DM2ContentIndexingDataContract.GenericResp { errorMessage = $"Deleted [{deleted}] downloads" };
        }
    }

    public static class PackageMgmt
    {
        // Fills in the missing checksums of the packages from their files.
        public static int ChecksumUpgrade()
        {
            int upgraded = 0;
            foreach (DataRow package in dbPackage.GetLivePackages().Rows)
            {
                string file = package["filePath"] as string;
                if (package["checksum"] is string || !CVFile.Exists(file))
                    continue;
                using (var stream = File.OpenRead(file))
                    dbPackage.SetChecksum((int)package["id"], Convert.ToHexString(SHA256.HashData(stream)));
                upgraded++;
            }
            return upgraded;
        }

        // Sends the live packages to each index server's download-center index.
        public static AppMsg.GenericResp importPackages(bool fullImport)
        {
            var result = new AppMsg.GenericResp();
            string packages = JsonSerializer.Serialize(dbPackage.GetLivePackages().AsEnumerable()
                .Select(row => new { id = row["id"], filePath = row["filePath"] as string, checksum = row["checksum"] as string }));
            foreach (string url in IndexServers.Urls())
            {
                try
                {
                    using (var content = new StringContent(packages, Encoding.UTF8, "application/json"))
                        search.SearchImpl.client.PostAsync(url.TrimEnd('/') + "/downloadcenter", content).Result.EnsureSuccessStatusCode();
                }
                catch (Exception e)
                {
                    result.errorCode++;
                    result.errorMessage += $"[{url}] {e.GetBaseException().Message} ";
                }
            }
            return result;
        }
    }
}
