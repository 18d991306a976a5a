/*
 * Downloads and checks the mgu-install engine, runs it as a child process that streams its output
 * line by line, and uses it to build a local snapshot of app repositories and to do a first Store
 * install on the head unit. The snapshot lives in SnapshotDir. SnapshotAsync builds it in a
 * sibling ".new" folder and swaps it in only after the engine succeeds. SnapshotInfo,
 * SnapshotVersion, FirstInstallAsync and PushAsync then read that folder. Status, install,
 * uninstall, reboot and Wi-Fi requests are not run locally: each becomes a small JSON object with
 * an "op" field, passed to hu.UpdaterAsync together with a per-operation number.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelbeVel.Core;

/// <summary>Поставить, проверить, список и снимки программ на ГУ, раздел Wi-Fi.</summary>
public sealed partial class Apps(AgentConfig cfg, HeadUnit hu)
{
    /// <summary>Сеть HTTPS-релиза MSYS.</summary>
    public Func<string, Task<byte[]>> Download { get; set; } = DefaultDownload;
    /// <summary>Готовый движок из памяти вместо запуска — только для обкатки.</summary>
    public Func<Task<string[]>>? InstallerOverride { get; set; }

    /// <summary>Папка снимка.</summary>
    public string SnapshotDir { get; init; } = Paths.UserDir("snapshot");

    /// <summary>
    /// FirstInstallAsync writes the known_hosts_hu file here.
    /// </summary>
    private string ToolsDir => Paths.UserDir("tools");
    private static readonly JsonSerializerOptions Pretty = new()
    { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Each call creates a new client with a 60-second timeout. GetByteArrayAsync throws on a
    /// non-success HTTP status, so a missing release file fails loudly and never yields empty
    /// bytes.
    /// </summary>
    private static async Task<byte[]> DefaultDownload(string url)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SelbeVel");
        return await http.GetByteArrayAsync(url);
    }

    // MARK: - installer and sources

    /// <summary>Записанный снимок: msys-snapshot.json; нет файла или он битый — снимка нет.</summary>
    public JsonObject? SnapshotInfo()
    {
        try
        {
            // Valid JSON that is not an object, such as an array, also gives null, just like a
            // missing file. Exceptions of other types propagate.
            return JsonNode.Parse(File.ReadAllText(Path.Combine(SnapshotDir, "msys-snapshot.json"))) as JsonObject;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The same name is used to find the SHA256SUMS line and to build the .gz download URL.
    /// </summary>
    public const string ExeName = "mgu-install-windows-x64.exe";
    /// <summary>Ошибка установки программ: кода нет в каталоге (таблица кодов).</summary>
    public const int CodingMissingExit = 2;

    /// <summary>
    /// SHA256SUMS релиза, затем mgu-install.gz с проверкой суммы; распакованный движок — в exe через временный файл.
    /// </summary>
    public async Task FetchInstallerAsync(string exe)
    {
        // Trimming makes a base with or without a trailing slash produce the same URLs.
        var dir = cfg.MguInstallBase.TrimEnd('/');
        var sums = Encoding.UTF8.GetString(await Download(dir + "/SHA256SUMS"));
        string? want = null;
        // Lines look like "hash name" or "hash *name". Splitting on whitespace keeps only lines
        // with exactly two fields. If the name appears more than once, the last match wins.
        foreach (var line in sums.Split('\n'))
        {
            var p = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // The hash is lowercased so it compares equal to ToHexStringLower output.
            if (p.Length == 2 && p[1].TrimStart('*') == ExeName + ".gz") want = p[0].ToLowerInvariant();
        }
        if (want is null) throw new AppsException($"в SHA256SUMS нет {ExeName}.gz");
        var gz = await Download(dir + "/" + ExeName + ".gz");
        // The hash is taken over the compressed bytes, matching the .gz entry. On a mismatch
        // nothing is written to disk.
        if (Convert.ToHexStringLower(SHA256.HashData(gz)) != want) throw new AppsException("контрольная сумма mgu-install не совпала");
        // The archive is decompressed into exe.tmp and then moved over exe, so an interrupted
        // decompression leaves the existing exe untouched. The using blocks close both streams
        // before the move.
        var tmp = exe + ".tmp";
        await using (var input = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress))
        await using (var output = File.Create(tmp)) { await input.CopyToAsync(output); }
        File.Move(tmp, exe, overwrite: true);
        Log.Write("mgu-install загружен и проверен");
    }

    /// <summary>Команда движка — в журнал, его вывод построчно — в onLine.</summary>
    private async Task<int> RunInstallerAsync(IEnumerable<string> args, Action<string> onLine)
    {
        // cmd[0] is the program. The remaining items are prefix arguments placed before the
        // caller's. ToList enumerates args once, for both the log and the argument list.
        var cmd = await InstallerAsync();
        var argList = args.ToList();
        Log.Write("mgu-install " + string.Join(' ', argList));
        var startInfo = new ProcessStartInfo(cmd[0])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each item as a separate argument, so paths containing spaces stay
        // whole.
        foreach (var a in cmd.Skip(1).Concat(argList)) startInfo.ArgumentList.Add(a);
        using var p = Process.Start(startInfo) ?? throw new AppsException("mgu-install не запустился");
        // Closing stdin at once means any read from it gets end of input instead of waiting.
        p.StandardInput.Close();
        // Stdout and stderr both go to the same onLine, from handler threads, so their relative
        // order is not kept.
        p.OutputDataReceived += (_, e) => { if (e.Data is { } d) onLine(d); };
        p.ErrorDataReceived += (_, e) => { if (e.Data is { } d) onLine(d); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        await p.WaitForExitAsync();
        // The raw exit code is returned; callers decide what it means.
        return p.ExitCode;
    }

    // MARK: - snapshot

    /// <summary>Сделать снимок: usb-repo во временную папку, затем описание и замена snapshot.</summary>
    public async Task<JsonObject?> SnapshotAsync(Action<string> onLine)
    {
        var target = SnapshotDir;
        // Leftovers from an earlier run are deleted so the engine starts with an empty folder.
        var work = target + ".new";
        if (Directory.Exists(work)) Directory.Delete(work, recursive: true);
        Directory.CreateDirectory(work);
        // For example, with two sources a and b the arguments are: usb-repo, SnapshotDir.new, a,
        // b.
        var args = new[] { "usb-repo", work }.Concat(cfg.AppSources).ToArray();
        var code = await RunInstallerAsync(args, onLine);
        // On failure the partial folder is removed and the previous snapshot stays as it was.
        if (code != 0)
        {
            Directory.Delete(work, recursive: true);
            throw new AppsException($"снимок не сделан (код {code})");
        }
        // Maps each mgu-repo subfolder name to an array of {id, version, mguHmi}. A missing mguHmi
        // list is written as JSON null.
        var components = new JsonObject();
        foreach (var (dir, comps) in ListSnapshot(work))
            components[dir] = new JsonArray(comps.Select(c => new JsonObject
            {
                ["id"] = c.Id,
                ["version"] = c.Version,
                ["mguHmi"] = c.MguHmi == null ? null : new JsonArray(c.MguHmi.Select(h => (JsonNode)h).ToArray()),
            }).ToArray());
        // "made" is local time with no zone. "sources" records the AppSources the snapshot was
        // built from.
        var info = new JsonObject
        {
            ["made"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), ["sources"] = new JsonArray(cfg.AppSources.Select(s => (JsonNode)s).ToArray()),
            ["components"] = components,
        };
        File.WriteAllText(Path.Combine(work, "msys-snapshot.json"), info.ToJsonString(Pretty));
        // The old snapshot is deleted before the move, so between these two steps no snapshot
        // exists at target.
        if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
        Directory.Move(work, target);
        // The result is re-read from disk, so it matches what SnapshotInfo will return later.
        return SnapshotInfo();
    }

    /// <summary>Программы снимка по папкам mgu-repo: из catalog.json или mgu-repo.json, что прочтётся первым.</summary>
    public static SortedDictionary<string, List<SnapshotComponent>> ListSnapshot(string root)
    {
        // Keys are ordinal-sorted folder names. With no mgu-repo folder the result is an empty
        // dictionary, not an exception.
        var result = new SortedDictionary<string, List<SnapshotComponent>>(StringComparer.Ordinal);
        var repo = Path.Combine(root, "mgu-repo");
        if (!Directory.Exists(repo)) return result;
        foreach (var dir in Directory.GetDirectories(repo).Order(StringComparer.Ordinal))
        {
            var comps = new List<SnapshotComponent>();
            // catalog.json is tried first. mgu-repo.json is tried only if catalog.json cannot be
            // read or parsed. The loop stops at the first file that parses, even if that file
            // lists no components. If neither file parses, the folder maps to an empty list.
            foreach (var name in new[] { "catalog.json", "mgu-repo.json" })
            {
                JsonObject? doc;
                try
                {
                    doc = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, name))) as JsonObject;
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                {
                    continue;
                }
                // "components" is preferred and "apps" is the fallback. A value that is not an
                // array gives an empty list.
                var list = (doc?["components"] ?? doc?["apps"]) as JsonArray ?? new JsonArray();
                // OfType drops entries that are not objects. Entries without a string id are
                // skipped.
                foreach (var entry in list.OfType<JsonObject>())
                {
                    var id = Str(entry["id"]);
                    if (string.IsNullOrEmpty(id)) continue;
                    var version = Str(entry["version"]);
                    // Non-string elements are dropped. A mguHmi value that is not an array gives
                    // null.
                    IReadOnlyList<string>? mguHmi = entry["mguHmi"] is JsonArray hmi ? [.. hmi.Select(Str).OfType<string>()] : null;
                    comps.Add(new SnapshotComponent(id, version!, mguHmi));
                }
                break;
            }
            // Only the last path segment is kept, e.g. …/mgu-repo/mgu-store becomes "mgu-store".
            result[Path.GetFileName(dir)] = comps;
        }
        return result;
    }

    /// <summary>Версия программы в снимке; нет её — null.</summary>
    public string? SnapshotVersion(string id) =>
        ListSnapshot(SnapshotDir).Values.SelectMany(v => v).FirstOrDefault(c => c.Id == id)?.Version;

    /// <summary>Первая установка Store на ГУ: из снимка или из последнего релиза mgu-store.</summary>
    public async Task FirstInstallAsync(Action<string> onLine, bool fromSnapshot = false, string? storeDir = null)
    {
        var store = storeDir ?? Path.Combine(SnapshotDir, "mgu-repo", "mgu-store");
        // Passing storeDir always means installing from that folder.
        fromSnapshot |= storeDir != null;
        // Only the snapshot route needs a local folder. The release route does not check it.
        if (fromSnapshot && !Directory.Exists(store)) throw new AppsException("в снимке нет mgu-store: сначала сделай снимок");
        onLine(fromSnapshot ? "Store ставится из проверенного снимка" : "Store ставится из последнего релиза mgu-store (без приложений)");
        var knownHosts = Path.Combine(ToolsDir, "known_hosts_hu");
        // The file is emptied on every run. With StrictHostKeyChecking=no, ssh accepts the unit's
        // key and records it in this fresh file.
        File.WriteAllText(knownHosts, "");
        // In the release case the spread adds nothing, so "--from" is omitted.
        var from = fromSnapshot ? new[] { "--from", store } : Array.Empty<string>();
        string[] args =
        [
            "first-install", .. from,
            "--host", hu.Host,
            "--port", hu.Port.ToString(),
            "--identity", hu.KeyPath(),
            "--ssh-opt", "StrictHostKeyChecking=no",
            "--ssh-opt", "UserKnownHostsFile=" + knownHosts,
            "--no-restart-prompt",
        ];
        var code = await RunInstallerAsync(args, onLine);
        // Exit code 2 gets its own exception type so callers can tell it apart. Any other non-zero
        // code is a generic failure.
        if (code == CodingMissingExit) throw new CodingMissingException();
        if (code != 0) throw new AppsException($"установка Store не удалась (код {code})");
    }

    /// <summary>Снимок на ГУ и подключить его как флешку /media/msys.</summary>
    public async Task PushAsync(Action<string> onLine)
    {
        // A readable msys-snapshot.json is required, not just the folder.
        if (SnapshotInfo() == null) throw new AppsException("снимка нет: сначала сделай снимок");
        // The copy must finish before cfg.HuRepoDir is mounted.
        await hu.PushSnapshotAsync(SnapshotDir, cfg.HuRepoDir, onLine);
        await hu.MountSnapshotAsync(cfg.HuRepoDir);
        onLine("Снимок подключён на ГУ как флешка /media/msys");
    }

    /// <summary>Запросы к обновлятору ГУ.</summary>
    public Task<JsonObject> StateAsync() => hu.UpdaterAsync(new JsonObject { ["op"] = "status" }, 60);
    /// <summary>
    /// The numeric argument differs per operation: 60 for status, 120 for install and uninstall, 30
    /// for reboot.
    /// </summary>
    public Task<JsonObject> InstallAsync(string id) => hu.UpdaterAsync(new JsonObject { ["op"] = "install", ["id"] = id }, 120);
    public Task<JsonObject> UninstallAsync(string id) => hu.UpdaterAsync(new JsonObject { ["op"] = "uninstall", ["id"] = id }, 120);
    public Task<JsonObject> RebootAsync() => hu.UpdaterAsync(new JsonObject { ["op"] = "reboot" }, 30);

    // MARK: - раздел Wi-Fi

    /// <summary>Проверка имени сети и пароля до отправки на ГУ.</summary>
    public static string? WifiProblem(string ssid, string? psk)
    {
        // The limit counts UTF-8 bytes, not characters. For example, 16 Cyrillic letters take 32
        // bytes and pass, while 17 take 34 and fail.
        if (ssid.Length == 0 || Encoding.UTF8.GetByteCount(ssid) > 32) return "имя сети — от 1 до 32 байт";
        // A null or empty psk passes, for an open network. Otherwise it needs 8 to 63 characters,
        // each in 32..126, which makes length equal to bytes. "abc12345" passes; a 64-character
        // key fails.
        if (psk is { Length: > 0 } p && (p.Length < 8 || p.Length > 63 || p.Any(ch => ch < 32 || ch > 126)))
            return "пароль — от 8 до 63 латинских букв, цифр или знаков";
        return null;
    }
    public Task<JsonObject> WifiEnableAsync(bool on) => hu.UpdaterAsync(new JsonObject { ["op"] = "wifi-enable", ["on"] = on }, 30);
    public Task<JsonObject> WifiScanAsync() => hu.UpdaterAsync(new JsonObject { ["op"] = "wifi-scan" }, 30);
    public Task<JsonObject> WifiForgetAsync(string ssid) => hu.UpdaterAsync(new JsonObject { ["op"] = "wifi-forget", ["ssid"] = ssid }, 30);
    public Task<JsonObject> UplinkPreferAsync(string kind) => hu.UpdaterAsync(new JsonObject { ["op"] = "uplink-prefer", ["kind"] = kind }, 30);
    public Task<JsonObject> WifiConnectAsync(string ssid, string? psk)
    {
        // The method is not async, so a validation failure throws at the call itself, not inside
        // the returned Task.
        if (WifiProblem(ssid, psk) is { } problem) throw new AppsException(problem);
        var request = new JsonObject { ["op"] = "wifi-connect", ["ssid"] = ssid };
        // For an open network the "psk" key is left out.
        if (!string.IsNullOrEmpty(psk)) request["psk"] = psk;
        return hu.UpdaterAsync(request, 45);
    }

    // флаги программы в flags.json
    private static string FlagsPath => Path.Combine(Paths.UserDir(), "flags.json");
    /// <summary>
    /// True only if id8_tested holds a JSON boolean true. A missing key or the string "true" gives
    /// false.
    /// </summary>
    public static bool Id8Tested() => Flags()["id8_tested"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    public static void SetId8Tested()
    {
        // This is read-modify-write, so other keys survive. If flags.json cannot be read, the file
        // is rewritten with this flag only.
        var f = Flags();
        f["id8_tested"] = true;
        File.WriteAllText(FlagsPath, f.ToJsonString());
    }
    private static JsonObject Flags()
    {
        // A top-level value that is not an object is treated as an empty object.
        try { return JsonNode.Parse(File.ReadAllText(FlagsPath)) as JsonObject ?? new JsonObject(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new JsonObject(); }
    }

    // A component entry: version null or mguHmi absent decode fine; the id is mandatory.
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}

/// <summary>Программа снимка: код и версия из каталога; mguHmi — только если программа крутится под mgu-hmi, иначе ключа нет.</summary>
public sealed record SnapshotComponent(string Id, string Version, IReadOnlyList<string>? MguHmi);
