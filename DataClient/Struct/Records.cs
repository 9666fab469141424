/*
 * Holds the data types the client passes around: melt passports, server addresses, tech-cycle
 * entries, analog samples with their sensor configuration, and download progress. A Pasport is
 * filled either from words typed after a command or by CreatePasport, which reads a binary record
 * at fixed offsets. TechCycle and ConfAnalog are filled by ByteConverter and Configuration, and
 * NetStatus is filled by NETClient while a download runs.
 */
using System;
using DataClient.Struct;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Buffers.Binary;
using System.Text.Json.Serialization;

namespace DataClient.Struct
{
    /// <summary>
    /// System.Text.Json skips public fields by default, so among the fields only dStart and nplav
    /// are serialized, along with the properties HasData and PaspByte.
    /// </summary>
    public class Pasport
    {
        public Pasport() { }

        /// <summary>
        /// A passport from the words typed after a command: the melt number, then its start.
        /// </summary>
        public Pasport(string[] words)
        {
            // At least one word is required, since words[0] throws on an empty array. dStart stays
            // null when the second word is missing or does not parse in the current culture.
            nplav = words[0];
            if (words.Length > 1 && DateTime.TryParse(words[1], out var start)) dStart = start;
        }

        /// <summary>
        /// The record spans up to 2223 bytes (1704 + 519). A short record throws partway through,
        /// and the catch keeps the fields read so far. With 256 bytes, for example, everything up
        /// to pos is set, while ukaz, the later fields and PaspByte keep their defaults.
        /// </summary>
        internal static Pasport CreatePasport(byte[] raw)
        {
            var pasport = new Pasport();
            try
            {
                pasport.kod_npl = BitConverter.ToInt32(raw, 0);                       // код пла
                // Text fields keep their padding characters untrimmed, and splav and pril use code
                // page 1251 while the rest use 866.
                pasport.nplav = Encoding.GetEncoding(866).GetString(raw.AsSpan(4, 11).ToArray());   // номер плавки
                pasport.rm = Encoding.GetEncoding(866).GetString(raw.AsSpan(15, 5).ToArray());      // номер рабочей машины участка
                pasport.splav = Encoding.GetEncoding(1251).GetString(raw.AsSpan(20, 32).ToArray()); // наименование сплава
                pasport.iS = Encoding.GetEncoding(866).GetString(raw.AsSpan(52, 5).ToArray());      // код сплава
                // Byte 57 is not read, and neither are bytes 124 and 125 after dkr.
                pasport.notd = BitConverter.ToUInt16(raw, 58);                        // код ОТД-ла
                pasport.vessl = BitConverter.ToUInt16(raw, 60);                       // код вес. тунела
                pasport.diam = BitConverter.ToUInt16(raw, 62);                        // диаметр слитка
                pasport.prpl = BitConverter.ToUInt16(raw, 64);                        // признак плавки
                pasport.tin = Encoding.GetEncoding(866).GetString(raw.AsSpan(66, 17).ToArray());    // техн. инструкция
                pasport.dzap = Encoding.GetEncoding(866).GetString(raw.AsSpan(83, 17).ToArray());   // дата и время запуска плавки
                pasport.dlog = BitConverter.ToInt16(raw, 100);                        // длина приемной части слитка
                pasport.last = BitConverter.ToInt16(raw, 102);                        // длина утолщенной части
                pasport.dlper = BitConverter.ToInt16(raw, 104);                       // длина передаточной части слитка
                pasport.nazn = Encoding.GetEncoding(866).GetString(raw.AsSpan(106, 4).ToArray());  // назначение слитка
                pasport.kompl = BitConverter.ToUInt16(raw, 110);                      // пометка на комплектности
                pasport.izl = BitConverter.ToUInt16(raw, 112);                        // процент излома
                pasport.robm = BitConverter.ToSingle(raw, 114);                       // площадь обмылявшейся зоны слитка
                pasport.rizol = BitConverter.ToSingle(raw, 118);                      // размер изоляции втулок
                pasport.dkr = BitConverter.ToUInt16(raw, 122);                        // вес корки
                pasport.nkon = Encoding.GetEncoding(866).GetString(raw.AsSpan(126, 17).ToArray()); // дата и время конца плавки
                pasport.pos = Encoding.GetEncoding(866).GetString(raw.AsSpan(143, 3).ToArray());   // характер поверхности
                pasport.ukaz = Encoding.GetEncoding(866).GetString(raw.AsSpan(146, 525).ToArray()); // указатели браков, девиаций, комментарии по плавкам
                pasport.zakaz = Encoding.GetEncoding(866).GetString(raw.AsSpan(671, 6).ToArray());  // номер заказа 
                pasport.kat = Encoding.GetEncoding(866).GetString(raw.AsSpan(677, 3).ToArray());   // категория 
                pasport.pril = Encoding.GetEncoding(1251).GetString(raw.AsSpan(680, 1024).ToArray());  // приложение к паспорту 
                pasport.rezerved = Encoding.GetEncoding(866).GetString(raw.AsSpan(1704, 519).ToArray()); // резерв
                // The raw bytes are kept whole so the record can be passed on unchanged.
                pasport.PaspByte = raw;
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }
            return pasport;
        }
        /// <summary>
        /// A default passport has iS null and so reports true; only an iS of exactly "-1" reads as
        /// having no data.
        /// </summary>
        public bool HasData => iS != "-1";
        public byte? numVDP;
        [JsonInclude] public DateTime? dStart;
        public DateTime? dEnd;
        public bool hasPasport = false;
        public int kod_npl;
        [JsonInclude] public string nplav;
        public string rm;
        public string splav;
        public string iS;
        public ushort notd;
        public ushort vessl;
        public ushort diam;
        public ushort prpl;
        public string tin;
        public string dzap;
        public short dlog;
        public short last;
        public short dlper;
        public string nazn;
        public ushort kompl;
        public ushort izl;
        public float robm;
        public float rizol;
        public ushort dkr;
        public string nkon;
        public string pos;
        public string ukaz;
        public string zakaz;
        public string kat;
        public string pril;
        public string rezerved;
        // Для передачи от пасспорта к пасспорту
        public byte[] PaspByte { get; set; }
    }

