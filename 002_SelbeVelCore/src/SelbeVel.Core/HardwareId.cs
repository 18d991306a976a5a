using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SelbeVel.Core;

/// <summary>
/// Отпечаток железа: хэш данных платы из SMBIOS и хэш модели и серийника загрузочного диска.
/// Если не прочитано ни то, ни другое, вместо платы берётся MachineGuid Windows.
/// </summary>
/// <param name="Board">Хэш UUID и серийников из SMBIOS либо MachineGuid; пусто — не прочитали.</param>
/// <param name="Disk">Хэш модели и серийника загрузочного диска; пусто — не прочитали.</param>
public sealed record HardwareId(string Board, string Disk)
{
    private static HardwareId? _current;

    /// <summary>Что удалось прочитать, с замаскированными серийниками.</summary>
    public static readonly List<string> Details = [];

    /// <summary>Не прочитаны ни плата, ни диск.</summary>
    public bool IsEmpty => Board.Length == 0 && Disk.Length == 0;

    /// <summary>Отпечаток в JSON.</summary>
    public JsonObject ToJson() => new() { ["board"] = Board, ["disk"] = Disk };

    /// <summary>Для журнала: первые и последние два знака и длина.</summary>
    public static string Mask(string value)
    {
        var v = Clean(value);
        // Example: "ABCDEF12" gives "AB…12 (8)". Cleaned values of 3–4 chars show only "****".
        return v.Length == 0
            ? "— (" + (string.IsNullOrWhiteSpace(value) ? "пусто" : "заглушка") + ")"
            : v.Length > 4 ? $"{v[..2]}…{v[^2..]} ({v.Length})" : "****";
    }

    /// <summary>Отпечаток этой машины, считается один раз.</summary>
    public static HardwareId Current => _current ??= OperatingSystem.IsWindows()
        ? ReadWindows() : new HardwareId("", "");

    /// <summary>
    /// SHA-256 от строки <c>selbevel-{kind}-v1|часть|…</c>, первые 32 шестнадцатеричных знака.
    /// Пусто, если все части пусты.
    /// </summary>
    public static string Hash(string kind, params string[] parts)
    {
        var cleaned = parts.Select(Clean).ToArray();
        // All-stub input returns empty rather than a hash of blanks, which would be equal on every
        // such machine.
        if (cleaned.All(p => p.Length == 0))
        {
            return "";
        }
        var line = $"selbevel-{kind}-v1|{string.Join('|', cleaned)}";
        // Kind and "v1" are part of the hashed text, so changing either changes every stored
        // fingerprint. Kind also keeps board and disk hashes apart for equal input. Empty parts
        // keep their slot, so "A||C" and "A|C|" differ.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(line)))[..32];
    }

    /// <summary>
    /// Приводит строку к верхнему регистру без краевых пробелов и нулей.
    /// Заводские заглушки и повторы одного знака дают пустую строку.
    /// </summary>
    public static string Clean(string value)
    {
        var v = (value ?? "").Trim().Trim('\0').Trim().ToUpperInvariant();
        // && binds tighter than ||: anything under 3 chars goes, and so does a run of one repeated
        // char from the list. "00000000" and "FFFF" become empty, but "AAAA" stays.
        if (v.Length < 3 || v.Distinct().Count() == 1 && v[0] is ' ' or '-' or '0' or 'F' or 'X')
        {
            return "";
        }
        var low = v.ToLowerInvariant();
        // A prefix match also drops stubs with trailing text, e.g. "To be filled by O.E.M.".
        return Junk.Any(j => low == j || low.StartsWith(j, StringComparison.Ordinal)) ? "" : v;
    }

    /// <summary>Поля SMBIOS, из которых собирается отпечаток платы.</summary>
    public sealed record Smbios(string Uuid, string SystemSerial, string BoardSerial);

