/*
 * Reads an ECU's coding blocks by sending UDS ReadDataByIdentifier (0x22) for every DID from First
 * to Last, keeping positive-reply payloads and noting DIDs that got no reply. Read builds the
 * instance from the client. ToJson and Save write it to a JSON file named by VIN, ECU and read
 * time. LatestFor scans those files newest-first and rebuilds them with FromJson. Cafds and
 * Summary are derived from the SVK and the stored blocks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace SelbeVel.Core;

/// <summary>
/// Копия блоков кодирования ЭБУ: ответы на чтение 22 по DID от <see cref="First"/> до <see cref="Last"/>,
/// вместе с VIN, SVK и временем снятия. Сохраняется в JSON и находится заново по VIN и ЭБУ.
/// </summary>
public sealed class CodingBackup
{
    public const int First = 0x3000;
    public const int Last = 0x3FFF;
    /// <summary>
    /// Number of consecutive unanswered DIDs after which Read aborts; a 0x7F refusal counts as an
    /// answer and resets the run.
    /// </summary>
    public const int MaxSilent = 20;

    public string Vin { get; init; } = "";
    public byte Ecu { get; init; } = 0x63;
    public DateTime ReadAt { get; init; } = DateTime.Now;
    /// <summary>
    /// Keyed by DID, holding the reply bytes after 0x62 and the two echoed DID bytes; sorted, so
    /// the JSON lists keys in ascending order.
    /// </summary>
    public SortedDictionary<int, byte[]> Blocks { get; } = [];
    /// <summary>
    /// DIDs with no reply at all; DIDs refused with 0x7F appear in neither Silent nor Blocks.
    /// </summary>
    public List<int> Silent { get; } = [];

    /// <summary>SVK прочитанного ЭБУ — записывается вместе с копией для контекста.</summary>
    public JsonArray? Svk { get; init; }

    /// <summary>Сколько DID спросили — для оценки полноты.</summary>
    public int Asked { get; set; }

    public int Bytes => Blocks.Values.Sum(b => b.Length);

    /// <summary>Кодируемый контент копии: идентификаторы CAFD из SVK ЭБУ — CAFD identifiers.</summary>
    public List<string> Cafds => Svk?.OfType<JsonObject>()
        .Where(r => r["type"]?.GetValue<string>() == "CAFD")
        .Select(r => "CAFD " + r["id"]?.GetValue<string>() + " " + r["ver"]?.GetValue<string>()).ToList() ?? [];

    public static CodingBackup Read(EnetClient client, string vin, JsonArray? svk, byte ecu = 0x63,
        Action<int, int>? progress = null, CancellationToken cancel = default)
    {
        // The SVK is deep-cloned so that later edits to the caller's array do not reach the
        // backup.
        var b = new CodingBackup { Vin = vin, Ecu = ecu, Svk = svk?.DeepClone() as JsonArray };

        int silentRun = 0;
        for (int d = First; d <= Last; d++)
        {
            cancel.ThrowIfCancellationRequested();
            // Splits the DID into request bytes, for example d = 0x3A05 gives hi 0x3A and lo 0x05.
            byte hi = (byte)(d >> 8), lo = (byte)d;
            // The predicate accepts only a positive reply that echoes this same DID, or a negative
            // reply to service 0x22, so unrelated frames are ignored.
            var resp = client.RequestOne(ecu, [0x22, hi, lo],
                p => p is [0x62, var a, var c, ..] && a == hi && c == lo
                     || p is [0x7F, 0x22, _], 1000, 5000);
            b.Asked++;
            if (resp is null)
            {
                b.Silent.Add(d);
                if (++silentRun >= MaxSilent)
                    throw new HsfzException($"the unit stopped answering at DID {d:X4}");
            }
            else
            {
                silentRun = 0;
                // Negative 0x7F replies end here: they are counted in Asked but nothing is stored.
                if (resp[0] == 0x62)
                    b.Blocks[d] = resp[3..];
            }
            // Reports progress once per 256 DIDs, for example 256 of 4096 at 0x30FF and finally
            // 4096 of 4096 at 0x3FFF.
            if ((d & 0xFF) == 0xFF) progress?.Invoke(d - First + 1, Last - First + 1);
        }
        // A unit that refused every DID without ever going silent still fails here.
        if (b.Blocks.Count == 0) throw new DiagException("the unit answered no coding block");
        return b;
    }

    public JsonObject ToJson() => new()
    {
        ["format"] = "selbevel-coding-backup/1",
        ["vin"] = Vin,
        ["ecu"] = Ecu.ToString("X2"),
        ["read_at"] = ReadAt.ToString("yyyy-MM-ddTHH:mm:ss"),
        ["range"] = $"{First:X4}-{Last:X4}",
        ["asked"] = Asked,
        ["cafd"] = new JsonArray(Cafds.Select(c => (JsonNode)c).ToArray()),
        ["svk"] = Svk?.DeepClone(),
        ["blocks"] = new JsonObject(Blocks.Select(kv =>
            KeyValuePair.Create(kv.Key.ToString("X4"), (JsonNode)Convert.ToHexString(kv.Value)))),
        ["silent"] = new JsonArray(Silent.Select(d => (JsonNode)d.ToString("X4")).ToArray()),
    };

    public static CodingBackup FromJson(JsonObject o)
    {
        var b = new CodingBackup
        {
            Vin = o["vin"]?.GetValue<string>() ?? "",
            Ecu = Convert.FromHexString(o["ecu"]?.GetValue<string>() ?? "63")[0],
            ReadAt = DateTime.TryParse(o["read_at"]?.GetValue<string>(), out var t) ? t : default,
            Svk = o["svk"]?.DeepClone() as JsonArray,
            Asked = o["asked"]?.GetValue<int>() ?? 0,
        };
        // Keys are hex DIDs ("3A05" becomes 0x3A05) and values are hex byte strings, mirroring
        // ToJson.
        if (o["blocks"] is JsonObject bs)
            foreach (var (key, value) in bs)
                b.Blocks[Convert.ToInt32(key, 16)] = Convert.FromHexString(value!.GetValue<string>());
        if (o["silent"] is JsonArray sl)
            b.Silent.AddRange(sl.Select(d => Convert.ToInt32(d!.GetValue<string>(), 16)));
        return b;
    }

    public string Save(string? dir = null)
    {
        dir ??= Paths.UserDir("coding");
        Directory.CreateDirectory(dir);
        // The timestamp format sorts lexically in time order, and LatestFor relies on this.
        var path = Path.Combine(dir, $"{Vin}_{Ecu:X2}_{ReadAt:yyyyMMdd_HHmmss}.json");
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, ToJson().ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // Writing to .tmp and then moving it means an interrupted write leaves only the .tmp file,
        // which the *.json search in LatestFor skips.
        File.Move(tmp, path, true);
        return path;
    }

    /// <summary>Самая свежая копия машины этого ЭБУ.</summary>
    public static CodingBackup? LatestFor(string vin, byte ecu = 0x63, string? dir = null)
    {
        dir ??= Paths.UserDir("coding");
        if (!Directory.Exists(dir)) return null;
        // All matches share the directory and the VIN_ECU_ prefix, so a descending sort puts the
        // newest timestamp first.
        var files = Directory.GetFiles(dir, $"{vin}_{ecu:X2}_*.json")
            .OrderDescending();
        foreach (var f in files)
            try
            {
                // The first file that parses, has at least one block and stores a
                // case-insensitively matching VIN wins; bad files are logged and skipped.
                if (JsonNode.Parse(File.ReadAllText(f)) is JsonObject o && FromJson(o) is { Blocks.Count: > 0 } b
                    && string.Equals(b.Vin, vin, StringComparison.OrdinalIgnoreCase))
                    return b;
            }
            catch (Exception ex) { Log.Write("Копия кодирования " + f + " не читается: " + ex.Message); }
        return null;
    }

    public string Summary => $"{Blocks.Count} блоков, {Bytes} байт" +
        (Cafds.Count > 0 ? ", " + string.Join(", ", Cafds) : "") +
        (Silent.Count > 0 ? $", без ответа {Silent.Count}" : "");
}
