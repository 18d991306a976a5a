using System.Security.Cryptography;

namespace SelbeVel.Core;

/// <summary>
/// A per-school engineer key: 25 characters from an unambiguous alphabet,
/// stored as a file in the user directory.
/// </summary>
public static class EngineerKey
{
    public const string FileName = "engineer.key";

    public const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private const int Length = 25;

    public static string FilePath => Path.Combine(Paths.UserDir(), FileName);

    public static string? Load()
    {
        try { return Normalize(File.ReadAllText(FilePath)); }
        catch { return null; }
    }

    public static string? Normalize(string text)
    {
        string k = new(text.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        k = k.ToUpperInvariant();
        return k.Length == Length && k.All(c => Alphabet.Contains(c)) ? k : null;
    }

    public static void Save(string key) => File.WriteAllText(FilePath, key);

    /// The printed form. `RTMPQ-7K3XN-4V2HW-59YTD-MJKBC`.
    public static string Pretty(string key) =>
        string.Join('-', Enumerable.Range(0, key.Length / 5)
            .Select(i => key.Substring(i * 5, 5)));

    /// SHA-256 of the key, in lowercase hex.
    public static string Hash(string key) =>
        Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(key)));

    public static string New()
    {
        var s = new char[Length];
        for (int i = 0; i < Length; i++)
            s[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return new string(s);
    }

    public static Task<bool?> CheckAsync(string key) => Updater.EngineerKeyValidAsync(key);
}
