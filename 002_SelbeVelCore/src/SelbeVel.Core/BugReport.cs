/*
 * Packs a user complaint into a zip held in memory and can post it to a server or save it locally.
 * Build writes report.json and the tails of the newest log files for the program. SendAsync
 * uploads those bytes with a token and returns the request id from the reply, while SaveCopy
 * writes the same bytes to disk. All uploads share one HttpClient.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelbeVel.Core;

/// <summary>Жалоба: архив <c>report.json</c> + последние журналы, на сервер.</summary>
public static class BugReport
{
    public const string Url = "https://reports.example/api/report";
    private const int MaxLogs = 5;
    /// <summary>
    /// 2 &lt;&lt; 20 is 2 MiB per log entry.
    /// </summary>
    private const int MaxLogBytes = 2 << 20;

    /// <summary>
    /// One shared client for every upload; large archives get up to three minutes.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    static BugReport() { Http.DefaultRequestHeaders.UserAgent.ParseAdd("SelbeVel-Report"); }

    /// <summary><paramref name="state"/> — снимок состояния программы, кладётся в отчёт как есть.</summary>
    public static byte[] Build(string program, string version, string lang,
                               string text, string contact, JsonNode? state)
    {
        // state is deep-cloned because a JsonNode that already has a parent cannot be added to
        // another object.
        var body = new JsonObject
        {
            ["program"] = program,
            ["version"] = version,
            ["build"] = Updater.LocalBuild,
            ["lang"] = lang,
            ["text"] = text.Trim(),
            ["contact"] = contact.Trim(),
            ["time"] = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"),
            ["os"] = RuntimeInformation.OSDescription,
            ["machine"] = Environment.MachineName,
            ["state"] = state?.DeepClone(),
        };
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream alive, and the archive must be disposed before ToArray
        // so the zip directory is written.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var s = zip.CreateEntry("report.json").Open())
                s.Write(Encoding.UTF8.GetBytes(body.ToJsonString(
                    new JsonSerializerOptions { WriteIndented = true })));

            foreach (var log in NewestLogs(program))
                using (var s = zip.CreateEntry("logs/" + Path.GetFileName(log), CompressionLevel.Optimal).Open())
                    s.Write(Tail(log));
        }
        return ms.ToArray();
    }

    private static IEnumerable<string> NewestLogs(string program)
    {
        try
        {
            // Takes up to five files named program-*.log, newest by write time; any failure yields
            // an empty list, so the report goes out without logs.
            return new DirectoryInfo(Paths.UserDir("logs"))
                .GetFiles(program + "-*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Take(MaxLogs)
                .Select(f => f.FullName)
                .ToList();
        }
        catch (Exception) { return Array.Empty<string>(); }
    }

    private static byte[] Tail(string path)
    {
        // Журнал может быть открыт на запись: читаем с разделением и берём только хвост.
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Example: a 5 MiB log gives n = 2 MiB, and the seek lands 2 MiB before its end.
            int n = (int)Math.Min(fs.Length, MaxLogBytes);
            fs.Seek(-n, SeekOrigin.End);
            var buf = new byte[n];
            fs.ReadExactly(buf);
            return buf;
        }
        catch (Exception e) { return Encoding.UTF8.GetBytes($"[не удалось прочитать журнал: {e.Message}]"); }
    }

    public static async Task<string> SendAsync(byte[] zip, string token,
                                               CancellationToken ct = default)
    {
        // The target address is read from AgentConfig on every call.
        using var req = new HttpRequestMessage(HttpMethod.Post, AgentConfig.Load().ReportUrl) { Content = new ByteArrayContent(zip) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        req.Headers.Add("X-SelbeVel-Token", token);

        using var resp = await Http.SendAsync(req, ct);
        // The body is read before the status check, but an error response only reports its status
        // code.
        string raw = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"сервер ответил {(int)resp.StatusCode}");
        // A reply that is not JSON, or that lacks a string id, ends in an exception instead of a
        // result.
        return JsonNode.Parse(raw)?["id"]?.GetValue<string>() ?? throw new InvalidDataException("сервер не дал номер заявки");
    }

    /// <summary>Сохраняет копию архива на рабочий стол (или в папку пользователя) и возвращает путь.</summary>
    public static string SaveCopy(byte[] zip)
    {
        string dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Falls back to the user folder when there is no desktop.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) dir = Paths.UserDir();
        // The name has a one-second resolution, so two saves in the same second write to one file.
        string path = Path.Combine(dir, $"SelbeVel-report-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        File.WriteAllBytes(path, zip);
        return path;
    }
}
