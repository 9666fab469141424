/*
 * Talks to a TCP server over a request/reply protocol and converts some of its raw values.
 * NetClient builds a request from a 4-byte command code plus an optional length-prefixed ASCII
 * argument. SocketWork then opens a fresh connection, sends the request and reads a reply made of
 * one-byte markers and length-prefixed chunks through SocketReadByte and SocketReadBytes.
 * STPClient wraps one NetClient built from the default or a given endpoint. Converter maps single
 * bytes to characters and Unix seconds to DateTime values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;


namespace STP
{
    public class NetClient
    {
        /// <summary>
        /// Fixed at construction; every SocketWork call connects to this endpoint.
        /// </summary>
        private IPEndPoint IpPoint;
        private string ServerStr = "10.10.45.152";
        private int Port = 1070;

        /// <summary>
        /// Each value is written as the first four bytes of a request in BitConverter's byte order,
        /// so check_command sends four 0xFF bytes.
        /// </summary>
        public enum Cmd : uint
        {
            check_command = 0xFFFFFFFF,
            download_nh = 0x15,
            dir_browse = 0x17,
            user_flags = 0x1a
        }

        public NetClient()
        {
            IpPoint = new IPEndPoint(IPAddress.Parse(ServerStr), Port);
        }

        public NetClient(string ipAddr, int port = 1070)
        {
            ServerStr = ipAddr;
            Port = port;
            IpPoint = new IPEndPoint(IPAddress.Parse(ServerStr), Port);
        }
       
        /// <summary>
        /// Layout: the command code (4 bytes), an extra zero byte for dir_browse only, then, when
        /// val is non-empty, its length as 4 bytes, its ASCII bytes and a trailing zero. For
        /// user_flags with "ab" that gives 4+4+2+1 = 11 bytes, and the length field holds 2 because
        /// it does not count the terminator.
        /// </summary>
        public byte[] CreateCommand(Cmd cmd, string val = null)
        {
            List<byte> tx = new List<byte>();

            tx.AddRange(BitConverter.GetBytes((uint)cmd));

            if (cmd == Cmd.dir_browse)
                tx.Add(0x00);

            if (!string.IsNullOrEmpty(val))
            {
               tx.AddRange(BitConverter.GetBytes((uint)val.Length));
               tx.AddRange(Encoding.ASCII.GetBytes(val));
               tx.Add(0x00);
            }

            return tx.ToArray();
        }

        /// <summary>
        /// Opens a new connection per call, sends one command and collects the framed reply.
        /// Blocking operations time out after 5 seconds; a failed transfer throws.
        /// </summary>
        public byte[] SocketWork(Cmd code, string val = "")
        {
            Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _socket.ReceiveTimeout = 5000;
            _socket.SendTimeout = 5000;
            List<byte> rx = new List<byte>();
            try
            {
                _socket.Connect(IpPoint);
                _socket.Send(CreateCommand(code, val));
                bool is_first_char = true;
                bool is_full_packet = true;
                uint need_length_of_response = 0;
                // The switch picks how the reply is read. user_flags skips the leading marker and
                // starts with a chunk. check_command reads one marker plus a 4-byte answer and
                // returns. download_nh, dir_browse and any other code read markers until an end
                // marker.
                switch (code)
                {
                    case Cmd.user_flags:
                        is_first_char = false;
                        is_full_packet = true;
                        need_length_of_response = 0;

                        break;
                    case Cmd.download_nh:
                        is_first_char = true;
                        is_full_packet = true;
                        need_length_of_response = 0;   
                        break;
                    case Cmd.check_command:
                        is_first_char = true;
                        is_full_packet = false;
                        need_length_of_response = 4;
                        break;
                    case Cmd.dir_browse:
                        break;
                    default:
                        break;
                }

                // Total size announced by a 0x02 marker; the 0xff end marker accepts the data only
                // when this matches the bytes collected.
                uint? need_length_of_download = null;
                // Defaults to the chunk marker, so user_flags, which reads no leading marker,
                // starts by reading a length-prefixed chunk.
                byte first_char = 0x01;
                if (is_first_char)
                    first_char = SocketReadByte(ref _socket);

                while (true)
                {
                    switch (first_char)
                    {
                        case 0x01: //передается
                            // A fixed length (4 for check_command) replaces the length prefix;
                            // otherwise a 4-byte length is read first, e.g. a prefix decoding to
                            // 300 reads 300 payload bytes.
                            uint current_length = need_length_of_response > 0 ?
                                 need_length_of_response : BitConverter.ToUInt32(SocketReadBytes(ref _socket, 4), 0);
                            rx.AddRange(SocketReadBytes(ref _socket, current_length));


                            if (!is_full_packet)
                                return rx.ToArray();
                            break;
                        case 0x02:
                            need_length_of_download = BitConverter.ToUInt32(SocketReadBytes(ref _socket, 4), 0);
                            break;
                        case 0x03:
                            // Wait marker: sleeps three seconds, then the next marker is read.
                            Thread.Sleep(3000);
                            break;
                        // A 0x00 marker ends the transfer with whatever was collected.
                        case 0x0:
                            if (!is_full_packet)
                                throw new Exception("Can't catch all packeges.");
                            return rx.ToArray();

                        case 0xff: //  Ends downloading
                            // Needs a prior 0x02 marker whose count equals rx.Count; e.g. 0x02
                            // announcing 600 followed by chunks of 512 and 88 bytes succeeds.
                            if (is_full_packet && need_length_of_download != null && need_length_of_download == rx.Count)
                                return rx.ToArray();
                            else
                                throw new Exception("Can't catch all packeges.");

                        default:
                            throw new Exception("Can't get mark for download.");
                    }
                    // Only full-packet mode reads a further marker after each step.
                    if (is_full_packet)
                        first_char = SocketReadByte(ref _socket);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                throw;
            }
            finally
            {
                // Runs on both return and throw, so every call releases its socket.
                if (_socket.Connected)
                    _socket.Disconnect(false);
                _socket.Close();
            }
        }

        /// <summary>
        /// Throws on any failure, so the transfer fails.
        /// </summary>
        private byte SocketReadByte(ref Socket socket)
        {
            try
            {
                byte[] rx = new byte[1];
                // Receive returns 0 when the peer has closed, which is treated as a failure; a
                // timeout surfaces as a SocketException and is rethrown.
                int recSize = socket.Receive(rx);
                if (recSize != 1)
                    throw new Exception("Error get Byte.");
                return rx[0];
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Reads exactly length bytes in chunks of up to 8192; a closed connection or timeout
        /// throws.
        /// </summary>
        private byte[] SocketReadBytes(ref Socket socket, uint length)
        {
            try
            {
                // A zero length gives an empty buffer, the loop never runs, and an empty array is
                // returned.
                byte[] chunk = new byte[(int)Math.Min(length, 8192u)];
                using (MemoryStream rx = new MemoryStream())
                {
                    long recSize = 0;
                    while (recSize < length)
                    {
                        // Receive may return fewer bytes than asked, so the loop continues; for
                        // length 10000 it asks for 8192 and then for whatever remains.
                        int toRead = (int)Math.Min(chunk.Length, length - recSize);
                        int read = socket.Receive(chunk, 0, toRead, SocketFlags.None);
                        // Zero means the peer closed early; the size check below then throws.
                        if (read == 0)
                            break;
                        rx.Write(chunk, 0, read);
                        recSize += read;
                    }
                    if (recSize != length)
                        throw new Exception("Error get Bytes.");
                    return rx.ToArray();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                throw;
            }
        }
    }

    /// <summary>
    /// Holds one NetClient, built with the default endpoint or the given address and port.
    /// </summary>
    public class STPClient
    {
        private NetClient netClient;
        public STPClient()
        {
            netClient = new NetClient();
        }

        public STPClient(string ipAddr, int port = 1070)
        {
            netClient = new NetClient(ipAddr, port);
        }

        public IshData GetIshData(DateTime start, DateTime end, int vdp)
        {
            List<IshData> retVal = new List<IshData>();
            // Walks day by day from one day before start up to and including end.
            for (DateTime _date = start.AddDays(-1); _date <= end; _date = _date.AddDays(1))
            {
                // Joins the yyyyMMdd stem with the two-digit vdp and a trailing zero, e.g. vdp 7
                // gives the suffix .070.
                string filePath = _date.ToString("yyyyMMdd") + "." + vdp.ToString("D2") + "0";

            }

            return new IshData();
        }
    }

    /// <summary>
    /// One record: a timestamp, a numeric id and its text value.
    /// </summary>
    public class IshData
    {
        public DateTime time;
        public ushort id;
        public string value;
    }

    public static class Converter
    {
        /// <summary>
        /// Bytes 0x80–0xAF map onto consecutive letters from Cyrillic 'А', and 0xE0–0xEF onto
        /// consecutive letters from 'р', so 0x81 becomes 'Б'. 0x00 becomes a space, 0xF0 and 0xF1
        /// become the two forms of Ё, and every other byte keeps its own code point.
        /// </summary>
        public static char ConvertByteToChar(Byte b)
        {
            char retVal;
            switch (b)
            {
                case 0x0:
                    retVal = ' ';
                    break;
                case 0x09:
                    retVal = '\t';
                    break;
                case 0x0A:
                    retVal = '\n';
                    break;
                case byte _i when (_i >= 0x80 && _i < 0xb0):
                    retVal = (char)(_i - 0x80 + 'А');
                    break;
                case byte _i when (_i >= 0xe0 && _i < 0xf0):
                    retVal = (char)(_i - 0xe0 + 'р');
                    break;
                case 0xF0:
                    retVal = 'Ё';
                    break;
                case 0xF1:
                    retVal = 'ё';
                    break;
                default:
                    retVal = Convert.ToChar(b);
                    break;
            }
            return retVal;

        }

        /// <summary>
        /// Adds the seconds to the Unix epoch as an unspecified-kind DateTime, then shifts by five
        /// hours; e.g. 3600 gives 06:00 on the epoch day. Negative stamps land before the epoch.
        /// </summary>
        public static DateTime ConvertUnixTimeToDateTime(int unixTimeStamp)
        {
            return new DateTime(1970, 1, 1).AddSeconds(unixTimeStamp).AddHours(5);
        }
    }
}
