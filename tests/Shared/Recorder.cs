using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Starts the recorder-server stand-in on stubs/data (ports 1070 and 1071) once a test run, unless
/// one already listens there, and aims the clients' settings at it.
/// </summary>
public static class Recorder
{
    public static readonly string Root = FindRoot();
    public static readonly string Data = Path.Combine(Root, "stubs", "data");
    private static readonly object gate = new object();
    private static bool started;

    public static void Start()
    {
        lock (gate)
        {
            if (started) return;
            Environment.SetEnvironmentVariable("STP_SERVER", "127.0.0.1");
            if (!Listening())
            {
                Task.Run(() => RecorderServer.Program.Main(new[] { Data, "1070", "1071" }));
                for (int i = 0; i < 100 && !Listening(); i++) Thread.Sleep(50);
            }
            started = true;
        }
    }

    private static bool Listening()
    {
        try { using (var c = new TcpClient("127.0.0.1", 1070)) return true; }
        catch (SocketException) { return false; }
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "VDP.slnx"))) dir = dir.Parent;
        return dir.FullName;
    }
}
