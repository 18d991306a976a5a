using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using SelbeVel.Core;
using SelbeVel.Self;

namespace SelbeVel.Tests;

/// <summary>Машина по ENET: стенд машины (stubs/car.py) на 127.0.0.1, адреса — из настроек прогона.</summary>
public sealed class CarTests : IDisposable
{
    public const string Vin = "WBA5U31000FT12345";
    private readonly Stub _car = StartCar();
    private readonly string _coding = Paths.UserDir("coding");

    internal static Stub StartCar()
    {
        Stub.Settings(new JsonObject { ["discovery_addresses"] = new JsonArray("127.0.0.1") });
        return new Stub("car.py");
    }

    public void Dispose()
    {
        _car.Dispose();
        File.Delete(Path.Combine(Paths.UserDir(), "agent.json"));
        Directory.Delete(_coding, true);
    }

    [Fact]
    public void Discover_ReadInfo_Voltage_Link()
    {
        var car = new Car();
        var found = Assert.Single(car.Discover());
        Assert.Equal(("127.0.0.1", Vin), (found.Ip, found.Vin));
        Assert.True(Car.ProbeGateway("127.0.0.1"));
        Assert.False(Car.ProbeGateway("127.0.0.2", 0.3));

        var info = car.ReadInfo(found.Ip, AgentConfig.Load().VoltageDids);
        Assert.Equal("127.0.0.1", info["mgu_ip"]!.GetValue<string>());
        Assert.True(info["mgu_supported"]!.GetValue<bool>());
        Assert.False(info["mgu_nbt"]!.GetValue<bool>());
        Assert.True(info["debug_dtc"]!.GetValue<bool>());
        Assert.Equal(14.2, info["voltage"]!.GetValue<double>());
        Assert.Equal("0000CE2A", info["mgu_svk"]![3]!["id"]!.GetValue<string>());
        Assert.Equal("004_012_001", info["mgu_svk"]![3]!["ver"]!.GetValue<string>());
        Assert.Equal("00003B10", info["body_svk"]!["40"]![0]!["id"]!.GetValue<string>()); // короткий отпечаток; у 63 — длинный
        Assert.Equal("127.0.0.1", info["enet_ip"]!.GetValue<string>());
        Assert.NotNull(info["ssh_open"]);
        Assert.True(car.UnitAnswers(found.Ip, 0x40));
        Assert.False(car.UnitAnswers("127.0.0.2", 0x40));
        Assert.Equal((3, 3), car.LinkStability(found.Ip, 2.5));
        Assert.Null(Car.ReadVoltage(Connected(), [new VoltageDid(0x40, "DA D1", 2, 0.001, 0)]));
        Assert.Throws<CarException>(() => car.ReadInfo("127.0.0.2", []));
    }

    private static EnetClient Connected()
    {
        var c = new EnetClient("127.0.0.1");
        c.Connect();
        return c;
    }

    [Fact]
    public void Backup_Restore_ChangedBlockWrittenBack_ReadBack_AnotherCarRefused()
    {
        var car = new Car();
        var svk = (JsonArray)car.ReadInfo("127.0.0.1", [])["mgu_svk"]!;
        int calls = 0;
        var original = car.ReadCoding("127.0.0.1", Vin, svk, 0x63, (_, _) => calls++);
        Assert.Equal(16, calls);
        Assert.Equal([0x3000, 0x3001, 0x3100, 0x3F00], original.Blocks.Keys);
        Assert.Equal(["CAFD 0000CE2A 004_012_001"], original.Cafds);

        var changed = CodingBackup.FromJson(original.ToJson());
        changed.Blocks[0x3001] = [0xDE, 0xAD];
        var lines = new List<string>();
        var rep = car.RestoreCoding("127.0.0.1", changed, Vin, lines.Add);
        Assert.True(rep.Unlocked && rep.Verified, rep.Summary);
        Assert.Contains("доступ к записи открыт", lines);
        Assert.Equal([0xDE, 0xAD], car.ReadCoding("127.0.0.1", Vin, svk).Blocks[0x3001]);

        rep = car.RestoreCoding("127.0.0.1", original, Vin);
        Assert.Equal(4, rep.Written.Count);
        Assert.Equal(original.Blocks, car.ReadCoding("127.0.0.1", Vin, svk).Blocks);

        var unknown = CodingBackup.FromJson(original.ToJson());
        unknown.Blocks[0x3002] = [1];
        Assert.Equal([0x3002], car.RestoreCoding("127.0.0.1", unknown, Vin).NotWritable);

        Assert.Throws<CodingRestoreException>(() => car.RestoreCoding("127.0.0.1", original, "WBA00000000000000"));
        var otherCafd = CodingBackup.FromJson(original.ToJson());
        otherCafd.Svk![3]!["id"] = "0000AAAA";
        Assert.Throws<CodingRestoreException>(() => car.RestoreCoding("127.0.0.1", otherCafd, Vin));
    }

