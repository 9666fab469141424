using System;
using System.Collections.Generic;

namespace DataClients
{
    public class Protect
    {
        public DateTime time;
        public Int32 id;
        public Int32 value;
    }

    /// <summary>
    /// The state of the recorder's bytes at one moment; null where a byte was never written.
    /// </summary>
    public class ByteMatrix
    {
        public DateTime time;
        public Byte?[] matrix;
    }

    public class ADresult
    {
        public Dictionary<Int32, Tuple<DateTime, Double?>[]> an = new Dictionary<Int32, Tuple<DateTime, Double?>[]>();
        public Dictionary<Int32, Tuple<DateTime, Boolean?>[]> di = new Dictionary<Int32, Tuple<DateTime, Boolean?>[]>();
    }

    public class Analog
    {
        public Int32[] byteId;
        public Double mul;
        public Double min;
        public Double max;
    }

    public class Discret
    {
        public Int32 byteId;
        public Int32 bitId;
        public Boolean invert;
    }

    /// <summary>
    /// Analog channels 0..15: channel n is the Int16 in bytes 2n and 2n + 1, in tenths, from 0 to
    /// 1000.
    /// </summary>
    public class AnalogsMatrix
    {
        public Dictionary<Int32, Analog> matrix = new Dictionary<Int32, Analog>();

        public AnalogsMatrix(int vdp)
        {
            for (int n = 0; n < 16; n++)
                matrix.Add(n, new Analog() { byteId = new[] { 2 * n, 2 * n + 1 }, mul = 0.1, min = 0, max = 1000 });
        }
    }

    /// <summary>
    /// Discrete channels 0..31: channel n is bit n % 8 of byte 32 + n / 8.
    /// </summary>
    public class DiscretsMatrix
    {
        public Dictionary<Int32, Discret> matrix = new Dictionary<Int32, Discret>();

        public DiscretsMatrix(int vdp)
        {
            for (int n = 0; n < 32; n++)
                matrix.Add(n, new Discret() { byteId = 32 + n / 8, bitId = n % 8, invert = false });
        }
    }
}
