/*
 * Fetches a vdp's daily records for a time range and turns them into typed results. Each day's
 * file is read through FileClient from local archives. When that gives nothing, it is downloaded
 * with the download_nh command through NetClient, and STPConverter parses the bytes. The file
 * index selects the kind: 0 for Ish events, 1 for analog and discrete samples, 3 for tech cycles
 * and 4 for protect events. Passports and their daily listings come only from the server, and
 * CheckConnection asks the server for its version string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SupportClasses;
using System.Threading;


namespace DataClients
{
    public class STPClient
    {
        #region ===== Fields =====
        /// <summary>
        /// Both clients can be supplied through the second constructor, for example a NetClient for
        /// another server or a FileClient over another archive root.
        /// </summary>
        private NetClient netClient;
        private FileClient fileClient;
        #endregion

        #region ===== Constructors =====
        public STPClient()
        {
            netClient = new NetClient();
            fileClient = new FileClient();
        }
        public STPClient(NetClient nc, FileClient fc)
        {
            netClient = nc;
            fileClient = fc;
        }
        #endregion

        #region ===== Methods for check connection =====
        public Boolean CheckConnection()
        {
            Byte[][] result;
            // A failed exchange throws: the server is not reachable.
            try { result = netClient.SocketWork(NetClient.Cmd.version, ""); }
            catch { return false; }
            // An empty reply counts as no connection.
            if (result.Length < 1) return false;

            // Code page 866 is not built into .NET Core; the provider must be registered, or
            // GetEncoding(866) throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding enc = Encoding.GetEncoding(866);
            String ver = enc.GetString(result[0]);

            // Any reply without this text gives false.
            if (ver.Contains(@"STP TCP Server")) return true;
            return false;
        }
        #endregion

        #region ===== Methods for pasports =====
        /// <summary>
        /// Метод возвращает паспорт
        /// </summary>
        /// <param name="link">Ссылка обязательно с слешом /2018/01/10/06-05-23.917.pasp</param>
        /// <returns></returns>
        public Pasport GetPasport(String link)
        {
            Pasport pasp = new Pasport();
            List<Byte> barr = new List<byte>();
            int repeat = 0;
            Boolean repeat_flag;
            // Allows up to three attempts, with a 3-second pause after each failure. The packets
            // of a successful reply are joined into byteArr. After three failures the returned
            // Pasport is a new one whose byteArr was never assigned.
            do
            {
                repeat_flag = false;
                pasp = new Pasport();
                barr = new List<byte>();
                try
                {
                    Byte[][] resp = netClient.SocketWork(NetClient.Cmd.pasp_download, link);
                    foreach (Byte[] item in resp) barr.AddRange(item);
                    pasp.byteArr = barr.ToArray();
                }
                catch
                {
                    repeat_flag = true;
                    repeat++;
                    Thread.Sleep(3000);
                }
            } while (repeat_flag && repeat < 3);
            return pasp;
        }
        /// <summary>
        /// Returns list of pasports for date
        /// </summary>
        /// <param name="date">Date we dealwith</param>
        /// <returns></returns>
        public (String, String)[] GetListPasport(DateTime date)
        {
            List<(String name, String link)> resp = new List<(String, String)>();
            // The escaped slashes stay literal, so 10 Jan 2018 becomes "2018/01/10" whatever the
            // culture's date separator.
            String link = date.ToString(@"yyyy\/MM\/dd");
            Byte[][] resultList = netClient.SocketWork(NetClient.Cmd.dir_browse, link);

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding enc = Encoding.GetEncoding(866);

            foreach (Byte[] item in resultList)
            {
                var temp_str = "";
                String inString = enc.GetString(item);
                // The name drops the text before the first '-' and cuts each later part at its
                // first '.': "06-05-23.917.pasp" gives "05-23" with link
                // "2018/01/10/06-05-23.917.pasp". Entries without a '-' are skipped.
                String[] ssts = inString.Split('-');
                if (ssts.Length > 1)
                {
                    for (int i = 1; i < ssts.Length; i++)
                    {
                        if (temp_str.Length > 0) temp_str += '-';
                        temp_str += ssts[i].Split('.')[0];
                    }
                }
                if (!String.IsNullOrEmpty(temp_str)) resp.Add((name: temp_str, link: link + "/" + inString));
            }
            return resp.ToArray();
        }
        #endregion

        #region ===== Methods for other data STP =====
        public ADresult GetAnalogDiscret(DateTime start, DateTime end, ushort vdp)
        {
            DateTime current = start;
            var get_result = new Byte[] { };
            List<ByteMatrix> arrBytes = new List<ByteMatrix>();
            // The test "current minus one day ≤ end" also fetches the day after end's date: start
            // 10 Jan 08:00 and end 10 Jan 20:00 fetch 10 and 11 Jan. Samples are not filtered by
            // time, so AnalogDiscret gets every sample of those days.
            for (; current.AddDays(-1) <= end; current = current.AddDays(+1))
            {
                get_result = GetFile(current, vdp, 1);
                var temp_bytes = STPConverter.GetADByteMatrix(current, get_result);
                arrBytes.AddRange(temp_bytes);
            }
            return STPConverter.AnalogDiscret(arrBytes, vdp);
        }
        /// <summary>
        /// Get list of Ish events
        /// </summary>
        /// <param name="start">Start time</param>
        /// <param name="end">End time</param>
        /// <param name="vdp">vdp id</param>
        /// <returns></returns>
        public List<IshData> GetIshData(DateTime start, DateTime end, ushort vdp)
        {
            List<IshData> result = new List<IshData>();
            // Starts one day early because the loop adds a day before fetching. The condition is
            // checked after the fetch, so start 10 Jan 08:00 and end 10 Jan 20:00 fetch 10 and 11
            // Jan. The filter keeps only events inside [start, end].
            DateTime current = start.AddDays(-1);
            Byte[] bytQuery = new Byte[] { };
            do
            {
                current = current.AddDays(1);
                bytQuery = GetFile(current, vdp, 0);
                IshData[] temp = STPConverter.IshData(bytQuery);
                // Отбор по настоящим датам
                foreach (var evt in temp) if (start <= evt.time && evt.time <= end) result.Add(evt);
            } while (current <= end);
            return result;
        }
        /// <summary>
        /// Get list of Tech cycle events
        /// </summary>
        /// <param name="start">Start time</param>
        /// <param name="end">End time</param>
        /// <param name="vdp">VDP id</param>
        /// <returns></returns>
        public List<TechCycle> GetTechCycle(DateTime start, DateTime end, ushort vdp)
        {
            List<TechCycle> result = new List<TechCycle>();
            DateTime current = start;
            var temp_data = new Byte[] { };

            // Used when no earlier cycle is found: an unloading_loading period taken to begin at
            // start.
            TechCycle previousTechCycle = new TechCycle()
            {
                start = start,
                index = TechCycle.Operation.unloading_loading
            };
            // Look back up to 10 days for the last cycle before start
            do
            {
                // Tries days start−1 through start−10 in order. current stays on the first day
                // that has data, or on start−10.
                current = current.AddDays(-1);
                temp_data = GetFile(current, vdp, 3);
            } while (temp_data.Length == 0 && current > start.AddDays(-10));
            if (temp_data.Length != 0)
            {
                TechCycle[] tmCycle = STPConverter.TechCycle(temp_data);
                // The last cycle of that day is the one still running at its end.
                if (tmCycle.Length != 0) previousTechCycle = tmCycle.Last();
            }
            do
            {
                // The forward scan begins the day after the day found above, so it reads the days
                // up to start too. Their cycles replace previousTechCycle as long as they begin at
                // or before start, and such a period keeps its own earlier start when it is added.
                current = current.AddDays(1);
                temp_data = GetFile(current, vdp, 3);
                TechCycle[] temp = STPConverter.TechCycle(temp_data);
                foreach (TechCycle item in temp)
                {
                    if (item.start <= start)
                    {
                        previousTechCycle = item;
                        continue;
                    }
                    // The first cycle at or after end closes the current period, and the scan of
                    // that day stops. Later days are still fetched until current passes end, but
                    // once the period is closed their cycles add nothing.
                    if (item.start >= end && previousTechCycle.start < end)
                    {
                        previousTechCycle.end = item.start;
                        result.Add(previousTechCycle);
                        previousTechCycle = item;
                        break;
                    }
                    if (item.start > start && item.start < end)
                    {
                        previousTechCycle.end = item.start;
                        // Consecutive periods with the same operation are merged: A(1) at 08:00,
                        // B(1) at 10:00 and C(2) at 12:00 give A extended to 12:00, with C
                        // pending.
                        if (result.Count > 0 && result[result.Count - 1].index == previousTechCycle.index)
                        {
                            // Assigning through the list indexer compiles only because TechCycle
                            // is a reference type, so the stored period itself is extended.
                            result[result.Count - 1].end = previousTechCycle.end;
                        }
                        else result.Add(previousTechCycle);
                        previousTechCycle = item;
                    }
                }
            } while (current <= end);
            // With no boundary inside the range, the whole range becomes one period of the last
            // known operation, set to [start, end].
            if (result.Count == 0)
            {
                previousTechCycle.start = start;
                previousTechCycle.end = end;
                result.Add(previousTechCycle);
            }
            else if (result[result.Count - 1].end < end)
            {
                // Otherwise a last period that is still open is closed at end and appended. If a
                // cycle at or after end has already closed it, nothing is added.
                previousTechCycle.end = end;
                result.Add(previousTechCycle);
            }
            return result;
        }
        /// <summary>
        /// Get list of Protect events
        /// </summary>
        /// <param name="start">Start time</param>
        /// <param name="end">End time</param>
        /// <param name="vdp">VDP id</param>
        /// <returns></returns>
        public List<Protect> GetProtectData(DateTime start, DateTime end, ushort vdp)
        {
            List<Protect> result = new List<Protect>();
            // Uses the same day stepping and time filter as GetIshData, with file index 4.
            DateTime current = start.AddDays(-1);
            Byte[] bytQuery = new Byte[] { };
            do
            {
                current = current.AddDays(1);
                bytQuery = GetFile(current, vdp, 4);
                Protect[] temp = STPConverter.ProtectData(bytQuery);
                // Отбор по настоящим датам
                foreach (var evt in temp) if (start <= evt.time && evt.time <= end) result.Add(evt);
            } while (current <= end);
            return result;
        }

        private Byte[] GetFile(DateTime time, ushort vdp, ushort index)
        {
            // Matches the name FileClient builds, e.g. "20180110.064". The server is asked only
            // when the local read returns nothing.
            string file_name = time.ToString("yyyyMMdd") + "." + vdp.ToString("D2") + index.ToString("D1");
            // Get file locally, otherwise from server
            List<Byte> tmp = new List<byte>();
            tmp.AddRange(fileClient.GetFile(time, vdp, index));
            if (tmp.Count == 0)
            {
                Byte[][] tempBytes = netClient.SocketWork(NetClient.Cmd.download_nh, file_name);
                foreach (Byte[] item in tempBytes) tmp.AddRange(item);
            }
            return tmp.ToArray();
        }
        #endregion
    }
}
