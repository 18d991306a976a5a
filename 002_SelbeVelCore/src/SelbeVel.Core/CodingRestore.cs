/*
 * Writes a saved coding backup back into one ECU through an EnetClient and reads each accepted
 * block back to confirm it. Run first rejects a backup taken from another VIN. It also rejects one
 * whose recorded CAFD set differs from the ECU's current SVK. It then opens a diagnostic session,
 * tries the seed/key unlock with SecurityKey, writes every block and re-reads the written ones.
 * Per-block failures go into RestoreReport; only the identity checks and a refused session throw
 * CodingRestoreException.
 */
namespace SelbeVel.Core;

/// <summary>Ошибка операции восстановления кодирования.</summary>
public sealed class CodingRestoreException : Exception
{
    public CodingRestoreException(string message) : base(message) { }
}

/// <summary>Результат восстановления: сколько блоков записано и совпало ли повторное чтение.</summary>
public sealed class RestoreReport
{
    /// <summary>Записанные адреса (для отчёта).</summary>
    public List<int> Written { get; } = [];

    /// <summary>Адреса, которые не записываются. Не ошибка — пропуск.</summary>
    public List<int> NotWritable { get; } = [];

    /// <summary>Записанные, но не совпавшие при повторном чтении.</summary>
    public List<int> Mismatch { get; } = [];

    /// <summary>
    /// Addresses print as four hex digits, e.g. "записано 2 блоков, не записываются 1 (3000),
    /// прочитано обратно — совпадает".
    /// </summary>
    public string Summary
    {
        get
        {
            string s = $"записано {Written.Count} блоков";
            if (NotWritable.Count > 0) s += $", не записываются {NotWritable.Count} " +
                                            $"({string.Join(" ", NotWritable.Select(d => d.ToString("X4")))})";
            if (Mismatch.Count > 0) s += $", не совпало {Mismatch.Count} ({string.Join(" ", Mismatch.Select(d => d.ToString("X4")))})";
            else if (Written.Count > 0) s += ", прочитано обратно — совпадает";
            return s;
        }
    }

    /// <summary>Все записанные адреса подтвердились повторным чтением.</summary>
    public bool Verified => Mismatch.Count == 0 && Written.Count > 0;

    /// <summary>
    /// True only after a positive key reply; writes are attempted even when it is false.
    /// </summary>
    public bool Unlocked { get; set; }
}

/// <summary>Ключ доступа к записи кодирования, поставляемый с программой (data/security.key, hex).
/// Ответ на зерно блока — первые байты HMAC-SHA256(ключ, зерно) по длине зерна.</summary>
public sealed class SecurityKey(byte[] secret)
{
    /// <summary>
    /// The file holds hex text; surrounding whitespace is trimmed before FromHexString.
    /// </summary>
    public static SecurityKey LoadBundled() =>
        new(Convert.FromHexString(File.ReadAllText(Path.Combine(Paths.DataDir, "security.key")).Trim()));

    /// <summary>
    /// The answer is as long as the seed, capped at 32 bytes, the HMAC-SHA256 size: a 4-byte seed
    /// gets the first 4 bytes of the MAC.
    /// </summary>
    public byte[] Answer(byte[] seed) =>
        System.Security.Cryptography.HMACSHA256.HashData(secret, seed)[..Math.Min(seed.Length, 32)];
}

