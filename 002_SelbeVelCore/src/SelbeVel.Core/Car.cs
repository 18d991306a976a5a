using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace SelbeVel.Core;

/// <summary>
/// Общение с машиной по ENET: опознание, чтение параметров, кодирование.
/// </summary>
public sealed class Car : ICarAccess
{
    private readonly int enetPort;

    public Car(int enetPort = 6801) { this.enetPort = enetPort; }

    /// <summary>Опознание машин по ENET рассылкой.</summary>
    public List<FoundCar> Discover() => DiscoverRaw();

    /// <summary>Опознание: ответившие узлы и сырые ответы рассылки.</summary>
    public static List<FoundCar> DiscoverRaw(double timeoutS = 2)
    {
        var bcasts = OperatingSystem.IsWindows()
            ? EnetDiscovery.BroadcastAddresses() : new List<string>();
        foreach (var f in EnetDiscovery.FallbackBroadcasts)
            if (!bcasts.Contains(f)) bcasts.Add(f);

        var found = new Dictionary<string, FoundCar>();
        var order = new List<string>();

        using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            EnableBroadcast = true,
        };
        // Рассылка на все широковещательные адреса.
        foreach (var b in bcasts)
        {
            try { sock.SendTo(EnetDiscovery.Probe, new IPEndPoint(IPAddress.Parse(b), DiscoveryResponder.Port)); }
            catch (SocketException) { }
        }

