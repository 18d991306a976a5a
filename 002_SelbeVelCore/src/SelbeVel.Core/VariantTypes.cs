using System.Text;

namespace SelbeVel.Core;

public enum VariantOutcome { Auto, Confirm, Blocked }

/// <summary>Из чего определяется вариант: загрузчики, HWEL и SWFL головного устройства, блок кузова и его HWEL, модель по VIN.</summary>
public sealed record VariantEvidence(List<string> Btld, List<string> MguHwel, List<string> MguSwfl,
    string? BodyId, List<string> BodyHwel, string? VinModel);

/// <summary>Прочитанное из машины: SVK головного устройства, SVK блоков кузова по адресу, VIN, NBT ли это.</summary>
public sealed record VariantInput(IReadOnlyList<SvkEntry> MguSvk,
    IReadOnlyDictionary<string, List<SvkEntry>?> BodySvk, string? Vin, bool MguNbt);

/// <summary>Строка каталога: вариант и известные для него идентификаторы.</summary>
public sealed record VariantEntry(string Arch, List<string> MguHwel, List<string> BodyHwel, List<string> VinModel);

public sealed class VariantCatalog
{
    public List<VariantEntry> Entries { get; set; } = [];
}

public static class VariantJson
{
    /// <summary>Источники так, как их печатает repr() Python: {'mgu': ['id7'], 'body': None}.</summary>
    public static string PyRepr(IReadOnlyDictionary<string, List<string>> sources)
    {
        static string Q(string s) => "'" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        var sb = new StringBuilder("{");
        foreach (var (k, v) in sources)
        {
            if (sb.Length > 1) sb.Append(", ");
            sb.Append(Q(k)).Append(": ").Append(v == null ? "None" : "[" + string.Join(", ", v.Select(Q)) + "]");
        }
        return sb.Append('}').ToString();
    }
}
