using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelbeVel.Core;
using SelbeVel.Self;
using SelbeVel.Self.ViewModels;
using SelbeVel.Self.Views;
using SelbeVel.Ui;

namespace SelbeVel.Tests;

/// <summary>Программа SelbeVel: окно на настоящей модели и контроллере, как их собирает App.</summary>
public class SelfTests
{
    /// <summary>Как App.OpenMain.</summary>
    internal static (SelfViewModel Vm, MainWindow W) Open()
    {
        var vm = new SelfViewModel();
        var c = new SelfController(vm);
        var w = new MainWindow { DataContext = vm };
        c.Attach(w);
        c.Start();
        w.Show();
        Dispatcher.UIThread.RunJobs();
        return (vm, w);
    }

    private static IEnumerable<string> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "");

    [AvaloniaFact]
    public void Welcome_Terms_TicksUnlockAfterScrollingToTheEnd_NextNeedsAllThree()
    {
        Lang.Set("ru");
        var (vm, w) = Open();
        Assert.Equal((Updater.VersionText, true), (vm.Version, vm.Demo));
        Assert.Contains("Магазин приложений для BMW", Texts(w));
        vm.NextCommand.Execute(null);
        Assert.Equal(SelfStep.Terms, vm.Step);
        Dispatcher.UIThread.RunJobs();
        var terms = w.GetVisualDescendants().OfType<TermsView>().Single();
        var ticks = terms.GetVisualDescendants().OfType<CheckBox>().ToList();
        Assert.Equal(3, ticks.Count);
        Assert.False(vm.TermsReadToEnd);
        Assert.All(ticks, t => Assert.False(t.IsEffectivelyEnabled));

        var scroll = terms.FindControl<ScrollViewer>("Scroll")!;
        scroll.Offset = new Vector(0, scroll.Extent.Height);
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.TermsReadToEnd);
        Assert.All(ticks, t => Assert.True(t.IsEffectivelyEnabled));
        ticks[0].IsChecked = true;
        ticks[1].IsChecked = true;
        Assert.False(vm.CanNext);
        ticks[2].IsChecked = true;
        Assert.True(vm.CanNext);
        vm.NextCommand.Execute(null);
        Assert.Equal(SelfStep.Key, vm.Step);
        vm.BackCommand.Execute(null);
        Assert.Equal(SelfStep.Terms, vm.Step);
    }

    [AvaloniaFact]
    public async Task Key_MalformedKeepsNextOff_LicenceServerRefusal_AndOffline()
    {
        Lang.Set("en");
        using var licence = new Stub("servers.py", "license");
        Stub.Settings(new JsonObject { ["license_url"] = $"http://127.0.0.1:{licence.Port}/api/license" });
        var (vm, w) = Open();
        vm.Step = SelfStep.Key;
        vm.KeyText = "RW-1234";
        Assert.False(vm.CanNext);
        vm.KeyText = "rw abcd efgh jk23";
        Assert.True(vm.CanNext);
        vm.NextCommand.Execute(null);
        await Stub.Until(() => vm.HasKeyError);
        Assert.Equal(SelfStep.Key, vm.Step);
        Assert.Contains("does not exist", vm.KeyError);
        Assert.Contains(vm.KeyError, Texts(w));

        vm.KeyText = "RW-ABCD-EFGH-JK24";
        Assert.False(vm.HasKeyError);
        licence.Dispose();
        vm.NextCommand.Execute(null);
        await Stub.Until(() => vm.HasKeyError);
        Assert.Contains("No connection", vm.KeyError);
        Assert.Equal(SelfStep.Key, vm.Step);
        File.Delete(Path.Combine(Paths.UserDir(), "agent.json"));
    }

    [AvaloniaFact]
    public void Prepare_ChargerTicksClearEachOther_AndGateNext()
    {
        Lang.Set("ru");
        var (vm, w) = Open();
        vm.Step = SelfStep.Prepare;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(4, w.GetVisualDescendants().OfType<PrepareView>().Single().GetVisualDescendants().OfType<CheckBox>().Count());
        vm.IgnitionOn = vm.CableConnected = true;
        Assert.False(vm.CanNext);
        vm.ChargerConnected = true;
        Assert.True(vm.CanNext);
        vm.NoChargerAccepted = true;
        Assert.False(vm.ChargerConnected);
        Assert.True(vm.CanNext);
        vm.ChargerConnected = true;
        Assert.False(vm.NoChargerAccepted);
        vm.LaptopOk = false;
        Assert.False(vm.CanNext);
        vm.BackCommand.Execute(null);
        Assert.Equal(SelfStep.Key, vm.Step);
    }

    [AvaloniaFact]
    public async Task ErrorScreen_ShowsTheError_ReportButtonOpensSupport()
    {
        Lang.Set("ru");
        var (vm, w) = Open();
        vm.ShowError("Установка остановлена", "ГУ не ответило", "Шаг 5 из 8", keepConnected: true);
        Dispatcher.UIThread.RunJobs();
        var view = w.GetVisualDescendants().OfType<ErrorView>().Single();
        var texts = Texts(view).ToList();
        Assert.Contains("Установка остановлена", texts);
        Assert.Contains("Шаг 5 из 8", texts);
        Assert.Contains(texts, t => t.StartsWith("Не отключайте кабель"));
        view.GetVisualDescendants().OfType<Button>().Single().Command!.Execute(null);
        await Stub.Until(() => w.OwnedWindows.OfType<SupportWindow>().Any());
        Assert.True(vm.ShowFinish);
        vm.FinishCommand.Execute(null);
        Assert.False(w.IsVisible);
    }

    [AvaloniaFact]
    public async Task LogButton_OpensTheCurrentLogWithTheSystemViewer()
    {
        var bin = Stub.TempDir();
        var got = Path.Combine(bin, "opened.txt");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {got}\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var log = Log.Open(App.ProgramId);
            var (vm, _) = Open();
            vm.LogCommand.Execute(null);
            await Stub.Until(() => File.Exists(got));
            Assert.Equal(log, File.ReadAllText(got).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [AvaloniaFact]
    public void Done_Wifi_Finish()
    {
        var (vm, w) = Open();
        vm.Step = SelfStep.Done;
        Dispatcher.UIThread.RunJobs();
        w.GetVisualDescendants().OfType<DoneView>().Single().GetVisualDescendants().OfType<Button>().Single().Command!.Execute(null);
        Assert.Equal(SelfStep.Wifi, vm.Step);
        vm.FinishCommand.Execute(null);
        Assert.False(w.IsVisible);
    }

    [AvaloniaFact]
    public void LanguageSwitch_RebuildsTheWindow_EveryTextChanges()
    {
        Lang.Set("ru");
        var opened = new List<MainWindow>();
        using var watch = Window.WindowOpenedEvent.AddClassHandler<MainWindow>((m, _) => opened.Add(m));
        try
        {
            var (vm, w) = Open();
            vm.Step = SelfStep.Terms;
            Assert.Contains("Поддержка", Texts(w));
            vm.LanguageCommand.Execute("de");
            Dispatcher.UIThread.RunJobs();
            Assert.False(w.IsVisible);
            Assert.Equal("de", Lang.Saved(App.ProgramId));
            var now = opened.Last();
            Assert.NotSame(w, now);
            Assert.Same(vm, now.DataContext);
            var texts = Texts(now).ToList();
            Assert.Contains("Bedingungen und Risiken", texts);
            Assert.Contains("Schritt 1 von 5", texts);
            Assert.DoesNotContain("Поддержка", texts);
        }
        finally
        {
            Lang.Save(App.ProgramId, "ru");
        }
    }

    [AvaloniaFact]
    public async Task Support_ShortTextRefused_SentShowsNumber_ServerDownSavesTheZip()
    {
        Lang.Set("en");
        var dir = Stub.TempDir();
        using var reports = new Stub("servers.py", "report", "--dir", dir);
        Stub.Settings(new JsonObject { ["report_url"] = $"http://127.0.0.1:{reports.Port}/api/report" });
        var w = new SupportWindow(App.ProgramId, "1.0.0", () => new JsonObject { ["step"] = "Error" }, "token");
        w.Show();
        var problem = w.FindControl<TextBox>("Problem")!;
        var send = w.FindControl<Button>("Send")!;
        var status = w.FindControl<TextBlock>("Status")!;
        problem.Text = "x";
        send.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains("a few words", status.Text);
        Assert.Empty(Directory.GetFiles(dir));

        problem.Text = "The install stopped at step 5";
        send.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Stub.Until(() => status.Text!.StartsWith("Sent"));
        Assert.Contains("number 1.", status.Text);
        Assert.Equal("Done", send.Content);
        using (var zip = ZipFile.OpenRead(Path.Combine(dir, "1.zip")))
            Assert.NotNull(zip.GetEntry("report.json"));

        reports.Dispose();
        var again = new SupportWindow(App.ProgramId, "1.0.0", () => null, "token");
        again.Show();
        again.FindControl<TextBox>("Problem")!.Text = "Second report";
        again.FindControl<Button>("Send")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var st = again.FindControl<TextBlock>("Status")!;
        await Stub.Until(() => st.Text!.StartsWith("Could not send"));
        var saved = st.Text!.Split("saved as ")[1].Split("; please")[0];
        Assert.True(File.Exists(saved));
        File.Delete(Path.Combine(Paths.UserDir(), "agent.json"));
    }
}

/// <summary>За проверкой лицензии: тест ставит шаг «Подготовка» сам, машина — стенд, её вариант — в каталоге прогона.</summary>
public sealed class SelfCarTests : IDisposable
{
    private readonly Stub _car = CarTests.StartCar();

    public void Dispose()
    {
        _car.Dispose();
        File.Delete(Path.Combine(Paths.UserDir(), "agent.json"));
        File.Delete(Path.Combine(Paths.UserDir(), "variants.json"));
    }

    /// <summary>Каталог прогона называет стенд машины <paramref name="arch"/>; окно на шаге Bind с найденной машиной.</summary>
    private static async Task<SelfViewModel> Found(string arch, int licensePort)
    {
        Variant.Save(new VariantCatalog { Entries = [new(arch, ["00002A1C"], ["00003B10"], ["5U31"])] });
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.UserDir(), "agent.json")))!.AsObject();
        settings["license_url"] = $"http://127.0.0.1:{licensePort}/api/license";
        Stub.Settings(settings);
        var (vm, _) = SelfTests.Open();
        vm.KeyText = "RW-ABCD-EFGH-JK23";
        vm.Step = SelfStep.Prepare;
        vm.IgnitionOn = vm.ChargerConnected = vm.CableConnected = true;
        vm.NextCommand.Execute(null);
        Assert.Equal(SelfStep.Bind, vm.Step);
        Assert.False(vm.HasCar);
        await Stub.Until(() => vm.HasCar);
        return vm;
    }

    [AvaloniaFact]
    public async Task Bind_FindsTheStandInCar_FillsItsSummary_LicenceServerRefusesTheBinding()
    {
        Lang.Set("en");
        using var licence = new Stub("servers.py", "license");
        var vm = await Found("id7", licence.Port);
        Assert.Equal(CarTests.Vin, vm.Vin);
        Assert.Equal("BMW 5U31", vm.CarTitle);
        Assert.Equal("Head unit MGU id7", vm.HuText);
        Assert.Contains("id7 found in the catalog", vm.VariantDetail);
        Assert.Contains("ENET cable", vm.Message); // маршрут здесь не 169.254.x.x
        Assert.False(vm.CanNext);
        vm.BindUnderstood = true;
        vm.NextCommand.Execute(null);
        await Stub.Until(() => vm.Step == SelfStep.Error);
        Assert.Equal(("The key was not bound", "The server does not know this key."), (vm.ErrorTitle, vm.ErrorText));
        Assert.True(vm.Demo);
        Assert.Null(License.Load());
    }

    [AvaloniaFact]
    public async Task Bind_CarOfAnotherVariantThanTheKey_RefusedBeforeTheLicenceServer()
    {
        Lang.Set("en");
        var licence = new TcpListener(IPAddress.Loopback, 0);
        licence.Start();
        try
        {
            var vm = await Found("id8-bdc3", ((IPEndPoint)licence.LocalEndpoint).Port);
            Assert.Equal("Head unit MGU id8-bdc3", vm.HuText);
            vm.BindUnderstood = true;
            vm.NextCommand.Execute(null);
            await Stub.Until(() => vm.Step == SelfStep.Error);
            Assert.Equal("The variant does not match the key", vm.ErrorTitle); // ключ по умолчанию — id7
            Assert.Contains("id8-bdc3", vm.ErrorText);
            Assert.False(licence.Pending());
        }
        finally { licence.Stop(); }
    }
}

