using System.Diagnostics;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using SelbeVel.Core;
using SelbeVel.Self.ViewModels;
using SelbeVel.Self.Views;
using SelbeVel.Ui;

namespace SelbeVel.Self;

/// <summary>
/// Логика мастера: шаги, проверка и привязка ключа, поиск машины, установка Store.
/// Лицензия проверяется сервером: без его ответа дальше шага «Ключ» не пройти.
/// </summary>
public sealed class SelfController
{
    /// <summary>Ожидаемая длительность шагов установки, секунд.</summary>
    private static readonly int[] Expected = [10, 15, 240, 20, 300, 30, 150, 10];
    private const double LinkSeconds = 5;

    private readonly SelfViewModel _vm;
    private readonly AgentConfig _cfg = AgentConfig.Load();
    private readonly License _license;
    private readonly AgentState _state = AgentState.Default();
    private readonly Car _car = new();
    private MainWindow? _window;
    private string _arch = "id7";
    private string? _gateway;
    private JsonObject? _info;
    private VariantDecision? _decision;
    private string _model = "", _hu = "";
    private int _current;
    private readonly Stopwatch _total = new(), _stepWatch = new();

    public SelfController(SelfViewModel vm)
    {
        _vm = vm;
        _license = new License(_cfg.Token, _cfg.LicenseUrl);
        vm.NextRequested += () => _ = NextAsync();
        vm.BackRequested += Back;
        vm.SupportRequested += () => new SupportWindow(App.ProgramId, vm.Version, Snapshot, _cfg.Token).Show(_window!);
        vm.LogRequested += OpenLog;
        vm.WifiRequested += () => vm.Step = SelfStep.Wifi;
        vm.FinishRequested += () => _window?.Close();
        vm.LanguageRequested += SetLanguage;
    }

    public void Attach(MainWindow window) => _window = window;

    public void Start()
    {
        _vm.Version = Updater.VersionText;
        _vm.Demo = !(License.Load() is { } lic && _license.Verify(lic, lic.Vin));
        Log.Write("SelbeVel " + _vm.Version + (_vm.Demo ? ", лицензии нет" : ", лицензия есть"));
    }

    private async Task NextAsync()
    {
        switch (_vm.Step)
        {
            case SelfStep.Welcome: _vm.Step = SelfStep.Terms; break;
            case SelfStep.Terms:
                Log.Write("Условия приняты, версия " + SelfViewModel.TermsVersion);
                _vm.Step = SelfStep.Key;
                break;
            case SelfStep.Key: await CheckKeyAsync(); break;
            case SelfStep.Prepare: await FindCarAsync(); break;
            case SelfStep.Bind: await BindAsync(); break;
            case SelfStep.Ready: await InstallAsync(); break;
        }
    }

    private void Back()
    {
        _vm.Step = _vm.Step switch
        {
            SelfStep.Terms => SelfStep.Welcome,
            SelfStep.Key => SelfStep.Terms,
            SelfStep.Prepare => SelfStep.Key,
            var s => s,
        };
    }

    // MARK: - ключ

