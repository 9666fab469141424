using System;
using System.IO;
using System.Linq;
using DataClient.Struct;
using System.Buffers.Binary;

namespace DataClient
{
    public partial class STPClient
    {
        // The index of the day file (yyyyMMdd.vvI) that holds the analog time line.
        private const int idx = 2;
        // The folder of the analog configuration: the one that holds Config/config.json.
        private string ConfDir => Path.GetDirectoryName(confDir);
        // The furnaces whose configuration is loaded: those with a vdcN_sensors.conf in ConfDir.
        private int[] vdps => Directory.GetFiles(ConfDir, "vdc*_sensors.conf")
            .Select(f => Path.GetFileName(f)[3..^13]).Where(n => int.TryParse(n, out _)).Select(int.Parse).ToArray();

        /// <summary>
        /// Each configured analog (or those in idA) with its values from the time line up to tE:
        /// the byte at its byteId times mul plus zero, null where the byte is missing. An analog
        /// without a byte gets no values.
        /// </summary>
        private (ConfAnalog, Analog[])[] IniEnumerable(int vdp, (DateTime, byte?[])[] tLine, ConfAnalog[] confA, int[] idA, DateTime tE)
            => confA.Where(c => idA == null || idA.Contains(c.id))
                .Select(c => (c, c.byteId == null ? null : tLine.Where(t => t.Item1 <= tE)
                    .Select(t => new Analog() { date = t.Item1, value = c.byteId[0] < t.Item2.Length ? t.Item2[c.byteId[0]] * c.mul + c.zero : null })
                    .ToArray()))
                .ToArray();

        public TechCycle[] GetTechCyclesList(int vdp, DateTime tS, DateTime tE)
        {
            if (UseServer == -1) return Array.Empty<TechCycle>();
            // Each month of the range has its own file.
            return tS >= tE ? Array.Empty<TechCycle>() :
                Enumerable.Range(0, (tE.Year - tS.Year) * 12 + tE.Month - tS.Month + 1).Select(m => tS.AddMonths(m))
                .SelectMany(d => NETClient.Full_By_Name($@"TECH_C4\VDP{vdp}\VDP{vdp}_P{d.Year}{d.Month:D2}.T_C").Skip(32))
                .ToArray() is byte[] arr && arr.Length > 0 && arr.Length % 9 == 0
                ? ByteConverter.BytesToTechcycles(arr) is TechCycle[] techCycles
                ? Array.FindAll(techCycles, (x) => x != null && tS < x.start && x.start < tE)
                : Array.Empty<TechCycle>() : Array.Empty<TechCycle>();
        }

        public (ConfAnalog, Analog[])[] GetAnalogsList(int vdp, DateTime tS, DateTime tE, int[] idA = null)
        {
            if (UseServer == -1) return new (ConfAnalog, Analog[])[0];
            return tS >= tE ? new (ConfAnalog, Analog[])[0] : NETClient
                .Full_Download(tS, vdp, idx)
                .Skip(256)
                .ToArray() is byte[] arr && arr.Length > 0 && arr.Length % 9 == 0
                ? ByteConverter.BytesToTimeLine(arr, tS) is var tLine
                ? Configuration.InitAnalogList(ConfDir, vdps)[vdp] is ConfAnalog[] confA
                ? IniEnumerable(vdp, tLine, confA, idA, tE) is var lstA
                ? Array.FindAll(lstA, x => x != default && x.Item2 != null) : new (ConfAnalog, Analog[])[0] : new (ConfAnalog, Analog[])[0] : new (ConfAnalog, Analog[])[0] : new (ConfAnalog, Analog[])[0];
        }
    }
}
