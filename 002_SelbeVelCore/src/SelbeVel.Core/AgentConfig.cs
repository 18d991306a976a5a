using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelbeVel.Core;

/// <summary>DID напряжения: адрес блока, DID, длина значения, множитель и сдвиг в вольты.</summary>
public sealed record VoltageDid(int Addr, string Did, int NBytes, double Scale, double Offset);

/// <summary>
/// Настройки программы: data/agent.json с программой, поверх него — agent.json в папке пользователя
/// (только те ключи, что в нём есть).
/// </summary>
public sealed class AgentConfig
{
    public int LaptopMinBattery { get; init; } = 50;
    public double MinVoltage { get; init; } = 12.5;
    /// <summary>Адрес релиза mgu-install: SHA256SUMS и движок.</summary>
    public string MguInstallBase { get; init; } = "";
    /// <summary>Источники программ для снимка (usb-repo).</summary>
    public List<string> AppSources { get; init; } = [];
    /// <summary>Папка снимка на ГУ.</summary>
    public string HuRepoDir { get; init; } = "";
    public int HuSshPort { get; init; } = 22;
    public List<VoltageDid> VoltageDids { get; init; } = [];
    /// <summary>Широковещательные адреса опознания машины по ENET.</summary>
    public List<string> DiscoveryAddresses { get; init; } = [];
    public string LicenseUrl { get; init; } = License.DefaultUrl;
    public string ReportUrl { get; init; } = BugReport.Url;
    public string UpdateUrl { get; init; } = "";
    /// <summary>Токен программы для серверов (X-SelbeVel-Token).</summary>
    public string Token { get; init; } = "";

    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    public static AgentConfig Load()
    {
        var merged = new JsonObject();
        foreach (var file in new[] { Path.Combine(Paths.DataDir, "agent.json"), Path.Combine(Paths.UserDir(), "agent.json") })
        {
            try
            {
                if (JsonNode.Parse(File.ReadAllText(file)) is JsonObject o)
                    foreach (var (k, v) in o) merged[k] = v?.DeepClone();
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        }
        return merged.Deserialize<AgentConfig>(Opts) ?? new AgentConfig();
    }
}
