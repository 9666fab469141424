/*
 * Gives the path separator chosen from the OS platform, and a temp folder under the current
 * directory that is created on first read.
 */
using System;
using System.IO;

namespace SupportClasses
{
    public static class _Directory
    {

        public static char Slash
        {
            get
            {
                // MacOSX, Unix and Other get '/'; every other platform gets a backslash.
                if (System.Environment.OSVersion.Platform == PlatformID.MacOSX || System.Environment.OSVersion.Platform == PlatformID.Unix || System.Environment.OSVersion.Platform == PlatformID.Other)
                    return '/';
                else
                    return '\\';
            }
        }


        /// <summary>
        /// Null until TempDir is first read.
        /// </summary>
        static string tempDir;

        public static string TempDir
        {
            get
            {
                // The path is fixed at first access, so later changes to the current directory do
                // not move it.
                if (string.IsNullOrEmpty(tempDir))
                {
                    tempDir = Environment.CurrentDirectory + Slash + "temp";
                    System.IO.Directory.CreateDirectory(tempDir);
                }

                return tempDir;
            }
            set
            {
            }
        }


        public static bool ClearTempDir(DateTime dtCreation)
        {
            return true;
        }

    }




}