    [Fact]
    public void WrongKey_WritesRefused_NothingVerified()
    {
        using var c = Connected();
        var svk = Diag.ReadSvk(c, 0x63);
        var b = new CodingBackup { Vin = Vin, Svk = new JsonArray() };
        b.Blocks[0x3000] = [9];
        var rep = CodingRestore.Run(c, b, Vin, new SecurityKey(new byte[32]), svk, null);
        Assert.False(rep.Unlocked);
        Assert.Equal([0x3000], rep.NotWritable);
        Assert.False(rep.Verified);
        Assert.Throws<DiagException>(() => Diag.ReadMguIp(c, 0x40));
        Assert.Throws<HsfzException>(() => Diag.ReadSvk(c, 0x12)); // блока нет — молчит
    }

    [Fact]
    public void BrokenSvkReply_IsADiagError()
    {
        var gw = new TcpListener(IPAddress.Loopback, 0);
        gw.Start();
        var answered = Task.Run(() =>
        {
            using var s = gw.AcceptTcpClient().GetStream();
            s.ReadExactly(new byte[6 + 5]); // F4 63 22 F1 01
            s.Write(Hsfz.Frame(Hsfz.Diagnostic, [0x63, 0xF4, 0x62, 0xF1, 0x01, 1, 0, 0, 5, 0x06, 0, 0]));
        });
        using var c = new EnetClient("127.0.0.1", ((IPEndPoint)gw.LocalEndpoint).Port);
        c.Connect();
        var e = Assert.Throws<DiagException>(() => Diag.ReadSvk(c, 0x63));
        Assert.Contains("оборван", e.Message);
        answered.Wait();
        gw.Stop();
    }

    [Fact]
    public void CodingService_BackupRestoreCompare_ExitCodesAndResultLines()
    {
        var outFile = Path.Combine(_coding, "service.txt");
        Assert.Equal(0, Program.Main(["--coding", "backup", "127.0.0.1"]));
        Assert.Contains("Сервис кодирования: копия: 4 блоков", File.ReadAllText(Log.FilePath!));
        Assert.Single(Directory.GetFiles(_coding, Vin + "_63_*.json"));
        Assert.Equal(0, CodingService.Run(["--coding", "compare", "127.0.0.1"]));
        Assert.Contains("совпадает полностью", File.ReadAllText(outFile));

        // блок машины меняется — сверка видит отличие, запись возвращает копию
        var car = new Car();
        var changed = CodingBackup.LatestFor(Vin)!;
        changed.Blocks[0x3100] = [0x11, 0x22, 0x33];
        Assert.True(car.RestoreCoding("127.0.0.1", changed, Vin).Verified);
        Assert.Equal(2, CodingService.Run(["--coding", "compare", "127.0.0.1"]));
        Assert.Contains("отличаются 1: 3100", File.ReadAllText(outFile));
        Assert.Equal(0, CodingService.Run(["--coding", "restore", "127.0.0.1"]));
        Assert.Contains("прочитано обратно — совпадает", File.ReadAllText(outFile));

        Assert.Equal(1, CodingService.Run(["--coding", "dance", "127.0.0.1"]));
        Assert.Equal(3, CodingService.Run(["--coding", "backup", "127.0.0.2"]));
        Assert.Contains("ОШИБКА", File.ReadAllLines(outFile).Last());
    }

    [Fact]
    public void Hwid_WritesWhatTheFingerprintIsMadeOf()
    {
        var code = Program.Main(["--hwid"]);
        var text = File.ReadAllText(Path.Combine(Paths.UserDir(), "hwid.txt"));
        Assert.Contains("плата: ", text);
        if (!OperatingSystem.IsWindows()) Assert.Equal((1, true), (code, text.Contains("плата: нет")));
    }

    [Fact]
    public void DiscoveryResponder_AnswersAProbeOnceWithTheSetReply()
    {
        _car.Dispose(); // порт опознания — один на машину
        using var r = new DiscoveryResponder("127.0.0.2");
        var tx = (Socket)typeof(DiscoveryResponder).GetField("_tx", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(r)!;
        Assert.Equal(1, tx.Ttl); // ответ не уходит дальше своего сегмента
        using var u = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 700 };
        u.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var to = new IPEndPoint(IPAddress.Loopback, DiscoveryResponder.Port); // как рассылка: не на адрес шлюза
        var buf = new byte[512];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        u.SendTo(EnetDiscovery.Probe, to);
        Assert.Throws<SocketException>(() => u.ReceiveFrom(buf, ref from)); // ответа ещё нет

        var reply = Hsfz.Frame(Hsfz.VehicleIdent, "DIAGADR10BMWVINWBA5U31000FT12345"u8.ToArray());
        r.SetReply(reply);
        u.SendTo(EnetDiscovery.Probe, to);
        int n = u.ReceiveFrom(buf, ref from);
        Assert.Equal(Vin, EnetDiscovery.ParseReply(buf[..n]));
        Assert.Equal("127.0.0.2", ((IPEndPoint)from).Address.ToString());
        u.SendTo(EnetDiscovery.Probe, to);
        Assert.Throws<SocketException>(() => u.ReceiveFrom(buf, ref from)); // тому же отправителю — не сразу
        Assert.Null(EnetDiscovery.ParseReply(Hsfz.Frame(Hsfz.Diagnostic, reply)));
    }
}
