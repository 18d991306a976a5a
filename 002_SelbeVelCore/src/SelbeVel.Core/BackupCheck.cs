/*
 * Finds the folders that may hold backups and checks that they contain recent enough files for one
 * car before anything is written to it. Places builds the folder list from the settings file's
 * BackupPath plus fixed subfolders of the data directory. Check walks every file under those
 * roots, keeps only files younger than maxAge, and sorts them into FA, SVT and NCD groups. Each
 * gap becomes a problem line, and the result is Ok only when there are none.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelbeVel.Core;

/// <summary>Перед записью смотрим: есть ли свежая резервная копия ЭТОЙ машины.</summary>
public static partial class BackupCheck
{
    /// <summary>
    /// 8 &lt;&lt; 20 is 8 MiB; ReadText returns an empty string for anything larger, so such files
    /// are never matched.
    /// </summary>
    private const long MaxScanBytes = 8L << 20; // файлы крупнее не читаем

    /// <summary>Папки, где лежат копии: BackupPath из файла настроек, если он есть,
    /// плюс папки по умолчанию в каталоге данных. Только существующие, без повторов.</summary>
    public static List<string> Places(string ultraGlobalJson, string esysDataDir)
    {
        var roots = new List<string>();
        // A missing, unreadable or malformed settings file only drops the configured path; the
        // default folders are still checked.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(ultraGlobalJson));
            if (doc.RootElement.TryGetProperty("BackupPath", out var p))
            {
                var s = p.GetString();
                if (!string.IsNullOrEmpty(s)) roots.Add(s);
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { /* дефолты */ }

        roots.AddRange(new[]
        {
            Path.Combine(esysDataDir, "Backup"),
            Path.Combine(esysDataDir, "FA"),
            Path.Combine(esysDataDir, "SVT"),
            Path.Combine(esysDataDir, "CAF", "NCD"),
        });

        // The filter is lazy, so only existing folders reach seen.Add. Two spellings of one folder
        // collapse to the first, and the configured path keeps its place at the front.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return roots
            .Where(Directory.Exists)
            .Where(p => seen.Add(Path.GetFullPath(p)))
            .ToList();
    }

    public static BackupResult Check(string vin, IEnumerable<string> mguCafds,
        IReadOnlyList<string> roots, TimeSpan maxAge)
    {
        var fa = new List<string>();
        var svt = new List<string>();
        var ncd = new List<string>();
        // default (DateTime.MinValue) means no fresh file yet; it becomes null in the result.
        DateTime freshest = default;
        var now = DateTime.Now;

        foreach (var root in roots)
        foreach (var f in Files(root))
        {
            DateTime mtime;
            try { mtime = File.GetLastWriteTime(f); } catch (IOException) { continue; }
            // Example: with maxAge of 2 days, a file written 3 days ago is skipped entirely.
            if (now - mtime > maxAge) continue;

            var low = f.ToLowerInvariant();
            // NCD files are matched by extension alone and never read.
            if (low.EndsWith(".ncd")) { ncd.Add(f); freshest = Max(freshest, mtime); continue; }
            if (!low.EndsWith(".xml")) continue;

            var text = ReadText(f);
            if (text == "") continue;
            // The regex also sees the lowercased path, so an XML inside a \fa\ or /fa/ folder
            // counts as FA when it contains the VIN.
            if (text.Contains(vin) && FaMark().IsMatch(text + low))
            {
                fa.Add(f);
                freshest = Max(freshest, mtime);
            }
            // No else here: one XML can count as both FA and SVT.
            if (text.Contains("HU_MGU"))
            {
                svt.Add(f);
                freshest = Max(freshest, mtime);
            }
        }

        var cafds = mguCafds.Select(c => c.ToUpperInvariant()).Distinct().Order().ToList();
        var ncdNames = ncd.Select(p => Path.GetFileName(p).ToLowerInvariant()).ToList();
        // Leading zeros are dropped before the substring match. Example: CAFD 0000A1B2 is
        // satisfied by any NCD file name containing a1b2.
        var missing = cafds.Where(c => !ncdNames.Any(n => n.Contains(c.ToLowerInvariant().TrimStart('0')))).ToList();

        var problems = new List<string>();
        if (roots.Count == 0) problems.Add("папки бэкапа не найдены");
        if (fa.Count == 0) problems.Add($"нет свежего FA с VIN {vin}");
        if (svt.Count == 0) problems.Add("нет свежего SVT с HU_MGU");
        if (cafds.Count == 0) problems.Add("список CAFD головного устройства неизвестен");
        else if (missing.Count > 0) problems.Add("нет NCD для CAFD " + string.Join(", ", missing));

        // Only the first five FA and SVT paths are kept, while NcdCount counts every fresh NCD
        // file.
        return new BackupResult(problems.Count == 0, vin, problems,
            fa.Take(5).ToList(), svt.Take(5).ToList(), ncd.Count, cafds,
            freshest == default ? null : freshest, roots);
    }

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    private static string ReadText(string path)
    {
        try
        {
            return new FileInfo(path).Length > MaxScanBytes ? "" : File.ReadAllText(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    private static IEnumerable<string> Files(string root)
    {
        // ToList forces the whole walk here, so enumeration errors are caught in this method
        // rather than inside Check's loop.
        var opt = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        try { return Directory.EnumerateFiles(root, "*", opt).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Matches an fa element tag with an optional namespace prefix, the word fahrzeugauftrag, or an
    /// fa path segment, in any letter case.
    /// </summary>
    [GeneratedRegex(@"<\s*(\w+:)?(fa|FA)\b|fahrzeugauftrag|\\fa\\|/fa/", RegexOptions.IgnoreCase)]
    private static partial Regex FaMark();
}
