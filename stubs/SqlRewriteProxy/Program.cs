// Stand-in for Sybase SQL Anywhere's dialect, which can't be had here: a proxy between the
// PostgreSQL ODBC driver and PostgreSQL that rewrites the one construct PostgreSQL lacks,
// "select top N ..." into "select ... limit N", in simple queries ('Q') and prepared ones ('P').
// Every other message passes through untouched, so PostgreSQL does the real work.
// Usage: SqlRewriteProxy [listen port, 2638] [PostgreSQL host, 127.0.0.1] [PostgreSQL port, 5432]
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SqlRewriteProxy
{
    public static class Program
    {
        /// <summary>
        /// Only a TOP with a literal count right after the leading select is rewritten, so a TOP
        /// inside a subquery reaches PostgreSQL unchanged and fails there, whereas SQL Anywhere
        /// accepts it.
        /// </summary>
        private static readonly Regex Top = new Regex(@"^(\s*select\s+)top\s+(\d+)\s+(.*?)(\s*;?\s*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 2638;
            string host = args.Length > 1 ? args[1] : "127.0.0.1";
            int pgPort = args.Length > 2 ? int.Parse(args[2]) : 5432;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"Rewriting on 127.0.0.1:{port} for {host}:{pgPort}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => Session(client, host, pgPort));
            }
        }

        public static string Rewrite(string sql)
        {
            var m = Top.Match(sql);
            return m.Success ? $"{m.Groups[1].Value}{m.Groups[3].Value} limit {m.Groups[2].Value}{m.Groups[4].Value}" : sql;
        }

        private static async Task Session(TcpClient client, string host, int pgPort)
        {
            using (client)
            using (var server = new TcpClient())
            {
                try
                {
                    var c = client.GetStream();
                    // SSL and GSS encryption requests are declined here, so the rest stays readable.
                    byte[] startup;
                    while (true)
                    {
                        var len = await ReadExact(c, 4);
                        startup = len.Concat(await ReadExact(c, BinaryPrimitives.ReadInt32BigEndian(len) - 4)).ToArray();
                        int code = BinaryPrimitives.ReadInt32BigEndian(startup.AsSpan(4));
                        if (code != 80877103 && code != 80877104) break;
                        await c.WriteAsync(new[] { (byte)'N' });
                    }
                    await server.ConnectAsync(host, pgPort);
                    var s = server.GetStream();
                    await s.WriteAsync(startup);
                    var back = s.CopyToAsync(c);
                    while (true)
                    {
                        var head = await ReadExact(c, 5);
                        var body = await ReadExact(c, BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(1)) - 4);
                        if (head[0] == 'Q') body = Zero(Rewrite(Text(body, 0, out _)));
                        else if (head[0] == 'P')
                        {
                            string name = Text(body, 0, out int next);
                            string sql = Text(body, next, out int rest);
                            body = Zero(name).Concat(Zero(Rewrite(sql))).Concat(body.Skip(rest)).ToArray();
                        }
                        BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(1), body.Length + 4);
                        await s.WriteAsync(head.Concat(body).ToArray());
                        if (head[0] == 'X') break;
                    }
                    await back;
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is EndOfStreamException) { }
            }
        }

        private static string Text(byte[] b, int from, out int next)
        {
            int end = Array.IndexOf(b, (byte)0, from);
            next = end + 1;
            return Encoding.UTF8.GetString(b, from, end - from);
        }

        private static byte[] Zero(string text) => Encoding.UTF8.GetBytes(text).Append((byte)0).ToArray();

        private static async Task<byte[]> ReadExact(Stream s, int n)
        {
            var buf = new byte[n];
            await s.ReadExactlyAsync(buf, 0, n);
            return buf;
        }
    }
}
