/*
 * Runs the Korp90TimePasport program and its database calls against PostgreSQL reached through the
 * SQL rewriting proxy on port 2639, while setup and checks go to port 5432 directly. Db.Start does
 * the one-time setup, Db.Rows resets the rows of given melts, and Db.Times reads a melt's start
 * and end back. SyncTests start the built program as a child process, pass its settings through
 * environment variables, and judge it by its output and the rows it leaves behind.
 * DatabaseRuleTests call SybaseBD in this process after Db.Start has set KORP90_DB here.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Korp90TimePasport;

/// <summary>
/// Needs PostgreSQL on 127.0.0.1:5432 with role asutp and database ceh32 holding
/// Korp90TimePasport/db/schema.sql (.ci/run and README set it up). Starts the recorder
/// stand-in, and the SQL rewriting proxy on 127.0.0.1:2639.
/// </summary>
public static class Db
{
    /// <summary>
    /// The program connects through the proxy, so its SQL gets rewritten; Direct bypasses the proxy
    /// for setup and checks.
    /// </summary>
    public const string Program = "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=2639;Database=ceh32;UID=asutp;PWD=asutp;";
    private const string Direct = "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=ceh32;UID=asutp;PWD=asutp;";
    /// <summary>
    /// Lazy runs this setup once per test run, even when several test classes call Start.
    /// </summary>
    private static readonly Lazy<bool> started = new Lazy<bool>(() =>
    {
        Recorder.Start();
        // Set in this process for the SybaseBD calls in DatabaseRuleTests; child processes get the
        // value from Run instead.
        Environment.SetEnvironmentVariable("KORP90_DB", Program);
        Task.Run(() => SqlRewriteProxy.Program.Main(new[] { "2639" }));
        // Polls the proxy port up to 100 times at 50 ms, about five seconds in all, and carries on
        // even if the port never opens.
        for (int i = 0; i < 100; i++)
        {
            try { using (new TcpClient("127.0.0.1", 2639)) break; }
            catch (SocketException) { Thread.Sleep(50); }
        }
        return true;
    });

    public static void Start() => _ = started.Value;

    public static void Rows(params (string nplav, DateTime? beg, DateTime? end)[] rows)
    {
        using var c = new OdbcConnection(Direct);
        c.Open();
        // All rows of each named melt are deleted first, so every test starts from the same rows.
        foreach (var name in rows.Select(r => r.nplav).Distinct())
        {
            using var delete = new OdbcCommand("delete from korp_90.tab_korp_90 where nplav=?", c);
            delete.Parameters.AddWithValue("nplav", name);
            delete.ExecuteNonQuery();
        }
        // A start of DateTime.MinValue marks a melt that must have no row at all; a null start or
        // end is stored as SQL NULL.
        foreach (var (nplav, beg, end) in rows.Where(r => r.beg != DateTime.MinValue))
        {
            using var insert = new OdbcCommand("insert into korp_90.tab_korp_90 (nplav, d_beg, d_end) values (?, ?, ?)", c);
            insert.Parameters.AddWithValue("nplav", nplav);
            insert.Parameters.AddWithValue("d_beg", (object)beg ?? DBNull.Value);
            insert.Parameters.AddWithValue("d_end", (object)end ?? DBNull.Value);
            insert.ExecuteNonQuery();
        }
    }

    public static (DateTime?, DateTime?)[] Times(string nplav)
    {
        using var c = new OdbcConnection(Direct);
        c.Open();
        using var select = new OdbcCommand("select d_beg, d_end from korp_90.tab_korp_90 where nplav=?", c);
        select.Parameters.AddWithValue("nplav", nplav);
        using var r = select.ExecuteReader();
        var result = new List<(DateTime?, DateTime?)>();
        while (r.Read()) result.Add((r.IsDBNull(0) ? null : r.GetDateTime(0), r.IsDBNull(1) ? null : r.GetDateTime(1)));
        return result.ToArray();
    }
}

public class SyncTests
{
    private static readonly DateTime Feb21 = new DateTime(2001, 2, 21), Feb22 = new DateTime(2001, 2, 22);

    public SyncTests() => Db.Start();

    /// <summary>
    /// Starts the built program in a fresh working folder and collects its output lines until the
    /// until line, which is not kept, or until the seconds run out. The process is killed either
    /// way. Lines from NotExistedPlav.txt in that folder are then appended, each prefixed with
    /// file:.
    /// </summary>
    private static List<string> Run(string db, string until, int seconds)
    {
        var work = Directory.CreateTempSubdirectory("korp90-").FullName;
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Korp90TimePasport.dll"))
        {
            WorkingDirectory = work,
            RedirectStandardOutput = true,
        };
        info.Environment["KORP90_DB"] = db;
        info.Environment["STP_SERVER"] = "127.0.0.1";
        var lines = new List<string>();
        using var p = Process.Start(info);
        var watch = Stopwatch.StartNew();
        // Reading runs on a task so that Wait can bound it; ReadLine returns null once the killed
        // process's output closes.
        var reader = Task.Run(() => { string line; while ((line = p.StandardOutput.ReadLine()) != null && line != until) lines.Add(line); });
        reader.Wait(TimeSpan.FromSeconds(seconds));
        p.Kill();
        p.WaitForExit();
        var file = Path.Combine(work, "NotExistedPlav.txt");
        if (File.Exists(file)) lines.AddRange(File.ReadAllLines(file).Select(l => "file: " + l));
        return lines;
    }

    [Fact]
    public void PassportTimesAreSyncedIntoTheDatabase()
    {
        // Four cases: wrong times, null times, times that are already right, and no row at all.
        Db.Rows(("00-91-1", new DateTime(2001, 1, 1), new DateTime(2001, 1, 1, 1, 0, 0)),
            ("30-92-7", null, null),
            ("00-93-2", Feb22.AddHours(9), Feb22.AddHours(15)),
            ("00-94-4", DateTime.MinValue, null));

        var lines = Run(Db.Program, "Check date: 2001.02.23", 60);

        // The wrong and null times are overwritten with the passport times from 2001-02-21.
        Assert.Equal(new (DateTime?, DateTime?)[] { (Feb21.AddHours(8), Feb21.AddHours(12)) }, Db.Times("00-91-1"));
        Assert.Equal(new (DateTime?, DateTime?)[] { (Feb21.AddHours(8), Feb21.AddHours(13)) }, Db.Times("30-92-7"));
        Assert.Equal(new (DateTime?, DateTime?)[] { (Feb22.AddHours(9), Feb22.AddHours(15)) }, Db.Times("00-93-2"));
        Assert.Equal(new[] { "Find: 00-91-1", "Find: 30-92-7", "Find: 00-93-2", "Find: 00-94-4" }, lines.Where(l => l.StartsWith("Find")));
        // 00-93-2 already holds its times, so no update is logged for it.
        Assert.DoesNotContain(lines, l => l.StartsWith("Update 00-93-2"));
        // A melt with no row is written to the file with its times instead of to the database.
        Assert.Equal(new[] { "file: 00-94-4\t2001-02-22 10:00:00.0\t2001-02-22 16:00:00.0" }, lines.Where(l => l.StartsWith("file")));
    }

    [Fact]
    public void ADatabaseThatIsDownIsRetried()
    {
        // Nothing listens on port 1, so every connection attempt fails. Within seven seconds the
        // program reports this at least twice and never reaches a date check.
        var lines = Run(Db.Program.Replace("2639", "1"), "never", 7);

        Assert.True(lines.Count(l => l.StartsWith("Can't connection to DB: ")) >= 2);
        Assert.DoesNotContain(lines, l => l.StartsWith("Check date"));
    }
}

public class DatabaseRuleTests
{
    public DatabaseRuleTests()
    {
        Db.Start();
        // Opens the connection that SybaseBD's calls use, after Db.Start has set KORP90_DB in this
        // process.
        SybaseBD.CreateDbConnection();
    }

    [Fact]
    public void FindPasportTellsNullTimesAndMissingRows()
    {
        var end = new DateTime(2001, 3, 1, 12, 0, 0);
        Db.Rows(("rule-null", null, end), ("rule-none", DateTime.MinValue, null));

        var found = SybaseBD.FindPasport("rule-null");
        Assert.Equal((true, (DateTime?)null, (DateTime?)end), (found.exist, found.d_beg, found.d_end));
        Assert.False(SybaseBD.FindPasport("rule-none").exist);
    }

    [Fact]
    public void AnUpdateMustTouchExactlyOneRow()
    {
        var time = new DateTime(2001, 3, 2, 10, 20, 30, 456);
        Db.Rows(("rule-one", null, null), ("rule-two", null, null), ("rule-two", null, null), ("rule-zero", DateTime.MinValue, null));

        Assert.True(SybaseBD.UpdateTimeStart("rule-one", time));
        Assert.True(SybaseBD.UpdateTimeEnd("rule-one", time));
        // The stored time loses the last two digits of its milliseconds, so 10:20:30.456 reads
        // back as 10:20:30.400.
        Assert.Equal(new (DateTime?, DateTime?)[] { (time.AddMilliseconds(-56), time.AddMilliseconds(-56)) }, Db.Times("rule-one"));
        // With two rows for the name, or none, the update fails; only an update that touches
        // exactly one row returns true.
        Assert.False(SybaseBD.UpdateTimeStart("rule-two", time));
        Assert.False(SybaseBD.UpdateTimeEnd("rule-zero", time));
    }
}
