using System;
using System.IO;
using System.Linq;
using DataClient.Struct;

namespace DataClient
{
    /// <summary>
    /// The server's store of data files: Data/ under the working folder.
    /// </summary>
    public static class DataOperations
    {
        private static string Folder => Path.Combine(Directory.GetCurrentDirectory(), "Data");

        public static bool CreateData(string name, byte[] bytes, DateTime time)
        {
            if (string.IsNullOrEmpty(name) || bytes == null) return false;
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            File.SetLastWriteTime(path, time);
            return true;
        }

        /// <summary>
        /// The size is a file's length, or the lengths of all files in a folder added up.
        /// </summary>
        public static bool Exists(string name, out ulong size)
        {
            size = 0;
            if (string.IsNullOrEmpty(name)) return false;
            string path = Path.Combine(Folder, name);
            if (File.Exists(path))
                size = (ulong)new FileInfo(path).Length;
            else if (Directory.Exists(path))
                size = (ulong)new DirectoryInfo(path).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            else
                return false;
            return true;
        }
    }

    /// <summary>
    /// The server's store of passports: Pasports/&lt;melt number&gt;.pasp under the working folder,
    /// holding the passport's bytes.
    /// </summary>
    public static class PasportOperations
    {
        private static string Folder => Path.Combine(Directory.GetCurrentDirectory(), "Pasports");

        public static bool CreatePasport(Pasport pasport)
        {
            if (string.IsNullOrEmpty(pasport?.nplav)) return false;
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(Path.Combine(Folder, pasport.nplav + ".pasp"), pasport.PaspByte ?? new byte[0]);
            return true;
        }

        /// <summary>
        /// The sum is the stored bytes added up.
        /// </summary>
        public static bool PasportExists(string name, out ulong sum)
        {
            sum = 0;
            string path = Path.Combine(Folder, name + ".pasp");
            if (string.IsNullOrEmpty(name) || !File.Exists(path)) return false;
            foreach (byte b in File.ReadAllBytes(path)) sum += b;
            return true;
        }
    }
}
