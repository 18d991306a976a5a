namespace SelbeVel.Core;

/// <summary>Кодировка из каталога: файл, CAFD, блок, серия, заголовок, популярность.</summary>
public sealed record Coding(string File, string CafdId, string Ecu, string Series, string Title, bool Popular);
