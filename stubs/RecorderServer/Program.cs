// Stand-in for the plant's recorder server (STP TCP Server), which can't be had here.
// Serves a data folder over the two wire formats the clients speak:
//   DataClients.NetClient's marked packets (first port, 1070) and
//   DataClient.NETClient's format (second port, 1071).
// Data folder: version.txt (the banner), daily files yyyyMMdd.vvi and other files by name at
// its top, passports in yyyy/MM/dd/*.pasp (each in the layout of the client that reads it).
// Every reply is read from these files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace RecorderServer
{
    public static class Program
    {
        static string dataDir;
        static Encoding cp866;

        public static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            cp866 = Encoding.GetEncoding(866);
            dataDir = Path.GetFullPath(args.Length > 0 ? args[0] : "data");
            int port = args.Length > 1 ? int.Parse(args[1]) : 1070;
            int port2 = args.Length > 2 ? int.Parse(args[2]) : 1071;
            var marked = Listen(port, MarkedSession);
            var plain = Listen(port2, PlainSession);
            Console.WriteLine($"Serving {dataDir} on 127.0.0.1:{port} and 127.0.0.1:{port2}");
            Task.WaitAll(marked, plain);
        }

        static async Task Listen(int port, Action<NetworkStream> session)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() =>
                {
                    using (client)
                    using (var stream = client.GetStream())
                    {
                        try { session(stream); }
                        catch (Exception e) when (e is IOException || e is EndOfStreamException) { }
                    }
                });
            }
        }

        static byte[] ReadExact(Stream s, int n)
        {
            var buf = new byte[n];
            s.ReadExactly(buf, 0, n);
            return buf;
        }

        static byte[] ReadFile(string relative)
        {
            var path = Path.GetFullPath(Path.Combine(dataDir, relative.TrimStart('/', '\\')));
            return path.StartsWith(dataDir) && File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        static string[] ListDir(string relative)
        {
            var path = Path.GetFullPath(Path.Combine(dataDir, relative.TrimStart('/', '\\')));
            if (!path.StartsWith(dataDir) || !Directory.Exists(path)) return new string[0];
            return Directory.GetFileSystemEntries(path).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }

        static string Version() => File.ReadAllText(Path.Combine(dataDir, "version.txt")).Trim();

        // ===== DataClients.NetClient: one command a connection, replies in marked packets =====
        static void MarkedSession(NetworkStream s)
        {
            uint code = BitConverter.ToUInt32(ReadExact(s, 4));
            string val = "";
            if (code != 0)
            {
                if (code == 0x17) ReadExact(s, 1);
                int len = (int)BitConverter.ToUInt32(ReadExact(s, 4));
                val = Encoding.ASCII.GetString(ReadExact(s, len));
                ReadExact(s, 1);
            }
            var reply = new List<byte>();
            switch (code)
            {
                case 0x00: // version: one packet with no mark before it, then 0x00
                    reply.AddRange(Packet(cp866.GetBytes(Version())).Skip(1));
                    reply.Add(0x00);
                    break;
                case 0x04: // pasp_download: 0x01 and the stored passport
                    var pasp = ReadFile(val);
                    if (pasp != null) { reply.Add(0x01); reply.AddRange(pasp); }
                    break;
                case 0x15: // download_nh: the packet count, the packets; 0x00 for no file
                    var file = ReadFile(val);
                    if (file == null) reply.Add(0x00);
                    else
                    {
                        var chunks = file.Chunk(8192).ToArray();
                        reply.Add(0x02);
                        reply.AddRange(BitConverter.GetBytes((uint)chunks.Length));
                        foreach (var chunk in chunks) reply.AddRange(Packet(chunk));
                    }
                    break;
                case 0x17: // dir_browse: one packet an entry
                    var entries = ListDir(val);
                    reply.Add(0x02);
                    reply.AddRange(BitConverter.GetBytes((uint)entries.Length));
                    foreach (var entry in entries) reply.AddRange(Packet(cp866.GetBytes(entry)));
                    break;
            }
            reply.Add(0xFF);
            s.Write(reply.ToArray());
        }

        static IEnumerable<byte> Packet(byte[] data) =>
            new byte[] { 0x01 }.Concat(BitConverter.GetBytes((uint)data.Length)).Concat(data);

        // ===== DataClient.NETClient: a 4-byte code and CP866 text, many commands a connection =====
        static void PlainSession(NetworkStream s)
        {
            var buf = new byte[0x10000];
            while (true)
            {
                int n = s.Read(buf, 0, buf.Length);
                if (n < 4) return;
                uint code = BitConverter.ToUInt32(buf, 0);
                string val = cp866.GetString(buf, 4, n - 4);
                switch (code)
                {
                    case 0: // version
                        s.Write(cp866.GetBytes(Version()));
                        break;
                    case 8: // server_time
                        s.Write(BitConverter.GetBytes(DateTimeOffset.Now.ToUnixTimeSeconds()));
                        break;
                    case 11: // keep_alive: no reply
                        break;
                    case 23: // dir_browse
                        s.Write(cp866.GetBytes(string.Join(",", ListDir(val)) + ","));
                        break;
                    case 2: // download
                    case 21: // download_nh
                        // ",unix,idx,vdp-1[,pause]": the day file yyyyMMdd.vvi of that date
                        var p = val.Split(',');
                        var date = DateTimeOffset.FromUnixTimeSeconds(long.Parse(p[1])).LocalDateTime;
                        var name = $"{date:yyyyMMdd}.{int.Parse(p[3]) + 1:D2}{p[2]}";
                        s.Write(WithHead(ReadFile(name), 256));
                        break;
                    case 4: // pasp_download: the stored record, whose first 256 bytes are the head
                        s.Write(ReadFile(val) ?? WithHead(null, 256));
                        break;
                    case uint.MaxValue: // by_name
                        s.Write(WithHead(ReadFile(val), 32));
                        break;
                }
            }
        }

        static byte[] WithHead(byte[] data, int headSize)
        {
            data ??= new byte[0];
            var head = new byte[headSize];
            BitConverter.GetBytes((uint)data.Length).CopyTo(head, 0);
            return head.Concat(data).ToArray();
        }
    }
}
