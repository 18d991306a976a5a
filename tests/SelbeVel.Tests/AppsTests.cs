using System.Text.Json.Nodes;
using SelbeVel.Core;

namespace SelbeVel.Tests;

/// <summary>Стенды ГУ (OpenSSH + обновлятор) и релиза mgu-install на 127.0.0.1, адреса — в настройках прогона.</summary>
public sealed class HeadUnitStand : IDisposable
{
    public readonly string Dir = Stub.TempDir();
    public readonly Stub Hu, Release;
    public readonly HeadUnit Unit;

    public HeadUnitStand(JsonObject? extra = null)
    {
        var key = new HeadUnit("127.0.0.1").KeyPath();
        Hu = new Stub("headunit.py", "--dir", Dir, "--key", key + ".pub");
        Release = new Stub("servers.py", "release", "--dir", Stub.TempDir());
        var settings = extra ?? new JsonObject();
        settings["hu_ssh_port"] = Hu.Port;
        settings["mgu_install_base"] = $"http://127.0.0.1:{Release.Port}";
        settings["app_sources"] = new JsonArray(Path.Combine(Stub.Root, "stubs", "apps"));
        settings["hu_repo_dir"] = Path.Combine(Dir, "repo");
        Stub.Settings(settings);
        Unit = new HeadUnit("127.0.0.1", Hu.Port);
        File.Delete(Path.Combine(Paths.UserDir("tools"), SelbeVel.Core.Apps.ExeName));
    }

    public SelbeVel.Core.Apps Apps() => new(AgentConfig.Load(), Unit) { SnapshotDir = Path.Combine(Dir, "snapshot") };

    public void Dispose()
    {
        Hu.Dispose();
        Release.Dispose();
        File.Delete(Path.Combine(Paths.UserDir(), "agent.json"));
    }
}

public sealed class AppsTests : IDisposable
{
    private readonly HeadUnitStand _hu = new();
    public void Dispose() => _hu.Dispose();

    [Fact]
    public async Task FetchInstaller_ChecksTheSum_WrongSumRefused()
    {
        var apps = _hu.Apps();
        var exe = Path.Combine(_hu.Dir, "engine");
        await apps.FetchInstallerAsync(exe);
        Assert.StartsWith("#!/usr/bin/env python3", File.ReadAllText(exe));

        var real = apps.Download;
        apps.Download = async url => url.EndsWith(".gz") ? [.. await real(url), 0] : await real(url);
        var e = await Assert.ThrowsAsync<AppsException>(() => apps.FetchInstallerAsync(exe + "2"));
        Assert.Contains("контрольная сумма", e.Message);
        Assert.False(File.Exists(exe + "2"));
    }

    [Fact]
    public async Task Snapshot_Listing_PushAndMount()
    {
        var apps = _hu.Apps();
        await Assert.ThrowsAsync<AppsException>(() => apps.PushAsync(_ => { }));
        var lines = new List<string>();
        var info = await apps.SnapshotAsync(lines.Add);
        Assert.Contains("mgu-store: 2 программ", lines);
        Assert.Equal(["mgu-apps", "mgu-store"], info!["components"]!.AsObject().Select(kv => kv.Key));
        Assert.Equal("1.4.2", apps.SnapshotVersion("mgu-store"));
        Assert.Null(apps.SnapshotVersion("nope"));
        var listed = SelbeVel.Core.Apps.ListSnapshot(apps.SnapshotDir);
        Assert.Equal(["id7"], listed["mgu-apps"][0].MguHmi);
        Assert.Null(listed["mgu-apps"][1].MguHmi);

        await apps.PushAsync(lines.Add);
        var repo = Path.Combine(_hu.Dir, "repo");
        Assert.True(File.Exists(Path.Combine(repo, "mgu-repo", "mgu-store", "catalog.json")));
        Assert.Equal(repo, (await apps.StateAsync())["mounted"]!.GetValue<string>());
        await Assert.ThrowsAsync<HeadUnitException>(() => _hu.Unit.MountSnapshotAsync(Path.Combine(_hu.Dir, "none")));

        // команда на ГУ не удалась, пока архив ещё пишется: причина — из её stderr
        File.WriteAllBytes(Path.Combine(apps.SnapshotDir, "big.bin"), new byte[16 << 20]);
        var e = await Assert.ThrowsAsync<HeadUnitException>(() => _hu.Unit.PushSnapshotAsync(apps.SnapshotDir, Path.Combine(repo, "mgu-repo", "mgu-store", "catalog.json", "x"), _ => { }));
        Assert.Contains("mkdir", e.Message);
    }

