/*
 * Decides which head-unit architecture a car has by matching the SVK identifier records and VIN
 * against a JSON catalog of known combinations. Load reads the catalog, preferring the user copy
 * over the bundled one. Evidence extracts the identifiers, Decide compares each source with the
 * catalog and returns Blocked, Auto or Confirm, and Allows checks a chosen arch against that
 * decision. Learn adds the decided combination to the catalog it is given, changing it in place,
 * and Save persists it.
 */
namespace SelbeVel.Core;

using System.Text.Json;
using System.Text.RegularExpressions;

public sealed record VariantDecision(VariantOutcome Outcome, VariantEvidence Evidence,
    Dictionary<string, List<string>> Sources, string? Reason = null,
    string? Arch = null, List<string>? Candidates = null);

public static class Variant
{
    /// <summary>
    /// Allows refuses any arch string not in this list before it looks at the outcome.
    /// </summary>
    public static readonly string[] Arches = { "id7", "id8-bdc3", "id8-bcp" };
    /// <summary>
    /// Decide blocks any head unit whose BTLD ids do not include this one.
    /// </summary>
    public const string BtldMgu = "00003F36";

    /// <summary>
    /// The camelCase names on write and case-insensitive reads let files written by Save be read
    /// back by Load.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true, WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    static string CatalogPathUser() => Path.Combine(Paths.UserDir(), "variants.json");

    public static VariantCatalog Load()
    {
        // The user file wins. A file that fails with IOException or JsonException, or has null
        // Entries, falls through to the next one, and if both fail the result is an empty catalog.
        foreach (var p in new[] { CatalogPathUser(), Path.Combine(Paths.DataDir, "variants.json") })
        {
            try
            {
                var deserialized = JsonSerializer.Deserialize<VariantCatalog>(File.ReadAllText(p), JsonOpts);
                if (deserialized?.Entries != null) return deserialized;
            }
            catch (Exception e) when (e is IOException or JsonException) { }
        }
        return new VariantCatalog();
    }