/// <summary>Запись кодирования блока из копии с проверкой повторным чтением.</summary>
public static class CodingRestore
{
    public static RestoreReport Run(EnetClient client, CodingBackup backup, string vin, SecurityKey key,
        IReadOnlyList<SvkEntry> svk, Action<string>? log)
    {
        // The VIN comparison ignores case.
        if (!string.Equals(backup.Vin, vin, StringComparison.OrdinalIgnoreCase))
            throw new CodingRestoreException($"копия снята с другой машины ({backup.Vin}, а подключена {vin})");
        // A backup without SVK rows yields an empty set, and an empty set skips the CAFD
        // comparison below.
        var had = Cafd(backup.Svk?.OfType<System.Text.Json.Nodes.JsonObject>().Select(r => (r["type"]?.GetValue<string>(), r["id"]?.GetValue<string>())));
        var now = Cafd(svk.Select(r => (r.Type, r.Id)));
        // When the backup lists any CAFD, both sets must be equal, so an extra or missing CAFD on
        // either side aborts.
        if (had.Count > 0 && !had.SetEquals(now))
            throw new CodingRestoreException($"CAFD копии ({string.Join(", ", had)}) не совпадает с блоком ({string.Join(", ", now)})");

        byte ecu = backup.Ecu;
        var rep = new RestoreReport();
        // UDS 10 03 requests the extended session. The predicate waits for 50 03 or a 7F 10
        // rejection, and anything other than 50, including no reply, throws.
        if (client.RequestOne(ecu, [0x10, 0x03], p => p is [0x50, 0x03, ..] || p is [0x7F, 0x10, ..], 1000, 5000) is not [0x50, ..])
            throw new CodingRestoreException("блок не открыл сеанс записи");
        // Seed request 27 01. A rejection or no reply leaves Unlocked false.
        var seed = client.RequestOne(ecu, [0x27, 0x01], p => p is [0x67, 0x01, ..] || p is [0x7F, 0x27, ..], 1000, 5000);
        // The seed is every byte after 67 01.
        if (seed is [0x67, 0x01, .. var s])
        {
            // The key goes out as 27 02 followed by the computed answer.
            var ok = client.RequestOne(ecu, [0x27, 0x02, .. key.Answer(s)], p => p is [0x67, 0x02, ..] || p is [0x7F, 0x27, ..], 1000, 5000);
            rep.Unlocked = ok is [0x67, 0x02, ..];
        }
        log?.Invoke(rep.Unlocked ? "доступ к записи открыт" : "доступ к записи не открыт");

        foreach (var (did, data) in backup.Blocks)
        {
            // Identifiers go out big-endian: did 0x3000 becomes 2E 30 00 followed by the block
            // data.
            byte hi = (byte)(did >> 8), lo = (byte)did;
            // Only a 6E reply echoing the same identifier, or a 7F 2E rejection, ends the wait.
            var r = client.RequestOne(ecu, [0x2E, hi, lo, .. data],
                p => p is [0x6E, var a, var b, ..] && a == hi && b == lo || p is [0x7F, 0x2E, ..], 1000, 5000);
            if (r is [0x6E, ..]) rep.Written.Add(did);
            else
            {
                rep.NotWritable.Add(did);
                // Only an exactly three-byte 7F reply logs its NRC; anything else is logged as no
                // reply.
                log?.Invoke($"{did:X4} не записан" + (r is [0x7F, _, var nrc] ? $" (NRC {nrc:X2})" : " (нет ответа)"));
            }
        }
        // Only accepted blocks are read back, so NotWritable addresses never land in Mismatch.
        foreach (var did in rep.Written)
        {
            byte hi = (byte)(did >> 8), lo = (byte)did;
            var r = client.RequestOne(ecu, [0x22, hi, lo],
                p => p is [0x62, var a, var b, ..] && a == hi && b == lo || p is [0x7F, 0x22, ..], 1000, 5000);
            // Counts as a mismatch when the reply is missing or not 62 with the id, or when the
            // bytes after the three-byte header differ from the backup.
            if (r is not [0x62, _, _, ..] || !r.AsSpan(3).SequenceEqual(backup.Blocks[did])) rep.Mismatch.Add(did);
        }
        return rep;
    }

    /// <summary>
    /// Keeps rows typed exactly "CAFD" (case-sensitive) with an id; null rows give an empty set.
    /// </summary>
    private static HashSet<string> Cafd(IEnumerable<(string? Type, string? Id)>? rows) =>
        (rows ?? []).Where(r => r.Type == "CAFD" && r.Id != null).Select(r => r.Id!.ToUpperInvariant()).ToHashSet();
}
