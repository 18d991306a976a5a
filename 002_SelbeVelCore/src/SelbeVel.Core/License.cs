using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace SelbeVel.Core;

public enum KeyState
{
	/// <summary>
	/// Unknown is also returned, without a request, when NormalizeKey rejects the key.
	/// </summary>
	Unknown, // ключ не знают на сервере
	Free, // можно привязывать
	Bound, // уже закреплён
	Blocked,
	Offline, // связи нет
}

public sealed record KeyCheck(KeyState State, string Model = "", string VinTail = "", string Error = "", string Arch = "id7");

public enum BindOutcome
{
	Ok, Unknown, OtherCar, Blocked, Laptops = 6, Update, OtherDevice, BadLicense, Offline,
}

public sealed record BindResult(BindOutcome Outcome, LicenseFile? License = null, string Model = "", string VinTail = "", string Error = "", int Max = 0);

/// <summary>
/// Подписанная лицензия: payload (JSON с полями vin, product, arch) и подпись Ed25519 сервера.
/// </summary>
public sealed record LicenseFile(string Payload, string Sig)
{
	/// <summary>Разобранный payload; null, если это не JSON-объект</summary>
	public JsonObject? Fields { get => JsonNode.Parse(Payload) as JsonObject; }
	/// <summary>VIN, на который выписана лицензия</summary>
	public string Vin => Fields?["vin"]?.GetValue<string>() ?? "";
	/// <summary>Продукт, на который выписана лицензия</summary>
	public string Product => Fields?["product"]?.GetValue<string>() ?? "";
	/// <summary>
	/// Falls back to "id7" when arch is missing or not listed in Variant.Arches. Each access
	/// re-parses Payload.
	/// </summary>
	public string Arch => (Fields?["arch"]?.GetValue<string>()) is { } a && Variant.Arches.Contains(a) ? a : "id7";
}

public sealed class License
{
	public const string Product = "store-id7";
	public const string DefaultUrl = "https://license.example/api/license";
	/// <summary>Публичный ключ Ed25519 (base64); приватный держит сервер.
	/// Пустой ключ → Verify = false (fail-close).</summary>
	public const string PublicKey = "WsBPHhkf3pu3HPSnOg0+SxKV2YX3QVuqFuhoP6OvcVE=";

	private readonly string _url;
	private readonly string _publicKey;
	private readonly HttpClient _http;
	private string _token;

	public License(string token, string? baseUrl = null, HttpMessageHandler? handler = null, string? publicKey = null)
	{
		_token = token;
		_url = (baseUrl ?? DefaultUrl).TrimEnd('/');
		_publicKey = publicKey ?? PublicKey;
		// A timeout surfaces as TaskCanceledException, which CheckAsync and BindAsync report as
		// Offline.
		_http = new HttpClient(handler ?? new HttpClientHandler())
		{
			Timeout = TimeSpan.FromSeconds(20),
		};
	}

	public bool CanVerify => _publicKey.Length > 0;

	/// <summary>Алфавит ключа: без 0/1/I/L/O.</summary>
	public const string KeyAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

