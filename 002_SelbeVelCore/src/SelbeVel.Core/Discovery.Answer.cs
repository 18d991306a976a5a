using System.Buffers.Binary;
using System.Net;

namespace SelbeVel.Core;

public sealed partial class DiscoveryResponder
{
    /// <summary>Одному отправителю отвечаем не чаще раза в это время, мс.</summary>
    private const long RepeatMs = 1000;

    /// <summary>Ответ на запрос опознания с адреса ответчика. Ответа нет — молчим.</summary>
    private void Answer(string ip, int port, byte[] data)
    {
        var reply = _reply;
        if (reply == null || data.Length < 6
            || BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(4)) != Hsfz.VehicleIdent) return;
        long now = Environment.TickCount64;
        lock (_recent)
        {
            if (_recent.TryGetValue((ip, port), out var last) && now - last < RepeatMs) return;
            _recent[(ip, port)] = now;
        }
        try { _tx.SendTo(reply, new IPEndPoint(IPAddress.Parse(ip), port)); }
        catch (Exception e) when (e is System.Net.Sockets.SocketException or ObjectDisposedException) { }
    }
}
