using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace SelbeVel.Core;

public sealed class HsfzException : Exception
{
    public HsfzException(string message) : base(message) { }
}

public sealed class DiagException : Exception
{
    public DiagException(string message) : base(message) { }
}

/// <summary>Строка SVK: класс процесса (HWEL, BTLD, CAFD…), идентификатор 8 hex-знаков и версия 001_002_003.</summary>
public sealed record SvkEntry(string Type, string Id, string Version);

/// <summary>Кадр HSFZ: управляющее слово, отправитель, получатель, байты UDS.</summary>
public sealed record HsfzFrame(ushort Control, byte Source, byte Target, byte[] Data);

/// <summary>Ответ блока: Data — весь ответ UDS (62 DID … или 7F …).</summary>
public sealed record HsfzAnswer(byte[] Data)
{
    public bool Negative => Data.Length > 0 && Data[0] == 0x7F;
}

/// <summary>Протокол HSFZ: 4 байта длины, 2 байта управляющего слова, затем отправитель, получатель и UDS.</summary>
public static class Hsfz
{
    public const ushort Diagnostic = 0x0001, VehicleIdent = 0x0011;
    public const byte Tester = 0xF4;
    /// <summary>Сколько ждать ответа блока по IP, секунд.</summary>
    public const double AnswerTimeoutS = 2.0;

    public static byte[] Frame(ushort control, byte[] payload)
    {
        var f = new byte[6 + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(f, (uint)payload.Length);
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(4), control);
        payload.CopyTo(f, 6);
        return f;
    }

    /// <summary>Ответ блока <paramref name="ecu"/> тестеру: последний окончательный (без «ответ готовится» 7F xx 78).</summary>
    public static HsfzAnswer? MatchResponse(IEnumerable<HsfzFrame> frames, byte ecu, byte tester) =>
        frames.Where(f => f.Control == Diagnostic && f.Source == ecu && f.Target == tester && f.Data.Length > 0
                          && !IsPending(f.Data))
              .Select(f => new HsfzAnswer(f.Data)).LastOrDefault();

    public static bool IsPending(byte[] uds) => uds is [0x7F, _, 0x78, ..];
}

/// <summary>Клиент HSFZ по TCP (порт шлюза 6801).</summary>
public sealed class EnetClient : IDisposable
{
    private readonly string _host;
    private readonly int _port;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private readonly List<byte> _buf = [];

    public EnetClient(string host, int port = 6801) { _host = host; _port = port; }

