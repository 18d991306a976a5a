using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SelbeVel.Core;

/// <summary>
/// Answers discovery datagrams on the local segment. Replies are sent with
/// TTL 1, and datagrams from the responder's own address and port are ignored.
/// </summary>
public sealed partial class DiscoveryResponder : IDisposable
{
    public const int Port = 6811;
    private readonly string _gatewayIp;
    private readonly Socket _tx, _rx;
    private volatile bool _stop;
    private volatile byte[]? _reply;
    private readonly Dictionary<(string Ip, int Port), long> _recent = new();

    public DiscoveryResponder(string gatewayIp)
    {
        _gatewayIp = gatewayIp;
        _tx = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _rx = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            // TTL 1: the reply never hops onto another segment.
            _tx.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, 1);
            // Both sockets bind port 6811: they share the address.
            _tx.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _tx.Bind(new IPEndPoint(IPAddress.Parse(gatewayIp), Port));
            _rx.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, 1);
            _rx.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _rx.EnableBroadcast = true;
            _rx.Bind(new IPEndPoint(IPAddress.Any, Port));
            _rx.ReceiveTimeout = 500;
        }
        catch { _tx.Dispose(); _rx.Dispose(); throw; }
        new Thread(Loop) { IsBackground = true, Name = "discovery" }.Start();
    }

    /// Sets the reply payload; null clears it.
    public void SetReply(byte[]? raw) => _reply = raw;

    private void Loop()
    {
        var buf = new byte[2048];
        while (!_stop)
        {
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            int got;
            try { got = _rx.ReceiveFrom(buf, ref remote); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { break; }
            var from = (IPEndPoint)remote;
            if (from.Address.ToString() == _gatewayIp && from.Port == Port) continue;
            Answer(from.Address.ToString(), from.Port, buf[..got]);
        }
    }

    public void Dispose()
    {
        _stop = true;
        _rx.Dispose();
        _tx.Dispose();
    }
}
