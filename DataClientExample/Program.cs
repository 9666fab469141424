/*
 * Walks through DataClient's calls against a recorder server. It first edits STPClient's server
 * list in memory and picks the first entry. It then talks to that server directly through
 * NETClient, and finally asks STPClient for furnace 3's tech cycles and analog series. If the
 * direct connection fails, the program returns before the STPClient queries.
 */
using System;
using System.Linq;
using DataClient;

namespace DataClientExample
{
    /// <summary>
    /// Shows DataClient's calls against a recorder server: the server list from
    /// Config/config.json, direct server calls (one passport download), and furnace 3's tech cycles and analog series.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Every level from Trace to Fatal, from every logger, goes to the console as
            // LEVEL|message.
            var config = new NLog.Config.LoggingConfiguration();
            config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, new NLog.Targets.ConsoleTarget() { Layout = "${level:uppercase=true}|${message}" }, "*");
            NLog.LogManager.Configuration = config;

            var stp = new STPClient();
            // The spare entry is only for the demo: it is changed, listed and removed before any
            // server is used.
            stp.AddServer("spare", "127.0.0.1", 1071, "Config");
            stp.ChangeServerByName("spare", "127.0.0.1", 1071, ".");
            Console.WriteLine("Servers: " + string.Join(", ", stp.ListServers.Select(s => $"{s.name}={s.ip}:{s.port}")));
            stp.RemoveServerByName("spare");
            stp.UseServer = 0;
            // With an empty server list UseServer stays -1 and Server is null, so Value throws
            // InvalidOperationException here.
            var server = stp.Server.Value;
            Console.WriteLine($"Using {server.name} ({server.ip}:{server.port})");

            var net = new NETClient() { Ip = server.ip, Port = server.port };
            if (!net.Connect()) { Console.WriteLine("Server not reachable."); return; }
            Console.WriteLine("Version: " + net.Full_Version());
            Console.WriteLine("Server time: " + net.Full_Server_Time().ToString("yyyy.MM.dd HH:mm:ss"));
            net.Full_Keep_Alive();
            Console.WriteLine("2020/07/13: " + string.Join(", ", net.Full_Dir_Browse("2020/07/13")));
            var pasport = net.Full_Pasp_Download("2020/07/20/12-00-17-3.pasp");
            // TrimEnd drops any trailing NUL characters from the melt and alloy fields.
            Console.WriteLine($"Passport: melt {pasport.nplav.TrimEnd('\0')}, alloy {pasport.splav.TrimEnd('\0')}");
            net.Close();

            var start = new DateTime(2020, 7, 14);
            foreach (var tc in stp.GetTechCyclesList(3, start, start.AddDays(1)))
                Console.WriteLine($"Tech cycle {tc.start:yyyy.MM.dd HH:mm} {tc.Operation}");
            foreach (var (conf, values) in stp.GetAnalogsList(3, start, start.AddMinutes(30)))
                Console.WriteLine($"{conf.name} ({conf.measure}): " + string.Join(" ", values.Select(v => $"{v.date:HH:mm}={v.value}")));
        }
    }
}