/// <summary>Установка (шаг «Готово к установке» ставит тест) на стендах машины и ГУ.</summary>
public sealed class InstallTests : IDisposable
{
    private readonly HeadUnitStand _hu = new(new JsonObject { ["discovery_addresses"] = new JsonArray("127.0.0.1") });
    private readonly Stub _car;
    private readonly string _vin = CarTests.Vin;

    public InstallTests()
    {
        _car = new Stub("car.py", "--hu-dir", _hu.Dir);
        File.Delete(Path.Combine(Paths.UserDir(), "agent_state.json"));
    }

    public void Dispose()
    {
        _car.Dispose();
        _hu.Dispose();
    }

    /// <summary>Окно на шаге Bind с найденной машиной — за проверкой лицензии.</summary>
    private static async Task<(SelfViewModel, MainWindow)> Ready()
    {
        var (vm, w) = SelfTests.Open();
        vm.Step = SelfStep.Prepare;
        vm.NextCommand.Execute(null);
        await Stub.Until(() => vm.HasCar);
        vm.Step = SelfStep.Ready;
        return (vm, w);
    }

    [AvaloniaFact]
    public async Task Install_AllEightSteps_PausePrompt_RestoreWhenCodingMissing_Done()
    {
        Lang.Set("en");
        File.WriteAllText(Path.Combine(_hu.Dir, "coding-missing"), "");
        var (vm, w) = await Ready();
        vm.NextCommand.Execute(null);
        Assert.Equal(SelfStep.Install, vm.Step);
        await Stub.Until(() => vm.PauseVisible, 60);
        Assert.True(vm.InstallSteps[1].Done);
        Assert.True(vm.InstallSteps[2].Active);
        Assert.Contains(vm.PauseLines, l => l.Contains("Digital Key"));
        Assert.False(vm.PauseCanGo);
        vm.PauseTicked = true;
        vm.PauseGoCommand.Execute(null);
        await Stub.Until(() => vm.Step != SelfStep.Install, 90);
        Assert.True(vm.Step == SelfStep.Done, vm.ErrorText);
        Assert.All(vm.InstallSteps, s => Assert.True(s.Done));
        Assert.True(vm.Flashed);
        Assert.False(File.Exists(Path.Combine(_hu.Dir, "coding-missing"))); // восстановлено и поставлено повторно
        Assert.Equal(100, vm.Progress);
        Assert.Matches(@"^\d\d:\d\d$", vm.ElapsedText);
        Assert.Equal("The car link is fine.", vm.LinkText);
        var st = AgentState.Default();
        Assert.True(st.Flashed(_vin));
        Assert.False(st.DebugOpen(_vin));
        Assert.NotNull(CodingBackup.LatestFor(_vin));
    }

    [AvaloniaFact]
    public async Task Install_StopAtThePrompt_And_StoppedHeadUnit_EndOnTheErrorScreen()
    {
        Lang.Set("ru");
        var (vm, _) = await Ready();
        vm.NextCommand.Execute(null);
        await Stub.Until(() => vm.PauseVisible, 60);
        vm.PauseStopCommand.Execute(null);
        await Stub.Until(() => vm.Step == SelfStep.Error);
        Assert.Equal("Шаг 3 из 8: Подготовка головного устройства", vm.ErrorStep);
        Assert.False(vm.ErrorKeepConnected);
        Assert.False(AgentState.Default().Flashed(_vin));

        AgentState.Default().SetFlashed(_vin); // уже готовилась: паузы нет
        _hu.Hu.Dispose();
        (vm, _) = await Ready();
        vm.NextCommand.Execute(null);
        await Stub.Until(() => vm.Step == SelfStep.Error, 60);
        Assert.Equal("Установка остановлена", vm.ErrorTitle);
        Assert.Equal("Шаг 2 из 8: Открываем сервисный доступ", vm.ErrorStep);
    }
}
