/*
 * Loads per-channel analog settings from the JSON in analog.conf, under a configuration directory,
 * into a 256-slot array indexed by byte id. InitAnalogVdp splits the file into sections whose
 * bracketed header picks how the text is re-encoded before GetAnalogFile parses it, and it merges
 * every section into the same array. Leading empty slots get placeholder entries. If any slot is
 * still empty, the UTF-8 file analog-nd.conf is merged over the result. InitAnalogList builds one
 * such array per distinct vdp.
 */
using System;
using System.Collections.Generic;
using DataClient.Struct;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace DataClient
{
    public static class Configuration
    {
        public static Dictionary<int, ConfAnalog[]> InitAnalogList(string confDir, int[] listVdp)
        {
            var list = new Dictionary<int, ConfAnalog[]>();
            foreach (var vdp in listVdp)
            {
                // A duplicate vdp is loaded only once; the null slot added next is the starting
                // array that InitAnalogVdp receives.
                if (list.ContainsKey(vdp))
                    continue;
                list.Add(vdp, null);
                list[vdp] = InitAnalogVdp(confDir, vdp, list[vdp]);
            }
            return list;
        }

        public static ConfAnalog[] InitAnalogVdp(string confDir, int vdp = -1, ConfAnalog[] analogs = null)
        {
            var file = confDir + Path.DirectorySeparatorChar + "analog.conf";
            var lines = File.ReadAllLines(file);
            var content = "";
            // Text before the first section header is treated as ASCII.
            var number = TextNumber.ASCII;
            foreach (var l in lines)
            {
                var line = l.Trim();
                if (line.Length == 0 || line[0] == ';')
                    continue;
                if (line[0] == '[')
                {
                    if (content.Length > 0)
                    {
                        GetAnalogFile(content, vdp, ref analogs, number);
                        content = "";
                    }
                    // A header matching none of the four names still flushes the collected text
                    // but keeps the previous mode.
                    if (line == $"[{TextNumber.normal}]")
                        number = TextNumber.normal;
                    else if (line == $"[{TextNumber.ISO}]")
                        number = TextNumber.ISO;
                    else if (line == $"[{TextNumber.win}]")
                        number = TextNumber.win;
                    else if (line == $"[{TextNumber.ASCII}]")
                        number = TextNumber.ASCII;

                    continue;
                }
                content += line;

            }
            if (content.Length > 0)
                GetAnalogFile(content, vdp, ref analogs, number);

            // The fallback file is read only when some section was parsed and at least one slot is
            // still empty; its entries overwrite slots with matching byte ids.
            if (analogs != null)
                foreach (var an in analogs)
                    if (an == null)
                    {
                        var file_nd = confDir + Path.DirectorySeparatorChar + "analog-nd.conf";
                        var content_nd = File.ReadAllText(file_nd, Encoding.UTF8);
                        GetAnalogFile(content_nd, vdp, ref analogs, TextNumber.normal);
                        break;
                    }
            return analogs;
        }

        private static void GetAnalogFile(string content, int vdp, ref ConfAnalog[] analogs, TextNumber number = TextNumber.normal)
        {
            ConfAnalog[] analogTmp = null;
            if (number == TextNumber.normal)
                analogTmp = JsonConvert.DeserializeObject<ConfAnalog[]>(content);

            // ISO and win modes round-trip the text through the target code page, so characters
            // that page cannot hold come back as '?' before parsing.
            if (number == TextNumber.ISO)
            {
                Encoding iso = Encoding.GetEncoding("ISO-8859-1");
                Encoding utf8 = Encoding.UTF8;
                byte[] utfBytes = utf8.GetBytes(content);
                byte[] isoBytes = Encoding.Convert(utf8, iso, utfBytes);
                content = iso.GetString(isoBytes);
                analogTmp = JsonConvert.DeserializeObject<ConfAnalog[]>(content);
            }

            if (number == TextNumber.win)
            {
                Encoding win1251 = Encoding.GetEncoding(1251);
                Encoding utf8 = Encoding.UTF8;
                byte[] utfBytes = utf8.GetBytes(content);
                byte[] ansiBytes = Encoding.Convert(utf8, win1251, utfBytes);
                content = win1251.GetString(ansiBytes);
                analogTmp = JsonConvert.DeserializeObject<ConfAnalog[]>(content);
            }

            // ASCII mode turns every character above 127 into '?' and keeps the length unchanged.
            if (number == TextNumber.ASCII)
            {
                char[] cont = new char[content.Length];
                int i = 0;
                foreach (char ch in content)
                {
                    if (ch <= 127)
                        cont[i] = ch;
                    else
                        cont[i] = '?';
                    i++;
                }
                string cont2 = new string(cont);
                analogTmp = JsonConvert.DeserializeObject<ConfAnalog[]>(cont2);
            }

            if (analogs == null)
                analogs = new ConfAnalog[byte.MaxValue + 1];
            foreach (var an in analogTmp)
            {
                foreach (var id in an.byteId)
                {
                    // With a vdp given, an entry is stored only under a byteId equal to vdp, so
                    // this section can fill at most slot vdp; with -1, the entry is stored under
                    // every one of its byteId values.
                    if (vdp != -1 && id != vdp)
                        continue;
                    analogs[id] = an;
                }
            }
            if (number == TextNumber.normal)
                for (int i = 0; i < 256; i++)
                {
                    if (analogs[i] != null)
                        break;
                    analogs[i] = new ConfAnalog()
                    {
                        byteId = new int[] { 0 },
                        id = i,
                        max = 127,
                        min = -128,
                        mul = 1,
                        zero = 0,
                        logarithm = false,
                        measure = "",
                        sname = "",
                        name = "Не определено"
                    };
                }
            // Fills the run of empty slots from index 0 up to the first filled one with
            // placeholders named "Не определено", which STPClient skips; empty slots after that
            // stay null. If only slot 3 is set, slots 0 to 2 get placeholders with id 0, 1 and 2.
            for (int i = 0; i < 256; i++)
            {
                if (analogs[i] != null)
                    break;
                analogs[i] = new ConfAnalog()
                {
                    byteId = new int[] { 0 },
                    id = i,
                    max = 127,
                    min = -128,
                    mul = 1,
                    zero = 0,
                    logarithm = false,
                    measure = "",
                    sname = "",
                    name = "Не определено"
                };
            }
        }
    }
}
