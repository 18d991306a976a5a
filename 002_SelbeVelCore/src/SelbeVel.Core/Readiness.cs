using System.Text;
using System.Text.Json;

namespace SelbeVel.Core;

/// <summary>Состояние пункта: 0 пройден, 1 не проверен или отключён, 2 проблема.</summary>
public enum CheckStatus { Ok, Warn, Bad }

/// <summary>
/// One requirement of the flow.
/// <c>Ok=true</c> passed, <c>Ok=false</c> short with a reason, <c>Ok=null</c> unknown/not verified.
/// <para>An item can be marked «проверка отключена (не рекомендуется)» via <see cref="Skip"/>:
/// it then counts as passed. Not checked <see cref="Ok"/> = null does not pass.</para>
/// </summary>
public sealed record CheckItem(
    string Id, string Title, bool? Ok, string Text = "", bool Skipped = false)
{
    /// <summary>
    /// This is the default for SkippedLabel, which can be replaced at run time.
    /// </summary>
    public const string SkippedText = "проверка отключена (не рекомендуется)";

    /// <summary>Marker of a skipped item shown to the user.</summary>
    public static string SkippedLabel { get; set; } = SkippedText;

    /// <summary>Строка для показа: отключённая проверка — с пометкой, непройденная — с причиной.</summary>
    public string Display => Skipped
        ? Title + " — " + SkippedLabel
        : (Ok != true && !string.IsNullOrEmpty(Text) ? Title + " — " + Text : Title);

    /// <summary>The requirement is completed: passed or disabled. Null is not done - flow is waiting for verification.</summary>
    public bool Passes => Skipped || Ok == true;

    /// <summary>0 — passed, 1 — check disabled or not verified, 2 — problem.</summary>
    public int Level => Skipped ? 1 : Ok == null ? 1 : Ok == true ? 0 : 2;

    /// <summary>Состояние для показа по <see cref="Level"/>.</summary>
    public CheckStatus Status => (CheckStatus)Level;

    /// <summary>Marks the item as skipped («проверка отключена (не рекомендуется)»).</summary>
    public CheckItem Skip() => this with { Skipped = true };
}

/// <summary>Каталог листов кодирования — из установленного E‑Sys Ultra.</summary>
public static partial class Catalog
{
    public const string Star = "★"; // marks an allowed coding in the description

    /// <summary>Our own cheatsheets shipped with the program.</summary>
    public static string BundledDir => Path.Combine(Paths.DataDir, "cheatsheets");

    public static List<Coding> Codings(string folder)
    {
        var outp = new List<Coding>();
        if (!Directory.Exists(folder)) return outp;
        // Ordinal, case-insensitive sorting keeps the output order independent of the file system.
        foreach (var file in Directory.GetFiles(folder, "*.xml").OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            System.Xml.Linq.XDocument doc;
            // An unreadable or malformed sheet is skipped silently, and the other sheets still
            // load.
            try { doc = System.Xml.Linq.XDocument.Load(file); } catch (Exception) { continue; }
            var sheet = Path.GetFileName(file);
            foreach (var cafd in doc.Descendants("cafd"))
            {
                var fa = (string?)cafd.Attribute("id") ?? "";
                var name = (string?)cafd.Attribute("name") ?? "";
                var series = (string?)cafd.Attribute("series") ?? "";
                foreach (var code in cafd.Elements("code"))
                {
                    // Tags are stripped and whitespace collapsed before the star test. For
                    // example, "<b>★  Foo</b>" becomes "Foo" with allowed set to true.
                    var desc = Clean((string?)code.Attribute("description") ?? "");
                    var allowed = desc.StartsWith(Star);
                    if (allowed) desc = desc[Star.Length..].Trim();
                    outp.Add(new Coding(sheet, fa, name, series, desc, allowed));
                }
            }
        }
        return outp;
    }

