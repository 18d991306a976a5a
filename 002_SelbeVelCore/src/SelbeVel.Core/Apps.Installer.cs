namespace SelbeVel.Core;

public sealed partial class Apps
{
    /// <summary>Команда движка: подставленная для обкатки или mgu-install из папки инструментов
    /// (нет его — загружается и проверяется).</summary>
    private async Task<string[]> InstallerAsync()
    {
        if (InstallerOverride != null) return await InstallerOverride();
        var exe = Path.Combine(ToolsDir, ExeName);
        if (!File.Exists(exe)) await FetchInstallerAsync(exe);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
        return [exe];
    }
}
