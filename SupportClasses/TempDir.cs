using System.Collections.Generic;
using System.IO;

namespace SupportClasses
{
    /// <summary>
    /// The folder that archives are unpacked into (_Directory.TempDir) and the names of the files
    /// in it that a reader holds at the moment.
    /// </summary>
    public static class TempDir
    {
        private static readonly HashSet<string> protect = new HashSet<string>();

        public static void StartCheckDir()
        {
            Directory.CreateDirectory(GetTempDirectory());
        }

        public static string GetTempDirectory()
        {
            return _Directory.TempDir;
        }

        public static bool IsExist(string fileName)
        {
            return File.Exists(GetTempDirectory() + _Directory.Slash + fileName);
        }

        public static bool IsProtect(string fileName)
        {
            lock (protect) return protect.Contains(fileName);
        }

        public static void AddProtect(string fileName)
        {
            lock (protect) protect.Add(fileName);
        }

        public static void RemoveProtect(string fileName)
        {
            lock (protect) protect.Remove(fileName);
        }
    }
}
