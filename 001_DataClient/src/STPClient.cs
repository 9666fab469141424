using System;
using System.Linq;
using DataClient.Struct;
using System.Buffers.Binary;

namespace DataClient
{
    public partial class STPClient
    {
        public TechCycle[] GetTechCyclesList(int vdp, DateTime tS, DateTime tE)
        {
            if (UseServer == -1) return Array.Empty<TechCycle>();
            return tS >= tE ? Array.Empty<TechCycle>() :
                NETClient.Full_By_Name($@"TECH_C4\VDP{vdp}\VDP{vdp}_P{tE.Year}{tE.Month:D2}.T_C")
                .Skip(32)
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
