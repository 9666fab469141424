/*
 * Holds a passport record decoded from a fixed-layout byte block. Assigning PaspByte stores the
 * bytes and at once fills every field from fixed offsets; HasData only reports whether bytes were
 * assigned. Text fields are fixed-width ASCII and keep any padding, and numbers are read with
 * BitConverter in machine byte order.
 */
using System;
using System.Text;
using DataClient;

namespace DataClient.Struct
{
    public class Pasport
    {
        public byte? numVDP;
        public DateTime? dStart;
        public DateTime? dEnd;
        public bool hasPasport; // true if data exist
        public int kod_npl;
        public string nplav;
        public string rm;
        public string splav;
        public string iS;
        public ushort notd; // temperature pour
        public ushort vessl; // mass of batch
        public ushort diam; // diameter
        public ushort prpl; // mass of leftovers
        public string tin; // tin proc
        public string dzap; // reload a gear date
        public short dlog; // number of weight log
        public short last; // number of processording
        public short dlper; // elemination date
        public string nazn; // assignment
        public ushort kompl; // number of komplekt
        public ushort izl; // number of castiron
        public float robm; // specific resitance the casting
        public float rizol; // isolation resitance before casting
        public ushort dkr; // crystallization temperature
        public string nkon; // certificate number
        public string pos; // position number
        public string ukaz; // certificate appointing
        public string zakaz; // client 
        public string kat; // category
        public string pril; // additional
        public string rezerved;

        /// <summary>
        /// The block must hold at least 266 bytes, since pril ends there; a shorter block makes the
        /// assignment throw from Encoding or BitConverter.
        /// </summary>
        public byte[] PaspByte { get { return paspByte; } set { paspByte = value; ParsePasport(value); } }
        public bool HasData { get { return paspByte != null; } }
        private byte[] paspByte = null;

        private void ParsePasport(byte[] BytePasport)
        {
            paspByte = BytePasport;
            // rezerved is the 10 bytes starting at offset 248.
            rezerved = Encoding.ASCII.GetString(BytePasport, 216 + 3 * 6 + 14, 10);

            kod_npl = (int)BitConverter.ToUInt32(BytePasport, 0);
            nplav = Encoding.ASCII.GetString(BytePasport, 4, 2);
            rm = Encoding.ASCII.GetString(BytePasport, 4 + 2, 4);
            splav = Encoding.ASCII.GetString(BytePasport, 4 + 2 + 4, 8);
            iS = Encoding.ASCII.GetString(BytePasport, 4 + 2 + 4 + 8, 3);

            // Bytes 21 to 23 are skipped; four 16-bit values then run from offset 24 through 31.
            notd = BitConverter.ToUInt16(BytePasport, 4 + 2 + 4 + 8 + 3 + 3);
            vessl = BitConverter.ToUInt16(BytePasport, 4 + 2 + 4 + 8 + 3 + 3 + 1 * 2);
            diam = BitConverter.ToUInt16(BytePasport, 4 + 2 + 4 + 8 + 3 + 3 + 2 * 2);
            prpl = BitConverter.ToUInt16(BytePasport, 4 + 2 + 4 + 8 + 3 + 3 + 3 * 2);

            // Bytes 32 to 39 are not decoded. tin and dzap are 10 bytes each at 40 and 50,
            // followed by three 16-bit values at 60, 62 and 64.
            tin = Encoding.ASCII.GetString(BytePasport, 30 + 10, 10);
            dzap = Encoding.ASCII.GetString(BytePasport, 40 + 10, 10);
            dlog = BitConverter.ToInt16(BytePasport, 50 + 10);
            last = BitConverter.ToInt16(BytePasport, 52 + 10);
            dlper = BitConverter.ToInt16(BytePasport, 54 + 10);


            // The second block starts at 216 in 6-byte steps: nazn 216, kompl 222, izl 228, robm
            // 234, rizol 240, dkr 246.
            nazn = Encoding.ASCII.GetString(BytePasport, 216 + 0 * 6, 6);
            kompl = BitConverter.ToUInt16(BytePasport, 216 + 1 * 6);
            izl = BitConverter.ToUInt16(BytePasport, 216 + 2 * 6);
            robm = BitConverter.ToSingle(BytePasport, 216 + 3 * 6);
            rizol = BitConverter.ToSingle(BytePasport, 216 + 4 * 6);
            dkr = BitConverter.ToUInt16(BytePasport, 216 + 5 * 6);

            // The remaining text fields sit at nkon 238, pos 242, ukaz 250, zakaz 254, kat 258 and
            // pril 262.
            nkon = Encoding.ASCII.GetString(BytePasport, 216 + 3 * 6 + 4, 4);
            pos = Encoding.ASCII.GetString(BytePasport, 216 + 3 * 6 + 4 + 4, 8);

            ukaz = Encoding.ASCII.GetString(BytePasport, 216 + 3 * 6 + 4 + 4 + 8, 4);
            zakaz = Encoding.ASCII.GetString(BytePasport, 216 + 3 * 6 + 4 + 4 + 8 + 4, 4);
            kat = Encoding.ASCII.GetString(BytePasport, 216 + 3 * 6 + 4 + 4 + 8 + 4 + 4, 4);
            pril = Encoding.ASCII.GetString(BytePasport, 216 + 3 * 6 + 4 + 4 + 8 + 4 + 4 + 4, 4);

        }
    }
}