    public void Connect()
    {
        _tcp = new TcpClient();
        var connecting = _tcp.ConnectAsync(_host, _port);
        if (!((IAsyncResult)connecting).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)))
            throw new SocketException((int)SocketError.TimedOut);
        connecting.GetAwaiter().GetResult();
        _stream = _tcp.GetStream();
    }

    public void Close()
    {
        _stream?.Dispose();
        _tcp?.Dispose();
        _stream = null;
        _tcp = null;
    }

    public void Dispose() => Close();

    private void Send(byte ecu, byte[] uds)
    {
        if (_stream == null) throw new HsfzException("нет соединения со шлюзом");
        try { _stream.Write(Hsfz.Frame(Hsfz.Diagnostic, [Hsfz.Tester, ecu, .. uds])); }
        catch (IOException e) { throw new HsfzException("шлюз оборвал связь: " + e.Message); }
    }

    /// <summary>Следующий кадр до срока; null — срок вышел.</summary>
    private HsfzFrame? ReadFrame(DateTime until)
    {
        var chunk = new byte[4096];
        while (true)
        {
            if (_buf.Count >= 6)
            {
                int len = (int)BinaryPrimitives.ReadUInt32BigEndian(_buf.GetRange(0, 4).ToArray());
                if (_buf.Count >= 6 + len)
                {
                    var raw = _buf.GetRange(0, 6 + len).ToArray();
                    _buf.RemoveRange(0, 6 + len);
                    var control = BinaryPrimitives.ReadUInt16BigEndian(raw.AsSpan(4));
                    return len >= 2
                        ? new HsfzFrame(control, raw[6], raw[7], raw[8..])
                        : new HsfzFrame(control, 0, 0, raw[6..]);
                }
            }
            var left = until - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return null;
            _tcp!.ReceiveTimeout = Math.Max(1, (int)left.TotalMilliseconds);
            int n;
            try { n = _stream!.Read(chunk); }
            catch (IOException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut }) { return null; }
            catch (IOException e) { throw new HsfzException("шлюз оборвал связь: " + e.Message); }
            if (n == 0) throw new HsfzException("шлюз закрыл соединение");
            _buf.AddRange(chunk.AsSpan(0, n).ToArray());
        }
    }

    /// <summary>Запрос и все кадры до окончательного ответа блока или до срока (секунды).</summary>
    public List<HsfzFrame> Request(byte ecu, byte[] uds, double timeoutS)
    {
        Send(ecu, uds);
        var frames = new List<HsfzFrame>();
        var until = DateTime.UtcNow.AddSeconds(timeoutS);
        while (ReadFrame(until) is { } f)
        {
            frames.Add(f);
            if (f.Control == Hsfz.Diagnostic && f.Source == ecu && !Hsfz.IsPending(f.Data)) break;
        }
        return frames;
    }

    /// <summary>
    /// Первый ответ UDS блока, который принимает <paramref name="match"/>. Подтверждение шлюза ждётся
    /// <paramref name="ackMs"/>, ответ — <paramref name="answerMs"/>; «ответ готовится» продлевает ожидание.
    /// null — блок молчит.
    /// </summary>
    public byte[]? RequestOne(byte ecu, byte[] uds, Func<byte[], bool> match, int ackMs, int answerMs)
    {
        Send(ecu, uds);
        var until = DateTime.UtcNow.AddMilliseconds(ackMs + answerMs);
        while (ReadFrame(until) is { } f)
        {
            if (f.Control != Hsfz.Diagnostic || f.Source != ecu || f.Data.Length == 0) continue;
            if (Hsfz.IsPending(f.Data)) { until = DateTime.UtcNow.AddMilliseconds(answerMs); continue; }
            if (match(f.Data)) return f.Data;
        }
        return null;
    }
}

/// <summary>Диагностика головного устройства по UDS.</summary>
public static class Diag
{
    /// <summary>DID таблицы SVK, адресов IP и код отладочной ошибки ГУ.</summary>
    public const ushort SvkDid = 0xF101, IpDid = 0x172A;
    public const int DebugDtcCode = 0xB7F3A0;

    private static readonly Dictionary<byte, string> Classes = new()
    {
        [0x01] = "HWEL", [0x02] = "HWAP", [0x03] = "HWFR", [0x04] = "GWTB", [0x05] = "CAFD", [0x06] = "BTLD",
        [0x07] = "FLSL", [0x08] = "SWFL", [0x09] = "SWFF", [0x0A] = "SWPF", [0x0B] = "ONPS", [0x0F] = "FAFP",
        [0x1A] = "TLRT", [0x1B] = "TPRG", [0xA0] = "ENTD", [0xA1] = "NAVD", [0xA2] = "FCFN",
    };

    private static byte[] Read(EnetClient client, byte ecu, ushort did)
    {
        byte hi = (byte)(did >> 8), lo = (byte)did;
        var r = client.RequestOne(ecu, [0x22, hi, lo], p => p is [0x62, var a, var b, ..] && a == hi && b == lo || p is [0x7F, 0x22, ..], 1000, 5000)
                ?? throw new HsfzException($"блок {ecu:X2} не ответил на {did:X4}");
        if (r[0] == 0x7F) throw new DiagException($"блок {ecu:X2} отказал в {did:X4} (NRC {(r.Length > 2 ? r[2] : 0):X2})");
        return r[3..];
    }

