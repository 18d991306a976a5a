using System.Globalization;
using Avalonia.Markup.Xaml;
using SelbeVel.Core;

namespace SelbeVel.Ui;

/// <summary>Переключатель языка интерфейса. Выбор запоминается в UserDir программы.</summary>
public static class Lang
{
    public static readonly string[] All = ["ru", "en", "de"];

    /// <summary>Текущий язык интерфейса: ru, en, de.</summary>
    public static string Current { get; private set; } = "ru";

    /// <summary>
    /// One file per program name, so each program keeps its own choice.
    /// </summary>
    static string FilePath(string program) => Path.Combine(Paths.UserDir(), $"language-{program}.txt");

    /// <summary>Язык, сохранённый для <paramref name="program"/>, или null, если
    /// его ещё не выбирали.</summary>
    public static string? Saved(string program)
    {
        try
        {
            var s = File.ReadAllText(FilePath(program)).Trim();
            // Unknown or edited file contents count as never chosen, the same as a missing or
            // unreadable file.
            return All.Contains(s) ? s : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Меняет язык в работающей программе и запоминает выбор.</summary>
    public static void Save(string program, string lang)
    {
        // The language changes in the running program even if the file write fails.
        Set(lang);
        try { File.WriteAllText(FilePath(program), lang); }
        catch (Exception ex) { Log.Write("Язык не сохранён: " + ex.Message); }
    }

    /// <summary>Задаёт текущий язык без записи в файл.</summary>
    public static void Set(string lang) => Current = All.Contains(lang) ? lang : "ru";

    /// <summary>Язык системы: ru, uk, be, kk → русский, de → немецкий, иначе английский.</summary>
    public static string FromSystem()
    {
        var l = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        return l is "ru" or "uk" or "be" or "kk" ? "ru" : l == "de" ? "de" : "en";
    }

    public static string T(string ru, string en, string de) => Current switch { "en" => en, "de" => de, _ => ru };
}

/// <summary>Показывает текст текущего языка. Пустой En заменяется на Ru, пустой De — на En или Ru.</summary>
public sealed class TrExtension : MarkupExtension
{
    public string Ru { get; set; } = "";
    public string En { get; set; } = "";
    public string De { get; set; } = "";

    /// <summary>
    /// Returns a plain string rather than a binding, so the text is fixed when the view loads; a
    /// later language change shows only in views loaded after it.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        Lang.T(Ru, En.Length > 0 ? En : Ru, De.Length > 0 ? De : En.Length > 0 ? En : Ru);
}
