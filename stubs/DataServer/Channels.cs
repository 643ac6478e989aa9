// Stand-in for the node.js channel cache of the sailing data servers: channel versions, init and update answers from data/channels and the race files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class Channels
{
    static readonly Dictionary<string, RaceFile> s_Races = new Dictionary<string, RaceFile>();    // by file path
    static readonly Dictionary<string, DateTime> s_Clocks = new Dictionary<string, DateTime>();   // race channel -> first use
    static readonly JsonSerializerOptions s_Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static string Folder(string app, string channel)
    {
        return Path.Combine(Program.Data, "channels", app, channel);
    }

    // The race file behind a race channel (SAILING_PROD|<raceRsc>_json), or null.
    static RaceFile Race(string app, string channel)
    {
        if (app != "SAILING_PROD" || !channel.EndsWith("_json"))
            return null;
        return Load(Path.Combine(Program.Data, "races", channel.Substring(0, channel.Length - 5) + ".json"));
    }

    static RaceFile Load(string path)
    {
        lock (s_Races)
        {
            if (!s_Races.TryGetValue(path, out RaceFile race) && File.Exists(path))
                s_Races[path] = race = RaceFile.Load(path);
            return race;
        }
    }

    public static RaceFile RaceByRid(int rid)
    {
        string dir = Path.Combine(Program.Data, "races");
        return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json").Select(Load).FirstOrDefault(r => r.Rid == rid) : null;
    }

    // Current sync of a channel, -1 if unknown. A race channel's clock starts on its first use (the first join);
    // its version is the whole seconds since then, up to the race's last second.
    public static int Version(string app, string channel)
    {
        RaceFile race = Race(app, channel);
        if (race != null)
        {
            DateTime start;
            lock (s_Clocks)
            {
                if (!s_Clocks.TryGetValue(app + "|" + channel, out start))
                    s_Clocks[app + "|" + channel] = start = DateTime.UtcNow;
            }
            return Math.Min((int)(DateTime.UtcNow - start).TotalSeconds, race.Length - 1);
        }
        string dir = Folder(app, channel);
        if (!File.Exists(Path.Combine(dir, "full.json")))
            return -1;
        return Directory.GetFiles(dir, "*.json").Max(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out int k) ? k : 0);
    }

    public static string Init(string app, string channel)
    {
        int v = Version(app, channel);
        if (v < 0)
            return null;
        RaceFile race = Race(app, channel);
        JsonNode full = race != null ? new JsonObject { ["data"] = Convert.ToBase64String(race.Stream(v)) } : Full(Folder(app, channel), v);
        return new JsonObject { ["uid"] = v, ["content"] = new JsonObject { ["full"] = full } }.ToJsonString(s_Json);
    }

    public static string Update(string app, string channel, int k)
    {
        RaceFile race = Race(app, channel);
        if (race != null)
            return k >= 0 && k <= Version(app, channel) ? new JsonArray(new JsonObject { ["bypass"] = new JsonObject { ["data"] = Convert.ToBase64String(race.Second(k)) } }).ToJsonString(s_Json) : null;
        string file = Path.Combine(Folder(app, channel), k + ".json");
        return k > 0 && File.Exists(file) ? File.ReadAllText(file) : null;
    }

    // full.json with the update lists 1..n applied.
    static JsonNode Full(string dir, int n)
    {
        JsonNode full = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "full.json")));
        for (int k = 1; k <= n; k++)
        {
            string file = Path.Combine(dir, k + ".json");
            if (File.Exists(file))
                foreach (JsonNode u in JsonNode.Parse(File.ReadAllText(file)).AsArray())
                    Apply(full, u);
        }
        return full;
    }

    // One schedule/course edit with NodeCommunicator's rules: path competitions.<rid>.<field>[.<sub>] or Units.<UnitRsc>.<field>;
    // u sets, i inserts (keyed by rid/UnitRsc), d deletes, c and bypass entries are ignored.
    static void Apply(JsonNode full, JsonNode u)
    {
        JsonNode coll = full["competitions"] ?? full["Units"];
        if (!(u is JsonObject) || u["cmd"] == null || coll == null)
            return;
        string cmd = (string)u["cmd"];
        string[] path = ((string)u["path"] ?? "").Split('.');
        bool comp = full["competitions"] != null;
        if (path.Length < 2)
            return;
        IEnumerable<JsonNode> items = coll is JsonArray array ? array : coll.AsObject().Select(p => p.Value);
        JsonNode item = items.FirstOrDefault(o => comp ? Rid(o) == int.Parse(path[1]) : string.Equals((string)o["UnitRsc"], path[1], StringComparison.OrdinalIgnoreCase));
        JsonNode value = u["value"]?.DeepClone();
        if (cmd == "u" && item != null && path.Length == 3)
            item[path[2]] = value;
        else if (cmd == "u" && item != null && path.Length == 4 && comp)
            (item[path[2]] ??= new JsonObject())[path[3]] = value;
        else if (cmd == "i" && coll is JsonArray)
            coll.AsArray().Add(value);
        else if (cmd == "i")
            coll[(comp ? value["rid"] : value["UnitRsc"]).ToString()] = value;
        else if (cmd == "d" && item != null && coll is JsonArray)
            coll.AsArray().Remove(item);
        else if (cmd == "d" && item != null)
            coll.AsObject().Remove(item.GetPropertyName());
    }

    static int Rid(JsonNode o)
    {
        return int.TryParse(o["rid"]?.ToString(), out int r) ? r : int.MinValue;
    }
}
