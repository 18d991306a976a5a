using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SelbeVel.Core;

/// <summary>Состояние ОС для проверок готовности. null — узнать нельзя.</summary>
public static class WinUtil
{
    public sealed record Power(bool? Ac, int? Percent);

    public static bool IsAdmin() => Environment.IsPrivilegedProcess;

    /// <summary>Ждёт ли система перезагрузки: ключи реестра Windows; в Linux — /var/run/reboot-required.</summary>
    public static bool? PendingReboot()
    {
        if (!OperatingSystem.IsWindows())
            return File.Exists("/var/run/reboot-required") ? true : null;
        try
        {
            using var lm = Registry.LocalMachine;
            using (var k = lm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")) if (k != null) return true;
            using (var k = lm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")) if (k != null) return true;
            using var sm = lm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
            return sm?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 };
        }
        catch (Exception) { return null; }
    }

    /// <summary>Питание ноутбука: от сети ли и заряд.</summary>
    public static Power PowerStatus()
    {
        if (OperatingSystem.IsWindows())
        {
            if (!GetSystemPowerStatus(out var s)) return new Power(null, null);
            return new Power(s.AcLineStatus switch { 0 => false, 1 => true, _ => null },
                s.BatteryLifePercent <= 100 ? s.BatteryLifePercent : null);
        }
        bool? ac = null; int? pct = null;
        try
        {
            foreach (var d in Directory.GetDirectories("/sys/class/power_supply"))
            {
                var type = Read(d, "type");
                if (type == "Mains" && int.TryParse(Read(d, "online"), out var on)) ac = ac == true || on == 1;
                if (type == "Battery" && int.TryParse(Read(d, "capacity"), out var c)) pct = c;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return new Power(ac, pct);
    }

    private static string Read(string dir, string name)
    {
        try { return File.ReadAllText(Path.Combine(dir, name)).Trim(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte AcLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
