/*
 * Turns one furnace's cycles and signal history over a time window into SZOWork intervals.
 * GetSZOWorks keeps cycles whose index is in either of two sets and clips them to the window. For
 * each true span of discrete channel 22 that overlaps a kept cycle, it records the overlap if it
 * lasts at least 15 minutes. Works come out grouped by cycle, in the order GetTechCycle returns
 * the cycles, which PDFSZO relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataClients;

namespace Mailing
{
    /// <summary>
    /// workTime is computed from the two ends each time it is read.
    /// </summary>
    public class SZOWork
    {
        public TechCycle tc = new TechCycle();
        public DateTime tStart = DateTime.Now;
        public DateTime tEnd = DateTime.Now;
        public TimeSpan workTime => tEnd - tStart;
    }

    public static class CollectData
    {
        public static List<SZOWork> GetSZOWorks(DateTime timeStart, DateTime timeEnd, ushort vdp)
        {
            List<SZOWork> works = new List<SZOWork>();
            STPClient stp = new STPClient();

            int[] SZO = { 12, 16, 6 };
            int[] FanZero = { 0, 1, 7, 13 };

            List<TechCycle> cycles = stp.GetTechCycle(timeStart, timeEnd, vdp);
            ADresult data = stp.GetAnalogDiscret(timeStart, timeEnd, vdp);

            foreach (var cycle in cycles)
            {
                // Cycles whose index is in neither set are ignored.
                if (!SZO.Contains((int)cycle.index) && !FanZero.Contains((int)cycle.index)) continue;

                if (cycle.end < timeStart || cycle.start > timeEnd) continue;
                // Clipping changes the cycle objects themselves, and those objects are stored in
                // each SZOWork, so the report shows the clipped start and end.
                if (cycle.start < timeStart) cycle.start = timeStart;
                if (cycle.end > timeEnd) cycle.end = timeEnd;

                // Cycles in the SZO set also need at least one sample on analog channel 13 within
                // the cycle with a value of at least 30. Cycles in the FanZero set skip this
                // check.
                if (SZO.Contains((int)cycle.index))
                {
                    var arr = data.an[13].Where(l => l.Item1 >= cycle.start && l.Item1 <= cycle.end && l.Item2 >= 30).ToArray();
                    if (arr.Length == 0) continue;
                }

                // Samples are treated as time-ordered, and each value holds from its time until
                // the next sample's time. The last sample holds until timeEnd, or has zero length
                // if it falls at or after timeEnd.
                for (int j = 0; j < data.di[22].Length; j++)
                {
                    DateTime datastart = data.di[22][j].Item1;
                    DateTime dataend = j == data.di[22].Length - 1? 
                        data.di[22][j].Item1 < timeEnd ? timeEnd : data.di[22][j].Item1 :
                        data.di[22][j + 1].Item1;

                    if (dataend >= timeStart && datastart <= timeStart) datastart = timeStart;
                    if (datastart <= timeEnd && dataend >= timeEnd) dataend = timeEnd;

                    // A null value counts as not true.
                    bool? val = data.di[22][j].Item2;

                    if (datastart <= cycle.end && dataend >= cycle.start && val == true)
                    {
                        DateTime starttime = datastart > cycle.start ? datastart : cycle.start;
                        DateTime endtime = dataend > cycle.end ? cycle.end : dataend;

                        // Overlaps shorter than 15 minutes are dropped. Example: a true value from
                        // 08:00 to 09:00 with a cycle of 08:10–08:50 gives a 40-minute work.
                        // Consecutive true samples form separate pieces, and each piece is checked
                        // on its own.
                        if ((endtime - starttime).TotalMinutes < 15) continue;

                        works.Add(new SZOWork
                        {
                            tc = cycle,
                            tStart = starttime,
                            tEnd = endtime
                        });
                    }
                }
            }

            return works;
        }
    }
}