    /// <summary>SVK: версия, флаг, число строк (2 байта); отпечаток: дата программирования (3 байта BCD ГГММДД)
    /// и байт вида (старшая тетрада 8 — длинный, ещё 9 байт: тестер 2, тип 1, серийный номер 4, пробег 2; 0 — короткий),
    /// то есть 4 или 13 байт; затем строки по 8 байт: класс, id (4), версия (3).</summary>
    public static List<SvkEntry> ReadSvk(EnetClient client, byte ecu)
    {
        var d = Read(client, ecu, SvkDid);
        if (d.Length < 4) throw new DiagException($"SVK блока {ecu:X2} короче заголовка");
        int n = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(2));
        int start = 4 + (d.Length > 7 && d[7] >> 4 == 8 ? 13 : 4);
        if (d.Length < start + n * 8) throw new DiagException($"SVK блока {ecu:X2} оборван: {n} строк, {d.Length} байт");
        var list = new List<SvkEntry>();
        for (int i = 0; i < n; i++)
        {
            var e = d.AsSpan(start + i * 8, 8);
            list.Add(new SvkEntry(Classes.GetValueOrDefault(e[0], e[0].ToString("X2")),
                Convert.ToHexString(e[1..5]), $"{e[5]:D3}_{e[6]:D3}_{e[7]:D3}"));
        }
        return list;
    }

    /// <summary>Головное устройство MGU: загрузчик BTLD MGU.</summary>
    public static bool IsSupportedMgu(IReadOnlyList<SvkEntry> svk) =>
        svk.Any(r => r.Type == "BTLD" && r.Id == Variant.BtldMgu);

    /// <summary>На адресе 63 до MGU стояли NBT и NBT EVO: ГУ с другим загрузчиком — из них.</summary>
    public static bool IsNbt(IReadOnlyList<SvkEntry> svk) =>
        svk.Any(r => r.Type == "BTLD") && !IsSupportedMgu(svk);

    /// <summary>Адреса IP головного устройства (по 4 байта), без пустых.</summary>
    public static List<string> ReadMguIp(EnetClient client, byte ecu)
    {
        var d = Read(client, ecu, IpDid);
        var ips = d.Chunk(4).Where(c => c.Length == 4 && c.Any(b => b != 0))
                   .Select(c => new IPAddress(c).ToString()).ToList();
        return ips.Count > 0 ? ips : throw new DiagException($"блок {ecu:X2} не назвал адрес IP");
    }

    /// <summary>Сообщает ли ГУ отладочную ошибку (19 02: записи по 4 байта — код и статус).</summary>
    public static bool DebugDtc(EnetClient client, byte ecu)
    {
        var r = client.RequestOne(ecu, [0x19, 0x02, 0xFF], p => p is [0x59, 0x02, ..] || p is [0x7F, 0x19, ..], 1000, 5000)
                ?? throw new HsfzException($"блок {ecu:X2} не ответил на чтение ошибок");
        if (r[0] == 0x7F) throw new DiagException($"блок {ecu:X2} отказал в чтении ошибок");
        return r[3..].Chunk(4).Any(c => c.Length == 4 && (c[0] << 16 | c[1] << 8 | c[2]) == DebugDtcCode);
    }
}

/// <summary>Опознание машины по ENET: запрос HSFZ 0x0011 на UDP 6811, ответ с VIN.</summary>
public static class EnetDiscovery
{
    public static readonly byte[] Probe = Hsfz.Frame(Hsfz.VehicleIdent, []);

    /// <summary>VIN из ответа опознания (…BMWVIN + 17 знаков); null — это не ответ машины.</summary>
    public static string? ParseReply(byte[] data)
    {
        if (data.Length <= 6 || BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(4)) != Hsfz.VehicleIdent) return null;
        var text = Encoding.ASCII.GetString(data, 6, data.Length - 6);
        int at = text.IndexOf("BMWVIN", StringComparison.Ordinal);
        if (at < 0 || at + 6 + 17 > text.Length) return null;
        var vin = text.Substring(at + 6, 17);
        return vin.All(char.IsAsciiLetterOrDigit) ? vin : null;
    }

    /// <summary>Широковещательные адреса работающих адаптеров IPv4.</summary>
    public static List<string> BroadcastAddresses()
    {
        var list = new List<string>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var u in nic.GetIPProperties().UnicastAddresses)
            {
                if (u.Address.AddressFamily != AddressFamily.InterNetwork || u.IPv4Mask == null) continue;
                var ip = u.Address.GetAddressBytes();
                var mask = u.IPv4Mask.GetAddressBytes();
                var b = new IPAddress(ip.Select((x, i) => (byte)(x | ~mask[i])).ToArray()).ToString();
                if (!list.Contains(b)) list.Add(b);
            }
        }
        return list;
    }

    /// <summary>Адреса опознания из настроек (discovery_addresses).</summary>
    public static IReadOnlyList<string> FallbackBroadcasts => AgentConfig.Load().DiscoveryAddresses;
}