    public struct server
    {
        public string name;
        public string ip;
        public int port;
        public string dir;

        /// <summary>
        /// With only an address given, the address also serves as the name.
        /// </summary>
        public server(string Ip, int Port, string Dir) : this(Ip, Ip, Port, Dir) { }

        public server(string Name, string Ip, int Port, string Dir)
        {
            name = Name;
            ip = Ip;
            port = Port;
            dir = Dir;
        }
    }

    public class TechCycle
    {
        /// <summary>
        /// ByteConverter casts the raw byte unchecked, so 0xFF becomes end_cycle_manual and 0x80
        /// becomes errno. A byte with no named member, such as 3, is still stored.
        /// </summary>
        public enum Oper : sbyte
        {
            errno = -128,
            end_cycle_manual = -1,
            end_cycle = 0,
            unload_load = 1,
            vac_priv = 2,
            priv = 5,
            cool_priv = 6,
            look_priv = 7,
            vac_plav = 8,
            melt_bath = 9,
            plav = 10,
            VUR = 11,
            cool_plav = 12,
            unload_kit = 13,
            vac_oplav = 14,
            oplav = 15,
            cool_oplav = 16,
            flow_metal = 17,
            check_protect = 25,
        }

        public DateTime start;
        public sbyte? index;
        public Oper Operation { get; set; }
    }

    public class Analog
    {
        public double? value;
        public DateTime date;
    }

    /// <summary>
    /// The id carries the type offset added in Configuration. Samples are the stored byte at
    /// byteId[0] times mul plus zero, and a null byteId means the analog gets no values.
    /// </summary>
    public class ConfAnalog
    {
        public int id;
        public string name;
        public string sname;
        public string measure;
        public double min;
        public double max;
        public double zero;
        public double mul;
        public bool logarithm;
        public int[] byteId;
    }

    /// <summary>
    /// NETClient sets size to 256 and fullSize from the header. Once the status is reset to
    /// complete, both sizes are zero, so the Status ratio becomes NaN.
    /// </summary>
    public class NetStatus
    {
        public enum Status : int
        {
            wait = 0,
            in_progress = 1,
            complete = 2,
        }

        public uint fullSize;
        public uint size;
        public Status stat;
    }
}
