/*
 * Builds binary request frames, sends them over one TCP connection and reads the replies.
 * CreateCode puts an 8-byte header (total length, then command code) before every frame. SendBytes
 * connects on demand through Connect, writes the frame and reads an 8-byte acknowledgement that
 * must carry zero. Callers that expect data then read the reply with ReceiveBytes. Each Full_*
 * method pairs one command from Code with this send-then-receive sequence and decodes the reply,
 * and all of them share tcpClient and netStream, so each reply must be read before the next
 * request is written.
 */
using System;
using System.Net.Sockets;
using DataClient.Struct;
using System.Text;

namespace DataClient
{
    public partial class NETClient
    {
        /// <summary>
        /// Command numbers that CreateCode writes at bytes 4-7 of the header. The Full_* methods
        /// below use every lower-case name except by_name, and Full_By_Name sends
        /// TCP_COM_FILE_LIST.
        /// </summary>
        public enum Code : uint 
        {
            version = 0,
            download = 2,
            pasp_download = 4,
            server_time = 8,
            keep_alive = 11,
            download_nh = 21,
            dir_browse = 23,
            by_name = 4294967295,

            TCP_COM_FILE_LIST = 1, 
            TCP_COM_PASP_BROWSE = 3, 
            TCP_COM_PASP_FIND = 5, 
            TCP_COM_PROG_LIST = 6, 
            TCP_COM_PROG_DOWNLOAD = 7, 
            TCP_COM_DOWNLOAD_USOV = 9,
            TCP_COM_SLIT_HISTORY = 10,
            TCP_COM_VDP_CYCLE = 12,
            TCP_COM_VDP_ACTIVE = 13,
            TCP_COM_VDP_LAST_CYCLE = 14,
            TCP_COM_RMT_WATCHDOG = 15,
            TCP_COM_SET_RMT_WATCHDOG = 16,
            TCP_COM_PRINT_JOB = 17,
            TCP_COM_PASP_FIND2 = 18,
            TCP_COM_PASP_BROWSE2 = 19,
            TCP_COM_ARCH_HISTORY = 20,
            TCP_COM_DOWNLOAD_USOV_NH = 22,
            TCP_COM_VDP_SIM_MED = 24,
            TCP_COM_VDP_FLAGS = 25,
            TCP_COM_USER_FLAGS = 26,
            TCP_COM_USER_MOTD = 27,
            TCP_COM_USER_MAIL = 28,
            TCP_COM_DOWNLOAD_TVSO = 29,
            TCP_COM_PASP_DOWNLOAD_TVSO = 30,
            TCP_COM_PASP_FIND_TVSO = 31,
            TCP_COM_PASP_BROWSE_TVSO = 32,
            TCP_COM_KORPUS_CYCLE = 33,
            TCP_COM_KORPUS_LAST_CYCLE = 34,
            TCP_COM_DOWNLOAD_FDAN = 35,
            TCP_COM_CLIENT_VERSION = 36,
            TCP_COM_MEASURE_ID = 37,
            TCP_COM_READ_VDP_CONFIG = 38,
            TCP_COM_WRITE_VDP_CONFIG = 39,
            TCP_COM_READ_TVSO_CONFIG = 40,
            TCP_COM_DELETE_VDP_CONFIG = 41,
            TCP_COM_GET_PLAV_PERSONAL = 42,
            TCP_COM_GET_SERVER_INFO = 43,
            TCP_COM_CTRL_SPLIT = 44,
            TCP_COM_CTRL_SET_TIME = 45,
            TCP_COM_CTRL_END_TC = 46,
            TCP_COM_CTRL_REMOVE = 47,
            TCP_COM_CTRL_SPOOL = 48,
            TCP_COM_SAVE_PASPORT = 49,
            TCP_COM_SAVE_PASPORT_90 = 50,
            TCP_COM_FIND_TIME_BUGS = 51,
            TCP_COM_UPDATE_PASPORT = 52,
            TCP_COM_GET_PASP_BY_ID = 53,
            TCP_COM_FIND_PASP_BY_TEMP = 54,
            TCP_COM_GET_SPLAV_LIST = 55,
            TCP_COM_GET_FIELD_VAL_LIST = 56,
            TCP_COM_GET_PLAV_LIST_FORM = 57,
            TCP_COM_GET_PASP_BY_PRIV = 58,
            TCP_COM_PRINT_JOB_2 = 59,
            TCP_COM_GET_PASP_BY_NAME = 60,
            TCP_COM_GET_PASP_BY_ID_90 = 61,
            TCP_COM_FIND_PASP_BY_TEMP_90 = 62,
            TCP_COM_GET_PASP_BY_PRIV_90 = 63,
            TCP_COM_GET_PASP_BY_NAME_90 = 64,
            TCP_COM_GET_PLAV_LIST_FORM_90 = 65,
            TCP_COM_CTRL_SPLIT_DB = 66,
            TCP_COM_CTRL_SET_TIME_DB = 67,
            TCP_COM_CTRL_REMOVE_DB = 68,
            TCP_COM_UPDATE_STAT = 69,
            TCP_COM_GET_CUR_PARAMS_ARR = 70,
            TCP_COM_GET_CUR_PARAMS = 71,
            TCP_COM_GET_CUR_PARAMS_ARR_5 = 72,
            TCP_COM_GET_CUR_PARAMS_5 = 73,
            TCP_COM_FIX_DB_CYCLE = 74,
        }
        public double Status { get; }
        public string Ip { get; set; } = "";
        public int Port { get; set; } = 0;
        public int RetryCount { get; set; } = 20;
        /// <summary>
        /// Seconds slept after each failed connect attempt. With the defaults of 20 attempts and
        /// 0.5 s, an unreachable server costs about 10 s of sleeping before Connect returns false.
        /// A RetryCount of 0 makes no attempt at all.
        /// </summary>
        public double RetryInterval { get; set; } = 0.5;
        /// <summary>
        /// Frame layout: bytes 0-3 hold the total length and 4-7 the code, followed by the prefix
        /// and the postfix. If val is given, a 4-byte length and val's ASCII bytes come last,
        /// because varSize is taken after both prefix and postfix sizes are counted. For example,
        /// Full_Pasp_Download with file "ab" gives 8 + 4 + 4 + (4 + 2) = 22 bytes: the prefix at 8,
        /// the postfix at 12, the length at 16 and the text at 20.
        /// </summary>
        public byte[] CreateCode(uint code, string val = null, byte[] prefix = null, byte[] postfix = null)
        {
            int headerSize = 8;
            byte[] valBytes = null, sendByte;
            int varSize = 0, sendSize = headerSize; ;

            if (prefix != null)
                 sendSize += prefix.Length;
            if (postfix != null)
                sendSize += postfix.Length;
            if (val != null)
            {
                valBytes = Encoding.ASCII.GetBytes(val);
                varSize = sendSize;
                sendSize += valBytes.Length + 4;
            }
            sendByte = new byte[sendSize];

            sendSize = headerSize;
            if (prefix != null)
            {
                Array.Copy(prefix, 0, sendByte, sendSize, prefix.Length);
                sendSize += prefix.Length;
            }
            if (val != null)
            {
                // The length written counts one byte more than the text copied, so "ab" goes out
                // with length 3.
                Array.Copy(BitConverter.GetBytes(valBytes.Length + 1), 0, sendByte, varSize, 4);
                Array.Copy(valBytes, 0, sendByte, varSize + 4, valBytes.Length);
            }
            if (postfix != null)
            {
                Array.Copy(postfix, 0, sendByte, sendSize, postfix.Length);
                sendSize += postfix.Length;
            }
            Array.Copy(BitConverter.GetBytes(sendByte.Length), 0, sendByte, 0, 4);
            Array.Copy(BitConverter.GetBytes(code), 0, sendByte, 4, 4);
            return sendByte;
        }


