/*
 * Talks to a data server over one TCP socket. CreateCode frames each request, and a reply is read
 * as a four-byte length followed by that many bytes. Connect retries a fixed number of times with
 * a pause between attempts. Connected probes the socket unless a previous send or receive
 * succeeded, in which case the START flag skips the probe. SendBytes and ReceiveBytes clear START
 * and close the socket on failure, returning false or null instead of throwing. The Full_ methods
 * pass individual commands to SendAndReceive and decode the replies.
 */
using DataClient.Struct;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace DataClient
{
    public partial class NETClient
    {

        /// <summary>
        /// Gives transfer progress as a fraction from 0 to 1, or -1 when no transfer is known or it
        /// is still waiting. The division is in double, so a zero fullSize gives NaN or infinity
        /// rather than an exception.
        /// </summary>
        public double Status
        {
            get
            {
                if (NetStatus == null)
                    return -1;

                if (NetStatus.stat == NetStatus.Status.wait)
                    return -1.0;
                if (NetStatus.stat == NetStatus.Status.in_progress)
                    return (double)NetStatus.size / NetStatus.fullSize;
                if (NetStatus.stat == NetStatus.Status.complete)
                    return 1;

                return -1;
            }
        }

        public string Ip { get { return ip; } set { ip = value; } }
        public int Port { get { return port; } set { port = value; } }
        public int RetryCount { get { return retryCount; } set { retryCount = value; } }
        public double RetryInterval { get { return retryInterval; } set { retryInterval = value; } }
        private string ip;
        private int port;
        private int retryCount = 10;
        private double retryInterval = 1;
        Socket socket;
        /// <summary>
        /// Set after a successful send or receive and cleared when either fails and in Connect;
        /// while it is set, Connected reports true without touching the socket.
        /// </summary>
        bool START = false;

        /// <summary>
        /// Same value as Code.by_name; Full_By_Name sends it as its command.
        /// </summary>
        private static uint START_DATA = 0xFFFFFFFF;
        /// <summary>
        /// Receive timeout in milliseconds, applied to every Receive call in ReceiveBytes(uint).
        /// </summary>
        private static int TIMEOUT = 100;
        private NetStatus NetStatus = null;

        #region Constant definition

        /// <summary>
        /// Command numbers, written big-endian into each request that CreateCode builds.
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
            by_name = 0xFFFFFFFF,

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
            TCP_COM_FIX_DB_CYCLE = 74
        }

#endregion

#region TCP_Communicate

        /// <summary>
        /// Frame layout: optional prefix, the command as four big-endian bytes, val as one byte per
        /// character, optional postfix, then Code.download (00 00 00 02) as a closing marker. For
        /// code 8 and val "ab" the result is 00 00 00 08 61 62 00 00 00 02, ten bytes in all.
        /// </summary>
        public byte[] CreateCode(uint code, string val = null, byte[] prefix = null, byte[] postfix = null)
        {
            int size = (val != null ? Encoding.ASCII.GetByteCount(val) : 0) + (prefix != null ? prefix.Length : 0) + (postfix != null ? postfix.Length : 0) + 8;

            byte[] result = new byte[size];
            int next = 0;
            if (prefix != null)
                for (int i = 0; i < prefix.Length; i++)
                    result[next++] = prefix[i];
            for (int j = 0; j < 4; j++)
                result[next++] = (byte)((code >> 8 * (3 - j)) & 0xFF);

            // Each character is cut to its low byte, which matches the one byte per character that
            // ASCII.GetByteCount counted.
            if (val != null)
                for (int j = 0; j < Encoding.ASCII.GetByteCount(val); j++)
                    result[next++] = (byte)val[j];

            if (postfix != null)
                for (int i = 0; i < postfix.Length; i++)
                    result[next++] = postfix[i];

            for (int j = 0; j < 4; j++)
                result[next++] = (byte)(((uint)Code.download >> 8 * (3 - j)) & 0xFF);

            return result;
        }

        /// <summary>
        /// Returns whether a live connection was replaced, not whether the new one succeeded, so
        /// check Connected afterwards. Each failed attempt sleeps retryInterval seconds, so ten
        /// failures with the defaults take at least ten seconds.
        /// </summary>
        public bool Connect()
        {
            bool reConnected = false;
            if (Connected())
            {
                Close();
                START = false;
                reConnected = true;
            }
            for (int i = 0; i < retryCount; i++)
            {
                Close();
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Connection errors are swallowed; Connected below decides whether the attempt
                // worked.
                try { socket.Connect(ip, port); } catch { }
                if (!Connected())
                    System.Threading.Thread.Sleep((int)(retryInterval * 1000));
                else
                    break;
            }
            return reConnected;
        }

        /// <summary>
        /// Unlike Connect, a failed connect here throws from Socket.Connect instead of returning
        /// false. When already connected, it reconnects through Connect and returns true whatever
        /// the outcome.
        /// </summary>
        public bool ReConnect()
        {
            if (!Connected())
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(ip, port);
                if (!Connected())
                    return false;
                else
                    return true;
            }
            else
            {
                Close();
                Connect();
                return true;
            }
        }

        public bool Connected()
        {
            if (socket == null)
                return false;
            if (START)
                return true;
            try
            {
                // Poll waits up to 1 ms. A socket that is readable but has nothing available means
                // the peer closed the connection, so that case reports false.
                return socket.Connected && !((socket.Poll(1000, SelectMode.SelectRead) && (socket.Available == 0)) || !socket.Connected);
            }
            catch { return false; }
        }

        /// <summary>
        /// The socket field is kept after closing and START is left unchanged; Shutdown runs only
        /// on a socket still marked connected.
        /// </summary>
        public void Close()
        {
            if (socket == null)
                return;
            if (socket.Connected)
                socket.Shutdown(SocketShutdown.Both);
            socket.Close();
        }

        public bool SendBytes(byte[] send)
        {
            if (socket == null)
                return false;
            if (!Connected())
                return false;
            try
            {
                socket.Send(send);
                START = true;
                return true;
            }
            catch
            {
                START = false;
                Close();
                return false;
            }
        }

        /// <summary>
        /// The length prefix is decoded with BitConverter, so it uses machine byte order, while
        /// CreateCode writes command numbers big-endian.
        /// </summary>
        public byte[] ReceiveBytes()
        {
            if (socket == null)
                return null;
            if (!Connected())
                return null;
            try
            {
                byte[] buffer = new byte[4];
                socket.Receive(buffer, 4, SocketFlags.None);
                uint size = BitConverter.ToUInt32(buffer, 0);
                return ReceiveBytes(size);
            }
            catch
            {
                Close();
                return null;
            }
        }

        /// <summary>
        /// Reads exactly size bytes into a buffer that starts at up to 64 KiB and doubles as it
        /// fills, capped at size. For size 200000 the buffer grows from 65536 to 131072, then to
        /// 200000. A size of 0 returns an empty array. A timeout, a closed peer or a size beyond
        /// int range ends in the catch, which closes the socket and returns null.
        /// </summary>
        public byte[] ReceiveBytes(uint size)
        {
            if (socket == null)
                return null;
            if (!Connected())
                return null;
            try
            {
                int data = 0;
                byte[] buffPart = new byte[Math.Min(size, 65536u)];
                while (data != size)
                {
                    if (data == buffPart.Length)
                        Array.Resize(ref buffPart, checked((int)Math.Min((long)size, (long)buffPart.Length * 2)));
                    socket.ReceiveTimeout = TIMEOUT;
                    var n = socket.Receive(buffPart, data, buffPart.Length - data, SocketFlags.None);
                    // Nothing more comes once the server has closed the connection.
                    if (n == 0)
                        throw new SocketException((int)SocketError.ConnectionReset);
                    data += n;
                }
                START = true;
                return buffPart;
            }
            catch (Exception e)
            {
                START = false;
                Close();
                return null;
            }
        }

