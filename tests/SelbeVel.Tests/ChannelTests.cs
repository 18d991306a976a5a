using System.Buffers;
using System.IO.Pipelines;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using SelbeVel.Core;

namespace SelbeVel.Tests;

/// <summary>Защищённый канал и Mux поверх него.</summary>
public class ChannelTests
{
    private static async Task<(NetworkStream A, NetworkStream C)> Pair()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var c = new TcpClient();
        await c.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
        var a = await l.AcceptTcpClientAsync();
        l.Stop();
        return (a.GetStream(), c.GetStream());
    }

    private static async Task<(SessionKeys A, SessionKeys C, NetworkStream Sa, NetworkStream Sc)> Handshake(string codeA, string codeC)
    {
        var (a, c) = await Pair();
        var ta = Crypto.HandshakeAsync(a, Crypto.RoleAgent, Crypto.CodePsk(codeA), TimeSpan.FromSeconds(10));
        var tc = Crypto.HandshakeAsync(c, Crypto.RoleConsole, Crypto.CodePsk(codeC), TimeSpan.FromSeconds(10));
        return (await ta, await tc, a, c);
    }

    [Fact]
    public async Task Handshake_SameCode_SealedRecordsBothWays_WrongCodeRefused()
    {
        var code = Crypto.NewCode();
        Assert.Matches("^[0-9]{8}$", code);
        Assert.Equal(Crypto.CodePsk("1234-5678"), Crypto.CodePsk("12345678"));
        Assert.Equal(32, Crypto.RoomForPsk(Crypto.CodePsk(code)).Length);

        var (ka, kc, sa, sc) = await Handshake(code, code);
        Assert.Equal(ka.Send, kc.Recv);
        Assert.Equal(ka.Resume, kc.Resume);
        using var a = new SecureChannel(sa, ka);
        using var c = new SecureChannel(sc, kc);
        await a.SendAsync("привет"u8.ToArray());
        Assert.Equal("привет", Encoding.UTF8.GetString(await c.RecvAsync()));
        await c.SendAsync([1, 2, 3]);
        Assert.Equal([1, 2, 3], await a.RecvAsync());

        await Assert.ThrowsAsync<HandshakeException>(() => Handshake("11111111", "22222222"));
    }

    [Fact]
    public void TamperedRecord_Refused()
    {
        var key = new byte[32];
        var ct = SecureChannel.Seal(key, 0, "data"u8);
        ct[0] ^= 1;
        Assert.Throws<HandshakeException>(() => SecureChannel.Open(key, 0, ct));
        Assert.Throws<HandshakeException>(() => SecureChannel.Open(key, 1, SecureChannel.Seal(key, 0, "data"u8)));
    }

    [Fact]
    public async Task Mux_OpenAcceptRefuse_DataBothWays_Close_Ping_Ctrl()
    {
        var (ka, kc, sa, sc) = await Handshake("12345678", "12345678");
        var ctrl = new TaskCompletionSource<JsonObject>();
        Pipe agentIn = new(), agentOut = new(), slowIn = new(), slowOut = new(new PipeOptions(pauseWriterThreshold: 1, resumeWriterThreshold: 1));
        var agent = new Mux(new SecureChannel(sa, ka), info => info["svc"]?.GetValue<string>() switch
        {
            "echo" => Task.FromResult<(Stream, GuardFeed?)>((new Duplex(agentIn.Reader.AsStream(), agentOut.Writer.AsStream()), null)),
            "slow" => Task.FromResult<(Stream, GuardFeed?)>((new Duplex(new Pipe().Reader.AsStream(), slowOut.Writer.AsStream()), null)),
            _ => throw new InvalidOperationException("нет такой службы"),
        }, firstId: 2);
        var console = new Mux(new SecureChannel(sc, kc), onCtrl: m => { ctrl.TrySetResult(m); return Task.CompletedTask; });
        _ = agent.RunAsync();
        _ = console.RunAsync();

        var refused = await Assert.ThrowsAsync<OpenRefusedException>(() => console.OpenAsync(new JsonObject { ["svc"] = "nope" }, new MemoryStream()));
        Assert.Contains("нет такой службы", refused.Message);

        var local = new Pipe();
        var back = new Pipe();
        var ch = await console.OpenAsync(new JsonObject { ["svc"] = "echo" }, new Duplex(local.Reader.AsStream(), back.Writer.AsStream()));
        Assert.Equal("echo", ch.Svc);
        await local.Writer.WriteAsync("ping"u8.ToArray());
        var got = await agentOut.Reader.ReadAtLeastAsync(4);
        Assert.Equal("ping", Encoding.ASCII.GetString(got.Buffer.ToArray()));
        await agentIn.Writer.WriteAsync("pong"u8.ToArray());
        var answer = await back.Reader.ReadAtLeastAsync(4);
        Assert.Equal("pong", Encoding.ASCII.GetString(answer.Buffer.ToArray()));

        await agent.SendCtrlAsync(new JsonObject { ["op"] = "hello" });
        Assert.Equal("hello", (await ctrl.Task.WaitAsync(TimeSpan.FromSeconds(5)))["op"]!.GetValue<string>());

        for (int i = 0; i < 50 && console.RttMs == null; i++) await Task.Delay(100);
        Assert.NotNull(console.RttMs);
        Assert.True(console.LinkGood(1000, 10));
        Assert.False(console.LinkGood(-1, 10));

        // медленный поток заполнил очередь канала, канал закрылся: приём остальных идёт дальше
        await console.OpenAsync(new JsonObject { ["svc"] = "slow" }, new Duplex(slowIn.Reader.AsStream(), new MemoryStream()));
        _ = slowIn.Writer.WriteAsync(new byte[100 * Mux.Chunk]).AsTask();
        await Task.Delay(1000);
        await agent.Channels.Values.Single(c => c.Svc == "slow").CloseAsync(true);
        refused = await Assert.ThrowsAsync<OpenRefusedException>(() => console.OpenAsync(new JsonObject { ["svc"] = "nope" }, new MemoryStream(), TimeSpan.FromSeconds(5)));
        Assert.Contains("нет такой службы", refused.Message);

        await ch.CloseAsync(true);
        Assert.True(ch.Closed);
        for (int i = 0; i < 50 && !agent.Channels.IsEmpty; i++) await Task.Delay(100);
        Assert.Empty(agent.Channels);
        await console.ShutdownAsync();
        Assert.True(console.Closed);
    }

    /// <summary>Поток из двух: чтение из одного, запись в другой.</summary>
    private sealed class Duplex(Stream read, Stream write) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => write.Flush();
        public override Task FlushAsync(CancellationToken ct) => write.FlushAsync(ct);
        public override int Read(byte[] buffer, int offset, int count) => read.Read(buffer, offset, count);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) => read.ReadAsync(buffer, ct);
        public override void Write(byte[] buffer, int offset, int count) => write.Write(buffer, offset, count);
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default) => write.WriteAsync(buffer, ct);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
