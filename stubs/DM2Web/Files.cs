// Stand-in for the maker's file helpers (DM2WebLib.CVFile and CVDirectory), on System.IO.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DM2WebLib
{
    public static class CVFile
    {
        public static bool Exists(string path) => File.Exists(path);

        public static bool TryDelete(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);

        public static DateTime GetLastAccessTimeUtc(string path) => File.GetLastAccessTimeUtc(path);

        public static ulong GetSize(string path) => (ulong)new FileInfo(path).Length;

        public static int DeleteFileList(List<string> files) => files.Count(TryDelete);

        public static string GetParentDirectory(string path, bool fullPath, bool withSeparator)
        {
            string parent = Path.GetDirectoryName(fullPath ? Path.GetFullPath(path) : path);
            return withSeparator ? parent + Path.DirectorySeparatorChar : parent;
        }
    }

    public static class CVDirectory
    {
        public static bool Exists(string path) => Directory.Exists(path);

        // As on the Windows servers that the maker's library runs on, listing a folder leaves its
        // last access time as it was (on Linux, relatime marks a listed folder accessed).
        private static string[] List(string path, Func<string, string[]> list)
        {
            DateTime accessed = Directory.GetLastAccessTimeUtc(path);
            string[] entries = list(path);
            Directory.SetLastAccessTimeUtc(path, accessed);
            return entries;
        }

        public static string[] GetFileSystemEntries(string path) => List(path, Directory.GetFileSystemEntries);

        public static string[] GetDirectories(string path) => List(path, Directory.GetDirectories);

        public static DateTime GetLastAccessTimeUtc(string path) => Directory.GetLastAccessTimeUtc(path);

        public static List<string> GetAllFiles(string path, bool recursive) => GetAllFiles(path, new HashSet<string>(), recursive);

        // The files under path, leaving out the folders to skip.
        public static List<string> GetAllFiles(string path, HashSet<string> foldersToSkip, bool recursive)
        {
            var files = new List<string>(List(path, Directory.GetFiles));
            if (recursive)
            {
                foreach (string folder in GetDirectories(path).Where(folder => !foldersToSkip.Contains(folder)))
                    files.AddRange(GetAllFiles(folder, foldersToSkip, true));
            }
            return files;
        }

        public static bool TryDelete(string path)
        {
            try
            {
                Directory.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void DeleteEmptyDirectoryRecursive(string path, bool keepPath) => DeleteEmptyDirectoryRecursive(path, new List<string>(), keepPath);

        // Removes the empty folders below path, but those to keep; path itself too unless keepPath.
        public static void DeleteEmptyDirectoryRecursive(string path, List<string> foldersToKeep, bool keepPath)
        {
            if (!Directory.Exists(path))
                return;
            foreach (string folder in GetDirectories(path))
                DeleteEmptyDirectoryRecursive(folder, foldersToKeep, foldersToKeep.Contains(folder));
            if (!keepPath && GetFileSystemEntries(path).Length == 0)
                Directory.Delete(path);
        }
    }
}
