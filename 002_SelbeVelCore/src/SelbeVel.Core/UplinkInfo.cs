/*
 * Turns the "uplink" object of a JSON state into a flat record of wired and Wi-Fi status plus
 * scanned and saved networks, and renders it as one status line. From tolerates missing or
 * mistyped fields by substituting empty strings, false or null. Summary picks its message by
 * checking installation, Wi-Fi availability, enabled state and connection, in that order.
 */
namespace SelbeVel.Core;

using System.Text.Json.Nodes;

/// <summary>Сеть Wi-Fi, видимая через беспроводной адаптер на ГУ.</summary>
public sealed record WifiNetwork(string Ssid, int? Signal, bool Secure, bool Saved, bool Current);

/// <summary>Выход в интернет ГУ (мост mgu-uplink): кабельная сеть и Wi-Fi.</summary>
public sealed record UplinkInfo(bool Installed, string State, string Device, string Error, string Preferred, bool WifiAvailable, bool WifiEnabled, string Ssid, string Ip, int? Signal, bool Scanning, string WifiError, string Backend, IReadOnlyList<WifiNetwork> Networks, IReadOnlyList<string> SavedNetworks)
{
    public static UplinkInfo From(JsonObject? state)
    {
        var up = state?["uplink"] as JsonObject;
        if (up == null)
        {
            // Without an "uplink" object the result is marked not installed, and Summary reports
            // that before anything else.
            return new UplinkInfo(Installed: false, State: "", Device: "", Error: "", Preferred: "", WifiAvailable: false, WifiEnabled: false, Ssid: "", Ip: "", Signal: null, Scanning: false, WifiError: "", Backend: "", Networks: Array.Empty<WifiNetwork>(), SavedNetworks: Array.Empty<string>());
        }

        var wifi = up["wifi"] as JsonObject;
        var dev = up["device"] as JsonObject;
        var nets = new List<WifiNetwork>();
        foreach (var o in ((wifi?["networks"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>())
        {
            var ssid = S(o["ssid"]);
            if (ssid.Length > 0)
            {
                nets.Add(new WifiNetwork(Ssid: ssid, Signal: I(o["signal"]), Secure: B(o["secure"]), Saved: B(o["saved"]), Current: B(o["current"])));
            }
        }

        var saved = new List<string>();
        foreach (var x in (wifi?["saved"] as JsonArray) ?? new JsonArray())
        {
            var s = S(x);
            if (s.Length > 0)
            {
                saved.Add(s);
            }
        }

        // Device joins kind and name and then trims, so kind "usb" with no name gives "usb".
        // WifiAvailable only means a "wifi" object was present.
        return new UplinkInfo(Installed: true, State: S(up["state"]), Device: dev == null ? "" : (S(dev["kind"]) + " " + S(dev["name"])).Trim(), Error: S(up["error"]), Preferred: S(up["preferred"]), WifiAvailable: wifi != null, WifiEnabled: wifi != null && B(wifi["enabled"]), Ssid: S(wifi?["ssid"]), Ip: S(wifi?["ip"]), Signal: I(wifi?["signal"]), Scanning: B(wifi?["scanning"]), WifiError: S(wifi?["error"]), Backend: S(wifi?["backend"]), Networks: nets, SavedNetworks: saved);
    }

    /// <summary>Одна строка для статуса.</summary>
    public string Summary
    {
        get
        {
            if (!Installed)
            {
                return "Выход в интернет (mgu-uplink) не установлен или старее 0.7.0: сначала «Установить Store»";
            }

            if (!WifiAvailable)
            {
                return "Интернет: " + Or(State, "") + (Device != "" ? " через " + Device : "") + ". Wi-Fi недоступен (uplink не в режиме auto или нет радиомодуля)";
            }

            if (!WifiEnabled)
            {
                return "Wi-Fi на ГУ выключен";
            }

            if (Ssid == "")
            {
                return "Wi-Fi включён, не подключён" + (WifiError != "" ? " — " + WifiError : "");
            }

            return $"Wi-Fi: подключено к «{Ssid}»{(Ip != "" ? ", IP " + Ip : "")}{(Signal is int d ? $", сигнал {d} дБм" : "")}. Интернет: {Or(State, "")}";
        }
    }

    private static string Or(string s, string d) => s.Length > 0 ? s : d;

    /// <summary>
    /// Absent or non-string values become "", never null.
    /// </summary>
    private static string S(JsonNode? n) => (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s : "";

    /// <summary>
    /// Absent or non-boolean values give false.
    /// </summary>
    private static bool B(JsonNode? n) => (n as JsonValue)?.TryGetValue<bool>(out var b) == true && b;

    /// <summary>
    /// Any number is read as a double and truncated toward zero, so -67.8 becomes -67. Non-numeric
    /// values give null.
    /// </summary>
    private static int? I(JsonNode? n) => (n as JsonValue)?.TryGetValue<double>(out var d) == true ? (int)d : null;

}
