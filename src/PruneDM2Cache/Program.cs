/*
 * Entry point of a console tool that prunes a cache, with the option helpers it shares. Main reads
 * its options from the command line through Util.GetArgument, waits while a marker file exists,
 * then either runs EdgePruning or sets static PerformPruning settings and builds a PerformPruning.
 * Util keeps the instance name and a logger that is created on the first log call, so Main sets
 * InstanceName straight after reading -I. Failures are caught and logged, and if logging itself
 * fails only the message goes to standard error.
 */
using Consts;
using DataContract;
using DM2WebBusinessCore.Business;
using DM2WebClient;
using DM2WebDBCore.Data;
using DM2WebLib;
using DM2WebLib.Request;
using DM2WebLib.Response;
using DM2WebLib.Utils;
using DMCacheUtil;
using RemoteUpdate.util;
using RemoteUpdateStandard.Util;
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace PruneDM2Cache
{
    class Program
    {
        static void Main(string[] args)
        {
            // Tag passed to every log call from Main so entries can be traced to this method.
            string CLZ_FUNC_NAME = "Program:Main";
            try {
                // Each option is found by either its short or long flag, ignoring case; a missing
                // option comes back as an empty string, which gives the default instance name.
                string instanceName = Util.GetArgument("-I","INSTANCE_NAME");
                if(String.IsNullOrEmpty(instanceName))
                {
                    instanceName = "Instance001";
                }
                Util.InstanceName = instanceName;

                //Check to proceed whether File "C:\\pruneDM2Cache.txt" exists..If exists, wait..renaming the file would cause this apps to proceed
                //Copy the same file back would stop the prune process..
                string pruneExceptionFile = "C:\\pruneDM2Cache.txt";
                // The notice is logged only on the first pass; the loop then polls every second
                // with no timeout until the marker file is gone.
                Boolean flagToPrint = true;
                while(File.Exists(pruneExceptionFile))
                {
                    if(flagToPrint)
                    {
                        Util.logAndPrint(CLZ_FUNC_NAME, " File [C:\\pruneDM2Cache.txt] exists. Rename to proceed further", (int)DebugLvl.LOG_ERROR2);
                        flagToPrint = false;
                    }
                    Thread.Sleep(1000);
                }
                //Check if multi instance is requested. By default its false.
                string multiInstance = Util.GetArgument("-M","MULTI_INSTANCE");
                // Only the text "true", in any case, turns this on; "yes" or "1" leaves it false.
                // When it is on, the running-process check is skipped entirely.
                Boolean isMultiInstance = false;
                if(!String.IsNullOrWhiteSpace(multiInstance) && Boolean.TrueString.Equals(multiInstance,StringComparison.InvariantCultureIgnoreCase))
                {
                    isMultiInstance = true;
                }
                
                string serverWarmUpEnabled = Util.GetArgument("-W","WARM_UP_SEARCH_SERVERS");
                if(!String.IsNullOrEmpty(serverWarmUpEnabled))
                {
                    bool isServerWarmUpEnabled = false;
                    // Only a value that parses as true sets the static flag; "false" or unparsable
                    // text leaves PerformPruning's own value untouched.
                    if(Boolean.TryParse(serverWarmUpEnabled,out isServerWarmUpEnabled) && isServerWarmUpEnabled)
                    {
                        PerformPruning.isSearchServerWarmUpOnly = isServerWarmUpEnabled;
                    }
                }

                //Default to avoid multi instance..if the admin for any reason expects to have multiple process then he/she can disable this default..
                if(isMultiInstance || !isPruneProcessRunning())
                { 
                    // Only "edge", in any case, picks EdgePruning; a missing or other value falls
                    // through to the retention-day pruning below.
                    string prunType = Util.GetArgument("-T","TYPE");
                    if(!String.IsNullOrWhiteSpace(prunType) && prunType.Equals("edge",StringComparison.InvariantCultureIgnoreCase))
                    {
                        string isAggresive = Util.GetArgument("-A","AGGRESIVE");
                        EdgePruning ep = new EdgePruning();
                        // Aggressive mode is set only for "true"; any other value keeps the
                        // EdgePruning default.
                        if(Boolean.TrueString.Equals(isAggresive,StringComparison.InvariantCultureIgnoreCase))
                            ep.EnableAggresive = true;
                        ep.Prune();
                    }
                    else
                    {
                        string rentain_n_days = Util.GetArgument("-N","RETAIN_N_DAYS");
                        long ndays = 7;
                        if(!String.IsNullOrEmpty(rentain_n_days))
                        {
                            // A failed parse sets ndays to 0, which the check below turns back
                            // into 7: "-N 14" gives 14, while "-N abc" or "-N -3" gives 7.
                            Int64.TryParse(rentain_n_days,out ndays);
                            if(ndays < 1)
                            {
                                ndays = 7;
                            }
                        }
                        PerformPruning.NDaysToCheck = ndays;
                        //This is formatted for change pack hook. When ndays = 0, then proposed fix requests to set ndays to -2 days.
                        //-2 days, the newly created files are not deleted..
                        string retainZeroDays = Util.GetArgument("-Z","ZERO_DAYS");
                        // The zero-days switch overrides -N: even with "-N 30", NDaysToCheck ends
                        // as -2.
                        if(!String.IsNullOrWhiteSpace(retainZeroDays) && Boolean.TrueString.Equals(retainZeroDays,StringComparison.InvariantCultureIgnoreCase))
                        {
                            ndays = -2;
                            PerformPruning.NDaysToCheck = ndays;
                            Util.logAndPrint(CLZ_FUNC_NAME, $"Hook to set ndays provided. So setting to [{ndays}] ", (int)DebugLvl.LOG_ERROR2);
                        }

                        Util.logAndPrint(CLZ_FUNC_NAME, $"Proceeding with Instance Name : [{instanceName}] and retain new file days : [{ndays}] ", (int)DebugLvl.DEBUG_INTERNAL_FUNCTION);
                        // The new object is not kept, so only its construction takes effect; the
                        // static settings above must be assigned before this line.
                        new PerformPruning();
                    }
                }
            }
            catch(Exception e)
            {
                // Logging can fail too, for example while the logger is first set up, so the
                // nested catch falls back to writing only the message to standard error.
                try {
                    Util.logException(CLZ_FUNC_NAME,e);
                } catch {
                    Console.Error.WriteLine("Exception : {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// The count includes this process, so one match returns false and two or more return true.
        /// Zero matches is only logged, and any exception also gives false, so in those cases
        /// pruning goes ahead.
        /// </summary>
        public static Boolean isPruneProcessRunning()
        {
            Boolean ret = false;
            string CLZ_FUNC_NAME = "isPruneProcessRunning";
            try
            {
                Process[] prunedm2cachePs = Process.GetProcessesByName("PruneDM2Cache");
                Process current = Process.GetCurrentProcess();
                if(prunedm2cachePs == null || prunedm2cachePs.Length == 0)
                {
                    Util.logAndPrint(CLZ_FUNC_NAME,         
                        $"What have happened..Prunedm2cache.exe is not running..!!??", (int)DebugLvl.LOG_ERROR2);
                }
                else if((prunedm2cachePs.Length > 1))
                {
                    Util.logAndPrint(CLZ_FUNC_NAME,         
                        $"Prunedm2cache.exe process is already running. So exiting this current process [{current.Id}]", (int)DebugLvl.LOG_ERROR2);
                    ret = true;
                }
            }
            catch(Exception e)
            {
                try {
                    Util.logException(CLZ_FUNC_NAME,e);
                } catch {
                    Console.Error.WriteLine("Exception : {0}", e.Message);
                }
            }
            return ret;
        }
        
    }
    /// <summary>
    /// Static helpers shared by the whole program: option lookup, logging, a SQL connection test
    /// and a simple HTTP request.
    /// </summary>
    class Util
    {
        /// <summary>
        /// Same default as Main uses when -I is not given.
        /// </summary>
        private static string instanceName = "Instance001";
        private static EvDebugDM2Wrapper logger = null;
        private const string appName = "PruneDM2Cache";
        public static string InstanceName { get => instanceName; set => instanceName = value; }

        /// <summary>
        /// The first call sets up LogUtil with the instance name it holds at that moment; later
        /// calls return the cached wrapper, so a later change of InstanceName does not reach the
        /// logger.
        /// </summary>
        public static EvDebugDM2Wrapper getLogger()
        {
            if(logger == null)
            {
                LogUtil.Initialize(appName, getInstance(), true);
                logger = LogUtil.getLogger();
            }
            return logger;
        }

        private static string getInstance()
        {
            if(!String.IsNullOrEmpty(InstanceName))
            {
                return InstanceName;
            }
            // Reached only when InstanceName was set to null or an empty string.
            return DM2WebLib.dmConf.getFocus();
        }

        /// <summary>
        /// Returns true only if the connection opens; the using block closes it again, and a
        /// failure is logged and gives false.
        /// </summary>
        public static Boolean checkConnection(string sqlConnectionString)
        {
            Boolean flag = false;
            try {
                using (SqlConnection connection = new SqlConnection(sqlConnectionString))
                {
                    connection.Open();
                    flag = true;
                }
            }
            catch (Exception e) {
                logException("PerformPruning:checkConnection();",e);
            }
            return flag;
        }

        public static string GetArgument(string shortName, string fullName)
        {
            string CLZ_FUNC_NAME = "Util:GetArgument";
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                // Index 0 of Environment.GetCommandLineArgs is the program path, so scanning
                // starts at 1. The first flag that has a token after it wins: "-n 14" returns
                // "14". A flag given last has no value and the scan goes on, ending with "" if
                // nothing matches.
                for (int index = 1; index < args.Length; index++)
                {
                    if (args[index].Equals(shortName, StringComparison.OrdinalIgnoreCase) ||
                        args[index].Equals(fullName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (index + 1 < args.Length)
                        {
                            return args[index+1];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logException(CLZ_FUNC_NAME, e);
            }
            return "";
        }
        
   
        /// <summary>
        /// Each part of the exception that is not null becomes its own log entry at LOG_ERROR2.
        /// </summary>
        public static void logException(string function,Exception exObj)
        {
            if (exObj.Message != null )
            {
                getLogger().DebugLvl(function, (int)DebugLvl.LOG_ERROR2, "Exception Message [{0}]", new Object[] { exObj.Message });
            }
            if (exObj.Source != null)
            {
                getLogger().DebugLvl(function, (int)DebugLvl.LOG_ERROR2, "Exception Source [{0}]", new Object[] { exObj.Source });
            }
            if (exObj.InnerException != null)
            {
                getLogger().DebugLvl(function, (int)DebugLvl.LOG_ERROR2, "Exception InnerException [{0}]", new Object[] { exObj.InnerException });
            }
            if ( exObj.StackTrace != null)
            {
                getLogger().DebugLvl(function, (int)DebugLvl.LOG_ERROR2, "Exception StackTrace [{0}]", new Object[] { exObj.StackTrace });
            }
        }

        /// <summary>
        /// Writes to the console and to the log; the level defaults to 1 when the caller gives
        /// none.
        /// </summary>
        public static void logAndPrint(string function, string message,int logLevel = 1)
        {
            Console.WriteLine(message);
            getLogger().DebugLvl(function, logLevel, message);
        }

        /// <summary>
        /// Sends with the process's default credentials and passes a login token in the Cookie2
        /// header. A body is written only for methods other than GET, so an empty body on a POST
        /// sends zero bytes. The caller owns the returned response and must dispose it.
        /// </summary>
        public static HttpWebResponse GetXmlDocumentFromPost(string url, string method = "GET", string bodyData = "",string loginToken="")
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            request.Credentials = CredentialCache.DefaultCredentials;
            if (!string.IsNullOrWhiteSpace(method))
            {
                request.Method = method;
            }
            if (!string.IsNullOrEmpty(loginToken))
            {
                request.Headers.Add("Cookie2", loginToken);
            }
            if (bodyData != null && method.ToUpper() != "GET")
            {
                byte[] byteArray = Encoding.UTF8.GetBytes(bodyData);
                request.GetRequestStream().Write(byteArray, 0, byteArray.Length);
                // The stream is closed before GetResponse so the whole body has been written when
                // the response is requested.
                request.GetRequestStream().Close();
            }
            // For HttpWebRequest, an error status code comes back as a thrown WebException rather
            // than a returned response.
            return (HttpWebResponse)request.GetResponse();
        }
        
    }
}
