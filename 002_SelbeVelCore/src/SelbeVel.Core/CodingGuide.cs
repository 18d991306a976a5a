/*
 * Holds the coding guide shown in the GUI: a fixed table of car series groups and fixed
 * application steps, plus categories, features and other entries that Load reads from a JSON file.
 * Load substitutes empty strings, false and empty lists for missing JSON fields, and returns an
 * empty guide when the file cannot be read or parsed. ModelOf and Short map a series name onto one
 * of the Models groups, and CafdsOf pulls eight-digit hex CAFD ids out of SVT results. Fit then
 * narrows entries, preferring the car's CAFD set over the chosen series group, and returns all
 * entries when it has neither.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelbeVel.Core;

/// <summary>
/// Руководства кодировок: категории, функции, пошаговое применение в E-Sys.
/// Данные — data/codings.json.
/// </summary>
public sealed class CodingGuide
{
    /// <summary>Серии для фильтра в GUI.</summary>
    public static readonly IReadOnlyList<CodingModel> Models =
    [
        new("1 серия (F20/F21)", ["F20", "F21"]),
        new("2 серия (F22/F23, Active/Gran Tourer F45/F46)", ["F22", "F23", "F45", "F46"]),
        new("3 серия (F30/F31/F34, M3 F80)", ["F30", "F31", "F34", "F35", "F80"]),
        new("4 серия (F32/F33/F36, M4 F82/F83)", ["F32", "F33", "F36", "F82", "F83"]),
        new("5 серия (F10/F11/F07/F18)", ["F10", "F11", "F07", "F18"]),
        new("6 серия (F06/F12/F13)", ["F06", "F12", "F13"]),
        new("7 серия (F01/F02/F04)", ["F01", "F02", "F03", "F04"]),
        new("X1 (F48)", ["F48"]),
        new("X3 / X4 (F25/F26)", ["F25", "F26"]),
        new("X5 / X6 (F15/F16, M F85/F86)", ["F15", "F16", "F85", "F86"]),
        new("MINI (F55/F56/F57)", ["F55", "F56", "F57"]),
        new("i3 (I01)", ["I01"]),
        new("5 серия (G30/G31)", ["G30", "G31"]),
        new("7 серия (G11/G12)", ["G11", "G12"]),
        // CAFD типа S18A относятся к G-моделям с iDrive 7 (G20, G05, G07 и др.).
        new("Другие G-модели с iDrive 7 (S18A: G20, G05, G07…)", ["S18A"]),
    ];

    /// <summary>
    /// Шаги применения кодировок в E-Sys.
    /// </summary>
    public static readonly IReadOnlyList<(string Title, string Text)> Steps =
    [
        ("Подготовка", "Подключите к машине зарядное устройство или поддержку напряжения (не ниже 13 В). " +
                       "Включите зажигание кнопкой Start/Stop, не нажимая тормоз. Двери закройте, ключ в машине. " +
                       "При работе через SelbeVel Авто — сеанс на вкладке «Сеанс» должен быть подключён."),
        ("Лист кодировок", "Один раз (и после каждого обновления SelbeVel) нажмите выше «Установить в E-Sys Ultra». " +
                           "Если Ultra уже открыт — в окне Cheat Sheets нажмите Reload."),
        ("Запуск", "Откройте UltraAdmin и нажмите треугольник ▶ у нужной версии E-Sys."),
        ("Подключение", "В E-Sys нажмите Connect (значок с вилкой). Ultra сам найдёт машину и подсветит её зелёным — " +
                        "нажмите Connect. Через туннель SelbeVel машина видна по адресу " +
                        "tcp://169.254.10.2:6801 " +
                        "(кнопка «Скопировать адрес» на вкладке «Сеанс»)."),
        ("Expert mode → Coding", "Слева выберите Expert mode, затем Coding."),
        ("FA и SVT", "В блоке Vehicle Order нажмите Read, затем Activate FA (кнопка или правой кнопкой по FA). " +
                     "Ниже в блоке SVT нажмите Read (ECU) — справа появится дерево блоков машины."),
        ("Бэкап", "Нажмите в Ultra значок Full Backup (сохранит FA, SVT и кодирование всех блоков в C:\\Data\\Backup). " +
                  "Без бэкапа не продолжайте."),
        ("Чтение кодирования блока", "В дереве SVT найдите блок из карточки ниже (например HU_NBT или FEM_BODY), " +
                                     "раскройте его, правой кнопкой по строке CAFD → Read Coding."),
        ("Открыть кодировки", "Раскройте CAFD, правой кнопкой по файлу NCD → Edit FDL. Откроется редактор и окно " +
                              "Cheat Sheets с кодировками для этого блока."),
        ("Выбрать и применить", "В Cheat Sheets выберите в фильтре Author «SelbeVel» (или найдите по названию), " +
                                "отметьте нужные строки → Review (проверьте, что меняется) → Apply. " +
                                "Для функций из нескольких частей отметьте все части этого блока."),
        ("Сохранить", "В редакторе FDL нажмите Save (дискета) и закройте редактор."),
        ("Записать в машину", "Правой кнопкой по самому блоку (верхний уровень, например HU_NBT) → Code. " +
                               "Дождитесь окончания без ошибок. Через туннель запись идёт только при хорошей связи — " +
                               "если связь плохая, SelbeVel её отложит."),
        ("Проверить", "Выключите зажигание, откройте и закройте дверь водителя, подождите 1–2 минуты и включите снова. " +
                      "Головное устройство можно перезапустить, удерживая кнопку громкости ~30 секунд. " +
                      "Проверьте функцию по подсказке «После кодирования»."),
        ("Если нужно вернуть", "Повторите шаги 8–12 и примените обратное значение. " +
                               "Сброс блока к заводскому: правой кнопкой по блоку → Code Default Values " +
                               "(сотрёт все изменения в этом блоке)."),
    ];

    /// <summary>
    /// Category id/title pairs from the JSON "categories" array, in file order; empty until Load
    /// fills it.
    /// </summary>
    public IReadOnlyList<(string Id, string Title)> Categories { get; set; } = Array.Empty<(string, string)>();
    /// <summary>
    /// Features in file order, each carrying its own entries; Fit filters those entries for the
    /// current car.
    /// </summary>
    public IReadOnlyList<CodingFeature> Features { get; set; } = Array.Empty<CodingFeature>();
    /// <summary>
    /// Entries from the "other" array, each paired with its own popular flag, which defaults to
    /// false when absent.
    /// </summary>
    public IReadOnlyList<(CodingEntry Entry, bool Popular)> Other { get; set; } = Array.Empty<(CodingEntry, bool)>();

    /// <summary>
    /// Default source for Load: codings.json under the program's data directory.
    /// </summary>
    public static string BundledPath => Path.Combine(Paths.DataDir, "codings.json");

    /// <summary>Модель для фильтра по серии машины; null, если серия пуста или неизвестна.</summary>
    public static CodingModel? ModelOf(string? series)
    {
        // A null or empty series gives no model, so Fit falls back to all entries unless a CAFD
        // set is known.
        if (string.IsNullOrEmpty(series)) return null;
        // Normalizing first lets "f020" match: Short gives F20, and the first group whose Series
        // contains F20 is the 1 series group.
        string s = Short(series);
        return Models.FirstOrDefault(m => m.Series.Contains(s));
    }

    /// <summary>Короткое имя серии: F010 → F10. Остальные имена только нормализуются.</summary>
    public static string Short(string series)
    {
        // Only four-character names made of a letter, a zero and two digits lose the zero: F010 →
        // F10, G030 → G30. Names such as F10, S18A or G0A1 pass through trimmed and uppercased.
        string s = series.Trim().ToUpperInvariant();
        if (s.Length == 4 && char.IsLetter(s[0]) && s[1] == '0' && char.IsDigit(s[2]) && char.IsDigit(s[3]))
            return s[0] + s[2..];
        return s;
    }

    public static CodingGuide Load(string? path = null)
    {
        // A null path means the bundled file.
        path ??= BundledPath;
        try
        {
            // The ! and AsObject throw NullReferenceException or InvalidOperationException when
            // the file holds the JSON literal null or a non-object; the catch below turns those
            // into an empty guide.
            JsonObject doc = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            var guide = new CodingGuide();
            // Array items that are not objects are skipped, and a missing or non-string id or
            // title becomes an empty string.
            guide.Categories = [.. (doc["categories"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(c => (Id: Str(c["id"]), Title: Str(c["title"])))];
            guide.Features = [.. (doc["features"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(f =>
            {
                string id = Str(f["id"]), cat = Str(f["cat"]), title = Str(f["title"]);
                string what = Str(f["what"]), after = Str(f["after"]), warning = Str(f["warning"]);
                // A missing flag means false, but a non-boolean value makes GetValue throw, and
                // the catch turns the whole load into an empty guide.
                bool popular = f["popular"]?.GetValue<bool>() ?? false;
                bool variants = f["variants"]?.GetValue<bool>() ?? false;
                var entries = new List<CodingEntry>();
                // Entries keep file order and are parsed by Entry, the same helper used for the
                // "other" array.
                foreach (var e in (f["entries"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()) entries.Add(Entry(e));
                return new CodingFeature(id, cat, title, what, after, warning, popular, variants, entries);
            })];
            guide.Other = [.. (doc["other"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(e => (Entry(e), e["popular"]?.GetValue<bool>() ?? false))];
            return guide;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or NullReferenceException or UnauthorizedAccessException)
        {
            // Плохой codings.json не должен класть приложение — возвращаем пустое руководство.
            return new CodingGuide();
        }
    }

    /// <summary>
    /// CAFD ids are uppercased so they match the form CafdsOf stores. Null series items become
    /// empty strings, which never match a model.
    /// </summary>
    private static CodingEntry Entry(JsonObject e)
        => new(Str(e["cafd"]).ToUpperInvariant(), Str(e["ecu"]),
               [.. (e["series"] as JsonArray ?? new JsonArray()).Select(x => x?.GetValue<string>() ?? "")], Str(e["title"]));

    /// <summary>
    /// Returns the text of a JSON string value and "" for a missing node, null, a number or an
    /// object, so a mistyped text field never fails Load.
    /// </summary>
    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// Подсказки по текущей машине: CAFD-пул машины (из SVT) важнее выбранной серии —
    /// так в фильтр попадают только строки под конкретные блоки машины.
    /// </summary>
    public static List<CodingEntry> Fit(CodingFeature f, IReadOnlySet<string>? carCafds, CodingModel? model)
        => Fit(f.Entries, carCafds, model);

    /// <summary>Фильтр по CAFD-пулу машины (или серии) — общий для функций и «Других команд».</summary>
    public static List<CodingEntry> Fit(IEnumerable<CodingEntry> entries, IReadOnlySet<string>? carCafds, CodingModel? model)
    {
        // A non-empty CAFD set overrides the model. For example, with the set {101F3563} only
        // entries whose Cafd is that id remain, using the set's own comparer. An empty set is
        // treated as unknown.
        if (carCafds is { Count: > 0 }) return entries.Where(e => carCafds.Contains(e.Cafd)).ToList();
        // Otherwise an entry fits when any of its series is in the group: entry series [F30, F80]
        // fit the 3 series group. Entries with no series never fit here.
        if (model != null) return entries.Where(e => e.Series.Any(model.Series.Contains)).ToList();
        // With no filter at all the result is a new list holding every entry.
        return [.. entries];
    }

    /// <summary>CAFD-файлы машины из опроса SVT: CAFD_101F3563_... → 101F3563.</summary>
    public static HashSet<string> CafdsOf(IEnumerable<SvtEcu> ecus)
    {
        // Case-insensitive, and duplicate ids across ECUs collapse into one.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (SvtEcu e in ecus)
            foreach (string raw in e.Cafds)
            {
                // Removes every CAFD_ occurrence and keeps the text before the first '-' or '_':
                // CAFD_101f3563_005_012 → 101f3563.
                string id = raw.Replace("CAFD_", "", StringComparison.OrdinalIgnoreCase).Split(['-', '_'])[0];
                // Only exactly eight hex digits count; any other name is dropped without notice.
                if (id.Length == 8 && id.All(Uri.IsHexDigit)) set.Add(id.ToUpperInvariant());
            }
        return set;
    }
}
