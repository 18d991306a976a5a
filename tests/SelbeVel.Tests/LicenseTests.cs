using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using SelbeVel.Core;

namespace SelbeVel.Tests;

/// <summary>Лицензия: ключ, ответы сервера, подпись. Сервер — обработчик теста; ключа подписи у теста нет, проверка — ключом программы.</summary>
public class LicenseTests
{
    private sealed class Server(Func<string, JsonObject, (int, JsonObject?)> answer) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            var body = JsonNode.Parse(await req.Content!.ReadAsStringAsync(ct))!.AsObject();
            var (code, o) = answer(req.RequestUri!.AbsolutePath, body);
            return new HttpResponseMessage((HttpStatusCode)code) { Content = new StringContent(o?.ToJsonString() ?? "", Encoding.UTF8) };
        }
    }

    /// <summary>Лицензия с подписью не сервера: постоянный ряд байтов.</summary>
    private static JsonObject Foreign(string vin, string product = License.Product) => new()
    {
        ["payload"] = new JsonObject { ["vin"] = vin, ["product"] = product, ["arch"] = "id7" }.ToJsonString(),
        ["sig"] = Convert.ToBase64String(Enumerable.Repeat((byte)0x5A, 64).ToArray()),
    };

    [Fact]
    public void NormalizeKey_AcceptsSpacesDashesAndCase_RefusesOthers()
    {
        Assert.Equal("RW-ABCD-EFGH-JK23", License.NormalizeKey(" rw abcd-efgh jk23 "));
        Assert.Null(License.NormalizeKey("RW-ABCD-EFGH-JK20")); // 0 не из алфавита
        Assert.Null(License.NormalizeKey("XX-ABCD-EFGH-JK23"));
        Assert.Null(License.NormalizeKey("RW" + new string('A', 40)));
        Assert.Null(License.NormalizeKey(null));
    }

    [Fact]
    public async Task Check_MapsServerAnswers()
    {
        async Task<KeyCheck> Check(int code, JsonObject? o) =>
            await new License("t", "http://x", new Server((_, _) => (code, o))).CheckAsync("RW-ABCD-EFGH-JK23");
        Assert.Equal(KeyState.Unknown, (await Check(404, null)).State);
        Assert.Equal(KeyState.Free, (await Check(200, new JsonObject { ["state"] = "free", ["arch"] = "id8-bcp" })).State);
        var bound = await Check(200, new JsonObject { ["state"] = "bound", ["model"] = "G20", ["vin_tail"] = "1234" });
        Assert.Equal((KeyState.Bound, "G20", "1234"), (bound.State, bound.Model, bound.VinTail));
        Assert.Equal(KeyState.Blocked, (await Check(200, new JsonObject { ["state"] = "blocked" })).State);
        Assert.Equal(KeyState.Offline, (await Check(500, null)).State);
        // неверный ключ на сервер не уходит
        Assert.Equal(KeyState.Unknown, (await new License("t", "http://x", new Server((_, _) => throw new Exception("sent"))).CheckAsync("bad")).State);
    }

    [Fact]
    public async Task Bind_AllOutcomes_ForeignSignatureIsABadLicense()
    {
        const string vin = "WBA5U31000FT12345";
        async Task<BindResult> Bind(int code, JsonObject? o, string v = vin) =>
            await new License("t", "http://x", new Server((path, body) =>
            {
                Assert.Equal("/bind", path);
                Assert.Equal(v, body["vin"]!.GetValue<string>());
                return (code, o);
            })).BindAsync("RW-ABCD-EFGH-JK23", v, "G20", "MGU", "1.0", new HardwareId("b", "d"));

        Assert.Equal(BindOutcome.BadLicense, (await Bind(200, new JsonObject { ["license"] = Foreign(vin) })).Outcome);
        Assert.Equal(BindOutcome.BadLicense, (await Bind(200, new JsonObject { ["license"] = Foreign("WBA00000000000000") })).Outcome);
        Assert.Equal(BindOutcome.BadLicense, (await Bind(200, new JsonObject { ["license"] = Foreign(vin, "other") })).Outcome);
        Assert.Equal(BindOutcome.Unknown, (await Bind(404, null)).Outcome);
        var other = await Bind(409, new JsonObject { ["model"] = "G30", ["vin_tail"] = "9876" });
        Assert.Equal((BindOutcome.OtherCar, "G30", "9876"), (other.Outcome, other.Model, other.VinTail));
        Assert.Equal(BindOutcome.Blocked, (await Bind(403, new JsonObject { ["error"] = "blocked" })).Outcome);
        var laptops = await Bind(403, new JsonObject { ["error"] = "laptops", ["max"] = 2 });
        Assert.Equal((BindOutcome.Laptops, 2), (laptops.Outcome, laptops.Max));
        Assert.Equal(BindOutcome.Update, (await Bind(426, null)).Outcome);
        Assert.Equal(BindOutcome.Offline, (await Bind(502, null)).Outcome);
    }

    [Fact]
    public void SaveLoad_RoundTrip_AndProgramKeyTrustsNoForeignSignature()
    {
        var o = Foreign("WBA5U31000FT12345");
        var lic = new LicenseFile(o["payload"]!.GetValue<string>(), o["sig"]!.GetValue<string>());
        var dir = Directory.CreateTempSubdirectory().FullName;
        License.Save(lic, dir);
        Assert.Equal(lic, License.Load(dir));
        Assert.False(new License("t").Verify(lic, lic.Vin));
        Assert.Null(License.Load(Directory.CreateTempSubdirectory().FullName));
    }
}
