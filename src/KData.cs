/*
 * Holds two parsed JSON documents, Shared and Game, and reads typed game data out of Shared. Load
 * parses each document once. Every accessor below indexes Shared by fixed keys. Str, Num and Bool
 * return defaults for a missing or JSON-null token. Accessors that index without null-conditionals
 * require their keys to exist, because indexing a missing token's result or casting it throws.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

// Oyun verisi (JSON) ve okuma yardimcilari
public static class KData
{
    public static JObject Shared, Game;

    public static void Load(TextAsset shared, TextAsset game)
    {
        // Each document is parsed only on the first call that supplies its asset. Later calls
        // leave an already-loaded document unchanged.
        if (Shared == null && shared) Shared = JObject.Parse(shared.text);
        if (Game == null && game) Game = JObject.Parse(game.text);
    }

    public static JToken Items => Shared["ITEMS"];
    public static JToken Skills => Shared["SKILLS"];
    public static JToken Classes => Shared["CLASSES"];
    public static JToken Mobs => Shared["MOBS"];
    public static JToken Zones => Shared["ZONES"];
    public static JToken NpcTypes => Shared["NPC_TYPES"];

    /// <summary>
    /// An empty id and "0" both mean "no item" and return null without a lookup.
    /// </summary>
    public static JToken Item(string id) =>
        string.IsNullOrEmpty(id) || id == "0" ? null : Shared["ITEMS"][id];

    /// <summary>
    /// A missing key yields the default. A present but non-numeric value throws on the cast.
    /// </summary>
    public static float GetFloat(string k, float d = 0) => Shared[k] == null ? d : (float)Shared[k];
    public static int GetInt(string k, int d = 0) => Shared[k] == null ? d : (int)Shared[k];
    public static string Str(JToken t, string d = "") => t == null || t.Type == JTokenType.Null ? d : (string)t;
    public static float Num(JToken t, float d = 0) => t == null || t.Type == JTokenType.Null ? d : (float)t;
    /// <summary>
    /// JSON false and integer 0 are false. Any other non-null token, such as a float, string or
    /// object, counts as true. Example: 2 → true, 0 → false, "no" → true.
    /// </summary>
    public static bool Bool(JToken t) => t != null && t.Type != JTokenType.Null && (t.Type == JTokenType.Boolean ? (bool)t : t.Type != JTokenType.Integer || (int)t != 0);

    public static string Currency => Str(Shared["CURRENCY"], "G\u00fcm\u00fc\u015f");
    public static float NPC_RANGE => GetFloat("NPC_RANGE", 6f);
    public static float PICKUP_RANGE => GetFloat("PICKUP_RANGE", 3.5f);
    public static float GATE_RANGE => GetFloat("GATE_RANGE", 7f);
    public static float GATHER_RANGE => GetFloat("GATHER_RANGE", 3.6f);
    public static float DOOR_RANGE => GetFloat("DOOR_RANGE", 4f);
    public static float VIEW_RANGE => GetFloat("VIEW_RANGE", 130f);
    public static float WATER_LEVEL => GetFloat("WATER_LEVEL", -6f);

    /// <summary>
    /// Builds a new array on every read.
    /// </summary>
    public static int[] SkillLevels
    {
        get
        {
            var a = (JArray)Shared["SKILL_LEVELS"];
            var r = new int[a.Count];
            for (int i = 0; i < r.Length; i++) r[i] = (int)a[i];
            return r;
        }
    }

    public static string SkillKey(string cls, int i) => (string)Shared["CLASSES"][cls]["skills"][i];
    public static JToken Skill(string cls, int i) => Shared["SKILLS"][SkillKey(cls, i)];
    /// <summary>
    /// The skill's "mp" is read in thousandths of maximum MP, rounded and never below 1. Example:
    /// maxMp 800 and mp 30 give 24, while maxMp 200 and mp 1 give 0.2, which raises to 1.
    /// </summary>
    public static int SkillCost(JToken sk, float maxMp) => Mathf.Max(1, Mathf.RoundToInt(maxMp * Num(sk["mp"]) / 1000f));
    /// <summary>
    /// A mob without a "base" entry, or an unknown kind, maps to itself.
    /// </summary>
    public static string MobBase(string kind) => Str(Shared["MOBS"][kind]?["base"], kind);

    /// <summary>
    /// Level 1 needs 100 and level 2 needs round(100 · 2^2.85) = 721.
    /// </summary>
    public static float ExpForLevel(int lvl) => Mathf.Round(100f * Mathf.Pow(lvl, 2.85f));

    /// <summary>
    /// The weapon token is an inventory entry carrying "id". It qualifies only as a non-tool item
    /// in the "weapon" slot whose "users" array lists the class.
    /// </summary>
    public static bool CanFight(string cls, JToken weapon)
    {
        if (weapon == null || weapon.Type == JTokenType.Null) return false;
        var w = Item(Str(weapon["id"]));
        if (w == null || Bool(w["tool"]) || Str(w["slot"]) != "weapon") return false;
        var users = w["users"] as JArray;
        if (users != null) foreach (var u in users) if ((string)u == cls) return true;
        return false;
    }

    public static bool HasDur(string id)
    {
        var it = Item(id);
        if (it == null) return false;
        if (Bool(it["tool"])) return true;
        string s = Str(it["slot"]);
        return s == "weapon" || s == "armor" || s == "helmet" || s == "shield";
    }
    /// <summary>
    /// The item must exist. A tool's ttier (default 1) selects TOOL_DUR[ttier - 1], clamped to the
    /// array, so tier 5 with three entries uses the last. Other gear uses GEAR_DUR, default 3000.
    /// </summary>
    public static float ToolMaxDur(string id)
    {
        var it = Item(id);
        if (Bool(it["tool"]))
        {
            var arr = (JArray)Shared["TOOL_DUR"];
            return (float)arr[Mathf.Clamp((int)Num(it["ttier"], 1) - 1, 0, arr.Count - 1)];
        }
        return GetFloat("GEAR_DUR", 3000f);
    }
    /// <summary>
    /// An entry without "dur" counts as at full durability.
    /// </summary>
    public static float ToolDur(JToken item) =>
        item["dur"] == null || item["dur"].Type == JTokenType.Null ? ToolMaxDur(Str(item["id"])) : (float)item["dur"];
    /// <summary>
    /// Only object entries that carry durability can be broken, and only at 0 or below.
    /// </summary>
    public static bool IsBroken(JToken item) => item is JObject && HasDur(Str(item["id"])) && ToolDur(item) <= 0;

    public static JToken Zone(string z) => Shared["ZONES"][z];
    public static JToken PerZone(string z) => Shared["perZone"][z];

    public static bool InSafeZone(string zone, float x, float z)
    {
        var arr = PerZone(zone)?["safe"] as JArray;
        if (arr == null) return false;
        foreach (var s in arr)
        {
            // Safe areas are circles given by x, z and r. Squared distances avoid a square root. A
            // point exactly on the edge is outside.
            float dx = x - (float)s["x"], dz = z - (float)s["z"];
            if (dx * dx + dz * dz < (float)s["r"] * (float)s["r"]) return true;
        }
        return false;
    }

    public static JToken GateOf(string zone, int race)
    {
        // Returns the first gate listed for the race index, or null if the zone or list is absent
        // or empty.
        var arr = PerZone(zone)?["gates"]?[race] as JArray;
        return arr != null && arr.Count > 0 ? arr[0] : null;
    }
    public static string HomeZone(int race) => Str(Shared["KINGDOMS"][race]["home"], "orta");
    public static bool IsPvp(string zone) => Bool(Zone(zone)?["pvp"]);
    public static string ZoneName(string zone) => Str(Zone(zone)?["name"], zone);

    /// <summary>
    /// The race is clamped to 0 or 1, so only the first two kingdom entries are ever read.
    /// </summary>
    public static Color KingdomColor(int race) => Hex(Str(Shared["KINGDOMS"][Mathf.Clamp(race, 0, 1)]["color"], "#ffffff"));

    public static Color Hex(string h)
    {
        ColorUtility.TryParseHtmlString(h, out var c);
        return c;
    }
    /// <summary>
    /// Unpacks 0xRRGGBB. Example: 0xFF8000 → (1, 0.502, 0, 1).
    /// </summary>
    public static Color HexI(int v) => new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f, 1f);

    /// <summary>
    /// Formats whole numbers with Turkish digit grouping, e.g. 1234567 → "1.234.567".
    /// </summary>
    public static string Fmt(long n) => n.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>A JSON object from key/value pairs: O("id", 5, "name", "x").</summary>
    public static JObject O(params object[] kv)
    {
        var o = new JObject();
        // Keys are cast to string. A trailing odd element is ignored, and a null value becomes an
        // explicit JSON null.
        for (int i = 0; i + 1 < kv.Length; i += 2) o[(string)kv[i]] = kv[i + 1] == null ? JValue.CreateNull() : JToken.FromObject(kv[i + 1]);
        return o;
    }

    public static System.Collections.Generic.List<string> Strs(JToken t)
    {
        var r = new System.Collections.Generic.List<string>();
        // A token that is not an array yields an empty list.
        if (t is JArray a) foreach (var x in a) r.Add((string)x);
        return r;
    }
}
