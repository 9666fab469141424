/*
 * Parses the raw daily files into records. IshData and TechCycle read tab-separated text lines in
 * code page 866. ProtectData and GetADByteMatrix walk binary streams of marker bytes.
 * AnalogDiscret turns the byte snapshots from GetADByteMatrix into time series for each signal,
 * using the AnalogsMatrix and DiscretsMatrix tables for a vdp. Each method catches exceptions,
 * prints them and returns what it had built before the failure, so malformed input gives partial
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace DataClients
{
    public static class STPConverter
    {
        #region ===== Methods for other data STP =====
        public static IshData[] IshData(Byte[] arr)
        {
            List<IshData> result = new List<IshData>();
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                Encoding enc = Encoding.GetEncoding(866);
                var rows = enc.GetString(arr).Split('\n');
                foreach (string row in rows)
                {
                    var cells = row.Split('\t');
                    // A row needs a Unix time in cells[1] and at least one event cell; cells[0] is
                    // not used. A non-numeric time or id throws and ends parsing with the events
                    // read so far.
                    if (cells.Length < 3) continue;
                    var d = Converter.ConvertUnixTimeToDateTime(Int32.Parse(cells[1]));
                    for (int i = 2; i < cells.Length; i++)
                    {
                        if (String.IsNullOrEmpty(cells[i])) continue;
                        // An event cell "12 on line" gives id 12 and value "on line"; the
                        // remaining words are rejoined with single spaces.
                        var tmp = cells[i].Split(' ');
                        var n = new IshData() { time = d, id = Convert.ToUInt16(tmp[0]) };
                        var value = "";
                        for (int j = 1; j < tmp.Length; j++)
                        {
                            value = (j < tmp.Length - 1) ? value + tmp[j] + " " : value + tmp[j];
                        }
                        n.value = value;
                        result.Add(n);
                    }
                }
                return result.ToArray();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return result.ToArray();
            }
        }

        public static TechCycle[] TechCycle(Byte[] arr)
        {
            List<TechCycle> result = new List<TechCycle>();
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                Encoding enc = Encoding.GetEncoding(866);
                var rows = enc.GetString(arr).Split('\n');
                foreach (string row in rows)
                {
                    var cells = row.Split('\t');
                    // Only rows of exactly three cells count: cells[0] is the operation code and
                    // cells[2] the Unix start time. Each new cycle closes the previous one, so
                    // rows at 08:00, 10:00 and 12:00 give 08–10, 10–12 and a last period with no
                    // end set.
                    if (cells.Length != 3) continue;
                    var item = new TechCycle();
                    item.index = (TechCycle.Operation)UInt32.Parse(cells[0]);
                    item.start = Converter.ConvertUnixTimeToDateTime(Int32.Parse(cells[2]));
                    if (result.Count > 0) result[result.Count - 1].end = item.start;
                    result.Add(item);
                }
                return result.ToArray();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return result.ToArray();
            }
        }

        public static Protect[] ProtectData(Byte[] arr)
        {
            List<Protect> result = new List<Protect>();
            try
            {
                int i = 0;
                DateTime current = new DateTime();
                while (i < arr.Length)
                {
                    // Record layout: Int32 Unix seconds, Int32 nanoseconds, then (id, value) byte
                    // pairs until a 0xFF byte. Each header field is read only when more than four
                    // bytes remain.
                    if (i + 4 >= arr.Length) break;
                    current = Converter.ConvertUnixTimeToDateTime(BitConverter.ToInt32(arr, i));
                    i += 4;
                    if (i + 4 >= arr.Length) break;
                    // Converts nanoseconds to milliseconds: 500000000 / 1000000.0 = 500 ms.
                    current = current.AddMilliseconds(BitConverter.ToInt32(arr, i) / 1000000.0);
                    i += 4;
                    while (true)
                    {
                        if (i >= arr.Length) break;
                        // Example body 03 01 07 00 FF gives two events at the same time, id 3 with
                        // value 1 and id 7 with value 0. An id byte at the very end without its
                        // value is dropped.
                        if (arr[i] == 0xff)
                        {
                            i++;
                            break;
                        }
                        var key = Convert.ToInt32(arr[i]);
                        i++;
                        if (i >= arr.Length) break;
                        var value = Convert.ToInt32(arr[i]);
                        i++;
                        result.Add(new Protect() { time = current, id = key, value = value });

                    }
                }
                return result.ToArray();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return result.ToArray();
            }
        }

        public static ADresult AnalogDiscret(List<ByteMatrix> adBytes, int vdp)
        {
            ADresult an = new ADresult();
            try
            {
                // For each analog, the snapshot bytes at byteId[0] and byteId[1] form an Int16 in
                // machine byte order, which is multiplied by mul and clamped to [min, max]. Bytes
                // 0x10, 0x00 with mul 0.1 give 1.6.
                AnalogsMatrix ans = new AnalogsMatrix(vdp);
                foreach (KeyValuePair<Int32, Analog> val in ans.matrix)
                {
                    List<Tuple<DateTime, Double?>> temp = new List<Tuple<DateTime, double?>>();
                    foreach (ByteMatrix item in adBytes)
                    {
                        Byte?[] tempBytes = new Byte?[2];
                        for (int i = 0; i < tempBytes.Length; i++)
                        {
                            tempBytes[i] =
                            (item.matrix.Length <= val.Value.byteId[i])
                            ? null
                            : item.matrix[val.Value.byteId[i]];
                        }
                        // A byte past the end of the snapshot, or stored as null, makes the sample
                        // null.
                        Double? value = (tempBytes[0] == null || tempBytes[1] == null)
                            ? (Double?)null
                            : BitConverter.ToInt16(new Byte[] { tempBytes[0].Value, tempBytes[1].Value }, 0) * val.Value.mul;
                        value = (value != null) ? (value < val.Value.min) ? val.Value.min : (value > val.Value.max) ? val.Value.max : value : null;

                        Tuple<DateTime, Double?> temp1 = new Tuple<DateTime, Double?>(item.time, value);
                        // A run of equal values keeps only its first and latest point: 5, 5, 5, 5
                        // at t1..t4 leave t1 and t4. Nulls compare equal to each other, so gaps
                        // shrink the same way.
                        if (temp.Count > 1 && temp[temp.Count - 1].Item2 == temp1.Item2 && temp[temp.Count - 2].Item2 == temp1.Item2) temp.RemoveAt(temp.Count - 1);
                        temp.Add(temp1);

                    }
                    an.an.Add(val.Key, temp.ToArray());
                }
                DiscretsMatrix dis = new DiscretsMatrix(vdp);
                foreach (KeyValuePair<Int32, Discret> cval in dis.matrix)
                {
                    List<Tuple<DateTime, Boolean?>> temp = new List<Tuple<DateTime, Boolean?>>();
                    foreach (ByteMatrix item in adBytes)
                    {
                        // The value is bit bitId of byte byteId: byte 0x05 with bitId 2 gives
                        // true. It is flipped when invert is set and null when the byte is
                        // missing.
                        Boolean? value = (item.matrix.Length > cval.Value.byteId
                            && item.matrix[cval.Value.byteId] != null)
                            ? ((Int32)item.matrix[cval.Value.byteId] & (1 << cval.Value.bitId)) != 0
                            : (Boolean?)null;
                        value = (value != null) ? cval.Value.invert ? !value : value : null;

                        Tuple<DateTime, Boolean?> temp1 = new Tuple<DateTime, Boolean?>(item.time, value);
                        // Only changes are kept, plus the first sample.
                        if (temp.Count == 0 || (temp.Count > 0 && temp[temp.Count - 1].Item2 != temp1.Item2)) temp.Add(temp1);
                    }
                    an.di.Add(cval.Key, temp.ToArray());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return an;
            }
            return an;
        }

        public static List<ByteMatrix> GetADByteMatrix(DateTime time, Byte[] arr)
        {
            List<ByteMatrix> result = new List<ByteMatrix>();
            List<Byte?> bytArr = new List<Byte?>();
            // Times count half-seconds from midnight of the given day: offsetCount 7200 gives
            // 01:00:00.
            DateTime current = new DateTime(time.Year, time.Month, time.Day, 0, 0, 0);
            Int32 offsetCount = 0;
            try
            {
                int i = 0;
                while (i < arr.Length)
                {
                    // 0xFB sets the counter from the next Int32. 0xFC clears the values, emits an
                    // empty snapshot at (counter+1)/2 seconds, then reads a new counter. 0xFE adds
                    // the next Int16, and 0xFF emits the current snapshot and advances the counter
                    // by half a second. Any other byte is an index whose value is the next byte.
                    Byte key = arr[i];
                    i++;
                    switch (key)
                    {
                        case 0xfb:
                            offsetCount = BitConverter.ToInt32(arr, i);
                            i += 4;
                            break;
                        case 0xfc:
                            bytArr = new List<byte?>();
                            result.Add(new ByteMatrix()
                            {
                                time = current.AddSeconds((offsetCount + 1) / 2.0),
                                matrix = bytArr.ToArray()
                            });
                            offsetCount = BitConverter.ToInt32(arr, i);
                            i += 4;
                            break;
                        case 0xfe:
                            offsetCount += BitConverter.ToInt16(arr, i);
                            i += 2;
                            break;
                        case 0xff:
                            // ToArray copies, so later value bytes leave emitted snapshots
                            // unchanged, while values that are not rewritten carry into the next
                            // snapshot.
                            result.Add(new ByteMatrix()
                            {
                                time = current.AddSeconds(offsetCount / 2.0),
                                matrix = bytArr.ToArray()
                            });
                            offsetCount++;
                            break;
                        default:
                            // Pads with nulls, so index 10 in an empty snapshot gives 11 entries
                            // with only the last set. An empty snapshot yields null for every
                            // signal in AnalogDiscret.
                            Int32 Key = Convert.ToInt32(key);
                            while (bytArr.Count <= Key) bytArr.Add(null);
                            bytArr[Key] = arr[i];
                            i++;
                            break;
                    }
                }
                // A counter cut off at the end of the array throws, and the catch returns the
                // snapshots emitted so far.
                return result;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return result;
            }
        }

        #endregion
    }
}
