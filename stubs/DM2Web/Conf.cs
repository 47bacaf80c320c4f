// Stand-in for the DM2 web server's instance settings, which the real product keeps in the Windows
// registry: one plain `name=value` file per instance, in the folder that DM2_REGISTRY names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DM2WebLib
{
    public static class dmConf
    {
        public static string externalInstanceName;
        private static readonly Dictionary<string, Dictionary<string, string>> instances = new Dictionary<string, Dictionary<string, string>>();

        private static string RegistryFolder => Environment.GetEnvironmentVariable("DM2_REGISTRY")
            ?? throw new InvalidOperationException("DM2_REGISTRY does not name the folder of the instance settings");

        // The instance that the DM2 tables and the generic values belong to.
        internal static string CurrentInstance => string.IsNullOrEmpty(externalInstanceName) ? getFocus() : externalInstanceName;

        private static Dictionary<string, string> Values(string instance)
        {
            if (!instances.TryGetValue(instance, out var values))
            {
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(Path.Combine(RegistryFolder, instance)))
                {
                    int equals = line.IndexOf('=');
                    if (equals > 0)
                        values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
                instances[instance] = values;
            }
            return values;
        }

        internal static string Get(string instance, string name)
        {
            lock (instances)
                return Values(instance).TryGetValue(name, out string value) ? value : null;
        }

        // The default instance of this machine: the first one in the settings folder.
        public static string getFocus() => Directory.GetFiles(RegistryFolder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).First();

        public static string getRestoreFolderPath(string instance)
        {
            string folder = Get(instance, "CacheFolder");
            return string.IsNullOrEmpty(folder) ? folder : Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        }

        public static string GetDBConnectionString(string instance) => Get(instance, "DBConnectionString");

        public static string GetCommServDBConnectionString(string instance) => Get(instance, "CommServDBConnectionString");

        public static void SetDBInfo(string csConnectionString, string dm2ConnectionString, string cacheFolder, string databaseName, string instance)
        {
            lock (instances)
            {
                var values = Values(instance);
                values["CommServDBConnectionString"] = csConnectionString;
                values["DBConnectionString"] = dm2ConnectionString;
                values["CacheFolder"] = cacheFolder;
            }
        }

        public static bool GetGenericBoolVal(string name, bool defaultValue) => bool.TryParse(Get(CurrentInstance, name), out bool value) ? value : defaultValue;

        public static int GetGenericIntVal(string name, int defaultValue) => int.TryParse(Get(CurrentInstance, name), out int value) ? value : defaultValue;

        public static bool IsPrunningEnabledForCDPolicyWithLegalHold() => GetGenericBoolVal("EnablePruningForCDPolicyWithLegalHold", false);
    }

    public static class WebUtilities
    {
        public static bool InitializeUncConnection() => Directory.Exists(dmConf.getRestoreFolderPath(dmConf.CurrentInstance));

        public static int getDestinationClientID(bool refresh) => int.TryParse(dmConf.Get(dmConf.CurrentInstance, "ClientId"), out int id) ? id : 0;
    }
}