	/// <summary>Пробелы и дефисы — вон, регистр — верхний; RWxxxxxxxxxxxx → RW-xxxx-xxxx-xxxx.
	/// null, если ключа нет, он длиннее 40 символов или не по формату — на сервер такие не ходят.</summary>
	public static string? NormalizeKey(string? key)
	{
		if (key is null) return null;
		// Length is checked before stripping, so input padded past 40 with spaces or dashes is
		// also refused.
		if (key.Length > 40) return null; // oversized — не ходим, не подменяем
		string t = new(key.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
		t = t.ToUpperInvariant();
		// 14 is "RW" plus 12 alphabet characters. For example, " rwabcd efgh-jkmn" becomes
		// "RW-ABCD-EFGH-JKMN".
		if (t.Length == 14 && t.StartsWith("RW", StringComparison.Ordinal) && !t[2..].Any(c => !KeyAlphabet.Contains(c)))
			return $"RW-{t[2..6]}-{t[6..10]}-{t[10..14]}";
		return null;
	}

	/// <summary>Только проверка ключа, без привязки. 404 — ключ неизвестен, прочие ответы и нет связи — Offline.</summary>
	public async Task<KeyCheck> CheckAsync(string key, CancellationToken ct = default)
	{
		key = NormalizeKey(key); if (key is null) return new(KeyState.Unknown);
		try
		{
			var (code, d) = await PostAsync("/check", new JsonObject { ["key"] = key }, ct);
			// This is tested before the generic non-200 branch, so only 404 means Unknown.
			if (code is 404) return new(KeyState.Unknown);
			if (code is not 200) return new(KeyState.Offline, Error: $"сервер ответил {code}");
			var arch = Str(d, "arch") is { } ar && Variant.Arches.Contains(ar) ? ar : "id7";
			// Blocked wins over bound. Any state other than "bound" or "blocked" counts as Free.
			if (Str(d, "state") == "blocked") return new(KeyState.Blocked, Arch: arch);
			return d?["state"]?.GetValue<string>() == "bound"
				? new(KeyState.Bound, Str(d, "model"), Str(d, "vin_tail"), Arch: arch) : new(KeyState.Free, Arch: arch);
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
		{
			return new KeyCheck(KeyState.Offline, Error: e.Message);
		}
	}

	/// <summary>Bind = проверка ключа + данные авто и устройства + выдача лицензии.
	/// «Другой VIN» — 409 → Model/VinTail. Подпись лицензии проверяется против переданного VIN.
	/// </summary>
	public async Task<BindResult> BindAsync(string key, string vin, string model, string hu, string version,
		HardwareId? hw = null, CancellationToken ct = default)
	{
		key = NormalizeKey(key); if (key is null) return new(BindOutcome.Unknown);
		try
		{
			var body = new JsonObject
			{
				["key"] = key, ["vin"] = vin, ["model"] = model, ["hu"] = hu, ["version"] = version,
				["hw"] = (hw ?? HardwareId.Current).ToJson(),
			};
			var (code, d) = await PostAsync("/bind", body, ct);
			// A 403 with any other error falls through to default and reads as Offline.
			switch (code)
			{
				case 404: return new(BindOutcome.Unknown);
				case 409: return new(BindOutcome.OtherCar, Model: Str(d, "model"), VinTail: Str(d, "vin_tail"));
				case 403 when Str(d, "error") == "blocked": return new(BindOutcome.Blocked);
				case 403 when Str(d, "error") == "laptops":
					// Max is 0 when the server omits it or sends a non-integer.
					return new(BindOutcome.Laptops, Max: d?["max"] is JsonValue mv && mv.TryGetValue<int>(out var max) ? max : 0);
				case 426: return new(BindOutcome.Update);
				case 200:
				{
					var licAny = d?["license"] as JsonObject;
					var lic = licAny is null ? null : new LicenseFile(Str(licAny, "payload"), Str(licAny, "sig"));
					// The license is checked against the caller's vin, so a validly signed license
					// for another car gives BadLicense.
					if (lic is null || !Verify(lic, vin)) return new(BindOutcome.BadLicense, Error: "подпись лицензии не сошлась");
					return new(BindOutcome.Ok, lic);
				}
				default: return new(BindOutcome.Offline, Error: $"сервер ответил {code}");
			}
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
		{
			return new BindResult(BindOutcome.Offline, Error: e.Message);
		}
	}

	/// <summary>Проверка подписи Ed25519 поверх payload (Bouncy Castle), затем продукта и VIN.</summary>
	public bool Verify(LicenseFile lic, string vin)
	{
		// fail-close: без ключа подлинность лицензии не проверить
		if (!CanVerify || lic.Payload.Length == 0 || lic.Sig.Length == 0) return false;
		try
		{
			var pub = new Ed25519PublicKeyParameters(Convert.FromBase64String(_publicKey), 0);
			var v = new Ed25519Signer();
			v.Init(false, pub);
			var bytes = Encoding.UTF8.GetBytes(lic.Payload);
			v.BlockUpdate(bytes, 0, bytes.Length);
			// The signature is checked first, so Product and Vin are only read from a payload the
			// server signed.
			if (!v.VerifySignature(Convert.FromBase64String(lic.Sig))) return false;
			return lic.Product == Product && string.Equals(lic.Vin, vin, StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception e) when (e is FormatException or JsonException or ArgumentException or InvalidOperationException)
		{
			return false; // оборванный файл, чужие base64 — провал лицензии, не падение
		}
	}

	private static string FilePath(string? dir) => Path.Combine(dir ?? Paths.UserDir("license"), "license.json");

	public static void Save(LicenseFile lic, string? dir = null)
	{
		var o = new JsonObject { ["payload"] = lic.Payload, ["sig"] = lic.Sig };
		// Any existing license file is overwritten.
		File.WriteAllText(FilePath(dir), o.ToJsonString());
	}

	public static LicenseFile? Load(string? dir = null)
	{
		try
		{
			// A missing file or directory is an IOException and yields null, as does JSON that is
			// not an object.
			var o = JsonNode.Parse(File.ReadAllText(FilePath(dir))) as JsonObject;
			return o is null ? null : new LicenseFile(Str(o, "payload"), Str(o, "sig"));
		}
		catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
	}

	private async Task<(int Code, JsonObject? Body)> PostAsync(string path, JsonObject body, CancellationToken ct)
	{
		using var req = new HttpRequestMessage(HttpMethod.Post, _url + path)
		{
			Content = new StringContent(body.ToJsonString(), Encoding.UTF8),
		};
		req.Content.Headers.ContentType = new("application/json"); // сервер принимает только JSON
		req.Headers.Add("X-SelbeVel-Token", _token);
		using var resp = await _http.SendAsync(req, ct);
		var text = await resp.Content.ReadAsStringAsync(ct);
		// The body is parsed whatever the status, since 403 and 409 carry details. An empty body
		// gives null, and invalid JSON throws JsonException to the caller.
		return ((int)resp.StatusCode, text.Length > 0 ? JsonNode.Parse(text) as JsonObject : null);
	}

	/// <summary>
	/// Missing or non-string values give "" instead of throwing.
	/// </summary>
	private static string Str(JsonObject? o, string name) => (o?[name] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : "";
}
