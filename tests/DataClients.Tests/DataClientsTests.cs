/*
 * Tests the data clients and the converters that parse their bytes and text. DataClientsTests
 * builds an STPClient from a NetClient aimed at the local recorder server and a FileClient rooted
 * at a fresh temp archive. A day packed into that archive is read from its tar or tar.gz, and the
 * other days come from the server. Pack writes such archives, and Unix turns a local time into the
 * timestamps the rows carry. Serve answers one command with hand-made bytes so that cut-off
 * transfers can be shown to throw. STPConverterTests feeds raw bytes to the converters and checks
 * the events, cycles, protect records and analog and discrete series they return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DataClients;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using SupportClasses;

public class DataClientsTests
{
    /// <summary>
    /// Each instance gets its own folder, and xUnit creates a new instance for each test, so tests
    /// never see each other's archives.
    /// </summary>
    private readonly string archive = Path.Combine(Path.GetTempPath(), "vdp-archive-" + Guid.NewGuid().ToString("N"));

    public DataClientsTests()
    {
        // Recorder.Start acts only once per test run and points STP_SERVER at the local server
        // before any client is built.
        Recorder.Start();
        Directory.CreateDirectory(archive);
    }

    private STPClient Client() => new STPClient(new NetClient("127.0.0.1"), new FileClient(archive));

    /// <summary>
    /// Local time here is five hours ahead of UTC, so 2019-01-05 10:00 becomes 05:00 UTC, counted
    /// in seconds from 1970-01-01 00:00; Epoch5 in STPConverterTests undoes the same shift.
    /// </summary>
    private static int Unix(DateTime local) => (int)(local.AddHours(-5) - new DateTime(1970, 1, 1)).TotalSeconds;

    private void Pack(DateTime day, ushort vdp, string fileName, string text, bool gzip)
    {
        // Removes any file of this name from the shared temp folder, so the day is read from the
        // archive packed below and not from a file an earlier test left there.
        File.Delete(Path.Combine(TempDir.GetTempDirectory(), fileName));
        // The archive layout is root/yyyy/MM/dd/NN.tar or NN.tar.gz, where NN is the two-digit VDP
        // number; VDP 7 on 2019-01-05 gives 2019/01/05/07.tar.
        string dir = Path.Combine(archive, day.ToString("yyyy"), day.ToString("MM"), day.ToString("dd"));
        Directory.CreateDirectory(dir);
        byte[] data = Encoding.ASCII.GetBytes(text);
        // The tar writer sits on the gzip stream only for .tar.gz. The usings dispose tar, then
        // gzip, then the file, so each layer flushes into the next before the file closes.
        using (Stream file = File.Create(Path.Combine(dir, vdp.ToString("D2") + (gzip ? ".tar.gz" : ".tar"))))
        using (Stream outer = gzip ? new GZipOutputStream(file) : file)
        using (var tar = new TarOutputStream(outer, Encoding.ASCII))
        {
            var entry = TarEntry.CreateTarEntry(fileName);
            // The size goes into the tar header that PutNextEntry writes, so it must be set first.
            entry.Size = data.Length;
            tar.PutNextEntry(entry);
            tar.Write(data, 0, data.Length);
            tar.CloseEntry();
        }
    }

    [Fact]
    public void DayFilesComeFromTarAndTarGzArchives()
    {
        // A row holds a tab-separated mark, the Unix time, and an id followed by its text; 3 from
        // tar gives id 3 and value from tar.
        Pack(new DateTime(2019, 1, 5), 7, "20190105.070", $"x\t{Unix(new DateTime(2019, 1, 5, 10, 0, 0))}\t3 from tar\n", false);
        Pack(new DateTime(2019, 1, 6), 7, "20190106.070", $"x\t{Unix(new DateTime(2019, 1, 6, 11, 0, 0))}\t4 from gz\n", true);

        // The range spans both days, so one query reads the plain tar of the 5th and the gzipped
        // tar of the 6th.
        var events = Client().GetIshData(new DateTime(2019, 1, 5), new DateTime(2019, 1, 6, 23, 0, 0), 7);

        Assert.Equal(new[] { "from tar", "from gz" }, events.Select(e => e.value));
        // 11:00 local, packed through Unix, comes back as 11:00, so the read undoes the five-hour
        // shift.
        Assert.Equal(new DateTime(2019, 1, 6, 11, 0, 0), events[1].time);
    }

    [Fact]
    public void IshDataFromTheServerWhenTheArchiveLacksTheDay()
    {
        // No archive for 2020-07-13 exists under this temp root, so these events can only come
        // from the recorder server.
        var events = Client().GetIshData(new DateTime(2020, 7, 13), new DateTime(2020, 7, 13, 23, 59, 59), 1);

        Assert.Equal(new ushort[] { 0, 5, 0 }, events.Select(e => e.id));
        Assert.Equal("ABC-XYZ-32-031", events[0].value);
        Assert.Equal("Плавка начата", events[1].value);
    }

    [Fact]
    public void TechCyclesOfADayFromTheServer()
    {
        var day = new DateTime(2020, 7, 14);
        var cycles = Client().GetTechCycle(day, day.AddDays(1).AddMilliseconds(-1), 1);

        Assert.Equal(new[] { 10, 12, 1, 8, 10 }, cycles.Select(c => (int)c.index));
        Assert.Equal(day.AddHours(2), cycles[1].start);
        Assert.Equal(day.AddHours(6), cycles[1].end);
        // The last cycle is still open at the end of the range, and it ends exactly at the
        // requested end, one millisecond before midnight.
        Assert.Equal(day.AddDays(1).AddMilliseconds(-1), cycles[4].end);
    }

    [Fact]
    public void ProtectDataOfADayFromTheServer()
    {
        var protects = Client().GetProtectData(new DateTime(2020, 7, 13, 11, 0, 0), new DateTime(2020, 7, 13, 18, 0, 0), 1);

        Assert.Equal(new[] { (72, 15), (5, 1), (72, 12) }, protects.Select(p => (p.id, p.value)));
        Assert.Equal(new DateTime(2020, 7, 13, 14, 0, 0), protects[2].time);
    }

    [Fact]
    public void AnalogAndDiscreteDataFromTheServer()
    {
        var day = new DateTime(2020, 7, 14);
        var data = Client().GetAnalogDiscret(day, day.AddDays(1).AddMilliseconds(-1), 1);

        Assert.Contains(Tuple.Create(day.AddHours(2.5), (double?)50.0), data.an[13]);
        Assert.Equal(new bool?[] { false, true, false, true, false, true, false, true, false }, data.di[22].Select(d => d.Item2));
        Assert.Equal(day.AddHours(4), data.di[22][2].Item1);
    }

    [Fact]
    public void PassportsListedAndDownloaded()
    {
        var client = Client();
        var list = client.GetListPasport(new DateTime(2020, 7, 13));

        // Each passport is listed as its melt name and its archive path, and GetPasport takes the
        // path.
        Assert.Equal(new[] { ("00-31-5", "2020/07/13/10-00-31-5.pasp"), ("00-31-6", "2020/07/13/19-00-31-6.pasp") }, list);
        var pasport = client.GetPasport(list[0].Item2);
        Assert.Equal(new DateTime(2020, 7, 13, 10, 0, 0), pasport.time_start);
        Assert.Equal(new DateTime(2020, 7, 13, 18, 0, 0), pasport.time_end);
        Assert.Equal(1, pasport.numVDP);
        Assert.Equal(1528, pasport.byteArr.Length);
    }

    [Fact]
    public void ConnectionCheckedByTheVersionBanner()
    {
        Assert.True(Client().CheckConnection());
        // Nothing listens on port 1, so the check returns false rather than throwing.
        Assert.False(new STPClient(new NetClient("127.0.0.1", 1), new FileClient(archive)).CheckConnection());
    }

    // A server of one connection: it reads the 10-byte command, writes the reply and closes.
    private static int Serve(params byte[][] reply)
    {
        // Port 0 lets the system pick a free port, which is returned once the listener has
        // started. Accepting runs on a background task, so the caller connects after Serve
        // returns.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() =>
        {
            using (var client = listener.AcceptTcpClient())
            {
                // The whole 10-byte command is read before any reply byte is written.
                client.GetStream().ReadExactly(new byte[10]);
                client.GetStream().Write(reply.SelectMany(r => r).ToArray());
            }
            listener.Stop();
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    [Fact]
    public void IncompleteTransfersThrow()
    {
        // A packet is the 0x01 mark, a four-byte little-endian length of 4, and then four payload
        // bytes.
        byte[] packet = { 0x01, 4, 0, 0, 0, 1, 2, 3, 4 };
        // Two packets announced, one sent, then the end mark.
        Assert.ThrowsAny<Exception>(() => new NetClient("127.0.0.1", Serve(new byte[] { 0x02, 2, 0, 0, 0 }, packet, new byte[] { 0xFF })).SocketWork(NetClient.Cmd.download_nh, "x"));
        // The connection closes where the next mark should be.
        Assert.ThrowsAny<Exception>(() => new NetClient("127.0.0.1", Serve(new byte[] { 0x02, 1, 0, 0, 0 }, packet)).SocketWork(NetClient.Cmd.download_nh, "x"));
        // The connection closes inside the passport.
        var head = new byte[16];
        head[15] = 1;
        Assert.ThrowsAny<Exception>(() => new NetClient("127.0.0.1", Serve(new byte[] { 0x01 }, head, new byte[100])).SocketWork(NetClient.Cmd.pasp_download, "x"));
        // The same shortfall, four packets announced and one sent before the close, through the
        // NetClient class of the STP namespace.
        Assert.ThrowsAny<Exception>(() => new STP.NetClient("127.0.0.1", Serve(new byte[] { 0x02, 4, 0, 0, 0 }, packet)).SocketWork(STP.NetClient.Cmd.download_nh, "x"));
    }

    [Fact]
    public void ErrorsAreLoggedByDefault()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Console.Out is restored before the assert, so a failing assert can't leave later output
        // going into the StringWriter.
        Console.SetOut(output);
        Logger.Add("furnace lost", Logger.Level.error);
        Console.SetOut(console);

        // The logged line carries the message after a tab, and the error level needs no extra
        // setting to be written.
        Assert.Contains("\tfurnace lost", output.ToString());
    }

    [Fact]
    public void TechCyclesOfTheSameOperationMergeAndEndAtTheFirstCycleAfterTheRange()
    {
        var day = new DateTime(2019, 2, 10);
        // VDP 8 rows hold the cycle index, a zero field and the Unix time: 10 at 01:00 and 02:00,
        // 12 at 03:00, and 1 at 05:00.
        Pack(day, 8, "20190210.083", string.Join("", new[] { (10, 1), (10, 2), (12, 3), (1, 5) }
            .Select(c => $"{c.Item1}\t0\t{Unix(day.AddHours(c.Item2))}\n")), false);
        // A 10 row at 02:00 on the next day, which doesn't show up as a separate cycle in the
        // result.
        Pack(day.AddDays(1), 8, "20190211.083", $"10\t0\t{Unix(day.AddHours(26))}\n", false);

        var cycles = Client().GetTechCycle(day, day.AddHours(4), 8);

        // The two 10 rows merge into one cycle from 01:00 to 03:00, where 12 starts. Cycle 12 runs
        // past the 04:00 range end and closes at 05:00, where the first row after the range
        // begins.
        Assert.Equal(new[] { 1, 10, 12 }, cycles.Select(c => (int)c.index));
        Assert.Equal((day.AddHours(1), day.AddHours(3)), (cycles[1].start, cycles[1].end));
        Assert.Equal(day.AddHours(5), cycles[2].end);
    }
}

public class STPConverterTests
{
    /// <summary>
    /// Converter times are Unix seconds counted from 05:00 on 1970-01-01, the same five-hour shift
    /// that Unix applies in DataClientsTests.
    /// </summary>
    private static readonly DateTime Epoch5 = new DateTime(1970, 1, 1, 5, 0, 0);

    [Fact]
    public void IshRowsSkipShortRowsAndKeepMultiWordValues()
    {
        // Code page 866 is not built into .NET Core, so its provider must be registered before
        // GetEncoding(866).
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The first row has only two fields and is skipped. In the second row each field after the
        // time is an id with optional text, and the empty field yields nothing.
        var text = "short\trow\nx\t60\t7 на загрузке\t\t9\n";
        var events = STPConverter.IshData(Encoding.GetEncoding(866).GetBytes(text));

        Assert.Equal(new[] { ((ushort)7, "на загрузке"), ((ushort)9, "") }, events.Select(e => (e.id, e.value)));
        Assert.All(events, e => Assert.Equal(Epoch5.AddSeconds(60), e.time));
        // A row that fails to parse stops the parser with what it had.
        Assert.Single(STPConverter.IshData(Encoding.ASCII.GetBytes("x\t60\t1 a\nx\tbad\t2 b\n")));
    }

    [Fact]
    public void TechCycleRowsChainTheirEnds()
    {
        // The row no has no tabs and is skipped. Each cycle ends where the next one starts, so
        // cycle 10 ends at 3600 s, which is 01:00 after Epoch5.
        var cycles = STPConverter.TechCycle(Encoding.ASCII.GetBytes("10\t0\t0\nno\n12\t0\t3600\n1\t0\t7200\t9\n"));

        Assert.Equal(2, cycles.Length);
        Assert.Equal(Epoch5.AddHours(1), cycles[0].end);
        // The four-field row adds no cycle, so cycle 12 has no successor and its end stays
        // default.
        Assert.Equal(default(DateTime), cycles[1].end);
    }

    [Fact]
    public void ProtectRecordsReadFractionAndTerminator()
    {
        // A record is four-byte seconds and four-byte nanoseconds (500000000 gives 500 ms), then
        // id and value byte pairs up to 0xFF; the trailing int 20 produces no record.
        var bytes = new List<byte>();
        bytes.AddRange(BitConverter.GetBytes(10));
        bytes.AddRange(BitConverter.GetBytes(500000000));
        bytes.AddRange(new byte[] { 72, 3, 5, 4, 0xFF });
        bytes.AddRange(BitConverter.GetBytes(20));
        var protects = STPConverter.ProtectData(bytes.ToArray());

        Assert.Equal(new[] { (72, 3), (5, 4) }, protects.Select(p => (p.id, p.value)));
        Assert.Equal(Epoch5.AddSeconds(10).AddMilliseconds(500), protects[0].time);
    }

    [Fact]
    public void ByteMatrixFollowsControlCodes()
    {
        var day = new DateTime(2020, 1, 1, 13, 0, 0);
        // 0xFB carries a four-byte time in half-seconds, so 7 gives 3.5 s after midnight of the
        // day. Each address/value pair then fills that slot of the matrix, and 0xFF closes the
        // row.
        var bytes = new List<byte> { 0xFB };
        bytes.AddRange(BitConverter.GetBytes(7));
        bytes.AddRange(new byte[] { 2, 0x11, 0xFF, 0xFE });
        bytes.AddRange(BitConverter.GetBytes((short)4));
        bytes.AddRange(new byte[] { 0, 0x22, 0xFF, 0xFC });
        bytes.AddRange(BitConverter.GetBytes(100));
        bytes.Add(0xFF);

        var rows = STPConverter.GetADByteMatrix(day, bytes.ToArray());

        // Row 1 keeps address 2 from row 0 and adds address 0, so values carry over from row to
        // row. The row after 0xFC's 100 half-seconds falls at 50 s.
        Assert.Equal(new[] { 3.5, 6.0, 7.0, 50.0 }, rows.Select(r => (r.time - day.Date).TotalSeconds));
        Assert.Equal(new byte?[] { null, null, 0x11 }, rows[0].matrix);
        Assert.Equal(new byte?[] { 0x22, null, 0x11 }, rows[1].matrix);
        Assert.Empty(rows[2].matrix);
        Assert.Empty(rows[3].matrix);
    }

    [Fact]
    public void AnalogsClampAndCollapseRunsDiscretesKeepChanges()
    {
        var t = new DateTime(2020, 1, 1);
        // Row puts analog 0 as a little-endian short in bytes 0 and 1, and the discrete byte at
        // index 32 of a 33-byte matrix.
        byte?[] Row(short an0, byte di) { var m = new byte?[33]; BitConverter.GetBytes(an0).Select(b => (byte?)b).ToArray().CopyTo(m, 0); m[32] = di; return m; }
        var rows = new List<ByteMatrix>
        {
            new ByteMatrix { time = t, matrix = Row(50, 0) },
            new ByteMatrix { time = t.AddSeconds(1), matrix = Row(50, 1) },
            new ByteMatrix { time = t.AddSeconds(2), matrix = Row(50, 1) },
            new ByteMatrix { time = t.AddSeconds(3), matrix = Row(50, 1) },
            new ByteMatrix { time = t.AddSeconds(4), matrix = Row(-20, 0) },
            new ByteMatrix { time = t.AddSeconds(5), matrix = Row(20000, 0) },
            new ByteMatrix { time = t.AddSeconds(6), matrix = new byte?[1] },
        };

        var result = STPConverter.AnalogDiscret(rows, 1);

        // Raw 50 reads as 5. The run of four equal samples keeps only its first and last (0 s and
        // 3 s). -20 is clamped to 0, 20000 (2000) is clamped to 1000, and the one-byte matrix
        // gives null.
        Assert.Equal(new double?[] { 5, 5, 0, 1000, null }, result.an[0].Select(a => a.Item2));
        Assert.Equal(t.AddSeconds(3), result.an[0][1].Item1);
        // Discretes keep only changes: false at 0 s, true at 1 s, nothing for the unchanged 2 s
        // and 3 s, false at 4 s, and null for the short row at 6 s.
        Assert.Equal(new bool?[] { false, true, false, null }, result.di[0].Select(d => d.Item2));
        Assert.Equal(new[] { 0, 1, 4, 6 }, result.di[0].Select(d => d.Item1.Second));
    }
}
