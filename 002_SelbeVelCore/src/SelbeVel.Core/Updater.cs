using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelbeVel.Core;

/// <summary>Версия на сервере обновлений: номер, адрес пакета (ZIP) и его SHA-256.</summary>
public sealed record UpdateEntry(string Version, string Url, string Sha256);

/// <summary>
/// Обновление программы: сервер (update_url из настроек) называет новейшую версию канала;
/// пакет скачивается, сверяется по SHA-256 и после выхода программы заменяет её папку.
/// </summary>
public static class Updater
{
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private static string Informational =>
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

    /// <summary>Версия этой сборки: 1.2.3.</summary>
    public static string VersionText => Informational.Split('+')[0];

    /// <summary>Метка сборки (коммит), если сборка её записала.</summary>
    public static string LocalBuild => Informational.Contains('+') ? Informational[(Informational.IndexOf('+') + 1)..] : "";

    /// <summary>Запущена установленная копия, а не сборка из исходников (рядом нет проекта).</summary>
    public static bool CanApply
    {
        get
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (d.EnumerateFiles("*.csproj").Any() || d.EnumerateFiles("*.sln").Any()) return false;
            return true;
        }
    }

    private static string BaseUrl => AgentConfig.Load().UpdateUrl.TrimEnd('/');

    /// <summary>Новая версия канала, если она новее этой; иначе или без связи — null.</summary>
    public static async Task<UpdateEntry?> CheckAsync(string channel, TimeSpan timeout)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            var o = JsonNode.Parse(await Http.GetStringAsync($"{BaseUrl}/{channel}/latest", cts.Token)) as JsonObject;
            var version = o?["version"]?.GetValue<string>() ?? "";
            if (!Version.TryParse(version, out var theirs) || !Version.TryParse(VersionText, out var ours) || theirs <= ours)
                return null;
            var url = o!["url"]?.GetValue<string>() ?? "";
            return new UpdateEntry(version, new Uri(new Uri(BaseUrl + "/"), url).ToString(), o["sha256"]?.GetValue<string>() ?? "");
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException
                                      or InvalidOperationException or UriFormatException)
        {
            Log.Write("Обновление: сервер недоступен (" + e.Message + ")");
            return null;
        }
    }

    /// <summary>Скачивает пакет с ходом загрузки (0…1), сверяет SHA-256 и распаковывает; путь к папке.</summary>
    public static async Task<string> DownloadAsync(UpdateEntry entry, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        using var resp = await Http.GetAsync(entry.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        long total = resp.Content.Headers.ContentLength ?? 0;
        using var ms = new MemoryStream();
        await using (var s = await resp.Content.ReadAsStreamAsync(ct))
        {
            var buf = new byte[81920];
            int n;
            while ((n = await s.ReadAsync(buf, ct)) > 0)
            {
                ms.Write(buf, 0, n);
                if (total > 0) progress?.Report((double)ms.Length / total);
            }
        }
        var hash = Convert.ToHexStringLower(SHA256.HashData(ms.ToArray()));
        if (!string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("контрольная сумма обновления не совпала");
        var dir = Path.Combine(Path.GetTempPath(), "selbevel-update-" + entry.Version);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        ms.Position = 0;
        ZipFile.ExtractToDirectory(ms, dir);
        return dir;
    }

    /// <summary>
    /// После выхода этой программы файлы из <paramref name="dir"/> заменяют её папку,
    /// затем (если <paramref name="relaunch"/>) программа запускается снова.
    /// </summary>
    public static void ApplyAfterExit(string dir, bool relaunch, string lang)
    {
        var target = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var exe = Environment.ProcessPath ?? "";
        int pid = Environment.ProcessId;
        string wait = lang switch { "en" => "Updating SelbeVel…", "de" => "SelbeVel wird aktualisiert…", _ => "SelbeVel обновляется…" };
        string script;
        ProcessStartInfo si;
        if (OperatingSystem.IsWindows())
        {
            script = Path.Combine(Path.GetTempPath(), "selbevel-update.cmd");
            File.WriteAllText(script, $"""
                @echo off
                chcp 65001 >nul
                echo {wait}
                :wait
                tasklist /fi "PID eq {pid}" | find "{pid}" >nul && (timeout /t 1 >nul & goto wait)
                robocopy "{dir}" "{target}" /e /is /it >nul
                {(relaunch ? $"start \"\" \"{exe}\"" : "")}
                """);
            si = new ProcessStartInfo("cmd.exe", ["/c", script]) { CreateNoWindow = true };
        }
        else
        {
            script = Path.Combine(Path.GetTempPath(), "selbevel-update.sh");
            File.WriteAllText(script, $"""
                #!/bin/sh
                echo '{wait}'
                while kill -0 {pid} 2>/dev/null; do sleep 0.2; done
                cp -R '{dir}'/. '{target}'/
                chmod +x '{exe}'
                {(relaunch ? $"nohup '{exe}' >/dev/null 2>&1 &" : "")}
                """);
            si = new ProcessStartInfo("/bin/sh", [script]);
        }
        si.UseShellExecute = false;
        Process.Start(si);
        Log.Write("Обновление: замена файлов после выхода, " + (relaunch ? "с перезапуском" : "без перезапуска"));
    }

    /// <summary>Действует ли ключ инженера: сервер обновлений по его хэшу; без связи — null.</summary>
    public static async Task<bool?> EngineerKeyValidAsync(string key)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var body = new StringContent(new JsonObject { ["hash"] = EngineerKey.Hash(key) }.ToJsonString(), Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync($"{BaseUrl}/engineer", body, cts.Token);
            if (!resp.IsSuccessStatusCode) return false;
            return JsonNode.Parse(await resp.Content.ReadAsStringAsync(cts.Token))?["valid"]?.GetValue<bool>() == true;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
