namespace SelbeVel.Core;

/// <summary>Ошибка операции восстановления кодирования.</summary>
public sealed class CodingRestoreException : Exception
{
    public CodingRestoreException(string message) : base(message) { }
}

/// <summary>Результат восстановления: сколько блоков записано и совпало ли повторное чтение.</summary>
public sealed class RestoreReport
{
    /// <summary>Записанные адреса (для отчёта).</summary>
    public List<int> Written { get; } = [];

    /// <summary>Адреса, которые не записываются. Не ошибка — пропуск.</summary>
    public List<int> NotWritable { get; } = [];

    /// <summary>Записанные, но не совпавшие при повторном чтении.</summary>
    public List<int> Mismatch { get; } = [];

    public string Summary
    {
        get
        {
            string s = $"записано {Written.Count} блоков";
            if (NotWritable.Count > 0) s += $", не записываются {NotWritable.Count} " +
                                            $"({string.Join(" ", NotWritable.Select(d => d.ToString("X4")))})";
            if (!Verified) s += $", не совпало {Mismatch.Count} ({string.Join(" ", Mismatch.Select(d => d.ToString("X4")))})";
            else s += ", прочитано обратно — совпадает";
            return s;
        }
    }

    /// <summary>Все записанные адреса подтвердились повторным чтением.</summary>
    public bool Verified => Mismatch.Count == 0 && Written.Count > 0;

    public bool Unlocked { get; set; }
}
