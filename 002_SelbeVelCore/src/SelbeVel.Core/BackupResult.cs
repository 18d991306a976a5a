/*
 * Holds the outcome of BackupCheck.Check and turns it into a one-line text for the user.
 */
namespace SelbeVel.Core;

/// <summary>Итог проверки бэкапа перед записью.</summary>
public sealed record BackupResult(
    bool Ok,
    string Vin,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> Fa,
    IReadOnlyList<string> Svt,
    int NcdCount,
    IReadOnlyList<string> Cafds,
    DateTime? Newest,
    IReadOnlyList<string> Roots)
{
    /// <summary>
    /// On success it shows the newest file time and NCD count; otherwise it joins every problem.
    /// </summary>
    public string Summary => Ok
        ? $"Бэкап в порядке · {Newest:dd.MM HH:mm} · FA, SVT, {NcdCount} NCD"
        : "Бэкап не прошёл: " + string.Join("; ", Problems);
}
