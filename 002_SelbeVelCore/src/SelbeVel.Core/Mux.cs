using SelbeVel;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace SelbeVel.Core;

public sealed class Mux
{
    public const byte TOpen = 1, TOpenOk = 2, TOpenFail = 3, TData = 4, TClose = 5, TCtrl = 6, TPing = 7, TPong = 8;
    public const int Chunk = 61440;
    public static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(2);
    public static readonly JsonSerializerOptions CtrlJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly SecureChannel _chan;
    private readonly Func<JsonObject, Task<(Stream, GuardFeed?)>>? _onOpen;
    private readonly Func<JsonObject, Task>? _onCtrl;
    private readonly Action? _onChange;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _rttGate = new();
    private readonly List<double> _rtts = [];
    private uint _nextId;
    private int _closed;
    private long _lastRx = Stopwatch.GetTimestamp();
    public bool Closed => Volatile.Read(ref _closed) != 0;
    public double? RttMs { get; private set; }
    public ConcurrentDictionary<uint, MuxChannel> Channels { get; } = new();

    public Mux(SecureChannel chan, Func<JsonObject, Task<(Stream, GuardFeed?)>>? onOpen = null,
               Func<JsonObject, Task>? onCtrl = null, Action? onChange = null, uint firstId = 1)
    {
        _chan = chan; _onOpen = onOpen; _onCtrl = onCtrl; _onChange = onChange; _nextId = firstId;
    }

    static double Now() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    internal void Changed()
    {
        try { _onChange?.Invoke(); } catch { }
    }

    internal Task SendAsync(byte type, uint cid, byte[] payload)
    {
        byte[] f = new byte[5 + payload.Length];
        f[0] = type;
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(1), cid);
        payload.CopyTo(f, 5);
        return _chan.SendAsync(f);
    }

    public Task SendCtrlAsync(JsonNode msg) => SendAsync(TCtrl, 0, Encoding.UTF8.GetBytes(msg.ToJsonString(CtrlJson)));

    public double SilenceS => (Stopwatch.GetTimestamp() - Interlocked.Read(ref _lastRx)) / (double)Stopwatch.Frequency;

    public bool LinkGood(double maxRttMs, double maxSilenceS)
    {
        lock (_rttGate)
        {
            if (SilenceS > maxSilenceS || _rtts.Count == 0) return false;
            return _rtts.TakeLast(5).Max() <= maxRttMs;
        }
    }

    public async Task<MuxChannel> OpenAsync(JsonObject info, Stream local, TimeSpan? timeout = null)
    {
        uint id = Interlocked.Add(ref _nextId, 2) - 2;
        var ch = new MuxChannel(this, id, info);
        Channels[id] = ch;
        await SendAsync(TOpen, id, Encoding.UTF8.GetBytes(info.ToJsonString()));
        var wait = timeout ?? TimeSpan.FromSeconds(15);
        if (await Task.WhenAny(ch.Opened, Task.Delay(wait)) != ch.Opened)
        {
            await ch.CloseAsync(true);
            throw new OpenRefusedException("агент не ответил");
        }
        await ch.Opened;
        ch.Attach(local, null);
        Changed();
        return ch;
    }

    private async Task AcceptAsync(uint cid, JsonObject info)
    {
        var ch = new MuxChannel(this, cid, info);
        Channels[cid] = ch;
        Stream local;
        GuardFeed? guard;
        try
        {
            (local, guard) = await _onOpen!(info);
        }
        catch (Exception ex)
        {
            Channels.TryRemove(cid, out _);
            try { await SendAsync(TOpenFail, cid, Encoding.UTF8.GetBytes(ex.Message)); } catch { }
            return;
        }
        ch.SetOpened();
        try { await SendAsync(TOpenOk, cid, []); } catch { }
        ch.Attach(local, guard);
        Changed();
    }

    private async Task Pinger()
    {
        try
        {
            while (!Closed)
            {
                byte[] stamp = new byte[8];
                BinaryPrimitives.WriteDoubleBigEndian(stamp, Now());
                await SendAsync(TPing, 0, stamp);
                await Task.Delay(PingEvery, _cts.Token);
            }
        }
        catch { }
    }

    public async Task RunAsync()
    {
        _ = Pinger();
        try
        {
            try
            {
                while (true)
                {
                    byte[] frame = await _chan.RecvAsync();
                    Interlocked.Exchange(ref _lastRx, Stopwatch.GetTimestamp());
                    if (frame.Length < 5) continue;
                    byte type = frame[0];
                    uint cid = BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(1));
                    byte[] body = frame[5..];
                    switch (type)
                    {
                        case TData:
                            if (Channels.TryGetValue(cid, out var data) && !data.Closed)
                                try { await data.Queue.Writer.WriteAsync(body); } catch (ChannelClosedException) { }
                            break;
                        case TPing:
                            await SendAsync(TPong, 0, body);
                            break;
                        case TPong:
                            double sent = BinaryPrimitives.ReadDoubleBigEndian(body);
                            lock (_rttGate)
                            {
                                RttMs = (Now() - sent) * 1000;
                                _rtts.Add(RttMs.Value);
                                if (_rtts.Count > 20) _rtts.RemoveAt(0);
                            }
                            break;
                        case TCtrl:
                            if (_onCtrl == null) break;
                            if (JsonNode.Parse(Encoding.UTF8.GetString(body)) is JsonObject msg)
                                _ = Task.Run(() => _onCtrl(msg));
                            break;
                        case TOpen:
                            if (_onOpen == null)
                                await SendAsync(TOpenFail, cid, "not accepted here"u8.ToArray());
                            else if (JsonNode.Parse(Encoding.UTF8.GetString(body)) is JsonObject info)
                                _ = AcceptAsync(cid, info);
                            break;
                        case TOpenOk:
                            if (Channels.TryGetValue(cid, out var opened)) opened.SetOpened();
                            break;
                        case TOpenFail:
                            if (Channels.TryRemove(cid, out var refused)) refused.FailOpen(Encoding.UTF8.GetString(body));
                            break;
                        case TClose:
                            if (Channels.TryGetValue(cid, out var closing))
                                try { await closing.Queue.Writer.WriteAsync(null); } catch (ChannelClosedException) { }
                            break;
                    }
                }
            }
            catch { }
        }
        finally
        {
            await ShutdownAsync();
        }
    }

    public async Task ShutdownAsync()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _cts.Cancel();
        foreach (var ch in Channels.Values.ToList())
            await ch.CloseAsync(false);
        _chan.Dispose();
        Changed();
    }
}

