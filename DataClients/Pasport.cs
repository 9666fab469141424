using System;

namespace DataClients
{
    /// <summary>
    /// A passport as pasp_download gives it: a 16-byte header (start and end as Unix times, the
    /// furnace number, and in its last byte 1 when the 1512 bytes of the passport itself follow).
    /// </summary>
    public class Pasport
    {
        public DateTime time_start;
        public DateTime time_end;
        public int numVDP;
        public bool hasPasport;

        private Byte[] bytes = new Byte[] { };
        public Byte[] byteArr
        {
            get { return bytes; }
            set
            {
                bytes = value ?? new Byte[] { };
                if (bytes.Length < 16) return;
                time_start = Converter.ConvertUnixTimeToDateTime(BitConverter.ToInt32(bytes, 0));
                time_end = Converter.ConvertUnixTimeToDateTime(BitConverter.ToInt32(bytes, 4));
                numVDP = bytes[8];
                hasPasport = bytes[15] == 1 && bytes.Length >= 1528;
            }
        }
    }
}
