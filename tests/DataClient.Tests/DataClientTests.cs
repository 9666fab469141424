/*
 * Exercises DataClient end to end after Recorder.Start has run. It covers tech cycle and analog
 * queries for furnace 3 and NETClient's calls over a live connection. It also covers STPClient's
 * server list and config file, and the decoders of ByteConverter and Configuration fed with
 * hand-built bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DataClient;
using DataClient.Struct;

public class DataClientTests
{
    private static readonly string ExampleConfig = Path.Combine(Recorder.Root, "DataClientExample", "Config", "config.json");

    /// <summary>
    /// xUnit builds a new instance for every test, so Recorder.Start runs before each one.
    /// </summary>
    public DataClientTests() => Recorder.Start();

    [Fact]
    public void Test2LogsTheConfiguredServers()
    {
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Test2.dll"))
        {
            WorkingDirectory = Path.Combine(Recorder.Root, "Test2"),
            RedirectStandardOutput = true,
        };
        using var p = Process.Start(info);
        var lines = p.StandardOutput.ReadToEnd().Split('\n');
        p.WaitForExit();

        // Test2's log must show the configured server being added and a warning about port -1, and
        // Hello World! must be its last non-empty line.
        Assert.Contains(lines, l => l.Contains("|TRACE|DataClient.STPClient|Server (name=recorder;ip=127.0.0.1;port=1071;dir=.) added."));
        Assert.Contains(lines, l => l.Contains("|WARN|DataClient.STPClient|Port incorrect: -1."));
        Assert.Equal("Hello World!", lines.Last(l => l.Length > 0));
    }

    [Fact]
    public void TechCyclesAndAnalogsOfAFurnace()
    {
        var stp = new STPClient(ExampleConfig);
        var day = new DateTime(2020, 7, 14);

        var cycles = stp.GetTechCyclesList(3, day, day.AddDays(1));
        // Three cycles fall on 14 July: plav at 01:00, cool_plav at 05:00 and unload_load at
        // 09:30.
        Assert.Equal(new[] { (day.AddHours(1), TechCycle.Oper.plav), (day.AddHours(5), TechCycle.Oper.cool_plav), (day.AddHours(9.5), TechCycle.Oper.unload_load) },
            cycles.Select(c => (c.start, c.Operation)));

        // Ids 0 and 0x22 come back in the order asked, as T1 and I1; T1 has three readings in the
        // 20 minutes, and every I1 reading is null.
        var analogs = stp.GetAnalogsList(3, day, day.AddMinutes(20), new[] { 0, 0x22 });
        Assert.Equal(new[] { "T1", "I1" }, analogs.Select(a => a.Item1.name));
        Assert.Equal(new double?[] { 100, 110, 120 }, analogs[0].Item2.Select(a => a.value));
        Assert.All(analogs[1].Item2, a => Assert.Null(a.value));

        // A range over two months reads both months' files.
        Assert.Equal(new[] { new DateTime(2020, 6, 10, 8, 0, 0), day.AddHours(1), day.AddHours(5) },
            stp.GetTechCyclesList(3, new DateTime(2020, 6, 1), day.AddHours(6)).Select(c => c.start));
    }

    [Fact]
    public void DirectServerCalls()
    {
        var net = new NETClient() { Ip = "127.0.0.1", Port = 1071 };
        Assert.True(net.Connect());

        Assert.StartsWith("STP TCP Server", net.Full_Version());
        Assert.InRange(net.Full_Server_Time(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        net.Full_Keep_Alive();
        Assert.Equal(new[] { "10-00-31-5.pasp", "19-00-31-6.pasp" }, net.Full_Dir_Browse("2020/07/13"));
        // Both downloads give a 256-byte head before 6 × 18 = 108 data bytes, while by-name reads
        // use a 32-byte head, so a missing file still answers 32 bytes.
        Assert.Equal(256 + 6 * 18, net.Full_Download_NH(new DateTime(2020, 7, 14), 3, 2).Length);
        Assert.Equal(256 + 6 * 18, net.Full_Download(new DateTime(2020, 7, 14), 3, 2).Length);
        Assert.Equal(32 + 4 * 9, net.Full_By_Name(@"TECH_C4\VDP3\VDP3_P202007.T_C").Length);
        var pasport = net.Full_Pasp_Download("2020/07/20/12-00-17-3.pasp");
        Assert.Equal(("17-3", "ВТ3-1", 2223), (pasport.nplav.TrimEnd('\0'), pasport.splav.TrimEnd('\0'), pasport.PaspByte?.Length));
        Assert.Equal(32, net.Full_By_Name("missing.file").Length);
        net.Close();

        Assert.True(net.Connect());
        Assert.StartsWith("STP TCP Server", net.Full_Version());
        net.Close();
    }

    [Fact]
    public void ReplySplitOverSegmentsIsReadWhole()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            stream.ReadExactly(new byte[4 + "2020".Length]);
            stream.Write(Encoding.ASCII.GetBytes("a.pasp,"));
            // The reply arrives in two writes 30 ms apart on a connection kept open 300 ms more,
            // and both names must still end up in one list.
            Thread.Sleep(30);
            stream.Write(Encoding.ASCII.GetBytes("b.pasp,"));
            Thread.Sleep(300);
        });
        var net = new NETClient() { Ip = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
        Assert.True(net.Connect());

        Assert.Equal(new[] { "a.pasp", "b.pasp" }, net.Full_Dir_Browse("2020"));
        net.Close();
        server.Wait();
        listener.Stop();
    }
}

public class ServerListTests
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which also serves as the folder that
    /// AddServer requires to exist.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("stp-").FullName;

    private STPClient Client(string json)
    {
        var conf = Path.Combine(dir, "config.json");
        File.WriteAllText(conf, json);
        return new STPClient(conf);
    }

    [Fact]
    public void AddChecksAddressPortFolderAndName()
    {
        var stp = Client("{}");
        // Refused in turn: an octet above 255, a port above 65535, a folder that does not exist
        // and an empty name; a second a is refused even with another address and port.
        Assert.False(stp.AddServer("a", "300.1.1.1", 1, dir));
        Assert.False(stp.AddServer("a", "127.0.0.1", 65536, dir));
        Assert.False(stp.AddServer("a", "127.0.0.1", 1, Path.Combine(dir, "missing")));
        Assert.False(stp.AddServer("", "127.0.0.1", 1, dir));
        Assert.True(stp.AddServer("a", "127.0.0.1", 1, dir));
        Assert.False(stp.AddServer("a", "127.0.0.2", 2, dir));
        Assert.Single(stp.ListServers);
    }

    [Fact]
    public void ChangeAndRemoveKeepTheListAndSelection()
    {
        var stp = Client("{}");
        stp.AddServer("a", "127.0.0.1", 1, dir);
        stp.AddServer("b", "127.0.0.1", 2, dir);
        // Entry 1 may not take entry 0's name a, and index 2 is past the end of a two-entry list.
        Assert.False(stp.ChangeServerById(1, "a", "127.0.0.1", 3, dir));
        Assert.False(stp.ChangeServerById(2, "c", "127.0.0.1", 3, dir));
        Assert.True(stp.ChangeServerByName("b", "127.0.0.3", 3, dir));
        Assert.Equal(("b", "127.0.0.3", 3), (stp.ListServers[1].name, stp.ListServers[1].ip, stp.ListServers[1].port));
        Assert.False(stp.RemoveServerByName("c"));
        // After entry 0 is removed, Server is b; once b is removed too, Server is null and
        // UseServer is -1.
        Assert.True(stp.RemoveServer(0));
        Assert.Equal("b", stp.Server.Value.name);
        Assert.True(stp.RemoveServerById(0));
        Assert.Null(stp.Server);
        Assert.Equal(-1, stp.UseServer);
    }

    [Fact]
    public void UseServerIsClampedToTheList()
    {
        var stp = Client("{}");
        // On an empty list any value reads back as -1; with three entries, values are clamped to
        // 0..2.
        stp.UseServer = 1;
        Assert.Equal(-1, stp.UseServer);
        foreach (var name in new[] { "a", "b", "c" }) stp.AddServer(name, "127.0.0.1", 1, dir);
        stp.UseServer = 7;
        Assert.Equal(2, stp.UseServer);
        stp.UseServer = -3;
        Assert.Equal(0, stp.UseServer);
        Assert.Equal("c", stp.GetServerNameById(2));
        Assert.Null(stp.GetServerNameById(3));
    }

    [Fact]
    public void ConfigEntriesWithMissingFieldsAreSkipped()
    {
        // Entries without ip or with a string port are dropped, a missing name becomes default,
        // and the later a replaces the earlier one in its place at the head.
        var stp = Client("{\"servers\": [" +
            "{\"name\": \"a\", \"ip\": \"127.0.0.1\", \"port\": 1, \"dir\": \".\"}," +
            "{\"name\": \"b\", \"port\": 2, \"dir\": \".\"}," +
            "{\"ip\": \"127.0.0.1\", \"port\": 3, \"dir\": \".\"}," +
            "{\"name\": \"a\", \"ip\": \"127.0.0.4\", \"port\": \"4\", \"dir\": \".\"}," +
            "{\"name\": \"a\", \"ip\": \"127.0.0.5\", \"port\": 5, \"dir\": \".\"}]}");

        Assert.Equal(new[] { ("a", "127.0.0.5", 5), ("default", "127.0.0.1", 3) }, stp.ListServers.Select(s => (s.name, s.ip, s.port)));
        Assert.Empty(Client("{\"servers\": {}}").ListServers);
        Assert.Empty(new STPClient(Path.Combine(dir, "none.json")).ListServers);
    }
}

public class DecodingTests
{
    [Fact]
    public void TechCycleRecordsDecodePackedDates()
    {
        // Two 9-byte records follow, each holding the operation, a big-endian year (0x07E4 =
        // 2020), day in the high and month in the low nibble, then hour and minute. In the first
        // record, 0x40 set on hour and minute still gives 05:30.
        var bytes = new byte[] { 12, 0x07, 0xE4, (14 << 4) | 7, 0x40 | 5, 0x40 | 30, 0, 0, 0, 1, 0x07, 0xE4, (3 << 4) | 2, 23, 59, 0, 0, 0 };
        var cycles = ByteConverter.BytesToTechcycles(bytes);

        Assert.Equal((TechCycle.Oper.cool_plav, new DateTime(2020, 7, 14, 5, 30, 0), (sbyte?)5), (cycles[0].Operation, cycles[0].start, cycles[0].index));
        Assert.Equal(new DateTime(2020, 2, 3, 23, 59, 0), cycles[1].start);
        // A 10-byte buffer gives null, and so does a record whose day and month nibbles are 0.
        Assert.Null(ByteConverter.BytesToTechcycles(new byte[10]));
        Assert.Null(ByteConverter.BytesToTechcycle(new byte[] { 1, 0x07, 0xE4, 0, 0, 0, 0, 0, 0 }));
    }

    [Fact]
    public void TimeLineRecordsSkipTheirExtraBytes()
    {
        // Records start with month, day, hour and minute, with the year taken from the base date;
        // the 0xAA and 0xBB after the first record's values must be skipped to find the second
        // record at 01:03.
        var bytes = new byte[] { 7, 14, 1, 2, 2, 5, 255, 0, 0, 0, 0, 0, 0, 0, 9, 0xAA, 0xBB, 7, 14, 1, 3, 0, 6, 1, 1, 1, 1, 1, 1, 1, 1, 1, 7 };
        var line = ByteConverter.BytesToTimeLine(bytes, new DateTime(2020, 1, 1));

        Assert.Equal(new[] { new DateTime(2020, 7, 14, 1, 2, 0), new DateTime(2020, 7, 14, 1, 3, 0) }, line.Select(l => l.Item1));
        Assert.Equal(new byte?[] { 5, null, 0, 0, 0, 0, 0, 0, 0, 9 }, line[0].Item2);
        Assert.Equal((byte?)6, line[1].Item2[0]);
    }

    [Fact]
    public void SensorsConfDefinesTheRobotsAnalogs()
    {
        var dir = Directory.CreateTempSubdirectory("conf-").FullName;
        File.WriteAllText(Path.Combine(dir, "analog_list_vdp1.json"), "[]");
        // RU9's single entry and the trailing three-field @(ДАТ) give no analog; the three RUK
        // entries come back ordered by id.
        File.WriteAllText(Path.Combine(dir, "vdc4_sensors.conf"),
            "[END_VDC_COLLECTION]\nRU9=x\n@(ДАТ) 9 9 skip s m 0 - 1 - 0 - 1\n" +
            "RUK=x\n@(ТЭП) 2 4294967295 U s V 0 - 80 - 0 - 1 @(СТ) 1 3 I s A -5 - 50.5 - 2 - 0.1 1 @(ДИС) 3 5 D s - 0 - 1 - 0 - 1 @(ДАТ) 0 0 short\n");

        File.WriteAllText(Path.Combine(dir, "vdc1_sensors.conf"), "[END_VDC_COLLECTION]\nRU6=x\n@(ДАТ) 5 5 T s C 0 - 1 - 0 - 1\n");

        var all = Configuration.InitAnalogList(dir, new[] { 1, 4 });
        var analogs = all[4];

        Assert.Equal(new[] { (0x21, "I"), (0x42, "U"), (0x83, "D") }, analogs.Select(a => (a.id, a.name)));
        // The numbers after I's unit give min -5, max 50.5, zero 2 and mul 0.1, and its final 1
        // sets logarithm; D lacks that field.
        Assert.Equal((-5.0, 50.5, 2.0, 0.1, true), (analogs[0].min, analogs[0].max, analogs[0].zero, analogs[0].mul, analogs[0].logarithm));
        Assert.Equal(new[] { 3 }, analogs[0].byteId);
        // A byte number of 4294967295 leaves U with a null byteId, while I's 3 becomes its single
        // byte.
        Assert.Null(analogs[1].byteId);
        Assert.False(analogs[2].logarithm);
        // Furnace 1 takes T from vdc1_sensors.conf although analog_list_vdp1.json holds an empty
        // list.
        Assert.Equal(new[] { "T" }, all[1].Select(a => a.name));
    }
}
