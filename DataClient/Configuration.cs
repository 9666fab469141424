/*
 * Builds analog sensor lists for furnaces. InitAnalogList calls InitAnalogVdp once per furnace
 * number and keys each result by that number. With vdp -1, InitAnalogVdp returns the JSON list
 * after remapping its byte ids. For any other vdp, it parses the furnace's sensors .conf text into
 * ConfAnalog entries sorted by id. Missing files and bad numbers surface as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using DataClient.Struct;
using Newtonsoft.Json;

namespace DataClient
{
    public static class Configuration
    {
       /// <summary>
       /// A repeated furnace number makes Dictionary.Add throw.
       /// </summary>
       public static Dictionary<int, ConfAnalog[]> InitAnalogList(string confDir, int[] listVdp)
        {
            var dict = new Dictionary<int, ConfAnalog[]>();
            foreach (var vdp in listVdp)
                dict.Add(vdp, InitAnalogVdp(confDir, vdp));
            return dict;
        }

        public static ConfAnalog[] InitAnalogVdp(string confDir, int vdp = -1, ConfAnalog[] analogs = null)
        {
            var list_robots = new Dictionary<int, string>
            {
                { 1, "RU6"}, { 2, "RU7"},
            };
            // TryAdd puts any other vdp, -1 included, in as "RUK", so the key check below passes
            // whenever analogs is not null.
            list_robots.TryAdd(vdp, "RUK");
            if (analogs == null) 
                analogs = JsonConvert.DeserializeObject<ConfAnalog[]>(File.ReadAllText($"{confDir}/analog_list_vdp1.json"));
            // Byte ids from 10 to 19 move up by 0xC, so 12 becomes 24; the array is changed in
            // place.
            if (list_robots.ContainsKey(vdp) && analogs != null)
                foreach (var an in analogs)
                    for (int i = 0; i < an.byteId.Length; i++)
                        an.byteId[i] = an.byteId[i] >= 10 && an.byteId[i] < 20 ? an.byteId[i] + 0xC : an.byteId[i];
            if (vdp == -1) return analogs;
            var arr = File.ReadAllText(confDir + $"/vdc{vdp}_sensors.conf");
            var spl = arr.Split($"[END_VDC_COLLECTION]");
            if (spl.Length == 0) return null;
            // Only the text after the last end marker is scanned, or the whole text if there is no
            // marker.
            var vdc_info = spl[^1].Split('\n');

            var list = new List<ConfAnalog>();
            for (int i = 0; i < vdc_info.Length; i++)
            {
                var nameRobot = vdc_info[i].Split('=')[0];
                // A line whose part before '=' is a robot name announces that the next line holds
                // that robot's sensors. The ++i below consumes that next line so it is not scanned
                // again.
                if (!list_robots.ContainsValue(nameRobot)) continue;
                foreach (var la in vdc_info[++i].Replace("\t", " ").Split('@')[1..])
                {
                    var spla = la.Split(' ');
                    // A sensor with fewer than 13 fields stops the rest of that line.
                    if (spla.Length < 13) break;
                    var val_num = uint.Parse(spla[1]);
                    // The id adds an offset for the type tag: "(СТ)" with number 3 gives 35.
                    // Fields 6, 8, 10 and 12 hold min, max, zero and mul. Logarithm is set only
                    // when a fourth-from-last... a 14th field equals "1". A byte field of
                    // uint.MaxValue leaves byteId null.
                    list.Add(new ConfAnalog()
                    {
                        id = spla[0] switch { "(ДАТ)" => (int)(val_num + 0x00), "(СТ)" => (int)(val_num + 0x20), "(ТЭП)" => (int)(val_num + 0x40), _ => (int)(val_num + 0x80) },
                        name = spla[3],
                        sname = spla[4],
                        measure = spla[5],
                        min = double.Parse(spla[6], CultureInfo.InvariantCulture),
                        max = double.Parse(spla[8], CultureInfo.InvariantCulture),
                        zero = double.Parse(spla[10], CultureInfo.InvariantCulture),
                        mul = double.Parse(spla[12], CultureInfo.InvariantCulture),
                        logarithm = spla.Length > 13 && spla[13] == "1",
                        byteId = uint.Parse(spla[2]) == uint.MaxValue ? null : new[] { (int)uint.Parse(spla[2]) }
                    });
                }
            }
            return list.OrderBy(x => x.id).ToArray();
        }
    }
}