    [Fact]
    public async Task FirstInstall_CodingMissing_ThenInstalled_Uninstall_Reboot()
    {
        var apps = _hu.Apps();
        File.WriteAllText(Path.Combine(_hu.Dir, "coding-missing"), "");
        await Assert.ThrowsAsync<CodingMissingException>(() => apps.FirstInstallAsync(_ => { }));
        File.Delete(Path.Combine(_hu.Dir, "coding-missing"));
        var lines = new List<string>();
        await apps.FirstInstallAsync(lines.Add);
        Assert.Contains("mgu-store 1.4.0 установлен", lines);
        var st = await apps.StateAsync();
        Assert.Equal("mgu-store", st["installed"]![0]!["id"]!.GetValue<string>());

        await apps.InstallAsync("dragy");
        await apps.UninstallAsync("dragy");
        var e = await Assert.ThrowsAsync<HeadUnitException>(() => apps.UninstallAsync("dragy"));
        Assert.Contains("не установлено", e.Message);

        await apps.RebootAsync();
        await Assert.ThrowsAsync<HeadUnitException>(apps.StateAsync);
        await Task.Delay(3500);
        Assert.Single((await apps.StateAsync())["installed"]!.AsArray());
    }

    [Fact]
    public async Task Wifi_ProblemsRefusedBeforeSending_ConnectScanForgetPrefer()
    {
        var apps = _hu.Apps();
        Assert.NotNull(SelbeVel.Core.Apps.WifiProblem("", null));
        Assert.NotNull(SelbeVel.Core.Apps.WifiProblem(new string('x', 33), null));
        Assert.NotNull(SelbeVel.Core.Apps.WifiProblem("Phone", "short"));
        Assert.NotNull(SelbeVel.Core.Apps.WifiProblem("Phone", "пароль-пароль"));
        Assert.Null(SelbeVel.Core.Apps.WifiProblem("Phone", null));
        await Assert.ThrowsAsync<AppsException>(() => apps.WifiConnectAsync("Phone", "short"));

        Assert.Equal("Wi-Fi на ГУ выключен", UplinkInfo.From(await apps.StateAsync()).Summary);
        await Assert.ThrowsAsync<HeadUnitException>(apps.WifiScanAsync);
        await apps.WifiEnableAsync(true);
        var scan = UplinkInfo.From(await apps.WifiScanAsync());
        Assert.Equal(["Phone", "Cafe"], scan.Networks.Select(n => n.Ssid));
        await Assert.ThrowsAsync<HeadUnitException>(() => apps.WifiConnectAsync("Phone", "wrongpass1"));
        var up = UplinkInfo.From(await apps.WifiConnectAsync("Phone", "secret123"));
        Assert.Equal("Phone", up.Ssid);
        Assert.Equal(["Phone"], up.SavedNetworks);
        Assert.StartsWith("Wi-Fi: подключено к «Phone»", up.Summary);
        Assert.Equal("wifi", UplinkInfo.From(await apps.UplinkPreferAsync("wifi")).Preferred);
        await Assert.ThrowsAsync<HeadUnitException>(() => apps.UplinkPreferAsync("moon"));
        up = UplinkInfo.From(await apps.WifiForgetAsync("Phone"));
        Assert.Equal(("", 0), (up.Ssid, up.SavedNetworks.Count));
    }

    [Fact]
    public void Id8Flag_SetOnce_Remembered()
    {
        File.Delete(Path.Combine(Paths.UserDir(), "flags.json"));
        Assert.False(SelbeVel.Core.Apps.Id8Tested());
        SelbeVel.Core.Apps.SetId8Tested();
        Assert.True(SelbeVel.Core.Apps.Id8Tested());
    }
}
