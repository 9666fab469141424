/*
 * Holds one passport record with default field values, and fills the fields from a raw reply
 * through the PaspByte setter, which reads each at a fixed byte offset. Numbers are decoded with
 * BitConverter in the machine's byte order. Text fields are ASCII with trailing NULs trimmed,
 * except nplav. Reading PaspByte always returns an empty array, so a record can be decoded but not
 * encoded back.
 */
using System;

namespace DataClient.Struct
{
    public class Pasport
    {        
        public byte? numVDP = 0;
        /// <summary>
        /// The initializer applies only to dEnd; dStart stays null until PaspByte is set.
        /// </summary>
        public DateTime? dStart, dEnd = new DateTime();
        public bool HasData => hasPasport;
        public bool hasPasport = false;
        public int kod_npl = 0;
        public string nplav = "  ";
        public string rm = "";
        public string splav = "";        
        public string iS = "   ";        
        public ushort notd = 0;           
        public ushort vessl = 3;         
        public ushort diam = 120;          
        public ushort prpl = 50;           
        public string tin = "";        
        public string dzap = "";         
        public short dlog = 20;            
        public short last = 0;           
        public short dlper = 8; 
        public string nazn = "";         
        public ushort kompl = 2;           
        public ushort izl = 0;             
        public float robm = 1.2f;          
        public float rizol = 10.1f;        
        public ushort dkr = 100;          
        public string nkon = "";                         
        public string pos = "";           
        public string ukaz = "...";                        
        public string zakaz = "";            
        public string kat = "";          
        public string pril = "";          
        public string rezerved = ""; 
        /// <summary>
        /// The buffer must hold at least 918 bytes, since rm ends at 909 + 9. A shorter array makes
        /// the slices throw, while Full_Pasp_Download passes 2048.
        /// </summary>
        public byte[] PaspByte 
        { 
            get => new byte[] {};
            set 
            {
                numVDP = value[0];
                // Each date is six consecutive ints (year, month, day, hour, minute, second),
                // starting at 124 for dStart and at 148 for dEnd. An invalid combination, such as
                // month 0, makes the constructor throw.
                dStart = new DateTime(BitConverter.ToInt32(value.AsSpan().Slice(124, 4)), BitConverter.ToInt32(value.AsSpan().Slice(128, 4)), BitConverter.ToInt32(value.AsSpan().Slice(132, 4)),
                                      BitConverter.ToInt32(value.AsSpan().Slice(136, 4)), BitConverter.ToInt32(value.AsSpan().Slice(140, 4)), BitConverter.ToInt32(value.AsSpan().Slice(144, 4)));
                dEnd = new DateTime(BitConverter.ToInt32(value.AsSpan().Slice(148, 4)), BitConverter.ToInt32(value.AsSpan().Slice(152, 4)), BitConverter.ToInt32(value.AsSpan().Slice(156, 4)),
                                      BitConverter.ToInt32(value.AsSpan().Slice(160, 4)), BitConverter.ToInt32(value.AsSpan().Slice(164, 4)), BitConverter.ToInt32(value.AsSpan().Slice(168, 4)));
                // Only a byte value of exactly 1 counts as true.
                hasPasport = value[172] == 1 ? true : false;
                kod_npl = BitConverter.ToInt32(value, 180);
                // These two bytes are kept as read, without trimming NULs.
                nplav = System.Text.Encoding.ASCII.GetString(value.AsSpan().Slice(188, 2));
                iS = System.Text.Encoding.ASCII.GetString(value.AsSpan().Slice(192, 15).ToArray()).TrimEnd('\0');
                splav = System.Text.Encoding.ASCII.GetString(value.AsSpan().Slice(208, 92).ToArray()).TrimEnd('\0');
                notd = BitConverter.ToUInt16(value.AsSpan().Slice(300, 2));
                vessl = BitConverter.ToUInt16(value.AsSpan().Slice(302, 2));
                diam = BitConverter.ToUInt16(value.AsSpan().Slice(304, 2));
                prpl = BitConverter.ToUInt16(value.AsSpan().Slice(306, 2));
                dzap = System.Text.Encoding.ASCII.GetString(value.AsSpan().Slice(324, 20).ToArray()).TrimEnd('\0');
                dlog = BitConverter.ToInt16(value, 344);
                last = BitConverter.ToInt16(value, 346);
                nazn = System.Text.Encoding.ASCII.GetString(value.AsSpan().Slice(360, 94).ToArray()).TrimEnd('\0');
                kompl = BitConverter.ToUInt16(value.AsSpan().Slice(454, 2));
                izl = BitConverter.ToUInt16(value.AsSpan().Slice(456, 2));
                robm = BitConverter.ToSingle(value.AsSpan().Slice(464, 4));
                rizol = BitConverter.ToSingle(value.AsSpan().Slice(468, 4));
                dkr = BitConverter.ToUInt16(value.AsSpan().Slice(472, 2));
                nkon = System.Text.Encoding.ASCII.GetString(value.AsSpan().Slice(496, 4).ToArray()).TrimEnd('\0');
                pos = System.Text.Encoding.ASCII.GetString(value.AsSpan().Slice(500, 8).ToArray()).TrimEnd('\0');
                ukaz = System.Text.Encoding.ASCII.GetString(value.AsSpan().Slice(516, 100).ToArray()).TrimEnd('\0');
                zakaz = System.Text.Encoding.ASCII.GetString(value.AsSpan().Slice(616, 60).ToArray()).TrimEnd('\0');
                kat = System.Text.Encoding.ASCII.GetString(value.AsSpan().Slice(676, 100).ToArray()).TrimEnd('\0');
                pril = System.Text.Encoding.ASCII.GetString(value.AsSpan().Slice(776, 80).ToArray()).TrimEnd('\0');
                rezerved = System.Text.Encoding.ASCII.GetString(value.AsSpan().Slice(856, 20).ToArray()).TrimEnd('\0');
                // tin starts one byte past the end of rezerved (856 + 20 = 876), so byte 876 is
                // never read.
                tin = System.Text.Encoding.ASCII.GetString(value.AsSpan().Slice(877, 20).ToArray()).TrimEnd('\0');
                rm = System.Text.Encoding.ASCII.GetString(value.AsSpan().Slice(909, 9).ToArray()).TrimEnd('\0');
            }
        }
    }
}
