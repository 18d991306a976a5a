using System.Buffers.Binary;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using ChaCha20Poly1305 = Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305;

namespace SelbeVel.Core;

public static class Crypto
{
    public const int HelloLen = 54;
    public const int MaxRecord = 1024 * 512;
    public static readonly byte[] Magic = "MSYS1"u8.ToArray();
    public const byte RoleAgent = (byte)'A', RoleConsole = (byte)'C';

    // ---- the 8-digit code ----

    public static string NewCode(int digits = 8)
    {
        var sb = new StringBuilder(digits);
        for (int i = 0; i < digits; i++)
            sb.Append((char)('0' + RandomNumberGenerator.GetInt32(10)));
        return sb.ToString();
    }

    /// scrypt(code) → 32-byte key, computed from the code's digits only.
    public static byte[] CodePsk(string code)
    {
        var digits = new string(code.Where(char.IsAsciiDigit).ToArray());
        return SCrypt.Generate(Encoding.ASCII.GetBytes(digits),
            "msys-code-v1"u8.ToArray(), N: 1 << 15, r: 8, p: 1, dkLen: 32);
    }

    /// A 32-hex-digit room name derived from the key and a label.
    public static string RoomForPsk(byte[] psk, string label = "room") =>
        Convert.ToHexStringLower(SHA256.HashData(
            Encoding.ASCII.GetBytes("msys-" + label + "|").Concat(psk).ToArray()))[..32];

    // ---- handshake ----

    public static Task<SessionKeys> HandshakeAsync(Stream stream, byte role,
        byte[] psk, TimeSpan? timeout = null)
    {
        var kx = new X25519PrivateKeyParameters(new SecureRandom());
        return HandshakeAsync(stream, role, psk, kx.GetEncoded(),
            RandomNumberGenerator.GetBytes(16),
            timeout ?? TimeSpan.FromSeconds(30));
    }

    /// Takes the private key and nonce as arguments.
    internal static async Task<SessionKeys> HandshakeAsync(Stream stream, byte role,
        byte[] psk, byte[] privateKey, byte[] nonce, TimeSpan timeout)
    {
        if (role is not (RoleAgent or RoleConsole)) throw new ArgumentException("role");

        var kx = new X25519PrivateKeyParameters(privateKey);
        var hello = new List<byte>();
        hello.AddRange(Magic);
        hello.Add(role);
        hello.AddRange(kx.GeneratePublicKey().GetEncoded());
        hello.AddRange(nonce);
        var myHello = hello.ToArray();
        await stream.WriteAsync(myHello);
        await stream.FlushAsync();

        var theirs = await ReadExactlyAsync(stream, HelloLen, timeout);
        if (!theirs.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new HandshakeException("peer is not an M-Sys program");
        var peerRole = theirs[Magic.Length];
        if (peerRole == role || peerRole is not (RoleAgent or RoleConsole))
            throw new HandshakeException("peer has the same role");

        var shared = new byte[32];
        kx.GenerateSecret(new X25519PublicKeyParameters(theirs, Magic.Length + 1), shared, 0);

        var agentHello = role == RoleAgent ? myHello : theirs;
        var consoleHello = role == RoleAgent ? theirs : myHello;
        var transcript = agentHello.Concat(consoleHello).ToArray();

        var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32 * 4,
            psk, "msys-v1|"u8.ToArray().Concat(transcript).ToArray());

        var keyA2c = keys[0..32];
        var keyC2a = keys[32..64];
        var macKey = keys[64..96];
        var resume = keys[96..128];

        // Proof of PSK.
        var mine = "confirm|"u8.ToArray().Append(role).Concat(transcript).ToArray();
        await stream.WriteAsync(HMACSHA256.HashData(macKey, mine));
        await stream.FlushAsync();
        var got = await ReadExactlyAsync(stream, 32, timeout);
        var theirsExpected = "confirm|"u8.ToArray()
            .Append(peerRole).Concat(transcript).ToArray();
        var expected = HMACSHA256.HashData(macKey, theirsExpected);
        if (!CryptographicOperations.FixedTimeEquals(got, expected))
            throw new HandshakeException("wrong session code");

        return role == RoleAgent
            ? new SessionKeys(keyA2c, keyC2a, resume)
            : new SessionKeys(keyC2a, keyA2c, resume);
    }

    internal static async Task<byte[]> ReadExactlyAsync(Stream stream, int n, TimeSpan timeout)
    {
        var buf = new byte[n];
        var t = ReadIntoAsync(stream, buf);
        if (await Task.WhenAny(t, Task.Delay(timeout)) != t)
        {
            stream.Dispose();
            throw new TimeoutException();
        }
        await t;
        return buf;
    }

    internal static async Task ReadIntoAsync(Stream s, byte[] b)
    {
        await s.ReadExactlyAsync(b);
    }
}

/// <summary>Ordered, authenticated frames with per-direction counters.</summary>
public sealed class SecureChannel : IDisposable
{
    private Stream _stream;
    private SessionKeys _keys;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ulong _txN, _rxN;

    public SecureChannel(Stream stream, SessionKeys keys)
    {
        _stream = stream;
        _keys = keys;
    }

    public byte[] ResumeKey => _keys.Resume;

    private static byte[] Nonce(ulong n)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), n);
        return nonce;
    }

    internal static byte[] Seal(byte[] key, ulong n, ReadOnlySpan<byte> plain)
    {
        var aead = new ChaCha20Poly1305();
        aead.Init(true, new AeadParameters(new KeyParameter(key), 128, Nonce(n)));
        byte[] ct = new byte[aead.GetOutputSize(plain.Length)];
        int len = aead.ProcessBytes(plain.ToArray(), 0, plain.Length, ct, 0);
        aead.DoFinal(ct, len);
        return ct;
    }

    internal static byte[] Open(byte[] key, ulong n, byte[] ct)
    {
        var aead = new ChaCha20Poly1305();
        aead.Init(false, new AeadParameters(new KeyParameter(key), 128, Nonce(n)));
        byte[] output = new byte[aead.GetOutputSize(ct.Length)];
        int len = aead.ProcessBytes(ct, 0, ct.Length, output, 0);
        try { aead.DoFinal(output, len); }
        catch (InvalidCipherTextException) { throw new HandshakeException("bad record"); }
        return output;
    }

    public async Task SendAsync(byte[] plain)
    {
        await _sendLock.WaitAsync();
        try
        {
            var ct = Seal(_keys.Send, _txN++, plain);
            var frame = new byte[4 + ct.Length];
            BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)ct.Length);
            ct.CopyTo(frame, 4);
            await _stream.WriteAsync(frame);
            await _stream.FlushAsync();
        }
        finally { _sendLock.Release(); }
    }

    public async Task<byte[]> RecvAsync()
    {
        var head = new byte[4];
        await _stream.ReadExactlyAsync(head);
        var len = BinaryPrimitives.ReadUInt32BigEndian(head);
        if (len is < 16 or > Crypto.MaxRecord)
            throw new HandshakeException("bad record length");
        var ct = new byte[(int)len];
        await _stream.ReadExactlyAsync(ct);
        return Open(_keys.Recv, _rxN++, ct);
    }

    public void Dispose()
    {
        try { _stream.Dispose(); } catch { }
    }
}
