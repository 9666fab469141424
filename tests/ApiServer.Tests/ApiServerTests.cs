/*
 * Runs ApiServer in-process once for the test class and drives its four JSON routes over HTTP. It
 * checks both the replies and the files the server writes under the test's working folder. Each
 * test builds fresh names from a GUID, so tests and earlier runs do not see each other's files.
 * The last test starts ClientCollector as a separate process pointed at the same server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

/// <summary>
/// ApiServer as its Program builds it, on 127.0.0.1:5057, storing under the test's folder.
/// </summary>
public class ApiServerHost : IDisposable
{
    public const string Url = "http://127.0.0.1:5057";
    /// <summary>
    /// The host runs in the test process, so the server's Data and Pasports folders land under the
    /// test's current folder.
    /// </summary>
    private readonly IHost host = ApiServer.Program.CreateHostBuilder(new[] { "--urls", Url }).Build();

    public ApiServerHost() => host.Start();

    public void Dispose() => host.StopAsync().Wait();
}

public class ApiServerTests : IClassFixture<ApiServerHost>
{
    private static readonly HttpClient http = new HttpClient() { BaseAddress = new Uri(ApiServerHost.Url) };

    private static async Task<JsonElement> Post(string route, string json)
    {
        var response = await http.PostAsync(route, new StringContent(json, Encoding.UTF8, "application/json"));
        // A non-success status fails the test here, so the assertions only ever see parsed JSON
        // bodies.
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private static string Name() => Guid.NewGuid().ToString("N");

    [Fact]
    public async Task DataIsCreatedThenFound()
    {
        var name = Name() + ".bin";
        var created = await Post("/Data/create", $"{{\"Status\":true,\"DateAndTime\":\"2020-07-14T00:00:00\",\"Name\":\"{name}\",\"Struct\":\"AQID\"}}");
        var found = await Post("/Data/check", $"{{\"Status\":true,\"Name\":\"{name}\"}}");

        Assert.True(created.GetProperty("status").GetBoolean());
        // dataSize is the length of the bytes that Struct carried, since DataOperations.Exists
        // reports a file's length.
        Assert.Equal("{\"status\":true,\"exist\":true,\"dataSize\":3}", found.GetRawText());
        // CreateData stamps the stored file's last write time with DateAndTime, so the file is
        // read back through the same relative Data folder.
        Assert.Equal(new DateTime(2020, 7, 14), File.GetLastWriteTime(Path.Combine("Data", name)));
    }

    [Fact]
    public async Task PasportIsCreatedThenFoundWithItsChecksum()
    {
        var name = Name();
        var created = await Post("/Pasport/create", $"{{\"Status\":true,\"Pasp\":{{\"nplav\":\"{name}\",\"PaspByte\":\"AQL6\"}}}}");
        var found = await Post("/Pasport/check", $"{{\"Status\":true,\"Name\":\"{name}\"}}");

        Assert.True(created.GetProperty("status").GetBoolean());
        // paspSum is the stored passport bytes added up, not their count.
        Assert.Equal("{\"status\":true,\"exist\":true,\"paspSum\":253}", found.GetRawText());
    }

    [Fact]
    public async Task StatusFalseIsAnsweredWithStatusFalse()
    {
        // A body with Status false is refused on every route, even where it lacks the fields the
        // route needs.
        foreach (var route in new[] { "/Data/create", "/Data/check", "/Pasport/create", "/Pasport/check" })
            Assert.False((await Post(route, "{\"Status\":false,\"Name\":\"x\"}")).GetProperty("status").GetBoolean());
    }

    [Fact]
    public async Task MissingItemsAndFoldersAreTold()
    {
        var folder = Name();
        await Post("/Data/create", $"{{\"Status\":true,\"Name\":\"{folder}/a.bin\",\"Struct\":\"AQID\"}}");
        await Post("/Data/create", $"{{\"Status\":true,\"Name\":\"{folder}/b.bin\",\"Struct\":\"AQ==\"}}");

        // Checking a folder name adds up the lengths of every file beneath it, here the two files
        // just written.
        Assert.Equal(4, (await Post("/Data/check", $"{{\"Status\":true,\"Name\":\"{folder}\"}}")).GetProperty("dataSize").GetInt32());
        Assert.Equal("{\"status\":true,\"exist\":false,\"dataSize\":0}", (await Post("/Data/check", "{\"Status\":true,\"Name\":\"none.bin\"}")).GetRawText());
        Assert.Equal("{\"status\":true,\"exist\":false,\"paspSum\":0}", (await Post("/Pasport/check", "{\"Status\":true,\"Name\":\"none\"}")).GetRawText());
        // A passport without nplav is refused.
        Assert.False((await Post("/Pasport/create", "{\"Status\":true,\"Pasp\":{}}")).GetProperty("status").GetBoolean());
    }

    [Fact]
    public void ClientCollectorStoresAndChecksThroughTheServer()
    {
        var work = Directory.CreateTempSubdirectory("collector-").FullName;
        var name = Name();
        File.WriteAllText(Path.Combine(work, name + ".bin"), "sample");
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ClientCollector.dll"))
        {
            WorkingDirectory = work,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The collector process gets the in-process server's address through API_SERVER.
        info.Environment["API_SERVER"] = ApiServerHost.Url;
        using var p = Process.Start(info);
        p.StandardInput.Write($"dataCheck {name}.bin 2020-07-14\ndataCreate {name}.bin 2020-07-14\ndataCheck {name}.bin 2020-07-14\n" +
            $"pasportCheck {name} 2020-07-14\npasportCreate {name} 2020-07-14\npasportCheck {name} 2020-07-14\ndataCheck\n");
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();

        // Seven input lines give seven output lines: each check before the matching create reports
        // False, each check after it reports True, and the bare dataCheck gives Notnull.
        Assert.Equal("False\nTrue\nTrue\nFalse\nTrue\nTrue\nNotnull\n", output);
    }
}