    private async Task CheckKeyAsync()
    {
        _vm.Busy = true;
        var r = await _license.CheckAsync(_vm.NormalizedKey);
        _vm.Busy = false;
        Log.Write("Ключ: " + r.State + (r.Error != "" ? " (" + r.Error + ")" : ""));
        switch (r.State)
        {
            case KeyState.Free or KeyState.Bound:
                _arch = r.Arch;
                _vm.Step = SelfStep.Prepare;
                Laptop();
                // зарядку могут подключить, пока шаг открыт: строка обновляется, пока шаг не сменится
                var power = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background, (_, _) => Laptop());
                void StepChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
                {
                    if (e.PropertyName != nameof(SelfViewModel.Step)) return;
                    power.Stop();
                    _vm.PropertyChanged -= StepChanged;
                }
                _vm.PropertyChanged += StepChanged;
                power.Start();
                break;
            case KeyState.Blocked:
                _vm.KeyError = KeyBlockedText;
                break;
            case KeyState.Offline:
                _vm.KeyError = OfflineText;
                break;
            default:
                _vm.KeyError = Lang.T("Такого ключа нет. Проверьте, что он введён без ошибок.",
                    "This key does not exist. Check that it is typed correctly.",
                    "Diesen Schlüssel gibt es nicht. Prüfen Sie die Eingabe.");
                break;
        }
    }

    private static string KeyBlockedText => Lang.T("Ключ заблокирован. Напишите в поддержку.", "The key is blocked. Please contact support.",
        "Der Schlüssel ist gesperrt. Bitte wenden Sie sich an den Support.");

    private static string OfflineText => Lang.T("Нет связи с сервером активации. Проверьте интернет и попробуйте снова.",
        "No connection to the activation server. Check the internet and try again.",
        "Keine Verbindung zum Aktivierungsserver. Internet prüfen und erneut versuchen.");

    /// <summary>Строка о питании ноутбука по пункту «ac» проверок.</summary>
    private void Laptop()
    {
        var pw = WinUtil.PowerStatus();
        var ac = CarChecks.Build(null, _cfg, false, true, false, pw).First(c => c.Id == "ac");
        string pct = pw.Percent is int p ? $" ({p}%)" : "";
        _vm.LaptopOk = ac.Ok != false;
        _vm.LaptopWarn = ac.Ok != true;
        _vm.LaptopText = ac.Ok switch
        {
            true => Lang.T("Ноутбук на зарядке" + pct, "The laptop is charging" + pct, "Der Laptop wird geladen" + pct),
            false when pw.Ac == true => Lang.T($"Заряд ноутбука ниже {_cfg.LaptopMinBattery}%{pct}: дайте ему зарядиться.",
                $"The laptop battery is below {_cfg.LaptopMinBattery}%{pct}: let it charge.",
                $"Der Laptop-Akku liegt unter {_cfg.LaptopMinBattery}%{pct}: bitte laden lassen."),
            false => Lang.T("Подключите зарядку ноутбука" + pct, "Connect the laptop charger" + pct, "Laptop-Ladegerät anschließen" + pct),
            null => Lang.T("Питание ноутбука не определилось: убедитесь, что он на зарядке.",
                "The laptop power state is unknown: make sure it is charging.",
                "Der Stromzustand des Laptops ist unbekannt: bitte sicherstellen, dass er lädt."),
        };
    }

    // MARK: - машина

    private async Task FindCarAsync()
    {
        _vm.Step = SelfStep.Bind;
        _vm.HasCar = false;
        _vm.Message = "";
        try
        {
            List<FoundCar> found = [];
            for (int i = 0; i < 3 && found.Count == 0; i++) found = await Task.Run(_car.Discover);
            if (found.Count == 0)
                throw new CarException(Lang.T("машина не ответила по ENET: проверьте кабель и зажигание",
                    "the car did not answer on ENET: check the cable and the ignition",
                    "das Fahrzeug antwortet nicht über ENET: Kabel und Zündung prüfen"));
            var car = found[0];
            Log.Write($"Машина {car.Vin} по адресу {car.Ip}");
            var info = await Task.Run(() => _car.ReadInfo(car.Ip, _cfg.VoltageDids));
            Log.Write("Сводка машины: " + info.ToJsonString());
            _gateway = car.Ip;
            _info = info;
            _vm.Vin = car.Vin;
            Summary(car.Vin, info);
        }
        catch (CarException e)
        {
            Fail(Lang.T("Машина не найдена", "The car was not found", "Fahrzeug nicht gefunden"), e.Message);
        }
    }

    private static List<SvkEntry> Svk(JsonNode? a) => (a as JsonArray ?? []).OfType<JsonObject>()
        .Select(r => new SvkEntry(Str(r["type"]), Str(r["id"]), Str(r["ver"]))).ToList();

    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>Сводка: модель, головное устройство и его вариант, предупреждения о маршруте и напряжении.</summary>
    private void Summary(string vin, JsonObject info)
    {
        var body = (info["body_svk"] as JsonObject ?? []).ToDictionary(kv => kv.Key, kv => kv.Value == null ? null : Svk(kv.Value));
        var input = new VariantInput(Svk(info["mgu_svk"]), body, vin, info["mgu_nbt"] is JsonValue nbt && nbt.GetValue<bool>());
        _decision = Variant.Decide(input, Variant.Load());
        Log.Write($"Вариант: {_decision.Outcome} {_decision.Arch} {_decision.Reason} {VariantJson.PyRepr(_decision.Sources)}");
        if (_decision.Outcome == VariantOutcome.Blocked)
        {
            Fail(Lang.T("Головное устройство не подходит", "The head unit is not supported", "Die Headunit wird nicht unterstützt"),
                _decision.Reason ?? "");
            return;
        }
        var modelCode = _decision.Evidence.VinModel ?? "";
        _model = OptionNames.Load().Series(modelCode) is { Length: > 0 } s ? s : "BMW " + modelCode;
        var arch = _decision.Arch ?? string.Join("/", _decision.Candidates ?? [_arch]);
        _hu = "MGU " + arch;
        _vm.CarTitle = _model;
        _vm.HuText = Lang.T("Головное устройство ", "Head unit ", "Headunit ") + _hu;
        _vm.VariantDetail = _decision.Outcome == VariantOutcome.Auto
            ? Lang.T("Вариант " + arch + " определён по каталогу", "Variant " + arch + " found in the catalog", "Variante " + arch + " im Katalog gefunden")
            : Lang.T("Вариант " + arch + " подтверждён владельцем", "Variant " + arch + " confirmed by the owner", "Variante " + arch + " vom Besitzer bestätigt");

        var notes = new List<string>();
        foreach (var c in CarChecks.Build(info, _cfg, _vm.ChargerConnected, true, false, new WinUtil.Power(true, null)))
        {
            if (c.Ok != false) continue;
            if (c.Id == "route")
                notes.Add(Lang.T("Связь с машиной идёт не через кабель ENET: выключите VPN.", "The car link does not go through the ENET cable: switch the VPN off.",
                    "Die Verbindung läuft nicht über das ENET-Kabel: VPN ausschalten."));
            if (c.Id == "voltage")
                notes.Add(Lang.T($"Напряжение ниже {_cfg.MinVoltage} В: подключите зарядное устройство.", $"The voltage is below {_cfg.MinVoltage} V: connect a charger.",
                    $"Die Spannung liegt unter {_cfg.MinVoltage} V: Ladegerät anschließen."));
        }
        _vm.Message = string.Join(" ", notes);
        _vm.HasCar = true;
    }

    private async Task BindAsync()
    {
        var (allowed, why) = Variant.Allows(_decision!, _arch, confirmed: _vm.BindUnderstood);
        if (!allowed)
        {
            Fail(Lang.T("Вариант не подходит к ключу", "The variant does not match the key", "Die Variante passt nicht zum Schlüssel"), why);
            return;
        }
        _vm.Busy = true;
        var r = await _license.BindAsync(_vm.NormalizedKey, _vm.Vin, _model, _hu, _vm.Version);
        _vm.Busy = false;
        Log.Write("Привязка: " + r.Outcome + (r.Error != "" ? " (" + r.Error + ")" : ""));
        var title = Lang.T("Ключ не привязан", "The key was not bound", "Der Schlüssel wurde nicht gebunden");
        switch (r.Outcome)
        {
            case BindOutcome.Ok:
                License.Save(r.License!);
                if (_decision!.Outcome == VariantOutcome.Confirm) Variant.Save(Variant.Learn(Variant.Load(), _decision, _arch));
                _vm.Demo = false;
                _vm.Step = SelfStep.Ready;
                break;
            case BindOutcome.OtherCar:
                Fail(title, Lang.T($"Ключ уже привязан к другой машине: {r.Model}, VIN …{r.VinTail}.",
                    $"The key is already bound to another car: {r.Model}, VIN …{r.VinTail}.",
                    $"Der Schlüssel ist bereits an ein anderes Fahrzeug gebunden: {r.Model}, FIN …{r.VinTail}."));
                break;
            case BindOutcome.Laptops:
                Fail(title, Lang.T($"Ключ уже использован на {r.Max} ноутбуках — это максимум.",
                    $"The key is already used on {r.Max} laptops — that is the maximum.",
                    $"Der Schlüssel wird bereits auf {r.Max} Laptops genutzt — das ist das Maximum."));
                break;
            case BindOutcome.Update:
                Fail(title, Lang.T("Нужна новая версия программы: перезапустите её, она обновится.",
                    "A newer version of the program is needed: restart it to update.",
                    "Eine neuere Programmversion ist nötig: bitte neu starten, sie aktualisiert sich."));
                break;
            case BindOutcome.Blocked:
                Fail(title, KeyBlockedText);
                break;
            case BindOutcome.BadLicense:
                Fail(title, Lang.T("Лицензия с сервера не прошла проверку подписи.", "The licence from the server failed the signature check.",
                    "Die Lizenz vom Server hat die Signaturprüfung nicht bestanden."));
                break;
            case BindOutcome.Offline:
                Fail(title, OfflineText);
                break;
            default:
                Fail(title, Lang.T("Сервер не знает этот ключ.", "The server does not know this key.", "Der Server kennt diesen Schlüssel nicht."));
                break;
        }
    }

    private void Fail(string title, string text, bool keepConnected = false)
    {
        Log.Write($"Ошибка: {title}: {text}");
        _vm.ShowError(title, text, _vm.StepText, keepConnected);
    }

    // MARK: - установка

    private async Task InstallAsync()
    {
        var vin = _vm.Vin;
        var hu = new HeadUnit(Str(_info?["mgu_ip"]), _cfg.HuSshPort);
        var apps = new Apps(_cfg, hu);
        bool changing = false;
        _vm.Step = SelfStep.Install;
        _total.Restart();
        var tick = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Tick());
        var link = new DispatcherTimer(TimeSpan.FromSeconds(15), DispatcherPriority.Background, async (_, _) => await ProbeLinkAsync());
        tick.Start();
        link.Start();
        await ProbeLinkAsync();
        try
        {
            await StepAsync(1, async _ =>
            {
                var (ok, sent) = await Task.Run(() => _car.LinkStability(_gateway!, LinkSeconds));
                var c = CarChecks.Link(ok, sent, LinkSeconds);
                if (!c.Passes) throw new CarException(Lang.T($"Потеряно {sent - ok} из {sent} ответов машины: проверьте кабель.",
                    $"{sent - ok} of {sent} car answers were lost: check the cable.", $"{sent - ok} von {sent} Antworten gingen verloren: Kabel prüfen."));
            });
            await StepAsync(2, async _ =>
            {
                if (!await Task.Run(() => Car.PortOpen(hu.Host, hu.Port, _info?["enet_ip"]?.GetValue<string>())))
                    throw new HeadUnitException(Lang.T("Головное устройство не открыло сервисный доступ.", "The head unit did not open the service access.",
                        "Die Headunit hat den Servicezugang nicht geöffnet."));
                _state.SetDebugOpen(vin, true);
            });
            CodingBackup? backup = null;
            await StepAsync(3, async s =>
            {
                backup = await Task.Run(() => _car.ReadCoding(_gateway!, vin, _info?["mgu_svk"] as JsonArray ?? [], 0x63,
                    (done, all) => Dispatcher.UIThread.Post(() => s.Detail = Lang.T("Копия кодирования ", "Coding backup ", "Codierungssicherung ") + $"{done * 100 / all}%")));
                s.Detail = Lang.T("Копия сохранена: ", "Backup saved: ", "Sicherung gespeichert: ") + backup.Save();
                if (!_state.Flashed(vin))
                {
                    if (!await PauseAsync())
                        throw new OperationCanceledException(Lang.T("Установка остановлена по вашему выбору.", "The install was stopped at your choice.",
                            "Die Installation wurde auf Ihren Wunsch beendet."));
                    _vm.Flashed = true;
                }
                changing = true;
            });
            await StepAsync(4, _ =>
            {
                if (backup!.Blocks.Count == 0 || backup.Cafds.Count == 0)
                    throw new DiagException(Lang.T("В копии нет кодирования головного устройства.", "The backup holds no head-unit coding.",
                        "Die Sicherung enthält keine Codierung der Headunit."));
                Log.Write("Кодирование: " + backup.Summary);
                return Task.CompletedTask;
            });
            await StepAsync(5, async s =>
            {
                void Line(string l) => Dispatcher.UIThread.Post(() => { s.Detail = l; Log.Write("mgu-install: " + l); });
                try { await apps.FirstInstallAsync(Line); }
                catch (CodingMissingException)
                {
                    s.Detail = Lang.T("Восстанавливаю кодирование…", "Restoring the coding…", "Codierung wird wiederhergestellt…");
                    var rep = await Task.Run(() => _car.RestoreCoding(_gateway!, backup!, vin, l => Log.Write("Восстановление: " + l)));
                    Log.Write("Восстановление: " + rep.Summary);
                    await apps.FirstInstallAsync(Line);
                }
            });
            await StepAsync(6, async _ =>
            {
                var st = await apps.StateAsync();
                Log.Write(UplinkInfo.From(st).Summary);
                if (!(st["installed"] as JsonArray ?? []).OfType<JsonObject>().Any(c => Str(c["id"]) == "mgu-store"))
                    throw new AppsException(Lang.T("Store не появился на головном устройстве.", "The Store did not appear on the head unit.",
                        "Der Store ist auf der Headunit nicht erschienen."));
            });
            await StepAsync(7, async _ =>
            {
                await apps.RebootAsync();
                _vm.WaitingReboot = true;
                var until = DateTime.UtcNow.AddMinutes(5);
                while (true)
                {
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    try { await apps.StateAsync(); break; }
                    catch (HeadUnitException) when (DateTime.UtcNow < until) { }
                }
                _vm.WaitingReboot = false;
            });
            await StepAsync(8, _ =>
            {
                _state.SetDebugOpen(vin, false);
                _state.SetFlashed(vin);
                return Task.CompletedTask;
            });
            _vm.Progress = 100;
            Log.Write("Установка завершена");
            _vm.Step = SelfStep.Done;
        }
        catch (Exception e)
        {
            _vm.WaitingReboot = false;
            _vm.PauseVisible = false;
            Log.Write($"Установка: шаг {_current}: {e}");
            _vm.ShowError(Lang.T("Установка остановлена", "The install stopped", "Die Installation wurde beendet"), e.Message,
                Lang.T($"Шаг {_current} из 8: ", $"Step {_current} of 8: ", $"Schritt {_current} von 8: ") + SelfViewModel.InstallText(_current),
                keepConnected: changing);
        }
        finally
        {
            tick.Stop();
            link.Stop();
        }
    }

    private async Task StepAsync(int n, Func<InstallStep, Task> work)
    {
        var s = _vm.InstallSteps[n - 1];
        _current = n;
        s.Active = true;
        _stepWatch.Restart();
        Log.Write("Шаг " + n + ": " + SelfViewModel.InstallText(n));
        await work(s);
        s.Active = false;
        s.Done = true;
        Tick();
    }

    /// <summary>Прошедшее и оставшееся время по ожидаемой длительности шагов, «шаг идёт дольше обычного».</summary>
    private void Tick()
    {
        int done = Expected.Take(_vm.InstallSteps.Count(s => s.Done)).Sum();
        var step = _current >= 1 && !_vm.InstallSteps[_current - 1].Done ? Expected[_current - 1] : 0;
        double inStep = Math.Min(_stepWatch.Elapsed.TotalSeconds, step);
        _vm.Progress = Math.Min(99, 100 * (done + inStep) / Expected.Sum());
        _vm.SlowStep = step > 0 && _stepWatch.Elapsed.TotalSeconds > step;
        _vm.ElapsedText = _total.Elapsed.ToString(@"mm\:ss");
        int left = (int)Math.Ceiling((Expected.Sum() - done - inStep) / 60);
        _vm.RemainingText = Lang.T($"осталось около {left} мин", $"about {left} min left", $"noch etwa {left} Min");
    }

    private async Task ProbeLinkAsync()
    {
        var gw = _gateway;
        bool ok = gw != null && await Task.Run(() => Car.ProbeGateway(gw));
        _vm.LinkText = ok
            ? Lang.T("Связь с машиной в порядке.", "The car link is fine.", "Die Fahrzeugverbindung ist in Ordnung.")
            : Lang.T("Машина сейчас не отвечает — при перезагрузке это нормально.", "The car does not answer right now — normal during a restart.",
                "Das Fahrzeug antwortet gerade nicht — beim Neustart ist das normal.");
    }

    /// <summary>Пауза перед первой подготовкой ГУ: что сбросится, галочка согласия. true — продолжить.</summary>
    private Task<bool> PauseAsync()
    {
        _vm.PauseTitle = Lang.T("Головное устройство готовится впервые", "The head unit is prepared for the first time", "Die Headunit wird erstmals vorbereitet");
        _vm.PauseText = Lang.T("При подготовке сбросится:", "The preparation resets:", "Die Vorbereitung setzt zurück:");
        _vm.PauseLines.Clear();
        _vm.PauseLines.Add(Lang.T("• привязка BMW Digital Key — телефон-ключ нужно будет привязать заново;",
            "• the BMW Digital Key pairing — the phone key has to be paired again;", "• die BMW-Digital-Key-Kopplung — der Telefonschlüssel muss neu gekoppelt werden;"));
        _vm.PauseLines.Add(Lang.T("• профили водителей.", "• the driver profiles.", "• die Fahrerprofile."));
        _vm.PauseTickText = Lang.T("Понимаю, продолжить", "I understand, go on", "Verstanden, weiter");
        _vm.PauseGoText = Lang.T("Продолжить", "Continue", "Weiter");
        _vm.PauseStopText = Lang.T("Остановить", "Stop", "Abbrechen");
        _vm.PauseTicked = false;
        _vm.PauseNeedsTick = true;
        _vm.PauseVisible = true;
        var answer = new TaskCompletionSource<bool>();
        void On(bool go)
        {
            _vm.PauseAnswered -= On;
            _vm.PauseVisible = false;
            answer.TrySetResult(go);
        }
        _vm.PauseAnswered += On;
        return answer.Task;
    }

    // MARK: - окно

    /// <summary>Снимок состояния для заявки в поддержку: шаг, машина, вариант. Без ключа.</summary>
    private JsonNode Snapshot() => new JsonObject
    {
        ["step"] = _vm.Step.ToString(),
        ["install_step"] = _current,
        ["vin"] = _vm.Vin,
        ["model"] = _model,
        ["hu"] = _hu,
        ["error"] = _vm.ErrorText,
        ["car"] = _info?.DeepClone(),
    };

    private static void OpenLog()
    {
        if (Log.FilePath is { } path)
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>Новый язык: запоминается, окно пересобирается на той же модели — меняются все тексты.</summary>
    private void SetLanguage(string lang)
    {
        Lang.Save(App.ProgramId, lang);
        _vm.Relabel();
        var old = _window;
        var w = new MainWindow { DataContext = _vm, Width = old?.Width ?? 640, Height = old?.Height ?? 760 };
        if (old != null) w.Position = old.Position;
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.MainWindow = w;
        _window = w;
        w.Show();
        old?.Close();
    }
}
