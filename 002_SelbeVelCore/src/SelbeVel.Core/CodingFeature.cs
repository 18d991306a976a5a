/*
 * Immutable records describing coding features, the CAFD and ECU entries that carry them, and
 * vehicle models by series.
 */
namespace SelbeVel.Core;

public sealed record CodingModel(string Name, IReadOnlyList<string> Series);

public sealed record CodingEntry(string Cafd, string Ecu, IReadOnlyList<string> Series, string Title);

public sealed record CodingFeature(string Id, string Category, string Title,
    string What, string After, string? Warning, bool Popular, bool Variants,
    IReadOnlyList<CodingEntry> Entries);