    /// <summary>Ставит наши листы в папку E-Sys Ultra и удаляет прежний M-Sys_G30.</summary>
    public static List<string> InstallCheatsheets(string ultraFolder)
    {
        if (!Directory.Exists(ultraFolder)) throw new InvalidOperationException("Нет папки E-Sys Ultra: " + ultraFolder);
        var done = new List<string>();
        foreach (var f in Directory.GetFiles(BundledDir, "*.xml").OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            System.Xml.Linq.XDocument.Load(f); // the sheet must be valid XML
            File.Copy(f, Path.Combine(ultraFolder, Path.GetFileName(f)), overwrite: true);
            done.Add(Path.GetFileName(f));
        }
        // Sheets are copied before this check. An invalid sheet throws from the load above after
        // the earlier sheets were already copied. In both cases the old M-Sys_G30.xml stays in
        // place.
        if (done.Count == 0) throw new InvalidOperationException("В программе нет листов: " + BundledDir);
        var stale = Path.Combine(ultraFolder, "M-Sys_G30.xml");
        if (File.Exists(stale)) File.Delete(stale);
        return done;
    }

    public static bool CheatsheetsInstalled(string ultraFolder)
    {
        if (!Directory.Exists(ultraFolder) || !Directory.Exists(BundledDir)) return false;
        foreach (var f in Directory.GetFiles(BundledDir, "*.xml"))
        {
            var c = Path.Combine(ultraFolder, Path.GetFileName(f));
            // Matching is byte-for-byte, so any edit to an installed sheet reads as not installed.
            // Extra files in the E-Sys Ultra folder are ignored. A bundled folder with no sheets
            // counts as installed.
            if (!File.Exists(c) || !File.ReadAllBytes(f).AsSpan().SequenceEqual(File.ReadAllBytes(c))) return false;
        }
        return true;
    }

    /// <summary>Сервисы — данные (services.json): пользовательские перекрывают встроенные.</summary>
    public static List<Service> Services()
    {
        // The user file is tried first and the bundled one second. The first file that parses wins
        // outright, with no merging, so a user file with an empty "services" array yields no
        // services at all. A missing or malformed file falls through to the next one. If both
        // fail, the result is empty.
        for (int i = 0; i < 2; i++)
        {
            var file = Path.Combine(i == 0 ? Paths.UserDir() : Paths.DataDir, "services.json");
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                return doc.RootElement.GetProperty("services").EnumerateArray().Select(ParseService).ToList();
            }
            catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException) { }
        }
        return new List<Service>();
    }

    /// <summary>Подходит ли сервис к типу ГУ. Неизвестный тип -> null + пометка.</summary>
    public static (bool? fits, string note) Fits(Service s, string? hmi)
    {
        // An empty Hmi list fits every head unit type, including an unknown one. A known mismatch
        // is reported before an unknown type.
        if (s.Hmi.Count > 0 && hmi != null && !s.Hmi.Contains(hmi)) return (false, "только " + string.Join("/", s.Hmi));
        if (s.Hmi.Count > 0 && hmi == null) return (null, "тип ГУ не определён");
        return (true, "");
    }

    static Service ParseService(JsonElement e)
    {
        // A missing or non-array property gives an empty list. Null array entries become "".
        List<string> List(JsonElement e, string name) =>
            e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array
                ? p.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
        string Str(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        // Only the JSON literal true enables secure coding. The string "true" does not.
        return new Service(Str(e, "name"), List(e, "ecus"), Str(e, "cheatsheet"), List(e, "hmi"),
            e.TryGetProperty("securecoding", out var sc) && sc.ValueKind == JsonValueKind.True,
            Str(e, "after"));
    }

    static string Clean(string s) => Spaces().Replace(Tags().Replace(s, ""), " ").Trim();
    [System.Text.RegularExpressions.GeneratedRegex("<[^>]+>")] private static partial System.Text.RegularExpressions.Regex Tags();
    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")] private static partial System.Text.RegularExpressions.Regex Spaces();
}