    public static void Save(VariantCatalog catalog)
    {
        // Writing to a sibling .tmp file and then moving it over the target with overwrite leaves
        // the previous catalog in place if the write throws.
        var p = CatalogPathUser(); var tmp = p + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(catalog, JsonOpts));
        File.Move(tmp, p, true);
    }

    /// <summary>
    /// A null list counts as empty. The result is distinct and ordinally sorted, so Learn can
    /// compare lists with SequenceEqual regardless of input order.
    /// </summary>
    static List<string> Ids(IReadOnlyList<SvkEntry> svk, string kind) =>
        (svk ?? Array.Empty<SvkEntry>()).Where(r => r.Type == kind).Select(r => r.Id).Distinct().Order(StringComparer.Ordinal).ToList();

    /// <summary>Идентификаторы, из которых определяется вариант.
    /// `version-unit.txt` и адреса памяти не используются: это фабричное состояние, не вариант.</summary>
    public static VariantEvidence Evidence(VariantInput info)
    {
        string? bodyId = null; var bodyHwel = new List<string>();
        // Keys are visited in ordinal order, so bodyId is the lowest key with non-empty records,
        // while HWEL ids from every such unit are merged.
        foreach (var (aid, recs) in info.BodySvk.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            if (recs != null && recs.Count > 0) { bodyId ??= aid; bodyHwel.AddRange(Ids(recs, "HWEL")); }
        }
        // For a 17-character VIN the model is the four characters at indices 3 to 6; any other
        // length gives null.
        var vin = info.Vin;
        return new VariantEvidence(
            Ids(info.MguSvk, "BTLD"), Ids(info.MguSvk, "HWEL"), Ids(info.MguSvk, "SWFL"),
            bodyId, bodyHwel.Distinct().Order(StringComparer.Ordinal).ToList(),
            vin != null && vin.Length == 17 ? vin.Substring(3, 4) : null);
    }

    /// <summary>
    /// Returns null when there is no input or no catalog entry shares a value, so null means the
    /// source has no opinion rather than a conflict.
    /// </summary>
    static List<string>? Match(VariantCatalog cat, Func<VariantEntry, List<string>> field, IEnumerable<string> values)
    {
        var want = values?.ToHashSet();
        if (want == null || want.Count == 0) return null;
        var hit = cat.Entries.Where(e => field(e).Any(want.Contains)).Select(e => e.Arch).ToHashSet();
        return hit.Count > 0 ? hit.Order(StringComparer.Ordinal).ToList() : null;
    }

    /// <summary>Вариант по `00002` устройства, по `00003` кузова и по VIN. При расхождении — отказ,
    /// не побитовое UNION (00002 обязан оставаться авторитетным).</summary>
    public static VariantDecision Decide(VariantInput info, VariantCatalog catalog)
    {
        var evidence = Evidence(info);
        var sources = new Dictionary<string, List<string>>();
        if (info.MguSvk == null || info.MguSvk.Count == 0)
            return new VariantDecision(VariantOutcome.Blocked, evidence, sources, "SVK головного устройства не прочитан");
        if (!evidence.Btld.Contains(BtldMgu))
        {
            var ft = evidence.Btld.Count > 0 ? string.Join(",", evidence.Btld) : "?";
            return new VariantDecision(VariantOutcome.Blocked, evidence, sources,
                info.MguNbt ? "это NBT/EVO, а не MGU" : $"BTLD {ft} не поддерживается (нужен {BtldMgu})");
        }
        // All three keys are always set, possibly to null, so the reason text shows every source.
        sources["mgu"] = Match(catalog, e => e.MguHwel, evidence.MguHwel);
        sources["body"] = Match(catalog, e => e.BodyHwel, evidence.BodyHwel);
        sources["vin"] = Match(catalog, e => e.VinModel, evidence.VinModel == null ? null : new[] { evidence.VinModel });
        var found = sources.Values.Where(v => v != null && v.Count > 0).ToList();
        if (found.Count > 0)
        {
            // Only the sources that matched vote. For example, mgu {id7, id8-bcp} and body
            // {id8-bcp} with a null vin give cand {id8-bcp}, which is Confirm, not Auto, because
            // one source did not match.
            var cand = found.Skip(1).Aggregate(new HashSet<string>(found[0]), (acc, v) => { acc.IntersectWith(v); return acc; });
            if (cand.Count == 0)
                return new VariantDecision(VariantOutcome.Blocked, evidence, sources,
                    "источники указывают на разные варианты: " + VariantJson.PyRepr(sources));
            // Auto needs all three sources to match and agree on exactly one arch.
            if (found.Count == 3 && cand.Count == 1) return new VariantDecision(VariantOutcome.Auto, evidence, sources, Arch: cand.First());
            return new VariantDecision(VariantOutcome.Confirm, evidence, sources,
                "комбинации нет в каталоге: вариант подтверждает владелец", Candidates: cand.Order(StringComparer.Ordinal).ToList());
        }
        // When no source matched there are no candidates, so Allows accepts any known arch once
        // confirmed.
        return new VariantDecision(VariantOutcome.Confirm, evidence, sources, "комбинации нет в каталоге: вариант подтверждает владелец");
    }

    public static (bool Ok, string Reason) Allows(VariantDecision d, string arch, bool confirmed)
    {
        if (!Arches.Contains(arch)) return (false, "неизвестный вариант " + arch);
        // Blocked refuses even with confirmation. Auto accepts only the catalog's arch and ignores
        // confirmation.
        switch (d.Outcome)
        {
            case VariantOutcome.Blocked: return (false, d.Reason ?? "заблокировано");
            case VariantOutcome.Auto:
                return arch == d.Arch ? (true, "") : (false, "каталог определил " + d.Arch + ", а выбран " + arch);
        }
        // On Confirm, the arch must be among the candidates when there are any, and the owner must
        // confirm it.
        var cand = d.Candidates;
        if (cand != null && cand.Count > 0 && !cand.Contains(arch))
            return (false, $"вариант {arch} не совпадает с найденными ({string.Join(", ", cand)})");
        return confirmed ? (true, "") : (false, "вариант не подтверждён");
    }

    public static VariantCatalog Learn(VariantCatalog catalog, VariantDecision d, string arch)
    {
        // The body unit id is not stored; only the already sorted HWEL lists and the VIN model
        // are.
        var entry = new VariantEntry(arch, d.Evidence.MguHwel, d.Evidence.BodyHwel,
            d.Evidence.VinModel == null ? new List<string>() : new List<string> { d.Evidence.VinModel });
        // An entry is skipped only as an exact duplicate. The same ids with a different arch are
        // added as a separate entry.
        bool exists = catalog.Entries.Any(e => e.Arch == entry.Arch && e.MguHwel.SequenceEqual(entry.MguHwel)
            && e.BodyHwel.SequenceEqual(entry.BodyHwel) && e.VinModel.SequenceEqual(entry.VinModel));
        if (!exists) catalog.Entries.Add(entry);
        return catalog;
    }
}