#endregion

#region Another code

        public byte[] Full_Download_NH(DateTime date, int vdp, int idx)
        {
            // The request text is "[dd.MM.yyyy ][idx vdp]" and carries only the date part of date;
            // idx 3 and vdp 7 end it with "][3 7]".
            var stringMessage = date.ToString("'['dd.MM.yyyy' ]['") + idx + ' ' + vdp + "]";
            return SendAndReceive(Code.download_nh, stringMessage);
        }

        public byte[] Full_Download(DateTime date, int vdp, int idx)
        {
            // Closes the current connection before each request, unlike Full_Download_NH.
            Close();
            var stringMessage = date.ToString("'['dd.MM.yyyy' ]['") + idx + ' ' + vdp + "]";

            return SendAndReceive(Code.download, stringMessage);
        }

        public byte[] Full_By_Name(string val)
        {
            return SendAndReceive((Code)START_DATA, val);
        }

        public string[] Full_Dir_Browse(string dir = "")
        {
            var receiveBytes = SendAndReceive(Code.dir_browse, dir);
            // Skips 4 + dir.Length + 1 leading bytes and 4 trailing bytes. For dir "ab" and a
            // 20-byte reply, bytes 7 to 15 are kept. The names are then decoded with code page 866
            // and split on spaces.
            var res = new byte[receiveBytes.Length - 8 - (dir.Length + 1)];
            for (int i = 0; i < res.Length; i++)
                res[i] = receiveBytes[i + dir.Length + 1 + 4];

            var result = Encoding.GetEncoding(866).GetString(res).Split(' ');
            return result;
        }

        public DateTime Full_Server_Time()
        {
            var timeBytes = SendAndReceive(Code.server_time);
            var time = DateTimeConverter.GetDateTimeFromBytes(timeBytes);
            return time;
        }

        public string Full_Version()
        {
            // Decoded with the platform's default encoding.
            return Encoding.Default.GetString(SendAndReceive(Code.version));
        }

        public void Full_Keep_Alive()
        {
            SendAndReceive(Code.keep_alive);
        }

        public Pasport Full_Pasp_Download(string file)
        {
            var res = SendAndReceive(Code.pasp_download, file);
            // A reply with 0xFF at both offset 6 and offset 42 means no passport; otherwise the
            // bytes from offset 4 on are parsed into the passport.
            if (res.GetSubArray(6, 1).All(b => b == 0xff) && res.GetSubArray(42, 1).All(b => b == 0xff))
                return new Pasport() { hasPasport = false };

            return new Pasport() { PaspByte = res.GetSubArray(4) };
        }

#endregion
    }
}
