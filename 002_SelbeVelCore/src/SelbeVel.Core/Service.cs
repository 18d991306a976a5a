namespace SelbeVel.Core;

/// <summary>Сервис из реестра: ЭБУ, чьи коды ставит; Cheatsheet — чья сверка вписывается после установки.</summary>
public sealed record Service(
    string Name,
    IReadOnlyList<string> Ecus,
    string Cheatsheet,
    IReadOnlyList<string> Hmi,
    bool SecureCoding,
    string After);
