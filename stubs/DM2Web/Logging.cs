// Stand-in for the maker's logging library: writes the program's log file in the instance's log folder.
using System;
using System.IO;
using DM2WebLib;
using DM2WebLib.Utils;

namespace Consts
{
    public enum DebugLvl { LOG_ERROR2 = 1, DEBUG_INTERNAL_FUNCTION = 4 }
}

namespace DM2WebLib
{
    public class EvDebugDM2Wrapper
    {
        private readonly string logFile;
        private readonly int logLevel;

        public EvDebugDM2Wrapper(string logFile, int logLevel)
        {
            this.logFile = logFile;
            this.logLevel = logLevel;
        }

        public int GetLogLevel() => logLevel;

        public void DebugLvl(string function, int level, string format, params object[] args)
        {
            if (level > logLevel)
                return;
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {Environment.ProcessId} {function} {message}{Environment.NewLine}";
            lock (this)
            {
                using (var stream = new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                using (var writer = new StreamWriter(stream))
                    writer.Write(line);
            }
        }

        public void logException(string function, Exception e)
        {
            DebugLvl(function, (int)Consts.DebugLvl.LOG_ERROR2, "Exception [{0}]", e);
        }
    }
}

namespace DM2WebLib.Utils
{
    public static class LogUtil
    {
        private static EvDebugDM2Wrapper logger;

        public static void Initialize(string appName, string instance, bool append)
        {
            string folder = Path.GetFullPath(dmConf.Get(instance, "LogFolder"));
            Directory.CreateDirectory(folder);
            int.TryParse(dmConf.Get(instance, "DebugLevel"), out int level);
            string logFile = Path.Combine(folder, appName + ".log");
            if (!append)
                File.Delete(logFile);
            logger = new EvDebugDM2Wrapper(logFile, level);
        }

        public static EvDebugDM2Wrapper getLogger() => logger;
    }
}

namespace pelvevel.utils
{
    public static class GlobalInitializer
    {
        public static EvDebugDM2Wrapper getLogger() => LogUtil.getLogger();
    }

    public static class TRACING_LEVEL
    {
        public const int TERSE = 1;
        public const int VERBOSE = 2;
        public const int VERVERBOSE = 3;
    }
}
