/*
 * Sends one command to the server over a new TCP connection and collects the reply as a list of
 * byte packets. CreateCommand builds the request bytes. SocketWork connects and sends them, then
 * reads one-byte marks that announce packets, packet counts, waits and the end of the reply, using
 * SocketReadByte and SocketReadBytes for exact-size reads. The reply shape for each command is
 * chosen before sending: whether a leading mark comes, and whether packets have a fixed length or
 * a 4-byte length prefix. Sends and receives time out after five seconds, and errors are printed
 * and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using SupportClasses;
using System.Threading;

namespace DataClients
{
    public class NetClient
    {
        #region Cmd

        /// <summary>
        /// Command codes, written as the first four bytes of every request.
        /// </summary>
        public enum Cmd : uint
        {
            check_command = 0xFFFFFFFF,
            version = 0x00,
            pasp_download = 0x04,
            download_nh = 0x15,
            dir_browse = 0x17,
            user_flags = 0x1A,
        }
        #endregion

        private IPEndPoint IpPoint;
        /// <summary>
        /// The server address comes from the STP_SERVER environment variable when it is set; the
        /// parameterless constructor pairs it with port 1070.
        /// </summary>
        private String ServerStr = Environment.GetEnvironmentVariable("STP_SERVER") ?? "10.10.45.152";
        private Int32 Port = 1070;

        public NetClient()
        {
            IpPoint = new IPEndPoint(IPAddress.Parse(ServerStr), Port);
        }

        /// <summary>
        /// IPAddress.Parse accepts only a literal IP address, so a host name throws here and no
        /// name lookup is done.
        /// </summary>
        public NetClient(String ipAddr, Int32 port = 1070)
        {
            ServerStr = ipAddr;
            Port = port;
            IpPoint = new IPEndPoint(IPAddress.Parse(ServerStr), Port);
        }

        /// <summary>
        /// Layout: a 4-byte code in machine byte order, one extra zero byte for dir_browse, then,
        /// if val is not empty, a 4-byte length, the ASCII text and a trailing zero. dir_browse
        /// with "2018/01/10" gives 4+1+4+10+1 = 20 bytes. dir_browse with no value gives the code,
        /// the zero and five more zeros, 10 bytes. version with "" gives only the 4 code bytes.
        /// </summary>
        public Byte[] CreateCommand(Cmd cmd, String val = null)
        {
            List<Byte> result = new List<byte>();
            result.AddRange(BitConverter.GetBytes((UInt32)cmd));
            if (cmd == Cmd.dir_browse) result.Add(0);
            if (cmd == Cmd.dir_browse && String.IsNullOrEmpty(val)) result.AddRange(new Byte[] { 0, 0, 0, 0, 0 });
            if (!String.IsNullOrEmpty(val))
            {
                result.AddRange(BitConverter.GetBytes((UInt32)val.Length));
                result.AddRange(Encoding.ASCII.GetBytes(val));
                result.Add(0);
            }
            return result.ToArray();
        }

        public Byte[][] SocketWork(Cmd code, String val = "")
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.ReceiveTimeout = 5000;
            socket.SendTimeout = 5000;
            List<Byte[]> result = new List<byte[]>();

            // isPacketStart false (version) means no leading mark is read. isSizeKnown false means
            // one packet of a fixed size with no marks after it: check_command takes 4 bytes,
            // pasp_download 16 or 1528. All other commands read a 4-byte length before each packet
            // and keep reading marks until the reply ends.
            Boolean isPacketStart = true;
            Boolean isSizeKnown = true;
            UInt32 defaultLength = 0;

            switch (code)
            {
                case Cmd.version:
                    isPacketStart = false;
                    break;
                case Cmd.check_command:
                    isSizeKnown = false;
                    defaultLength = 4;
                    break;
                case Cmd.pasp_download:
                    isSizeKnown = false;
                    defaultLength = 1528;
                    break;
                case Cmd.download_nh:
                case Cmd.dir_browse:
                case Cmd.user_flags:
                default:
                    isSizeKnown = true;
                    defaultLength = 0;
                    break;
            }

            try
            {
                socket.Connect(IpPoint);
                Thread.Sleep(5);
                socket.Send(CreateCommand(code, val));

                UInt32? sizeDownload = null;
                // For version no mark is read, so the loop starts as if 0x01 had arrived.
                Byte mark = 0x01;
                if (isPacketStart) mark = SocketReadByte(ref socket);

                // Marks: 0x01 is a data packet, 0x02 is the count of packets announced, 0x03 means
                // the server is busy so wait and read the mark again, and 0x00 or 0xFF ends the
                // exchange. A fixed-size single reply ends after its packet; other replies end
                // only through the 0x00 or 0xFF cases, where the packets are counted.
                while (mark != 255 || isSizeKnown)
                {
                    switch (mark)
                    {
                        case 0x01:
                            List<Byte> item = new List<byte>();
                            if (code == Cmd.pasp_download)
                            {
                                item.AddRange(SocketReadBytes(ref socket, 16));
                                // The 16-byte header is always read; only when its last byte is 1
                                // do 1512 more follow, 1528 bytes in all.
                                if (item.Last() == 1) item.AddRange(SocketReadBytes(ref socket, 1512));  // Пасп
                                mark = 255;
                                result.Add(item.ToArray());
                            }
                            else
                            {
                                // проверка на количество байтов - длинна
                                UInt32 length = defaultLength > 0 ? defaultLength : BitConverter.ToUInt32(SocketReadBytes(ref socket, 4), 0);
                                // The 4-byte length prefix is read in machine order, so on
                                // little-endian hosts 05 00 00 00 gives a 5-byte body. Setting
                                // mark to 255 ends the loop for fixed-size replies; for the others
                                // the next mark is read after the switch.
                                item.AddRange(SocketReadBytes(ref socket, length));
                                mark = 255;
                                result.Add(item.ToArray());
                            }
                            break;
                        case 0x02:
                            // количество байтов отданных или которые будут отданы дальше
                            UInt32 receive = BitConverter.ToUInt32(SocketReadBytes(ref socket, 4), 0);
                            // Counts add up across 0x02 marks: announcing 3 and then 2 gives 5,
                            // which must equal the number of packets when 0xFF arrives.
                            sizeDownload = sizeDownload == null ? receive : sizeDownload + receive;
                            break;
                        case 0x03:
                            Thread.Sleep(1000);
                            // continue skips the read at the end of the switch, since the mark has
                            // just been read here.
                            if (isPacketStart) mark = SocketReadByte(ref socket);
                            continue;
                        case 0x00:
                            if (!isSizeKnown) throw new Exception("Can't catch all packeges.");
                            // An empty reply, or any version reply, ends here without the count
                            // check; otherwise the next mark is read and the loop goes on.
                            if (result.Count == 0 || code == Cmd.version) return result.ToArray();
                            mark = 255;
                            break;
                        case 255:
                            // Returns only when a 0x02 count was received and it equals the number
                            // of packets collected: 5 announced with 5 packets returns them, and 4
                            // packets throws.
                            if (!isSizeKnown || (sizeDownload == null || sizeDownload != result.Count)) throw new Exception("Can't catch all packeges."); ;
                            return result.ToArray();
                        default:
                            throw new Exception("Can't get mark for download.");
                    }
                    // For length-prefixed replies, every handled mark is followed by another mark.
                    if (isSizeKnown) mark = SocketReadByte(ref socket);
                }

                // Reached when a fixed-size reply has set mark to 255 and the loop condition
                // fails.
                return result.ToArray();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                throw;
            }
            finally
            {
                // Runs on both return and throw, so each call releases its own connection.
                if (socket.Connected) socket.Disconnect(false);
                socket.Close();
            }
        }

        /// <summary>
        /// Reads one byte per call. A zero-byte receive, which means the peer closed the
        /// connection, becomes an exception, and a timeout after ReceiveTimeout throws from Receive
        /// itself.
        /// </summary>
        private Byte SocketReadByte(ref Socket socket)
        {
            try
            {
                Byte[] buffer = new Byte[1];
                buffer[0] = 0xFF;
                Thread.Sleep(5);
                Int32 count = socket.Receive(buffer);
                if (count != 1) throw new Exception("Error get Byte.");
                return buffer[0];
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                throw;
            }
        }
        /// <summary>
        /// Keeps receiving until the requested number of bytes has arrived. Every partial receive
        /// resets the retry budget to 5, and only empty receives use it up. On failure it throws.
        /// </summary>
        private Byte[] SocketReadBytes(ref Socket socket, UInt32 length)
        {
            try
            {
                List<Byte> result = new List<byte>();
                int repeat = 5;
                do
                {
                    Byte[] buffer = new Byte[length];
                    Thread.Sleep(5);
                    Int32 count = socket.Receive(buffer);
                    // Example: with length 10, a first receive of 6 is kept, length drops to 4 and
                    // the next buffer holds 4; a receive of 4 then completes the read and returns
                    // all 10 bytes. Six empty receives in a row, with repeat going from 5 down to
                    // -1, end the loop.
                    if (count != length)
                    {
                        if (count > 0)
                        {
                            // Нужно добавить не очищенные байты
                            Byte[] zr = new Byte[count];
                            Array.Copy(buffer, zr, count);
                            result.AddRange(zr);
                            length = length - (UInt32)count;
                            repeat = 5;
                            continue;
                        }
                        repeat--;
                        Thread.Sleep(5);
                        continue;
                    }
                    result.AddRange(buffer);
                    return result.ToArray();
                } while (repeat >= 0);
                throw new Exception("Error get Bytes.");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                throw;
            }
        }
    }
}