        sock.ReceiveTimeout = 200;
        var end = DateTime.UtcNow.AddSeconds(timeoutS);
        var buf = new byte[4096];
        while (DateTime.UtcNow < end)
        {
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try { n = sock.ReceiveFrom(buf, ref remote); }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                if (found.Count > 0) break;
                continue;
            }
            catch (SocketException) { break; }
            var data = buf[..n];
            var info = EnetDiscovery.ParseReply(data);
            var ip = ((IPEndPoint)remote).Address.ToString();
            if (info != null && !found.ContainsKey(ip))
            {
                found[ip] = new FoundCar(ip, info, data);
                order.Add(ip);
            }
        }

        return order.Select(ip => found[ip]).ToList();
    }

    /// <summary>Отвечает ли шлюз на запрос опознания.</summary>
    public static bool ProbeGateway(string ip, double timeoutS = 1)
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.ReceiveTimeout = (int)(timeoutS * 1000);
            s.SendTo(EnetDiscovery.Probe, new IPEndPoint(IPAddress.Parse(ip), DiscoveryResponder.Port));
            var buf = new byte[4096];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int n = s.ReceiveFrom(buf, ref from);
            return EnetDiscovery.ParseReply(buf[..n]) != null;
        }
        catch (Exception e) when (e is SocketException or FormatException) { return false; }
    }

    /// <summary>Адреса блоков кузова, чей состав читается в ReadInfo.</summary>
    public static readonly byte[] BodyEcus = { 0x40, 0x10 };

    private static JsonArray SvkJson(List<SvkEntry> svk) =>
        new(svk.Select(r => (JsonNode)new JsonObject
        {
            ["type"] = r.Type,
            ["id"] = r.Id,
            ["ver"] = r.Version,
        }).ToArray());

    /// <summary>
    /// Сведения о машине по каналу ENET: состав и адрес головного блока, состав
    /// блоков кузова, напряжение, открыт ли SSH на головном блоке.
    /// Нет связи — CarException.
    /// </summary>
    public JsonObject ReadInfo(string gatewayIp, IReadOnlyList<VoltageDid> voltageDids)
    {
        var localIp = SourceIpTowards(gatewayIp);
        var info = new JsonObject { ["gateway"] = gatewayIp, ["enet_ip"] = localIp };

        using var client = new EnetClient(gatewayIp, enetPort);
        try { client.Connect(); }
        catch (SocketException e) { throw new CarException("нет связи с машиной по ENET: " + e.Message); }

        try
        {
            var svkMgu = Diag.ReadSvk(client, 0x63);
            info["mgu_svk"] = SvkJson(svkMgu);
            info["mgu_supported"] = Diag.IsSupportedMgu(svkMgu);
            info["mgu_nbt"] = Diag.IsNbt(svkMgu);
        }
        catch (Exception e) when (e is HsfzException or DiagException)
        {
            info["mgu_svk"] = null;
            info["mgu_error"] = e.Message;
        }

        try { info["mgu_ip"] = Diag.ReadMguIp(client, 0x63)[0]; }
        catch (Exception e) when (e is HsfzException or DiagException) { info["mgu_ip"] = null; }

        try { info["debug_dtc"] = Diag.DebugDtc(client, 0x63); }
        catch (Exception) { info["debug_dtc"] = null; }

        // Состав блоков кузова; не ответивший блок — null.
        var bodyPresent = new JsonObject();
        foreach (byte ecu in BodyEcus)
        {
            try { bodyPresent[ecu.ToString("X2")] = SvkJson(Diag.ReadSvk(client, ecu)); }
            catch (Exception) { bodyPresent[ecu.ToString("X2")] = null; }
        }
        info["body_svk"] = bodyPresent;

        // Напряжение — или «такой поддержки в машине нет».
        info["voltage"] = ReadVoltage(client, voltageDids);
        client.Close();

        var mguIp = info["mgu_ip"]?.GetValue<string>();
        if (mguIp != null) info["ssh_open"] = PortOpen(mguIp, 22, localIp);
        return info;
    }

    /// <summary>Резервная копия кодировки блока.</summary>
    public CodingBackup ReadCoding(string gatewayIp, string vin, JsonArray svk, byte ecu = 0x63,
        Action<int, int>? progress = null)
    {
        using var client = new EnetClient(gatewayIp, enetPort);
        try { client.Connect(); }
        catch (SocketException e) { throw new CarException("нет связи с машиной по ENET: " + e.Message); }
        return CodingBackup.Read(client, vin, svk, ecu, progress);
    }

    /// <summary>
    /// Восстановление кодировки блока из резервной копии. Блок берётся из копии,
    /// его текущий состав читается перед восстановлением.
    /// </summary>
    public RestoreReport RestoreCoding(string gatewayIp, CodingBackup backup, string vin,
        Action<string>? log = null)
    {
        var key = SecurityKey.LoadBundled();
        using var client = new EnetClient(gatewayIp, enetPort);
        try { client.Connect(); }
        catch (SocketException e) { throw new CarException("нет связи с машиной по ENET: " + e.Message); }
        var svk = Diag.ReadSvk(client, backup.Ecu);
        return CodingRestore.Run(client, backup, vin, key, svk, log);
    }

    /// <summary>
    /// Отвечает ли блок (непустой состав). Связь устанавливается и обрывается целиком.
    /// </summary>
    public bool UnitAnswers(string gatewayIp, byte ecu)
    {
        try
        {
            using var client = new EnetClient(gatewayIp, enetPort);
            client.Connect();
            return Diag.ReadSvk(client, ecu).Count > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Напряжение по каналу ENET: первый DID из списка, давший значение
    /// от 5 до 20 В, округлённое до сотых.
    /// null — ни один DID не дал такого значения.
    /// </summary>
    public static double? ReadVoltage(EnetClient client, IReadOnlyList<VoltageDid> dids)
    {
        foreach (var d in dids)
        {
            try
            {
                var cmd = Convert.FromHexString("22" + new string(d.Did.Where(c => !char.IsWhiteSpace(c)).ToArray()));
                var answer = Hsfz.MatchResponse(client.Request((byte)d.Addr, cmd, Hsfz.AnswerTimeoutS), (byte)d.Addr, Hsfz.Tester);
                if (answer == null || answer.Negative || answer.Data.Length < 3 + d.NBytes) continue;
                ulong raw = 0;
                for (int i = 0; i < d.NBytes; i++) raw = (raw << 8) | answer.Data[3 + i];
                double volts = raw * d.Scale + d.Offset;
                if (volts > 5 && volts < 20) return Math.Round(volts, 2);
            }
            catch (Exception) { continue; }
        }
        return null;
    }

    /// <summary>Открывается ли TCP-порт. Локальный адрес адаптера фиксируется заранее: по умолчанию Windows выходит с другого интерфейса.</summary>
    public static bool PortOpen(string ip, int port, string? localIp = null, double timeoutS = 2)
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            if (localIp != null) s.Bind(new IPEndPoint(IPAddress.Parse(localIp), 0));
            return s.ConnectAsync(IPAddress.Parse(ip), port).Wait(TimeSpan.FromSeconds(timeoutS)) && s.Connected;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Адрес Ethernet-адаптера на маршруте к машине (через `connect` UDP без отправки).</summary>
    public static string? SourceIpTowards(string ip)
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Connect(IPAddress.Parse(ip), 6801);
            return ((IPEndPoint)s.LocalEndPoint!).Address.ToString();
        }
        catch (Exception) { return null; }
    }

    /// <summary>Стабильность канала: опрос шлюза раз в секунду в течение интервала; число ответов и запросов.</summary>
    public (int Ok, int Sent) LinkStability(string gatewayIp, double seconds)
    {
        int ok = 0, sent = 0;
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            var started = DateTime.UtcNow;
            sent++;
            if (ProbeGateway(gatewayIp)) ok++;
            var rest = TimeSpan.FromSeconds(1) - (DateTime.UtcNow - started);
            if (rest > TimeSpan.Zero) Thread.Sleep(rest);
        }
        return (ok, sent);
    }
}
