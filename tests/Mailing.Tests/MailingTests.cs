/*
 * Tests the Mailing program end to end, along with the report pieces behind it. MailingTests runs
 * the built Mailing.dll as a child process against the local recorder server and a local SMTP
 * server that stores each received mail as a file, then checks the reports written and the mails
 * sent. SZOReportTests renders a long report directly through CreatePDF and counts its pages with
 * pdftotext. SZOWorksTests packs tar archives of tech cycles and byte snapshots under FileClient's
 * default root and checks which works CollectData finds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using DataClients;
using ICSharpCode.SharpZipLib.Tar;
using Mailing;
using SupportClasses;

public class MailingTests : IDisposable
{
    /// <summary>
    /// The Mailing process's working folder, holding the fonts, mail.list, the reports it writes
    /// and the Maildir.
    /// </summary>
    private readonly string work = Directory.CreateTempSubdirectory("mailing-").FullName;
    private readonly Process smtp;

    public MailingTests()
    {
        Recorder.Start();
        CopyFonts(work);
        // Addresses on a line are separated by spaces. The tests expect one mail for each of the
        // two valid addresses, the mixed-case one in lower case, and none for not-an-address.
        File.WriteAllText(Path.Combine(work, "mail.list"), "boss@plant.example not-an-address\nOps@Plant.example boss@plant.example\n");
        // A mail server of its own on 127.0.0.2:25, writing what it receives into a Maildir.
        smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.2:25 -c aiosmtpd.handlers.Mailbox {work}/box"));
        // Waits up to ten seconds, 100 tries at 100 ms, for the mail server to accept connections.
        for (int i = 0; i < 100; i++)
        {
            try { using (new System.Net.Sockets.TcpClient("127.0.0.2", 25)) break; }
            catch (System.Net.Sockets.SocketException) { System.Threading.Thread.Sleep(100); }
        }
    }

    // Liberation Serif as the Times New Roman files the report loads from its working folder.
    internal static void CopyFonts(string dir)
    {
        var fonts = "/usr/share/fonts/truetype/liberation/LiberationSerif-";
        foreach (var (from, to) in new[] { ("Regular", "times"), ("Bold", "timesbd"), ("Italic", "timesi"), ("BoldItalic", "timesbi") })
            File.Copy(fonts + from + ".ttf", Path.Combine(dir, to + ".ttf"), true);
    }

    public void Dispose()
    {
        // Each test instance starts its own mail server, so each one stops it here.
        smtp.Kill();
        smtp.WaitForExit();
    }

    private string Run(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardOutput = true };
        // ArgumentList passes each argument as given, with no quoting to build.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Mailing.dll"));
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment["STP_SERVER"] = "127.0.0.1";
        info.Environment["SMTP_HOST"] = "127.0.0.2";
        using var p = Process.Start(info);
        // Output is read to its end before WaitForExit, so a full pipe can't stall the child.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>
    /// Each delivered mail is a file in box/new; GetFiles throws if that folder has not been
    /// created yet.
    /// </summary>
    private string[] Mails() => Directory.GetFiles(Path.Combine(work, "box", "new")).Select(File.ReadAllText).ToArray();

    [Fact]
    public void SZOReportRenderedAndMailed()
    {
        Run("SZO", "2020.07.14", "mail.list");

        var pdf = Path.Combine(work, "SZO", "2020-07-14.pdf");
        var text = Process.Start(new ProcessStartInfo("pdftotext", $"{pdf} -") { RedirectStandardOutput = true }).StandardOutput.ReadToEnd();
        Assert.Contains("Работа SZO печи №01", text);
        Assert.Contains("Охлаждение печи", text);
        Assert.Contains("Общее время работы SZO печи №01: 02:00:00", text);
        Assert.DoesNotContain("печи №02", text);
        var mails = Mails();
        // Takes each mail's To header after its four-character prefix; sorting makes the check
        // ignore delivery order.
        Assert.Equal(new[] { "boss@plant.example", "ops@plant.example" }, mails.Select(m => m.Split('\n').First(l => l.StartsWith("To: "))[4..].Trim()).OrderBy(x => x));
        Assert.All(mails, m => Assert.Contains("name=2020-07-14.pdf", m));
    }

    [Fact]
    public void NTC1ListWrittenAndMailed()
    {
        // A date range followed by the list; the text file is named after both ends of the range.
        Run("NTC1", "2020.07.07", "2020.07.14", "mail.list");

        // The melt line with its start and end, followed by its protect events as time and value.
        Assert.Equal(new[]
        {
            "00-31-5\t2020.07.13 10:00:00.00\t2020.07.13 18:00:00.00",
            "2020.07.13 12:00:00.00\t15",
            "2020.07.13 14:00:00.00\t12",
        }, File.ReadAllLines(Path.Combine(work, "NTC1", "20200707-20200714.txt")));
        Assert.Equal(2, Mails().Count(m => m.Contains("name=20200707-20200714.txt")));
    }

    [Fact]
    public void NoMatchingMeltMailsTheNote()
    {
        // No melt falls in this range, so no file is written, yet each recipient still gets a mail
        // with no attachment.
        Run("NTC1", "2020.07.01", "2020.07.03", "mail.list");

        Assert.False(File.Exists(Path.Combine(work, "NTC1", "20200701-20200703.txt")));
        Assert.Equal(2, Mails().Length);
        Assert.All(Mails(), m => Assert.DoesNotContain("Content-Disposition: attachment", m));
    }

    [Fact]
    public void WrongArgumentsAreTold()
    {
        // Each wrong call prints its message: no arguments, an SZO call with no date, and a month
        // of 14.
        Assert.Equal("Need params.", Run().Trim());
        Assert.StartsWith("Wrong format\n", Run("SZO", "mail.list"));
        Assert.StartsWith("Wrong format data\n", Run("NTC1", "2020.07.07", "2020.14.14", "mail.list"));
        // Passes when the Maildir was never created or holds no mail.
        Assert.False(Directory.Exists(Path.Combine(work, "box", "new")) && Mails().Length > 0);
    }
}

public class SZOReportTests
{
    [Fact]
    public void ATableLongerThanAPageRepeatsOnlyItsHeading()
    {
        // The report loads its fonts from the current folder, so they are copied there.
        MailingTests.CopyFonts(Directory.GetCurrentDirectory());
        var day = new DateTime(2001, 1, 1);
        // Forty half-hour cycles, each with a 20-minute work, make a table too long for one page.
        var works = Enumerable.Range(0, 40).Select(h => new SZOWork
        {
            tc = new TechCycle { index = TechCycle.Operation.cool_plav, start = day.AddMinutes(30 * h), end = day.AddMinutes(30 * h + 30) },
            tStart = day.AddMinutes(30 * h),
            tEnd = day.AddMinutes(30 * h + 20),
        }).ToList();

        CreatePDF.PDFSZO(new List<List<SZOWork>> { works }, day);

        var pdf = Path.Combine(Directory.GetCurrentDirectory(), "SZO", "2001-01-01.pdf");
        // pdftotext separates pages with form feeds, and blank pieces such as the one after the
        // last page are dropped.
        var pages = Process.Start(new ProcessStartInfo("pdftotext", $"{pdf} -") { RedirectStandardOutput = true }).StandardOutput.ReadToEnd()
            .Split('\f').Where(p => p.Trim().Length > 0).ToArray();
        Assert.Equal(2, pages.Length);
        // Each page repeats the column heading once, while the first row appears only once in the
        // whole document.
        Assert.All(pages, p => Assert.Single(p.Split('\n'), l => l == "Начало тех. цикла"));
        Assert.Single(pages.SelectMany(p => p.Split('\n')), l => l == "2001.01.01 00:00:00");
    }
}

public class SZOWorksTests
{
    private static readonly DateTime Day = new DateTime(2019, 3, 1);

    /// <summary>
    /// The same five-hour shift from local time to Unix seconds as in DataClientsTests.
    /// </summary>
    private static int Unix(DateTime local) => (int)(local.AddHours(-5) - new DateTime(1970, 1, 1)).TotalSeconds;

    // FileClient's parameterless archive root, C:\data, is a folder of that name under the
    // working folder here.
    private static void Pack(DateTime day, params (string name, byte[] data)[] files)
    {
        // The day's folder, where 09.tar holds every file packed for VDP 9.
        string dir = Path.Combine(Directory.GetCurrentDirectory(), "C:\\data", day.ToString("yyyy"), day.ToString("MM"), day.ToString("dd"));
        Directory.CreateDirectory(dir);
        using var file = File.Create(Path.Combine(dir, "09.tar"));
        using var tar = new TarOutputStream(file, Encoding.ASCII);
        foreach (var (name, data) in files)
        {
            // Removes any copy in the temp folder, so the entry is read from this archive.
            File.Delete(Path.Combine(TempDir.GetTempDirectory(), name));
            var entry = TarEntry.CreateTarEntry(name);
            entry.Size = data.Length;
            tar.PutNextEntry(entry);
            tar.Write(data, 0, data.Length);
            tar.CloseEntry();
        }
    }

    /// <summary>
    /// Each snapshot is 0xFB with the time in half-seconds (1.5 hours is 10800), then address/value
    /// pairs up to 0xFF. Addresses 26 and 27 take the low and high byte of analog 13, and 34 takes
    /// 0x40 when pump is true or 0 when false; a null leaves its addresses out.
    /// </summary>
    private static byte[] Stream(params (double hours, short? an13, bool? pump)[] snaps)
    {
        var bytes = new List<byte>();
        foreach (var (hours, an13, pump) in snaps)
        {
            bytes.Add(0xFB);
            bytes.AddRange(BitConverter.GetBytes((int)(hours * 7200)));
            if (an13 != null) bytes.AddRange(new byte[] { 26, (byte)an13.Value, 27, (byte)(an13.Value >> 8) });
            if (pump != null) bytes.AddRange(new byte[] { 34, (byte)(pump.Value ? 0x40 : 0) });
            bytes.Add(0xFF);
        }
        return bytes.ToArray();
    }

    public SZOWorksTests()
    {
        Recorder.Start();
        // Cycle 12 starts at 22:00 the day before, so it is still running when the day begins.
        Pack(Day.AddDays(-1), ("20190228.093", Encoding.ASCII.GetBytes($"12\t0\t{Unix(Day.AddHours(-2))}\n")));
        // The day's cycles are 1 at 03:00, 16 at 05:00 and 10 at 07:00; the .091 entry holds the
        // byte snapshots.
        Pack(Day, ("20190301.093", Encoding.ASCII.GetBytes(string.Join("", new[] { (1, 3), (16, 5), (10, 7) }
            .Select(c => $"{c.Item1}\t0\t{Unix(Day.AddHours(c.Item2))}\n")))), ("20190301.091", Stream(
            (0, 400, true), (1, null, false), (2, 0, null),
            (3 + 10 / 60.0, null, true), (3 + 20 / 60.0, null, false),
            (3.5, null, true), (4.5, null, false),
            (5.5, 299, true), (6.5, null, false))));
    }

    [Fact]
    public void WorksAreClippedToTheDayAndLastFifteenMinutes()
    {
        // Cycle 12 is clipped to start at midnight and yields the pump run from 00:00 to 01:00.
        // The ten-minute run from 03:10 yields no work, while 03:30 to 04:30 does, and the run
        // from 05:30 is left out because of analog 13.
        var works = CollectData.GetSZOWorks(Day, Day.AddDays(1).AddMilliseconds(-1), 9);

        Assert.Equal(new[]
        {
            (TechCycle.Operation.cool_plav, Day, Day.AddHours(1)),
            (TechCycle.Operation.unloading_loading, Day.AddHours(3.5), Day.AddHours(4.5)),
        }, works.Select(w => (w.tc.index, w.tStart, w.tEnd)));
        Assert.Equal(Day, works[0].tc.start);
    }

    [Fact]
    public void SZOCyclesNeedAnalog13AtThirtyOrMore()
    {
        // The 05:30 to 06:30 run falls in cycle 16, but analog 13 is 299, read as 29.9, which is
        // below 30, so no work is found.
        var works = CollectData.GetSZOWorks(Day.AddHours(5), Day.AddHours(7), 9);

        Assert.Empty(works);
    }
}