    /// <summary>
    /// Разбор сырой таблицы SMBIOS из <c>GetSystemFirmwareTable</c>.
    /// Тип 1 — UUID и серийник системы, тип 2 — серийник платы. Остальные нам ни к чему.
    /// </summary>
    /// <param name="table">Таблица без 8-байтовой шапки RawSMBIOSData.</param>
    public static Smbios ParseSmbios(ReadOnlySpan<byte> table)
    {
        var uuid = "";
        var sys = "";
        var board = "";
        var at = 0;
        while (at + 4 <= table.Length)
        {
            var type = table[at];
            var formattedLength = table[at + 1];
            // A length under the 4-byte header, or one running past the table, ends parsing.
            // Fields found so far are kept.
            if (formattedLength < 4 || at + formattedLength > table.Length)
            {
                break;
            }
            var formatted = table.Slice(at, formattedLength);
            // Строковый пул: строки, разделённые нулём, пул кончается двумя нулями подряд.
            // Пустой пул — тоже двумя нулями: после каждой структуры стоят так.
            var strings = new List<string>();
            var end = at + formattedLength;
            var start = end;
            // If the pool has no terminator, end reaches table.Length, next goes past the table
            // and the outer loop ends.
            while (end < table.Length)
            {
                if (table[end] != 0)
                {
                    end++;
                    continue;
                }
                if (end == start)
                {
                    break;
                }
                strings.Add(Encoding.ASCII.GetString(table.Slice(start, end - start)));
                start = ++end;
            }
            switch (type)
            {
                case 1:
                    sys = SmbiosString(formatted, 7, strings);
                    // UUID occupies bytes 8..23, so the structure must be at least 8 + 16 = 24
                    // bytes.
                    if (formattedLength >= 24)
                    {
                        // Raw byte order is kept, not the textual UUID layout. It only has to be
                        // stable as hash input.
                        uuid = Uuid(formatted.Slice(8, 16));
                    }
                    break;
                case 2:
                    board = SmbiosString(formatted, 7, strings);
                    break;
                case 127: // конец таблицы
                    return new Smbios(uuid, sys, board);
            }
            var next = end + 1;
            // With an empty pool the scan stops on the first of its two zeros, so end + 1 would
            // land on the second zero. Skip both.
            if (strings.Count == 0)
            {
                next = at + formattedLength + 2;
            }
            // next can only stop growing on a corrupt table. Stop rather than reread the same
            // structure.
            if (next <= at)
            {
                break; // защита от зацикливания на испорченной таблице
            }
            at = next;
        }
        return new Smbios(uuid, sys, board);
    }

    private static string SmbiosString(ReadOnlySpan<byte> formatted, int offset, List<string> strings)
        => offset < formatted.Length && formatted[offset] is var i && i > 0 && i <= strings.Count ? strings[i - 1] : "";

    /// <summary>UUID из одних нулей или одних FF не задан.</summary>
    private static string Uuid(ReadOnlySpan<byte> b)
        => b.IndexOfAnyExcept((byte)0) < 0 || b.IndexOfAnyExcept((byte)0xFF) < 0
            ? "" : Convert.ToHexString(b);

    /// <summary>
    /// Структура <c>STORAGE_DEVICE_DESCRIPTOR</c>: смещения строк идут от начала
    /// структуры; по смещению 16 — модель, по смещению 24 — серийник.
    /// </summary>
    public static (string Model, string Serial) ParseDeviceDescriptor(ReadOnlySpan<byte> d)
    {
        // 32 bytes cover both 4-byte offset fields at 16 and 24.
        if (d.Length < 32)
        {
            return ("", "");
        }
        return (DescriptorString(d, 16), DescriptorString(d, 24));
    }

    private static string DescriptorString(ReadOnlySpan<byte> d, int offset)
    {
        var at = (int)BitConverter.ToUInt32(d.Slice(offset, 4));
        // Offset 0 means the string is absent. An offset at or past the returned bytes cannot be
        // read.
        if (at <= 0 || at >= d.Length)
        {
            return "";
        }
        var rest = d[at..];
        var cut = rest.IndexOf((byte)0);
        return Encoding.ASCII.GetString(cut >= 0 ? rest[..cut] : rest).Trim();
    }

