using System.IO.Compression;
using System.Text.Json.Nodes;
using SelbeVel.Core;

namespace SelbeVel.Tests;

/// <summary>Правила Core, которым не нужна машина: вариант, копия кодирования, состояние, проверки, каталоги.</summary>
public class CoreTests
{
    private static List<SvkEntry> Mgu(string hwel) => [new("HWEL", hwel, "001_000_000"), new("BTLD", Variant.BtldMgu, "002_000_000")];
    private static Dictionary<string, List<SvkEntry>?> Body(string hwel) => new() { ["40"] = [new("HWEL", hwel, "001_000_000")], ["10"] = null };

    [Fact]
    public void Variant_Decide_AutoConfirmBlocked_Allows_Learn_SaveLoad()
    {
        var cat = new VariantCatalog { Entries = [new("id7", ["00002A1C"], ["00003B10"], ["5U31"]), new("id8-bcp", ["00002F41"], ["00003D05"], ["11EF"])] };
        var auto = Variant.Decide(new VariantInput(Mgu("00002A1C"), Body("00003B10"), "WBA5U31000FT12345", false), cat);
        Assert.Equal((VariantOutcome.Auto, "id7"), (auto.Outcome, auto.Arch));
        Assert.Equal("40", auto.Evidence.BodyId);
        Assert.True(Variant.Allows(auto, "id7", false).Ok);
        Assert.False(Variant.Allows(auto, "id8-bcp", true).Ok);

        var clash = Variant.Decide(new VariantInput(Mgu("00002A1C"), Body("00003D05"), "WBA5U31000FT12345", false), cat);
        Assert.Equal(VariantOutcome.Blocked, clash.Outcome);
        Assert.Contains("'mgu': ['id7'], 'body': ['id8-bcp'], 'vin': ['id7']", clash.Reason);

        var unknown = Variant.Decide(new VariantInput(Mgu("0000FFFF"), Body("0000EEEE"), "WBA5U31000FT12345", false), cat);
        Assert.Equal(VariantOutcome.Confirm, unknown.Outcome);
        Assert.Equal(["id7"], unknown.Candidates);
        Assert.False(Variant.Allows(unknown, "id7", false).Ok);
        Assert.False(Variant.Allows(unknown, "id8-bcp", true).Ok);
        Assert.True(Variant.Allows(unknown, "id7", true).Ok);
        Assert.False(Variant.Allows(unknown, "id9", true).Ok);

        Variant.Learn(cat, unknown, "id7");
        Variant.Learn(cat, unknown, "id7");
        Assert.Equal(3, cat.Entries.Count);
        Variant.Save(cat);
        Assert.Equal(3, Variant.Load().Entries.Count);
        File.Delete(Path.Combine(Paths.UserDir(), "variants.json"));
        Assert.Empty(Variant.Load().Entries); // каталог программы: растёт только через Learn

        Assert.Equal(VariantOutcome.Blocked, Variant.Decide(new VariantInput([], Body("x"), null, false), cat).Outcome);
        var nbt = Variant.Decide(new VariantInput([new("BTLD", "00001234", "")], Body("x"), null, true), cat);
        Assert.Contains("NBT", nbt.Reason);
        Assert.True(Diag.IsNbt(nbt.Evidence.Btld.Select(b => new SvkEntry("BTLD", b, "")).ToList()));
        Assert.False(Diag.IsSupportedMgu([new("BTLD", "00001234", "")]));
    }

    [Fact]
    public void CodingBackup_JsonRoundTrip_SaveAndLatestFor()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var svk = new JsonArray(new JsonObject { ["type"] = "CAFD", ["id"] = "0000CE2A", ["ver"] = "004_012_001" });
        var old = new CodingBackup { Vin = "WBA5U31000FT12345", ReadAt = new DateTime(2026, 1, 1), Svk = svk };
        old.Blocks[0x3000] = [1, 2];
        old.Save(dir);
        var b = new CodingBackup { Vin = "WBA5U31000FT12345", ReadAt = new DateTime(2026, 2, 1), Svk = svk, Asked = 4096 };
        b.Blocks[0x3000] = [1, 2, 3];
        b.Blocks[0x3F00] = [9];
        b.Silent.Add(0x3001);
        b.Save(dir);
        File.WriteAllText(Path.Combine(dir, "WBA5U31000FT12345_63_20270101_000000.json"), "{broken");

