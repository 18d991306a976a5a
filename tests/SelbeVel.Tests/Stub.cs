using System.Diagnostics;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using SelbeVel.Core;

namespace SelbeVel.Tests;

/// <summary>Заглушка из stubs/, запущенная тестом на 127.0.0.1; порт она называет первой строкой.</summary>
public sealed class Stub : IDisposable
{
    public static readonly string Root = FindRoot();
    private readonly Process _p;
    public int Port { get; }

    public Stub(string script, params string[] args)
    {
        var si = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        si.ArgumentList.Add(Path.Combine(Root, "stubs", script));
        foreach (var a in args) si.ArgumentList.Add(a);
        _p = Process.Start(si)!;
        _p.ErrorDataReceived += (_, _) => { };
        _p.BeginErrorReadLine();
        var first = _p.StandardOutput.ReadLine() ?? throw new InvalidOperationException(script + " не запустился");
        Port = int.Parse(first.Split(' ')[1]);
    }

    public void Dispose()
    {
        try { _p.Kill(true); _p.WaitForExit(); } catch (InvalidOperationException) { }
        _p.Dispose();
    }

    private static string FindRoot()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "SelbeVel.sln"))) return d.FullName;
        throw new DirectoryNotFoundException("SelbeVel.sln");
    }

    /// <summary>Пользовательский agent.json прогона: только названные ключи.</summary>
    public static void Settings(JsonObject o) => File.WriteAllText(Path.Combine(Paths.UserDir(), "agent.json"), o.ToJsonString());

    public static string TempDir() => Directory.CreateTempSubdirectory("selbevel-").FullName;

    /// <summary>Ждёт условия, прокручивая очередь окна.</summary>
    public static async Task Until(Func<bool> ok, double seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!ok())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("условие не выполнилось");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }
}

/// <summary>Экран для настоящего окна программы: Xvfb на свободном номере.</summary>
public sealed class Xvfb : IDisposable
{
    private readonly Process _p;
    public string Display { get; }

    private Xvfb(int n)
    {
        Display = ":" + n;
        _p = Process.Start(new ProcessStartInfo("Xvfb", [Display, "-nolisten", "tcp", "-screen", "0", "1280x1024x24"])
            { UseShellExecute = false, RedirectStandardError = true })!;
        _p.ErrorDataReceived += (_, _) => { };
        _p.BeginErrorReadLine();
        for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + n); i++) Thread.Sleep(50);
    }

    public static Xvfb Start() => new(Enumerable.Range(40, 50).First(n => !File.Exists("/tmp/.X11-unix/X" + n)));

    public void Dispose()
    {
        try { _p.Kill(); _p.WaitForExit(); } catch (InvalidOperationException) { }
        _p.Dispose();
    }
}