    [SupportedOSPlatform("windows")]
    private static HardwareId ReadWindows()
    {
        var board = "";
        var disk = "";
        try
        {
            var smbios = ParseSmbios(RawSmbios());
            // Part order is part of the hash: reordering changes every board fingerprint.
            board = Hash("board", smbios.Uuid, smbios.SystemSerial, smbios.BoardSerial);
            Details.Add($"SMBIOS UUID {Mask(smbios.Uuid)}, серийник ноутбука {Mask(smbios.SystemSerial)}, серийник платы {Mask(smbios.BoardSerial)}");
        }
        catch (Exception e)
        {
            Log.Write("Отпечаток ноутбука: SMBIOS не прочитан (" + e.Message + ")");
        }
        try
        {
            var (model, serial) = SystemDisk();
            // Model alone is shared by many machines, so the disk is hashed only when the serial
            // is real.
            disk = Clean(serial).Length > 0 ? Hash("disk", model, serial) : "";
            Details.Add($"диск {model}, серийник {Mask(serial)}");
        }
        catch (Exception e)
        {
            Log.Write("Отпечаток ноутбука: диск не прочитан (" + e.Message + ")");
        }
        // The MachineGuid fallback goes into Board under its own kind, so it never equals an
        // SMBIOS board hash. Disk stays empty.
        if (board.Length == 0 && disk.Length == 0)
        {
            // Запасной вариант — MachineGuid, записанный Windows при установке.
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                board = Hash("mguid", key?.GetValue("MachineGuid") as string);
                Details.Add("плата и диск не прочитаны, взят MachineGuid Windows");
            }
            catch (Exception e)
            {
                Log.Write("Отпечаток ноутбука: MachineGuid не прочитан (" + e.Message + ")");
            }
        }
        Log.Write("Отпечаток ноутбука: плата " + (board.Length > 0 ? "есть" : "нет") + ", диск " + (disk.Length > 0 ? "есть" : "нет"));
        return new HardwareId(board, disk);
    }

    /// <summary>
    /// Сырой SMBIOS: первый вызов узнаёт размер <c>RawSMBIOSData</c>, второй читает.
    /// Длина таблицы лежит по смещению 4, сама таблица — с 8-го байта.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static byte[] RawSmbios()
    {
        var want = GetSystemFirmwareTable(RSMB, 0, null, 0);
        // The size includes the 8-byte header. Anything smaller means the call failed.
        if (want < 8)
        {
            throw new IOException($"GetSystemFirmwareTable: {Marshal.GetLastWin32Error()}");
        }
        var buf = new byte[(int)want];
        if (GetSystemFirmwareTable(RSMB, 0, buf, want) != want)
        {
            throw new IOException($"GetSystemFirmwareTable: {Marshal.GetLastWin32Error()}");
        }
        // The header length is capped by the returned size, so a bad header cannot slice past the
        // buffer.
        var len = (int)Math.Min(BitConverter.ToUInt32(buf, 4), want - 8);
        return buf[8..(8 + len)];
    }

    [SupportedOSPlatform("windows")]
    private static SafeFileHandleNative Open(string path)
    {
        // Access 0 asks for no read or write rights. The storage queries below need only the
        // handle.
        var h = CreateFileW(path, 0, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        return h.IsInvalid
            ? throw new IOException($"{path}: {Marshal.GetLastWin32Error()}")
            : h;
    }

    /// <summary>
    /// Загрузочный диск: номер физического диска системного тома и дескриптор этого диска.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static (string Model, string Serial) SystemDisk()
    {
        // Without the trailing backslash, \\.\C: opens the volume itself rather than its root
        // folder.
        var drive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\') ?? "C:";
        int number;
        using (var vol = Open($"\\\\.\\{drive}"))
        {
            var outN = new byte[12]; // STORAGE_DEVICE_NUMBER
            if (!DeviceIoControl(vol, IOCTL_STORAGE_GET_DEVICE_NUMBER, null, 0, outN, outN.Length, out _, IntPtr.Zero))
            {
                throw new IOException($"GET_DEVICE_NUMBER: {Marshal.GetLastWin32Error()}");
            }
            // DeviceNumber follows the 4-byte DeviceType.
            number = (int)BitConverter.ToUInt32(outN, 4);
        }
        using var disk = Open($"\\\\.\\PhysicalDrive{number}");
        var query = new byte[12]; // STORAGE_PROPERTY_QUERY: PropertyId=StorageDeviceProperty, QueryType=Standard
        var outD = new byte[4096];
        if (!DeviceIoControl(disk, IOCTL_STORAGE_QUERY_PROPERTY, query, query.Length, outD, outD.Length, out var got, IntPtr.Zero))
        {
            throw new IOException($"QUERY_PROPERTY: {Marshal.GetLastWin32Error()}");
        }
        // Only the bytes the driver returned are parsed, not the whole 4096-byte buffer.
        return ParseDeviceDescriptor(outD.AsSpan(0, got));
    }

    private const uint RSMB = 0x52534D42;
    private const uint FILE_SHARE_READ_WRITE = 3;
    private const uint OPEN_EXISTING = 3;
    private const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x2D1080;
    private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandleNative CreateFileW(
        string name, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandleNative h, uint code, byte[]? inBuf, int inSize, byte[] outBuf, int outSize, out int returned, IntPtr overlapped);

    private sealed class SafeFileHandleNative : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeFileHandleNative() : base(true) { }

        protected override bool ReleaseHandle() => CloseHandle(handle);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(nint h);
    }

    /// <summary>Заводские заглушки вместо серийников: «To be filled by OEM», «Default string» и подобные.</summary>
    private static readonly string[] Junk =
        ["to be filled", "default string", "o.e.m", "oem", "none", "not specified", "not applicable", "n/a", "system serial number", "base board serial number", "chassis serial number", "serial number", "invalid", "unknown", "123456789", "0123456789", "1234567890", "xxxxxxxx"];
}
