/*
 * Decodes raw server records into tech-cycle entries and analog time-line rows. BytesToTechcycles
 * cuts a buffer into 9-byte records and passes each to BytesToTechcycle, which unpacks date and
 * index bit fields. BytesToTimeLine walks records of variable length. Bad input gives null, or a
 * null entry, instead of an exception.
 */
using System;
using DataClient.Struct;
using System.Diagnostics;

namespace DataClient
{
    public static class ByteConverter
    {
        #region System_Methods

        public static TechCycle[] BytesToTechcycles(byte[] arr)
        {
            try
            {
                // Only whole records are accepted: 27 bytes give 3 entries, while 28 bytes give
                // null.
                if (arr == null || arr.Length % 9 != 0) return null;
                TechCycle[] tbs = new TechCycle[arr.Length / 9];
                // A record that fails to decode stays null in the array, so callers must filter
                // out nulls.
                for (int i = 0; i < tbs.Length; i++)
                    tbs[i] = BytesToTechcycle(arr.AsSpan(i * 9, 9).ToArray());
                return tbs;
            }
            catch(Exception e)
            {
                Debug.WriteLine(e.Message);
            }
            return null;
        }
        public static TechCycle BytesToTechcycle(byte[] arr)
        {
            TechCycle tb = null;
            if (arr.Length != 9) return null;
            try
            {
                var oper = arr[0];
                // The year is big-endian in bytes 1 and 2: 0x07,0xE8 gives 2024.
                var year = (ushort)((arr[2] << 0) | (arr[1] << 8));
                // Byte 3 packs the month in its low nibble and the day in its high nibble: 0x5C
                // gives month 12, day 5.
                var month = (byte)(arr[3] & 0x0F);
                var day = (byte)((arr[3] >> 4) & 0x0F);
                var hour = (byte)((arr[4] << 0) & 0x3F);
                var minute = (byte)(arr[5] & 0x3F);
                // The top two bits of bytes 4 and 5 form an index from 0 to 15: 0xC0 and 0x40 give
                // 3 | 1<<2 = 7.
                var index = (arr[4] >> 6) | ((arr[5] >> 6) << 2);
                // An impossible date, such as month 0, makes DateTime throw, and the empty catch
                // then returns null.
                tb = new TechCycle() { Operation = (TechCycle.Oper)oper, start = new DateTime(year, month, day, hour, minute, 0), index = (sbyte)index };
            }
            catch { }
            return tb;
        }

        public static (DateTime, byte?[])[] BytesToTimeLine(byte[] arr, DateTime date)
        {
            var idx = 0;
            var lst = new System.Collections.Generic.List<(DateTime, byte?[])>();
            // Each record has a 15-byte head: month, day, hour, minute, an extra-byte count, and
            // ten values where 255 means none. The year comes from date. With a count of 3, the
            // next record starts 18 bytes later.
            while (idx + 15 <= arr.Length)
            {
                var month = arr[idx + 0];
                var day = arr[idx + 1];
                var hour = arr[idx + 2];
                var minute = arr[idx + 3];
                var IdxAnalog = arr[idx + 4];
                var arrVal = new byte?[10];
                for (int j = 0; j < 10; j++)
                    arrVal[j] = arr[idx + j + 5] == 255 ? null : (byte?)arr[idx + j + 5];
                idx += 15 + IdxAnalog;
                lst.Add((new DateTime(date.Year, month, day, hour, minute, 0), arrVal));
            }
            return lst.ToArray();
        }

        #endregion
    }
}
