/*
 * Decodes server download replies into technological-cycle records and per-cycle sample timelines.
 * A cycle record is five bytes: a time stamp decoded by DateTimeConverter, then a signed operation
 * byte. BytesToTimeLine reads a count header, then the cycle records, then one 40-byte sample
 * block per cycle.
 */
using System;
using System.Linq;
using DataClient.Struct;

namespace DataClient
{
    public static class ByteConverter
    {
        public static TechCycle[] BytesToTechcycles(byte[] arr)
        {
            // Trailing bytes short of a full record are ignored, so 12 bytes give two records.
            var length = arr.Length / 5;
            var tc = new TechCycle[length];
            for (int i = 0; i < length; i++)
            {
                var startByte = DateTimeConverter.GetDateTimeFromBytes(arr.GetSubArray(8, i * 5, 4));
                sbyte? op = (sbyte)arr[i * 5 + 4];
                tc[i] = new TechCycle { start = startByte, index = op };
            }
            return tc;
        }
        public static TechCycle BytesToTechcycle(byte[] arr)
        {
            var startByte = DateTimeConverter.GetDateTimeFromBytes(arr.GetSubArray(8, 0, 4));
            sbyte? op = (sbyte)arr[4];
            return new TechCycle { start = startByte, index = op };
        }

        public static (DateTime, byte?[])[] BytesToTimeLine(byte[] arr, DateTime date)
        {
            uint size = BitConverter.ToUInt32(arr, 0);
            // Cycle records start after a 12-byte header whose first four bytes hold the count.
            var cycles = arr.GetSubArray(4 + 8, (int)size * 5);
            var tc = new TechCycle[size];
            var question = 0;
            for (int i = 0; i < size; i++) 
            {
                tc[i] = BytesToTechcycle(cycles.GetSubArray(i*5, 5));
                if (tc[i].Operation == TechCycle.Oper.errno)
                    question++;
            }
            (DateTime, byte?[])[] result = new (DateTime, byte?[])[size - question];
            if (question == 0)
            {
                for (int i = 0; i < size; i++)
                {
                    // Sample block i sits at 12 + size*5 + i*40, so with size 3 the blocks start
                    // at 27, 67 and 107. Only the time of day of the cycle start is kept, and it
                    // is added to date.
                    result[i].Item1 = date.AddSeconds(tc[i].start.TimeOfDay.TotalSeconds);
                    result[i].Item2 = arr.GetSubArray(8 + 4 + (int)(size * 5) + i * 40, 40).Select((v) => (byte?)v).ToArray();
                }
            }
            else
            {
                int j = 0;
                for (int i = 0; i < size; i++)
                {
                    // Skipping an errno cycle also skips its sample block, so result holds only
                    // the kept cycles, in order.
                    if (tc[i].Operation == TechCycle.Oper.errno)
                        continue;

                    result[j].Item1 = date.AddSeconds(tc[i].start.TimeOfDay.TotalSeconds);
                    result[j].Item2 = arr.GetSubArray(8 + 4 + (int)(size * 5) + i * 40, 40).Select((v) => (byte?)v).ToArray();
                    j++;
                }
            }
            return result;
        }
    }
}
