/*
 * Selects Pasport records through STPClient and writes their id-72 protect records to a text file
 * under NTC1 in the current directory. For each day in [datestart, dateend) it keeps the Pasport
 * records that have an id-0 comment matching a pattern. The two passes share the parallel lists
 * keys and pasports, which are indexed together. Program rebuilds the file name from the same two
 * dates in order to mail it. No file is written when no selected Pasport has matching records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using DataClients;

namespace Mailing
{
    public static class GenNTC1
    {
        public static void GetNTC1(DateTime datestart, DateTime dateend)
        {
            STPClient stp = new STPClient();
            DateTime start = datestart;
            DateTime end = dateend;
            List<(string, string)> keys = new List<(string, string)>();
            List<Pasport> pasports = new List<Pasport>();
            // end is exclusive, so two dates seven days apart cover seven days; equal dates cover
            // none.
            for (DateTime i = start; i < end; i = i.AddDays(1))
            {
                Console.WriteLine(i.ToString("yyyy.MM.dd"));
                var list = stp.GetListPasport(i);
                foreach (var ID in list)
                {
                    Console.WriteLine($"{ID.Item1} | {ID.Item2}");
                    var pasport = stp.GetPasport(ID.Item2);
                    var comments = stp.GetIshData(pasport.time_start, pasport.time_end, (ushort)pasport.numVDP);

                    bool flag = false;
                    foreach (var comment in comments)
                    {
                        if (comment.id == 0)
                        {
                            // The pattern is unanchored, so a match anywhere in the value counts:
                            // word characters, a hyphen, exactly three word characters, then
                            // -32-031. The outer groups may be empty.
                            var regex = new Regex(@"(\w*)-(\w{3})-32-031(\w*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                            // Any single matching id-0 comment is enough to select the Pasport.
                            flag = flag || regex.IsMatch(comment.value);
                        }
                    }

                    if (flag)
                    {
                        keys.Add(ID);
                        pasports.Add(pasport);
                    }
                }
            }
            Console.WriteLine("Write To File.");
            Directory.CreateDirectory(Directory.GetCurrentDirectory() + "/NTC1");
            for (int i = 0; i < keys.Count; i++)
            {
                var protects = stp.GetProtectData(pasports[i].time_start, pasports[i].time_end, (ushort)pasports[i].numVDP);
                var data = new List<Protect>();
                foreach (var protect in protects)
                    if (protect.id == 72)
                        data.Add(protect);
                if (data.Count > 0)
                {
                    // The file opens in append mode for each Pasport, so all blocks collect in one
                    // file, and a rerun over the same range appends to the existing file.
                    StreamWriter writer = new StreamWriter(Directory.GetCurrentDirectory() + $"/NTC1/" + start.ToString("yyyyMMdd") + "-" + end.ToString("yyyyMMdd") + ".txt", true);
                    // Each block starts with the key and the Pasport's start and end times,
                    // followed by one tab-separated time/value line per record.
                    writer.WriteLine(keys[i].Item1 + "\t" + pasports[i].time_start.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t" + pasports[i].time_end.ToString("yyyy.MM.dd HH:mm:ss.ff"));
                    foreach (Protect protect in data)
                    {
                        writer.WriteLine(protect.time.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t" + protect.value.ToString());
                    }
                    writer.Close();
                }
            }
        }
    }
}
