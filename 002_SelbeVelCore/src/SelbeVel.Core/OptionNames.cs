using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelbeVel.Core;

public sealed record SvtEcu(string Name, string Address, IReadOnlyList<string> Cafds);

public sealed class VehiclePassport
{
    public string Vin { get; set; } = "";
    public string Series { get; set; } = "";
    public string TypeKey { get; set; } = "";
    public string BuildDate { get; set; } = "";
    public string IStepFactory { get; set; } = "";
    public string IStepCurrent { get; set; } = "";
    public string Paint { get; set; } = "";
    public string Upholstery { get; set; } = "";
    public List<string> Options { get; } = [];
    public List<SvtEcu> Ecus { get; } = [];
    public string FaFile { get; set; } = "";
    public string SvtFile { get; set; } = "";
    public DateTime? ReadAt { get; set; }
    public bool HasFa => FaFile != "";
    public bool HasSvt => SvtFile != "";

    public string SeriesShort => Series.Length == 4 && char.IsLetter(Series[0]) && Series[1] == '0'
        ? $"{Series[0]}{Series[2..].TrimStart('0').PadLeft(2, '0')}"
        : Series;

    public string BuildDateText => BuildDate.Length == 4 && BuildDate.All(char.IsDigit)
        ? $"{BuildDate[..2]}.20{BuildDate[2..]}"
        : BuildDate;
}

public sealed class OptionNames
{
    private readonly Dictionary<string, string> _series = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _options = new(StringComparer.OrdinalIgnoreCase);

    public static OptionNames Load(string? path = null)
    {
        var names = new OptionNames();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path ?? Path.Combine(Paths.DataDir, "options.json")));
            foreach (var (section, dict) in new[] { ("series", names._series), ("options", names._options) })
                if (doc.RootElement.TryGetProperty(section, out var sec))
                    foreach (var prop in sec.EnumerateObject())
                        dict[prop.Name] = prop.Value.GetString() ?? "";
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        return names;
    }

    public string Series(string seriesShort) => _series.GetValueOrDefault(seriesShort, "");
    public string Option(string code) => _options.GetValueOrDefault(code, "");
}
