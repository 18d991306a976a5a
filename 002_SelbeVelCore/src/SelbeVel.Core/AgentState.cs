/*
 * Keeps per-VIN flags ("debug_open", "flashed") as sorted string arrays in a JSON file, and also
 * consults older files at legacy paths. A read treats a flag as set if any file holds the VIN.
 * Setting a flag writes only the main file, while clearing debug_open also strips the VIN from
 * legacy files. Every public call locks one static gate, so all instances in the process serialize
 * their file access.
 */
namespace SelbeVel.Core;

using System.Text.Json;
using System.Text.Json.Nodes;

public sealed class AgentState
{
    private string path;

    private string[] legacyPaths;

    public AgentState(string path, params string[] legacyPaths)
    {
        this.path = path;
        this.legacyPaths = legacyPaths;
    }

    /// <summary>
    /// The legacy file sits in an "M-Sys" folder next to the user directory's own folder.
    /// </summary>
    public static AgentState Default() => new AgentState(path: Path.Combine(Paths.UserDir(), "agent_state.json"), legacyPaths: new string[] { Path.Combine(Path.GetDirectoryName(Paths.UserDir())!, "M-Sys", "agent_state.json") });

    private static JsonObject LoadFile(string p)
    {
        try
        {
            // A missing, unreadable or malformed file, or a root that is not an object, reads as
            // empty state, so Has reports false instead of throwing.
            return JsonNode.Parse(File.ReadAllText(p)) as JsonObject ?? new JsonObject();
        }
        catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException)
        {
            return new JsonObject();
        }
    }

    private static void SaveFile(string p, JsonObject data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        // Writing to a temporary file and then moving it over the target replaces the file in one
        // step, so a reader never sees half-written JSON.
        var tmp = p + ".tmp";
        File.WriteAllText(tmp, data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, p, overwrite: true);
    }

    private static SortedSet<string> List(JsonObject data, string key)
    {
        // The ordinal sorted set drops duplicates and non-string items, e.g. ["b","a",5,"a"]
        // yields a, b, and Update writes exactly that back.
        var cur = new SortedSet<string>(StringComparer.Ordinal);
        if (data[key] is JsonArray a1)
        {
            foreach (var it in a1)
            {
                if (it is JsonValue jv && jv.TryGetValue<string>(out var s))
                {
                    cur.Add(s);
                }
            }
        }

        return cur;
    }

    private static bool Has(string p, string key, string vin) => List(LoadFile(p), key).Contains(vin);

    private void Update(string p, string key, string vin, bool add)
    {
        // нечитаемый или испорченный файл не затираем пустым состоянием
        var data = File.Exists(p) ? JsonNode.Parse(File.ReadAllText(p))?.AsObject() ?? new JsonObject() : new JsonObject();
        var cur = List(data, key);
        if (add)
        {
            cur.Add(vin);
        }
        else
        {
            cur.Remove(vin);
        }

        data[key] = new JsonArray(cur.Select(s => (JsonNode)s).ToArray());
        SaveFile(p, data);
    }

    /// <summary>
    /// Because this field is static, the lock is shared by all AgentState instances, not held per
    /// file.
    /// </summary>
    private static readonly object Gate = new object();

    public void SetDebugOpen(string vin, bool isOpen)
    {
        lock (Gate)
        {
            Update(path, "debug_open", vin, isOpen);
            if (!isOpen)
            {
                // A legacy file is rewritten only when it actually contains the VIN, so files
                // lacking it are left untouched and not created.
                foreach (var q in legacyPaths)
                {
                    if (Has(q, "debug_open", vin))
                    {
                        Update(q, "debug_open", vin, false);
                    }
                }
            }
        }
    }

    public bool DebugOpen(string vin)
    {
        lock (Gate)
        {
            return new[] { path }.Concat(legacyPaths).Any(p => Has(p, "debug_open", vin));
        }
    }

    public void SetFlashed(string vin)
    {
        lock (Gate)
        {
            Update(path, "flashed", vin, true);
        }
    }

    public bool Flashed(string vin)
    {
        lock (Gate)
        {
            return new[] { path }.Concat(legacyPaths).Any(p => Has(p, "flashed", vin));
        }
    }

}