        var back = CodingBackup.FromJson(b.ToJson());
        Assert.Equal(b.Blocks, back.Blocks);
        Assert.Equal([0x3001], back.Silent);
        Assert.Equal(["CAFD 0000CE2A 004_012_001"], back.Cafds);
        Assert.Equal(4, back.Bytes);
        var latest = CodingBackup.LatestFor("WBA5U31000FT12345", 0x63, dir)!;
        Assert.Equal(new DateTime(2026, 2, 1), latest.ReadAt);
        Assert.Null(CodingBackup.LatestFor("WBA00000000000000", 0x63, dir));
        Assert.Contains("без ответа 1", latest.Summary);
    }

    [Fact]
    public void AgentState_DebugOpenAndFlashed_WithLegacyFile()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var legacy = Path.Combine(dir, "M-Sys", "agent_state.json");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy, """{"debug_open":["VIN1"],"flashed":["VIN2"]}""");
        var st = new AgentState(Path.Combine(dir, "SelbeVel", "agent_state.json"), legacy);
        Assert.True(st.DebugOpen("VIN1"));
        Assert.True(st.Flashed("VIN2"));
        st.SetDebugOpen("VIN1", false);
        Assert.False(st.DebugOpen("VIN1"));
        Assert.DoesNotContain("VIN1", File.ReadAllText(legacy));
        st.SetDebugOpen("VIN3", true);
        st.SetFlashed("VIN3");
        Assert.True(st.DebugOpen("VIN3") && st.Flashed("VIN3"));
        Assert.False(st.Flashed("VIN1"));
    }

    [Fact]
    public void CarChecks_Build_Link_Skips_Failed_Json_AndStatus()
    {
        var cfg = AgentConfig.Load();
        Assert.Equal(50, cfg.LaptopMinBattery);
        var info = new JsonObject { ["enet_ip"] = "169.254.1.5", ["voltage"] = 11.8 };
        var checks = CarChecks.Build(info, cfg, false, true, null, new WinUtil.Power(true, 30));
        Assert.Equal(["admin", "reboot", "ac", "route", "voltage"], checks.Select(c => c.Id));
        Assert.Null(checks[1].Ok);
        Assert.False(checks[2].Ok); // на зарядке, но заряд ниже порога
        Assert.Contains("50%", checks[2].Text);
        Assert.True(checks[3].Ok);
        Assert.Equal(CheckStatus.Bad, checks[4].Status);
        Assert.Equal(CheckStatus.Warn, checks[1].Status);
        Assert.Equal(CheckStatus.Ok, checks[0].Status);
        Assert.Equal(["reboot", "ac", "voltage"], CarChecks.Failed(checks).Select(c => c.Id));
        var skipped = CarChecks.ApplySkips(checks, true, true);
        Assert.Equal(["reboot"], CarChecks.Failed(skipped).Select(c => c.Id));
        Assert.True(CarChecks.ToJson(skipped)[2]!["skipped"]!.GetValue<bool>());
        Assert.Contains("выключи VPN", CarChecks.Build(new JsonObject { ["enet_ip"] = "10.0.0.2" }, cfg, true, true, false, new WinUtil.Power(null, null))[3].Text);
        Assert.True(CarChecks.Link(5, 5, 5).Passes);
        Assert.Contains("Потеряно 1 из 5", CarChecks.Link(4, 5, 5).Text);
        Assert.False(CarChecks.Link(0, 0, 5).Passes);
    }

    [Fact]
    public void Catalog_Sheets_Install_Services_Fit()
    {
        var sheets = Catalog.Codings(Catalog.BundledDir);
        Assert.Contains(sheets, c => c.Popular && c.Title.StartsWith("Видео"));
        Assert.Contains(sheets, c => !c.Popular && !c.Title.Contains('<'));
        var ultra = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(ultra, "M-Sys_G30.xml"), "<old/>");
        Assert.False(Catalog.CheatsheetsInstalled(ultra));
        Assert.Equal(["SelbeVel.xml"], Catalog.InstallCheatsheets(ultra));
        Assert.True(Catalog.CheatsheetsInstalled(ultra));
        Assert.False(File.Exists(Path.Combine(ultra, "M-Sys_G30.xml")));
        Assert.Throws<InvalidOperationException>(() => Catalog.InstallCheatsheets(Path.Combine(ultra, "none")));

        var store = Assert.Single(Catalog.Services());
        Assert.Equal((true, ""), Catalog.Fits(store, "id7"));
        Assert.Equal(false, Catalog.Fits(store with { Hmi = ["id8-bcp"] }, "id7").fits);
        Assert.Null(Catalog.Fits(store, null).fits);
    }

    [Fact]
    public void CodingGuide_Load_ModelOf_Short_Fit_CafdsOf()
    {
        var g = CodingGuide.Load();
        var f = Assert.Single(g.Features);
        Assert.Equal("0000CE2A", f.Entries[0].Cafd);
        Assert.Equal("F10", CodingGuide.Short("f010"));
        Assert.Equal("G30", CodingGuide.Short("G30"));
        Assert.Equal("5 серия (G30/G31)", CodingGuide.ModelOf("G030")!.Name);
        Assert.Null(CodingGuide.ModelOf(""));
        var cafds = CodingGuide.CafdsOf([new SvtEcu("HU_MGU", "63", ["CAFD_0000CE2A_004_012_001", "CAFD_bad"])]);
        Assert.Equal(["0000CE2A"], cafds);
        Assert.Single(CodingGuide.Fit(f, cafds, null));
        Assert.Empty(CodingGuide.Fit(f, new HashSet<string> { "11111111" }, CodingGuide.ModelOf("G30")));
        Assert.Single(CodingGuide.Fit(f, null, CodingGuide.ModelOf("G30")));
        Assert.Empty(CodingGuide.Fit(f, null, CodingGuide.ModelOf("F10")));
        Assert.Empty(CodingGuide.Load("/nonexistent.json").Features);
    }

    [Fact]
    public void OptionNames_AndPassport()
    {
        var names = OptionNames.Load();
        Assert.Equal("BMW 5 (G30)", names.Series("g30"));
        Assert.Equal("", names.Option("ZZZ"));
        Assert.Equal("", OptionNames.Load("/nonexistent.json").Series("G30"));
        var p = new VehiclePassport { Series = "G020", BuildDate = "0321" };
        Assert.Equal(("G20", "03.2021"), (p.SeriesShort, p.BuildDateText));
        Assert.False(p.HasFa);
    }

    [Fact]
    public void BackupCheck_Places_AndCheckBeforeWriting()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var custom = Directory.CreateDirectory(Path.Combine(data, "custom")).FullName;
        Directory.CreateDirectory(Path.Combine(data, "FA"));
        var global = Path.Combine(data, "global.json");
        File.WriteAllText(global, $$"""{"BackupPath": "{{custom.Replace("\\", "\\\\")}}"}""");
        var roots = BackupCheck.Places(global, data);
        Assert.Equal([custom, Path.Combine(data, "FA")], roots);

        var bad = BackupCheck.Check("WBA5U31000FT12345", ["0000CE2A"], roots, TimeSpan.FromDays(1));
        Assert.False(bad.Ok);
        Assert.Equal(3, bad.Problems.Count);
        File.WriteAllText(Path.Combine(custom, "fa.xml"), "<FA>WBA5U31000FT12345</FA>");
        File.WriteAllText(Path.Combine(custom, "svt.xml"), "<svt>HU_MGU</svt>");
        File.WriteAllText(Path.Combine(custom, "HU_MGU_CE2A.ncd"), "");
        var ok = BackupCheck.Check("WBA5U31000FT12345", ["0000ce2a"], roots, TimeSpan.FromDays(1));
        Assert.True(ok.Ok, ok.Summary);
        Assert.Equal(1, ok.NcdCount);
        Assert.False(BackupCheck.Check("WBA5U31000FT12345", [], roots, TimeSpan.FromDays(1)).Ok);
        Assert.False(BackupCheck.Check("WBA5U31000FT12345", ["0000CE2A"], roots, TimeSpan.Zero).Ok);
    }

    [Fact]
    public async Task EngineerKey_NormalisePrettyHashNewSaveLoad_AndServerDown()
    {
        var k = EngineerKey.New();
        Assert.Equal(k, EngineerKey.Normalize(EngineerKey.Pretty(k).ToLowerInvariant()));
        Assert.Null(EngineerKey.Normalize("SHORT"));
        Assert.Null(EngineerKey.Normalize(new string('0', 25)));
        Assert.Equal(64, EngineerKey.Hash(k).Length);
        EngineerKey.Save(EngineerKey.Pretty(k));
        Assert.Equal(k, EngineerKey.Load());
        File.WriteAllText(Path.Combine(Paths.UserDir(), "agent.json"), """{"update_url": "http://127.0.0.1:9/api/update"}""");
        try { Assert.Null(await EngineerKey.CheckAsync(k)); }
        finally { File.Delete(Path.Combine(Paths.UserDir(), "agent.json")); }
    }

    [Fact]
    public void HardwareId_HashCleanMask_SmbiosAndDescriptor()
    {
        Assert.Equal("", HardwareId.Hash("board", "", "To be filled by O.E.M."));
        Assert.Equal(HardwareId.Hash("board", " abc1234 "), HardwareId.Hash("board", "ABC1234"));
        Assert.NotEqual(HardwareId.Hash("board", "ABC1234"), HardwareId.Hash("disk", "ABC1234"));
        Assert.Equal("", HardwareId.Clean("FFFFFFFF"));
        Assert.Equal("AB…89 (10)", HardwareId.Mask("ab23456789"));
        Assert.Equal("— (пусто)", HardwareId.Mask(" "));

        // тип 1 (UUID, серийник системы), тип 2 (серийник платы), конец
        var t1 = new byte[27];
        t1[0] = 1; t1[1] = 27; t1[7] = 1;
        for (int i = 0; i < 16; i++) t1[8 + i] = (byte)(i + 1);
        var t2 = new byte[8];
        t2[0] = 2; t2[1] = 8; t2[7] = 1;
        byte[] table = [.. t1, .. "SYS123\0\0"u8, .. t2, .. "BRD456\0\0"u8, 127, 4, 0, 0, 0, 0];
        var s = HardwareId.ParseSmbios(table);
        Assert.Equal(("0102030405060708090A0B0C0D0E0F10", "SYS123", "BRD456"), (s.Uuid, s.SystemSerial, s.BoardSerial));

        var d = new byte[64];
        BitConverter.GetBytes(40).CopyTo(d, 16);
        BitConverter.GetBytes(50).CopyTo(d, 24);
        "DISK X\0"u8.CopyTo(d.AsSpan(40));
        "SN99 \0"u8.CopyTo(d.AsSpan(50));
        Assert.Equal(("DISK X", "SN99"), HardwareId.ParseDeviceDescriptor(d));
        Assert.Equal(("", ""), HardwareId.ParseDeviceDescriptor(new byte[8]));
        if (!OperatingSystem.IsWindows()) Assert.True(HardwareId.Current.IsEmpty);
    }

    [Fact]
    public void Log_FileAndSubscribers_BadSubscriberDoesNotStopOthers()
    {
        var got = new List<string>();
        Action<string> bad = _ => throw new Exception("плохой");
        Action<string> good = got.Add;
        Log.Line += bad;
        Log.Line += good;
        try
        {
            var path = Log.Open("test");
            var line = Log.Write("строка журнала");
            Assert.Equal([line], got);
            Assert.Contains("строка журнала", File.ReadAllText(path));
            Assert.Equal(path, Log.FilePath);
        }
        finally { Log.Line -= bad; Log.Line -= good; }
    }

    [Fact]
    public void UplinkInfo_FromStatus_AndSummary()
    {
        Assert.Contains("не установлен", UplinkInfo.From(null).Summary);
        var st = JsonNode.Parse("""
            {"uplink": {"state": "online", "preferred": "wifi", "device": {"kind": "usb", "name": "rndis0"},
             "wifi": {"enabled": true, "ssid": "Phone", "ip": "10.1.1.2", "signal": -51.0,
                      "networks": [{"ssid": "Phone", "signal": -51, "secure": true, "saved": true, "current": true}, {"ssid": ""}],
                      "saved": ["Phone", ""]}}}
            """)!.AsObject();
        var u = UplinkInfo.From(st);
        Assert.Equal(("usb rndis0", -51, 1), (u.Device, u.Signal, u.Networks.Count));
        Assert.Equal(["Phone"], u.SavedNetworks);
        Assert.Equal("Wi-Fi: подключено к «Phone», IP 10.1.1.2, сигнал -51 дБм. Интернет: online", u.Summary);
        st["uplink"]!["wifi"]!["enabled"] = false;
        Assert.Equal("Wi-Fi на ГУ выключен", UplinkInfo.From(st).Summary);
        st["uplink"]!.AsObject().Remove("wifi");
        Assert.Contains("Wi-Fi недоступен", UplinkInfo.From(st).Summary);
    }

    [Fact]
    public void BugReport_Build_HoldsReportAndNewestLogs()
    {
        Log.Open("self");
        Log.Write("журнал для заявки");
        var zip = BugReport.Build("self", "1.0.0", "ru", "  не работает  ", "", new JsonObject { ["step"] = "Key" });
        using var a = new ZipArchive(new MemoryStream(zip));
        using var r = new StreamReader(a.GetEntry("report.json")!.Open());
        var report = JsonNode.Parse(r.ReadToEnd())!;
        Assert.Equal(("не работает", "Key"), (report["text"]!.GetValue<string>(), report["state"]!["step"]!.GetValue<string>()));
        Assert.Contains(a.Entries, e => e.FullName.StartsWith("logs/self-"));
        Assert.True(File.Exists(BugReport.SaveCopy(zip)));
    }
}
