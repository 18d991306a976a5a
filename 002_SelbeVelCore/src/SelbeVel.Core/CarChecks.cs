using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace SelbeVel.Core;

/// <summary>
/// Проверка готовности ноутбука и машины к работе: права, перезагрузка,
/// питание ноутбука, маршрут к машине, напряжение.
/// </summary>
public static class CarChecks
{
    /// <summary>Пункты, которые можно пропустить.</summary>
    public static readonly string[] Skippable = { "ac", "voltage" };

    /// <summary>
    /// Проверки с текущим состоянием ОС: права администратора, ожидание
    /// перезагрузки, питание ноутбука.
    /// </summary>
    public static List<CheckItem> Quick(JsonObject? info, AgentConfig cfg, bool powerConfirmed)
        => Build(info, cfg, powerConfirmed, WinUtil.IsAdmin(), WinUtil.PendingReboot(), WinUtil.PowerStatus());

    /// <summary>
    /// Чистая сборка без обращения к ОС: тесты подставляют состояния напрямую,
    /// включая неизвестное состояние перезагрузки.
    /// </summary>
    public static List<CheckItem> Build(JsonObject? info, AgentConfig cfg, bool powerConfirmed,
        bool admin, bool? reboot, WinUtil.Power pw)
    {
        var checks = new List<CheckItem>
        {
            new("admin", "Права администратора", admin,
                admin ? "" : "Перезапусти Агент от имени администратора"),
            new("reboot", "Windows не ждёт перезагрузки", reboot == null ? null : !reboot,
                reboot == true ? "Перезагрузи ноутбук до начала работы" : ""),
        };

        // Питание ноутбука: состояние сети может быть неизвестно.
        if (pw.Ac == null)
            checks.Add(new("ac", "Ноутбук на зарядке", null, ""));
        else
        {
            var lowBattery = pw.Percent is int p && p < cfg.LaptopMinBattery;
            checks.Add(new("ac", "Ноутбук на зарядке", pw.Ac == true && !lowBattery,
                pw.Ac != true
                    ? "Подключи зарядку ноутбука" + (pw.Percent is int pct ? $" (заряд {pct}%)" : "")
                    : lowBattery ? $"Дай ноутбуку зарядиться до {cfg.LaptopMinBattery}% (заряд {pw.Percent}%)" : ""));
        }

        if (info != null)
        {
            var localIp = Str(info, "enet_ip");
            bool routeOk = localIp != null && IPAddress.TryParse(localIp, out var lip) &&
                           lip.GetAddressBytes() is { Length: 4 } b && b[0] == 169 && b[1] == 254;
            checks.Add(new("route", "Связь с машиной идёт через ENET", routeOk,
                routeOk ? "" : "Маршрут к машине идёт через " + (localIp ?? "?") + ": выключи VPN"));

            // Напряжение машины; порог из настроек.
            var v = info["voltage"] as JsonValue;
            if (v != null && v.TryGetValue(out double volts))
            {
                bool vOk = volts >= cfg.MinVoltage;
                checks.Add(new CheckItem("voltage",
                    "Напряжение " + volts.ToString("0.0", CultureInfo.InvariantCulture) + " В",
                    vOk, vOk ? "" : "Подключи поддержку напряжения"));
            }
            else
                checks.Add(new CheckItem("voltage", "Поддержка напряжения подключена", powerConfirmed,
                    powerConfirmed ? "" : "Подключи поддержку напряжения и отметь галочку"));
        }

        return checks;
    }

    /// <summary>Стабильность канала ENET: пройдено, если на все запросы пришли ответы.</summary>
    public static CheckItem Link(int ok, int sent, double seconds)
    {
        bool linkOk = sent > 0 && ok == sent;
        var s = seconds.ToString("0", CultureInfo.InvariantCulture);
        return new CheckItem("link", "ENET стабилен " + s + " с", linkOk,
            linkOk ? "" : $"Потеряно {sent - ok} из {sent} ответов: проверь кабель");
    }

    /// <summary>
    /// Отмечает выбранные пункты как пропущенные.
    /// </summary>
    /// <param name="checks">Пункты проверки.</param>
    /// <param name="laptopPower">Пропустить пункт «Ноутбук на зарядке».</param>
    /// <param name="carPower">Пропустить пункт о напряжении.</param>
    public static List<CheckItem> ApplySkips(
        IEnumerable<CheckItem> checks, bool laptopPower, bool carPower)
        => checks.Select(c =>
            c.Id == "ac" && laptopPower || c.Id == "voltage" && carPower ? c.Skip() : c).ToList();

    /// <summary>Непройденные пункты проверки; пропущенные пункты из Skippable не считаются.</summary>
    public static List<CheckItem> Failed(IEnumerable<CheckItem> checks)
        => checks.Where(c => c.Ok != true &&
            !(c.Skipped && Skippable.Contains(c.Id))).ToList();

    /// <summary>Пункты проверки в JSON. Пропущенный пункт получает метку «skipped».</summary>
    public static JsonArray ToJson(IEnumerable<CheckItem> checks)
    {
        var a = new JsonArray();
        foreach (var c in checks)
        {
            var o = new JsonObject { ["id"] = c.Id, ["title"] = c.Title, ["ok"] = c.Ok, ["text"] = c.Text };
            if (c.Skipped) o["skipped"] = true;
            a.Add(o);
        }
        return a;
    }

    private static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