public sealed class MuxChannel
{
    private readonly Mux _mux;
    private readonly CancellationTokenSource _cts = new();
    private readonly TaskCompletionSource _opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal readonly Channel<byte[]?> Queue = Channel.CreateBounded<byte[]?>(64);
    private Stream? _local;
    private GuardFeed? _guard;
    private int _closed;
    public uint Id { get; }
    public JsonObject Info { get; }
    public string? Svc => Info["svc"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    public bool Closed => Volatile.Read(ref _closed) != 0;
    internal Task Opened => _opened.Task;

    internal MuxChannel(Mux mux, uint id, JsonObject info)
    {
        _mux = mux;
        Id = id;
        Info = info;
    }

    internal void SetOpened() => _opened.TrySetResult();

    internal void FailOpen(string why) => _opened.TrySetException(new OpenRefusedException(why));

    internal void Attach(Stream local, GuardFeed? guard)
    {
        _local = local;
        _guard = guard;
        _ = ToLocal();
        _ = FromLocal();
    }

    private async Task ToLocal()
    {
        try
        {
            while (true)
            {
                byte[]? data = await Queue.Reader.ReadAsync(_cts.Token);
                if (data == null) break;
                GuardResult r = _guard != null ? _guard(data) : new GuardResult(data, []);
                if (r.Forward.Length != 0)
                {
                    await _local!.WriteAsync(r.Forward, _cts.Token);
                    await _local.FlushAsync(_cts.Token);
                }
                if (r.Reply.Length != 0)
                    await _mux.SendAsync(Mux.TData, Id, r.Reply);
            }
        }
        catch { }
        finally
        {
            await CloseAsync(true);
        }
    }

    private async Task FromLocal()
    {
        byte[] buf = new byte[Mux.Chunk];
        try
        {
            while (true)
            {
                int n = await _local!.ReadAsync(buf, _cts.Token);
                if (n == 0) break;
                await _mux.SendAsync(Mux.TData, Id, buf.AsSpan(0, n).ToArray());
            }
        }
        catch { }
        finally
        {
            await CloseAsync(true);
        }
    }

    public async Task CloseAsync(bool notify)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _mux.Channels.TryRemove(Id, out _);
        if (notify && !_mux.Closed)
        {
            try { await _mux.SendAsync(Mux.TClose, Id, []); } catch { }
        }
        try { _local?.Dispose(); } catch { }
        _cts.Cancel();
        Queue.Writer.TryComplete();
        FailOpen("closed");
        _mux.Changed();
    }
}