        public bool Connect()
        {
            // Returns true on the first attempt that connects. After each failure the exception
            // message goes to the console and the thread sleeps before the next try.
            for (int i = 0; i < RetryCount; i++)
            {
                try
                {
                    tcpClient = new TcpClient(Ip, Port);
                    netStream = tcpClient.GetStream();
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    System.Threading.Thread.Sleep((int)(RetryInterval * 1000) );
                }
            }
            return false;
        }

        public bool Connected() => netStream is not null && netStream.CanWrite && netStream.CanRead;

        public void Close()
        {
            tcpClient.Close();
            netStream.Close();
        }

        public bool SendBytes(byte[] send)
        {
            int varSize = BitConverter.ToInt32(send.AsSpan().Slice(0,4));
            uint varMagic = BitConverter.ToUInt32(send.AsSpan().Slice(4, 4));
            // A frame is logged and refused when its code's top byte is nonzero and the buffer is
            // at least as long as its declared length. Every member of Code except by_name
            // (0xFFFFFFFF) has a zero top byte and passes.
            if (!((varMagic >> 24) == 0 || send.Length < varSize))
            {
                LogFile.Instance.Save("Сообщение отменено...");
                return false;
            }

            try
            {
                if (Connected() || Connect())
                {
                    netStream.Write(send, 0, send.Length);
                    // The acknowledgement's second int must be zero for the send to count. Any
                    // other value is logged, and the method returns false.
                    if (ReceiveInt() != 0)
                        LogFile.Instance.Save("Покдтвреждение не получено...");
                    else return true;
                }
            }
            catch (Exception ex)
            {
                LogFile.Instance.Save(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// The header value counts four bytes more than the payload that follows, so a value of 28
        /// yields a 24-byte array. A value of 4 or less yields an empty array without reading
        /// further.
        /// </summary>
        public byte[] ReceiveBytes()
        {
            int length = ReceiveInt();
            if (length <= sizeof(int))
                return new byte[0];
            // The length is known: the reply is read whole, over as many segments as it takes.
            var received = new byte[length - sizeof(int)];
            netStream.ReadExactly(received);
            return received;
        }

        /// <summary>
        /// Reads with a single Read call into a buffer of exactly size bytes, with no header.
        /// Returns null when not connected, or when size is 0 or above int.MaxValue; bytes the call
        /// doesn't fill stay zero.
        /// </summary>
        public byte[] ReceiveBytes(uint size)
        {
            byte[] received = null;
            if (Connected() && size > 0 && size <= int.MaxValue)
            {
                received = new byte[size];
                netStream.Read(received, 0, (int)size);
            }
            return received;
        }

        /// <summary>
        /// Reads an 8-byte header and returns the int at bytes 4-7, leaving the first four unused.
        /// Each call replaces form.dataBuffer with a fresh 8-byte array.
        /// </summary>
        private int ReceiveInt()
        {
            int received = 0;
            if (netStream.CanRead)
            {
                form.dataBuffer = new byte[8];
                netStream.ReadExactly(form.dataBuffer, 0, form.dataBuffer.Length);
                received = BitConverter.ToInt32(form.dataBuffer, 4);
            }
            return received;
        }

        /// <summary>
        /// Sends code 21 with a 20-byte postfix, then fills that postfix with five ints at offsets
        /// 8, 12, 16, 20 and 24: year, month, day, vdp and idx, making a 28-byte frame. Returns the
        /// payload, or null when the send is refused or not acknowledged. Full_Download below
        /// builds the same frame with code 2.
        /// </summary>
        public byte[] Full_Download_NH(DateTime date, int vdp, int idx)
        {
            byte[] send = CreateCode((uint)Code.download_nh, postfix: new byte[20]);
            Array.Copy(BitConverter.GetBytes(date.Year), 0, send, 8, 4);
            Array.Copy(BitConverter.GetBytes(date.Month), 0, send, 12, 4);
            Array.Copy(BitConverter.GetBytes(date.Day), 0, send, 16, 4);
            Array.Copy(BitConverter.GetBytes(vdp), 0, send, 20, 4);
            Array.Copy(BitConverter.GetBytes(idx), 0, send, 24, 4);

            return SendBytes(send) ? ReceiveBytes() : null; 
        }
        public byte[] Full_Download(DateTime date, int vdp, int idx)
        {
            byte[] send = CreateCode((uint)Code.download, postfix: new byte[20]);
            Array.Copy(BitConverter.GetBytes(date.Year), 0, send, 8, 4);
            Array.Copy(BitConverter.GetBytes(date.Month), 0, send, 12, 4);
            Array.Copy(BitConverter.GetBytes(date.Day), 0, send, 16, 4);
            Array.Copy(BitConverter.GetBytes(vdp), 0, send, 20, 4);
            Array.Copy(BitConverter.GetBytes(idx), 0, send, 24, 4);

            return SendBytes(send) ? ReceiveBytes() : null; 
        }
        /// <summary>
        /// val travels as the length-prefixed string right after the header. The raw payload is
        /// returned, or null when the send fails.
        /// </summary>
        public byte[] Full_By_Name(string val) => SendBytes(CreateCode((uint)Code.TCP_COM_FILE_LIST, val)) ? ReceiveBytes() : null;
        public string[] Full_Dir_Browse(string dir = "")
        {
            // The postfix holds a 4-byte character count at offset 8 and the ASCII text from
            // offset 12. An empty dir sends only the zero count, giving a 16-byte frame.
            byte[] send = CreateCode((uint)Code.dir_browse, postfix: new byte[4 + dir.Length]);
            string[] res = null;
            Array.Copy(BitConverter.GetBytes(dir.Length), 0, send, 8, 4);
            if (dir.Length > 0)
            {
                byte[] tmp = Encoding.ASCII.GetBytes(dir);
                Array.Copy(tmp, 0, send, 12, dir.Length);
            }
            if (SendBytes(send))
            {
                byte[] tmp = ReceiveBytes();
                // The reply is read as one ASCII string of names separated by spaces, with
                // trailing NULs removed before splitting. res stays null when the send fails.
                res = Encoding.ASCII.GetString(tmp).TrimEnd('\0').Split(' ');
            }
            return res;
        }
        public DateTime Full_Server_Time()
        {
            DateTime res = DateTime.Now;
            if (SendBytes(CreateCode((uint)Code.server_time)))
            {
                byte[] tmp = ReceiveBytes();
                // The payload is six ints at offsets 0 to 20: year, month, day, hour, minute,
                // second. Values that don't form a valid date make the DateTime constructor throw.
                // Local time is returned when the send fails.
                res = new DateTime(BitConverter.ToInt32(tmp), BitConverter.ToInt32(tmp.AsSpan().Slice(4,4)), BitConverter.ToInt32(tmp.AsSpan().Slice(8,4)),
                               BitConverter.ToInt32(tmp.AsSpan().Slice(12,4)), BitConverter.ToInt32(tmp.AsSpan().Slice(16,4)), BitConverter.ToInt32(tmp.AsSpan().Slice(20,4)));
            }
            return res;
        }
        public string Full_Version()
        {
            string res = "";
            if (SendBytes(CreateCode((uint)Code.version)))
            {
                // The version text is taken as a raw 4096-byte block, not sized by a header, and
                // its trailing zero bytes are trimmed.
                byte[] tmp = ReceiveBytes(4096);
                res = Encoding.ASCII.GetString(tmp).TrimEnd('\0');
            }
            return res;
        }
        public void Full_Keep_Alive() => SendBytes(CreateCode((uint)Code.keep_alive));
        public Pasport Full_Pasp_Download(string file)
        {
            // The prefix is {2, name length, 0, 0} and the postfix {5, 0, 0, 0}, followed by the
            // length-prefixed file name. The (byte) cast keeps only the low 8 bits, so a
            // 300-character name is announced as 44.
            byte[] send = CreateCode((uint)Code.pasp_download, file, new byte[] { 2, (byte)file.Length, 0, 0 }, new byte[] { 5, 0, 0, 0 });

            // The reply is read as a raw 2048-byte block and handed to the PaspByte setter, which
            // decodes it.
            return SendBytes(send) ? new Pasport { PaspByte = ReceiveBytes(2048) } : null;
        }        
    }

}
