/*
 * Serves one day's data file for a vdp and index from a local temporary directory, unpacking it on
 * demand from an archive tree under Dir. GetFile looks in the temporary directory first. On a miss
 * it looks for a .tar or .tar.gz under Dir/yyyy/MM/dd/vdp, extracts the whole archive there and
 * checks again. Reads are bracketed by TempDir protection marks, so a second reader of the same
 * name waits. A missing day or a failed copy gives an empty array, which STPClient takes as "not
 * available locally".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using System.Threading;
using SupportClasses;
using System.IO;

namespace DataClients
{
    public class FileClient
    {
        /// <summary>
        /// Root of the archive tree; CheckArchive and ExtractArchive build dated paths beneath it.
        /// </summary>
        private string dir;
        public string Dir
        {
            get { return dir; }
            set { dir = value; }
        }

        /// <summary>
        /// Separator used to join the temporary directory, Dir and the date parts into paths.
        /// </summary>
        private Char split = _Directory.Slash;

        public FileClient()
        {
            fileClient("C:\\data");
        }
        public FileClient(string directory)
        {
            fileClient(directory);
        }
        /// <summary>
        /// Shared body of both constructors; TempDir.StartCheckDir runs before Dir is set, once for
        /// each new client.
        /// </summary>
        private void fileClient(string directory)
        {
            TempDir.StartCheckDir();
            Dir = directory;
        }

        public byte[] GetFile(DateTime time, ushort vdp, ushort index)
        {
            // The name is the date, a dot, the two-digit vdp and one index digit: 10 Jan 2018, vdp
            // 6 and index 3 give "20180110.063".
            string file_name = time.ToString("yyyyMMdd") + "." + vdp.ToString("D2") + index.ToString("D1");
            string file = TempDir.GetTempDirectory() + split.ToString() + file_name;
            // Only a miss in the temporary directory triggers archive work; a file that is already
            // extracted is read directly.
            if (!TempDir.IsExist(file_name))
            {
                if (!CheckArchive(time, vdp)) return new byte[] { };
                // Extraction unpacks every entry of the day's archive, so later calls for other
                // indices of the same day and vdp find their files without extracting again.
                if (!ExtractArchive(time, vdp)) return new byte[] { };
            }
            // This second check is needed because extraction errors are only logged, and an
            // archive may not hold this index.
            if (!TempDir.IsExist(file_name)) return new byte[] { };
            while (TempDir.IsProtect(file_name)) Thread.Sleep(1000);
            // After waiting in one-second steps until the name is free, the reader marks it; the
            // finally block removes the mark even when the copy throws.
            TempDir.AddProtect(file_name);
            using (Stream stream = System.IO.File.OpenRead(file))
            {
                List<byte> resp = new List<byte>();
                try
                {
                    // Copies exactly stream.Length bytes, one ReadByte call at a time.
                    for (int i = 0; i < stream.Length; i++) resp.Add((byte)stream.ReadByte());
                    return resp.ToArray();
                }
                catch (Exception e)
                {
                    Logger.Add("Can't read file: " + file_name, Logger.Level.error);
                    Logger.Add(e.Message, Logger.Level.error);
                    Logger.Add(e.StackTrace, Logger.Level.error);
                    return new byte[] { };
                }
                finally
                {
                    TempDir.RemoveProtect(file_name);
                }
            }

        }

        private bool CheckArchive(DateTime time, ushort vdp)
        {
            // Same path as in ExtractArchive (Dir, year, month, day, vdp), e.g. dir/2018/01/10/06;
            // either extension counts as present.
            string file_name = dir + split.ToString() + time.Year.ToString("D4") + split.ToString() + time.Month.ToString("D2") + split.ToString() + time.Day.ToString("D2") + split.ToString() + vdp.ToString("D2");
            if (File.Exists(file_name + ".tar")) return true;
            if (File.Exists(file_name + ".tar.gz")) return true;
            return false;
        }

        private bool ExtractArchive(DateTime time, ushort vdp)
        {
            string file_name = dir + split.ToString() + time.Year.ToString("D4") + split.ToString() + time.Month.ToString("D2") + split.ToString() + time.Day.ToString("D2") + split.ToString() + vdp.ToString("D2");
            // A plain .tar is used first when both forms exist.
            if (File.Exists(file_name + ".tar"))
            {
                ExtractTar(file_name + ".tar", TempDir.GetTempDirectory());
                return true;
            }
            if (File.Exists(file_name + ".tar.gz"))
            {
                ExtractTarGZ(file_name + ".tar.gz", TempDir.GetTempDirectory());
                return true;
            }
            return false;
        }
        /// <summary>
        /// Decompresses the gzip stream and passes it to the tar reader, which extracts all entries
        /// into destFolder. Errors during extraction are logged and swallowed, but a failure to
        /// open the archive file happens outside the try and reaches the caller.
        /// </summary>
        private void ExtractTarGZ(String gzArchiveName, String destFolder)
        {
            using (Stream inStream = File.OpenRead(gzArchiveName))
            {
                using (Stream gzipStream = new GZipInputStream(inStream))
                {
                    try
                    {
                        using (TarArchive tarArchive = TarArchive.CreateInputTarArchive(gzipStream))
                        {
                            tarArchive.ExtractContents(destFolder);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Add("Can't extract: " + gzArchiveName, Logger.Level.error);
                        Logger.Add(e.Message, Logger.Level.error);
                        Logger.Add(e.StackTrace, Logger.Level.error);
                    }
                }
            }
        }

        /// <summary>
        /// Same as ExtractTarGZ without the gzip layer; the open also happens outside the try.
        /// </summary>
        private void ExtractTar(String tarFileName, String destFolder)
        {
            using (Stream inStream = File.OpenRead(tarFileName))
            {
                try
                {
                    using (TarArchive tarArchive = TarArchive.CreateInputTarArchive(inStream))
                    {
                        tarArchive.ExtractContents(destFolder);
                    }
                }
                catch (Exception e)
                {
                    Logger.Add("Can't extract: " + tarFileName, Logger.Level.error);
                    Logger.Add(e.Message, Logger.Level.error);
                    Logger.Add(e.StackTrace, Logger.Level.error);
                }
            }
        }
    }

}
