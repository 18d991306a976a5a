/*
 * Runs commands on the head unit through the system ssh client and returns their output. Every
 * call goes through RunAsync, which starts ssh with the program's own ed25519 key and feeds stdin
 * through a callback. It reads stdout and stderr and applies one deadline to the whole run.
 * UpdaterAsync sends a JSON request to the updater command and turns its reply, or its error
 * field, into a result or a HeadUnitException. PushSnapshotAsync streams a tar of a local folder
 * into a remote tar after wiping the target, and MountSnapshotAsync is one updater request.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelbeVel.Core;

public sealed class HeadUnitException : Exception
{
    public HeadUnitException(string message) : base(message) { }
}

/// <summary>
/// Головное устройство по SSH (клиент OpenSSH системы, как и у mgu-install — тот же адрес, порт и ключ):
/// запросы к обновлятору ГУ (JSON на входе и на выходе), перенос и подключение снимка.
/// </summary>
public sealed class HeadUnit(string host, int port = 22)
{
    public const string UpdaterCommand = "msys-updater";

    public string Host => host;
    public int Port => port;

    private static string ToolsDir => Paths.UserDir("tools");

    /// <summary>Ключ программы для ГУ; нет его — создаётся ssh-keygen.</summary>
    public string KeyPath()
    {
        var key = Path.Combine(ToolsDir, "hu_ed25519");
        if (File.Exists(key)) return key;
        // The key is created without a passphrase (-N ""), since BatchMode=yes below lets ssh ask
        // for nothing interactively.
        using var p = Process.Start(new ProcessStartInfo("ssh-keygen", ["-q", "-t", "ed25519", "-N", "", "-C", "selbevel", "-f", key])
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })
            ?? throw new HeadUnitException("ssh-keygen не запустился");
        p.WaitForExit();
        return p.ExitCode == 0 ? key : throw new HeadUnitException("ключ для ГУ не создан: " + p.StandardError.ReadToEnd());
    }

    private ProcessStartInfo Ssh(string command)
    {
        var si = new ProcessStartInfo("ssh")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // The host key is accepted without a prompt and kept in a separate known_hosts_hu file in
        // the tools folder, leaving the user's own known_hosts untouched.
        foreach (var a in new[]
                 {
                     "-i", KeyPath(), "-p", port.ToString(), "-o", "BatchMode=yes", "-o", "ConnectTimeout=10",
                     "-o", "StrictHostKeyChecking=no", "-o", "UserKnownHostsFile=" + Path.Combine(ToolsDir, "known_hosts_hu"),
                     "root@" + host, command,
                 })
            si.ArgumentList.Add(a);
        return si;
    }

    /// <summary>Команда на ГУ: вход — в stdin, вывод — строкой. Ошибка или срок — HeadUnitException.</summary>
    private async Task<string> RunAsync(string command, Func<Stream, Task> input, int timeoutS)
    {
        using var p = Process.Start(Ssh(command)) ?? throw new HeadUnitException("ssh не запустился");
        // Both output streams start draining before any input is written, so the remote side
        // cannot stall on a full pipe while we are still writing.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        // One token covers both writing the input and waiting for exit, so timeoutS bounds the
        // whole command, not each step.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutS));
        IOException? broken = null;
        try
        {
            try { await input(p.StandardInput.BaseStream).WaitAsync(cts.Token); }
            catch (IOException e) { broken = e; } // вход оборван: причину скажут код выхода и stderr
            // Closing stdin gives the remote command end-of-file; the pipe may already be broken,
            // hence the ignored IOException.
            try { p.StandardInput.Close(); } catch (IOException) { }
            await p.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            p.Kill(true);
            throw new HeadUnitException($"ГУ не ответило за {timeoutS} с");
        }
        // The exit code is checked before the broken-input error, so stderr from the remote side
        // explains the failure when it has one.
        if (p.ExitCode != 0)
            throw new HeadUnitException($"команда на ГУ не удалась (код {p.ExitCode}): {(await stderr).Trim()}");
        if (broken != null) throw new HeadUnitException("ввод команды на ГУ оборван: " + broken.Message);
        return await stdout;
    }

    /// <summary>Запрос к обновлятору ГУ. Ответ с error — HeadUnitException.</summary>
    public async Task<JsonObject> UpdaterAsync(JsonObject request, int timeoutS)
    {
        var text = await RunAsync(UpdaterCommand, s => s.WriteAsync(Encoding.UTF8.GetBytes(request.ToJsonString())).AsTask(), timeoutS);
        JsonObject? answer;
        try { answer = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { answer = null; }
        if (answer == null) throw new HeadUnitException("обновлятор ГУ ответил не JSON: " + text.Trim());
        // Only a non-empty string in error counts as failure; a missing, null or empty error
        // returns the answer.
        if (answer["error"] is JsonValue e && e.TryGetValue<string>(out var err) && err.Length > 0)
            throw new HeadUnitException(err);
        return answer;
    }

    /// <summary>Снимок на ГУ: папка целиком архивом tar через SSH.</summary>
    public async Task PushSnapshotAsync(string localDir, string remoteDir, Action<string> onLine)
    {
        onLine("Снимок переносится на ГУ…");
        // Single-quote escaping for the remote shell: a'b becomes 'a'\''b', which the shell reads
        // back as a'b.
        var q = "'" + remoteDir.Replace("'", "'\\''") + "'";
        // The target is removed and recreated first, so no files from an earlier snapshot remain.
        // includeBaseDirectory: false puts the folder's contents directly into remoteDir.
        await RunAsync($"rm -rf {q} && mkdir -p {q} && tar -x -C {q}",
            s => TarFile.CreateFromDirectoryAsync(localDir, s, includeBaseDirectory: false), 600);
        onLine("Снимок перенесён на ГУ");
    }

    /// <summary>Подключить снимок на ГУ как флешку.</summary>
    public Task MountSnapshotAsync(string remoteDir) =>
        UpdaterAsync(new JsonObject { ["op"] = "mount", ["dir"] = remoteDir }, 60);
}
