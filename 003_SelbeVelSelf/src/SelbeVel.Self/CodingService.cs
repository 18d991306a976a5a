/*
 * Runs a command-line vehicle coding job chosen by the second argument: backup reads the coding
 * and saves a copy, restore writes back the newest saved copy for this VIN, and compare checks the
 * car against that copy. Each run first reads the VIN and block table through Identify, then acts
 * through a Car. Progress goes to the log and, with a timestamp, is appended to service.txt. The
 * exit code is 0 on success, 1 for an unknown action, 2 when a check does not pass and 3 for any
 * exception.
 */
using SelbeVel.Core;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelbeVel.Self;

/// <summary>
/// Работа с кодированием из командной строки: копия, запись и сверка; итог пишется в файл.
/// </summary>
public static class CodingService
{
    public static int Run(string[] args)
    {
        // The first argument is the --coding switch itself, so the action is args[1]. With no
        // action, the empty string falls through to the usage message and exit code 1.
        var act = args.Length > 1 ? args[1] : "";
        var host = args.Length > 2 ? args[2] : "127.0.0.1";
        var outFile = Path.Combine(Paths.UserDir("coding"), "service.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(outFile)!);
        // Out is captured by the lambdas below and passed to Compare, so every message lands in
        // the same file. The file line carries only the time of day, while the log line carries a
        // fixed prefix instead.
        void Out(string s)
        {
            var line = $"{DateTime.Now:HH:mm:ss} {s}";
            Log.Write("Сервис кодирования: " + s);
            File.AppendAllText(outFile, line + Environment.NewLine);
        }
        Out("=== " + act + " " + host);

        try
        {
            var car = new Car(6801);
            var (vin, svk, svkJson) = Identify(host);
            // Only HWEL, BTLD and CAFD entries are listed, each as Type_Id, so the header shows
            // the unit's software before anything is read or written.
            Out("VIN " + vin + "; ГУ: " + string.Join(" ", svk.Where(r => r.Type is "HWEL" or "BTLD" or "CAFD").Select(r => r.Type + "_" + r.Id)));

            switch (act)
            {
                case "backup":
                    {
                        var copy = car.ReadCoding(host, vin, svkJson, 0x63, null);
                        Out("копия: " + copy.Summary + " → " + copy.Save());
                        // The copy is saved before the check, so a non-empty Silent list still
                        // yields exit code 2 after saving.
                        return copy.Silent.Count == 0 ? 0 : 2;
                    }
                case "restore":
                    {
                        // With no copy for this VIN, the thrown exception is caught below and the
                        // run ends with code 3.
                        var chosen = CodingBackup.LatestFor(vin, 0x63)
                                     ?? throw new CodingRestoreException("нет копии кодирования этой машины");
                        Out($"копия от {chosen.ReadAt:dd.MM.yyyy HH:mm:ss}: {chosen.Summary}");
                        var rep = car.RestoreCoding(host, chosen, vin, s => Out("  " + s));
                        Out("итог: " + rep.Summary);
                        // Перепрошивка уже идёт; чтение свежего состояния во время неё может отдать нулевые id и ввести сверку в заблуждение.
                        Thread.Sleep(3000);
                        // The table is read again after writing, so Compare works from the
                        // post-write block list rather than the one from start-up.
                        var (_, svk2, svkJson2) = Identify(host);
                        Out("ГУ после записи: " + string.Join(" ", svk2.Where(x => x.Type == "CAFD").Select(x => $"{x.Type}_{x.Id} {x.Version}")));
                        var same = Compare(car, host, vin, svkJson2, chosen, Out);
                        // Exit code 0 needs both the fresh comparison and the report's own
                        // Verified flag to pass.
                        return same && rep.Verified ? 0 : 2;
                    }
                case "compare":
                    {
                        var copy = CodingBackup.LatestFor(vin, 0x63) ?? throw new CodingRestoreException("нет копии кодирования этой машины");
                        Out($"копия от {copy.ReadAt:dd.MM.yyyy HH:mm:ss}: {copy.Summary}");
                        // The start-up table is reused here, since nothing has been written since
                        // it was read.
                        return Compare(car, host, vin, svkJson, copy, Out) ? 0 : 2;
                    }
                default:
                    Out("действие: backup | restore | compare");
                    return 1;
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a missing copy or an unread VIN, is reported by its message
            // only and mapped to 3.
            Out("ОШИБКА: " + ex.Message);
            return 3;
        }
    }

    /// <summary>Сверка кодировочных блоков 3000–3FFF с копией. Читает заново, не доверяет кэшу с момента запуска.</summary>
    private static bool Compare(Car car, string host, string vin, JsonArray svkJson, CodingBackup copy, Action<string> L)
    {
        var now = car.ReadCoding(host, vin, svkJson, 0x63, null);
        // Keys from both sides are merged and sorted, and a key counts as different if either side
        // lacks it or its bytes differ. For example, a copy with {3000, 3001} and a current read
        // with {3000, 3002}, where 3000 is equal, gives "3001 3002".
        var diff = copy.Blocks.Keys.Union(now.Blocks.Keys).OrderBy(k => k).ToList()
                     .Where(k => !copy.Blocks.TryGetValue(k, out var a) || !now.Blocks.TryGetValue(k, out var b) || !a.SequenceEqual(b)).ToList();
        L("сейчас в ГУ: " + now.Summary);
        L(diff.Count == 0
            ? "сверка 3000–3FFF с копией: совпадает полностью"
            : $"сверка 3000–3FFF с копией: отличаются {diff.Count}: " + string.Join(" ", diff.Select(k => k.ToString("X4"))));
        return diff.Count == 0;
    }

    /// <summary>Читает VIN и таблицу блоков. Возвращает VIN, таблицу и её же в формате, который ждёт ReadCoding.</summary>
    private static (string vin, List<SvkEntry> svk, JsonArray svkJson) Identify(string host)
    {
        using var c = new EnetClient(host, 6801); c.Connect();
        string vin = "";
        // Addresses are tried in this order, and the loop stops at the first one that returns a
        // usable VIN.
        foreach (var h in new byte[] { 0x40, 0x10, 0x63 })
        {
            // The predicate accepts either a positive reply echoing F190 or a three-byte negative
            // reply to service 0x22, so a refusal also counts as an answer.
            var r = c.RequestOne(h, new byte[] { 0x22, 0xF1, 0x90 },
                p => p != null && ((p.Length >= 3 && p[0] == 0x62 && p[1] == 0xF1 && p[2] == 0x90) || (p.Length == 3 && p[0] == 0x7F && p[1] == 0x22)),
                1000, 5000);
            // A negative reply fails the 0x62 test and the next address is tried. The 20 bytes are
            // the three echoed header bytes plus 17 VIN characters.
            if (r != null && r.Length >= 1 && r[0] == 0x62 && r.Length >= 20)
            { vin = Encoding.ASCII.GetString(r, 3, 17); break; }
        }
        // If no address answered, vin is still empty and the run stops here.
        if (vin.Length != 17) throw new CarException("VIN не прочитан");
        // The same connection is reused for the block table and is disposed only when the method
        // returns.
        var svk = Diag.ReadSvk(c, 0x63);
        // В формате, который ждёт ReadCoding: массив объектов с полями type/id/ver.
        var json = new JsonArray(svk.Select(r => (JsonNode)new JsonObject
        {
            ["type"] = r.Type,
            ["id"] = r.Id,
            ["ver"] = r.Version
        }).ToArray());
        return (vin, svk, json);
    }
}
