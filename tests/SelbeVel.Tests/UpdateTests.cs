using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using SelbeVel.Core;

namespace SelbeVel.Tests;

/// <summary>Обновление: сервер обновлений — stubs/servers.py update.</summary>
public sealed class UpdateTests : IDisposable
{
    private readonly string _dir = Stub.TempDir();
    private readonly Stub _server;

    public UpdateTests()
    {
        _server = new Stub("servers.py", "update", "--dir", _dir);
        Stub.Settings(new JsonObject { ["update_url"] = $"http://127.0.0.1:{_server.Port}/api/update" });
    }

    public void Dispose()
    {
        _server.Dispose();
        File.Delete(Path.Combine(Paths.UserDir(), "agent.json"));
    }

    private void Package(string channel, string version, byte[]? data = null)
    {
        Directory.CreateDirectory(Path.Combine(_dir, channel));
        var zip = Path.Combine(_dir, channel, version + ".zip");
        if (data != null) { File.WriteAllBytes(zip, data); return; }
        using var a = ZipFile.Open(zip, ZipArchiveMode.Create);
        using var w = new StreamWriter(a.CreateEntry("SelbeVel.txt").Open());
        w.Write(new string('x', 300_000));
    }

    [Fact]
    public async Task Check_NewerGivesTheEntry_SameOlderNoneOrUnreachableGiveNull()
    {
        Assert.Equal("1.0.0", Updater.VersionText);
        Assert.False(Updater.CanApply); // запуск из сборки исходников
        Assert.Null(await Updater.CheckAsync("self", TimeSpan.FromSeconds(5)));
        Package("self", "0.9.0");
        Package("self", "1.0.0");
        Assert.Null(await Updater.CheckAsync("self", TimeSpan.FromSeconds(5)));
        Package("self", "1.0.10");
        Package("self", "1.0.9");
        var e = (await Updater.CheckAsync("self", TimeSpan.FromSeconds(5)))!;
        Assert.Equal("1.0.10", e.Version);
        Assert.EndsWith("/api/update/self/1.0.10.zip", e.Url);
        Assert.Null(await Updater.CheckAsync("auto", TimeSpan.FromSeconds(5)));

        // сервер принял соединение и молчит
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        Stub.Settings(new JsonObject { ["update_url"] = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/api/update" });
        var sw = Stopwatch.StartNew();
        Assert.Null(await Updater.CheckAsync("self", TimeSpan.FromSeconds(1)));
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(5));
        silent.Stop();
        Assert.Null(await Updater.CheckAsync("self", TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task Download_ReportsProgress_ChecksTheSum()
    {
        Package("self", "2.0.0");
        var e = (await Updater.CheckAsync("self", TimeSpan.FromSeconds(5)))!;
        var seen = new List<double>();
        var dir = await Updater.DownloadAsync(e, new SyncProgress(seen.Add));
        Assert.True(File.Exists(Path.Combine(dir, "SelbeVel.txt")));
        Assert.Equal(1.0, seen[^1]);
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(e with { Sha256 = new string('0', 64) }));
    }

    [Fact]
    public async Task EngineerKey_TheServerRefuses()
    {
        Assert.False(await EngineerKey.CheckAsync(EngineerKey.New()));
    }

    /// <summary>
    /// Установленная копия программы (папка вне исходников) под Xvfb: нечего обновлять — главное окно;
    /// обновление не удалось — сообщение и текущая версия; новая версия — скачана, заменила файлы после выхода,
    /// программа запущена снова.
    /// </summary>
    [Fact]
    public async Task InstalledCopy_UpdatesItselfAndStartsAgain()
    {
        using var x = Xvfb.Start();
        var app = InstalledCopy();
        var home = Stub.TempDir();
        Directory.CreateDirectory(Path.Combine(home, "SelbeVel"));
        File.WriteAllText(Path.Combine(home, "SelbeVel", "language-self.txt"), "en");
        string Logs() => string.Join("\n", Directory.Exists(Path.Combine(home, "SelbeVel", "logs"))
            ? Directory.GetFiles(Path.Combine(home, "SelbeVel", "logs")).Order().Select(f => File.ReadAllText(f)) : []);
        Process Run() => Process.Start(new ProcessStartInfo(Path.Combine(app, "SelbeVel"))
            { Environment = { ["XDG_DATA_HOME"] = home, ["DISPLAY"] = x.Display }, UseShellExecute = false })!;
        async Task Main(int count) => await Stub.Until(() => Logs().Split("SelbeVel 1.0.0, лицензии нет").Length - 1 == count, 60);

        Package("self", "1.0.0");
        using (var p = Run())
        {
            await Main(1);
            Assert.Contains("установлена последняя версия", Logs());
            p.Kill();
        }

        Package("self", "1.0.1", [1, 2, 3]);
        using (var p = Run())
        {
            await Main(2);
            Assert.Contains("Обновление не удалось", Logs());
            p.Kill();
        }

        // новая версия несёт свои настройки: сервер обновлений за ней не числится
        var pkg = Stub.TempDir();
        Directory.CreateDirectory(Path.Combine(pkg, "data"));
        File.WriteAllText(Path.Combine(pkg, "data", "agent.json"), """{"update_url": "http://127.0.0.1:9/api/update"}""");
        File.WriteAllText(Path.Combine(pkg, "new-version.txt"), "1.0.2");
        ZipFile.CreateFromDirectory(pkg, Path.Combine(_dir, "self", "1.0.2.zip"));
        using (var p = Run())
        {
            await Stub.Until(() => p.HasExited, 60);
            Assert.Contains("найдена версия 1.0.2", Logs());
            await Main(3);
            Assert.True(File.Exists(Path.Combine(app, "new-version.txt")));
            Assert.Contains("сервер недоступен", Logs().Split("найдена версия 1.0.2")[1]);
        }
        foreach (var p in Process.GetProcessesByName("SelbeVel").Where(p => p.MainModule?.FileName?.StartsWith(app) == true))
            p.Kill();
    }

    /// <summary>Копия собранной программы во временной папке; сервер обновлений — в её data/agent.json.</summary>
    private string InstalledCopy()
    {
        var config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
        var built = Path.Combine(Stub.Root, "003_SelbeVelSelf", "bin", config, "net10.0");
        var app = Path.Combine(Stub.TempDir(), "SelbeVel");
        foreach (var f in Directory.EnumerateFiles(built, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(built, f);
            var rid = "linux-" + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
            if (rel.StartsWith("runtimes") && !rel.StartsWith(Path.Combine("runtimes", rid) + "/")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(app, rel))!);
            File.Copy(f, Path.Combine(app, rel));
        }
        File.SetUnixFileMode(Path.Combine(app, "SelbeVel"), (UnixFileMode)0b111_101_101);
        File.WriteAllText(Path.Combine(app, "data", "agent.json"), new JsonObject { ["update_url"] = $"http://127.0.0.1:{_server.Port}/api/update" }.ToJsonString());
        return app;
    }

    private sealed class SyncProgress(Action<double> on) : IProgress<double>
    {
        public void Report(double value) => on(value);
    }
}
