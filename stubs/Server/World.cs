// Stands in for the game's WebSocket server (/ws): one world in memory holding the connected
// players and a few mobs per zone taken from the data's MOBS. It sends init and snapshots, applies
// move/atk/skill, drops a dead mob's loot in a box, and answers only from this state (chat by channel,
// whispers, invites, friends, lb, inv, pinfo, open/take, pen doors).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public partial class StandInServer
{
    class Session
    {
        public WebSocket Ws;
        public JObject Ch;
        public string Id, Name, Zone;
        public int Cid, Race;
        public float X, Z, R, Hp = 100, MaxHp = 100, Mp = 50, MaxMp = 50;
        public HashSet<string> Seen = new HashSet<string>();   // ids in the last snapshot sent
        public Task Writer;
        readonly Channel<string> outq = Channel.CreateUnbounded<string>();
        string closeWhy;

        public void Send(JToken o) => outq.Writer.TryWrite(o.ToString(Formatting.None));
        // The queue is drained first, then the close frame goes out.
        public void Close(string why) { closeWhy ??= why; outq.Writer.TryComplete(); }
        public async Task Write()
        {
            try
            {
                await foreach (var m in outq.Reader.ReadAllAsync())
                    await Ws.SendAsync(Encoding.UTF8.GetBytes(m), WebSocketMessageType.Text, true, default);
                await Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, closeWhy, default);
            }
            catch { }
        }
    }

    class Mob { public string Id, Kind, Zone; public float X, Z, Hp, MaxHp; public int Level; public bool Dead; public DateTime DeadAt; }

    readonly List<Session> sessions = new List<Session>();
    readonly Dictionary<string, List<Mob>> mobs = new Dictionary<string, List<Mob>>();
    readonly Dictionary<int, HashSet<int>> friends = new Dictionary<int, HashSet<int>>();
    readonly Dictionary<string, bool> doors = new Dictionary<string, bool>();   // pen id -> its door is open
    int nextMob = 1;
    Timer tick;

    async Task Join(HttpListenerContext c)
    {
        var q = c.Request;
        JObject ch;
        lock (gate)
        {
            string acc = q.QueryString["token"] is string t && tokens.TryGetValue(t, out var a) ? a : throw new Err(401, "Oturum geçersiz, tekrar giriş yap.");
            ch = chars.FirstOrDefault(x => x["id"].ToString() == q.QueryString["char"] && (string)x["owner"] == acc) ?? throw new Err(404, "Karakter bulunamadı.");
        }
        if (!q.IsWebSocketRequest) throw new Err(400, "WebSocket bekleniyor.");
        var ws = (await c.AcceptWebSocketAsync(null)).WebSocket;
        var s = new Session { Ws = ws, Ch = ch, Cid = (int)ch["id"], Id = "p" + ch["id"], Name = (string)ch["name"], Race = (int)ch["race"] };
        s.Zone = Home(s.Race);
        (s.X, s.Z) = Spawn(s.Zone);
        Print($"WS + {s.Id} {s.Name} v={q.QueryString["v"]} zone={s.Zone} at {s.X},{s.Z}");
        lock (gate)
        {
            foreach (var o in sessions.Where(o => o.Cid == s.Cid).ToList()) { o.Close("replaced"); sessions.Remove(o); }
            sessions.Add(s);
            Mobs(s.Zone);
            s.Send(new JObject { ["t"] = "init", ["id"] = s.Id, ["zone"] = s.Zone, ["x"] = s.X, ["z"] = s.Z, ["server"] = ServerName });
            var it = Items(ch);
            s.Send(Inv(it));
            FriendsAround(s.Cid);
        }
        s.Writer = s.Write();
        var buf = new byte[65536];
        var msg = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token);
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                string text = Encoding.UTF8.GetString(msg.ToArray());
                msg.SetLength(0);
                JObject m;
                try { m = JObject.Parse(text); } catch { Print($"WS {s.Id} not a JSON object: {text}"); continue; }
                lock (gate)
                    try { OnMsg(s, m); } catch (Exception e) { Print($"WS {s.Id} bad message: {e.Message}"); }
            }
        }
        catch { }
        s.Close("bye");
        lock (gate) { sessions.Remove(s); FriendsAround(s.Cid); }
        Print($"WS - {s.Id} {s.Name}");
    }

    // The chat lines' channel prefixes (the client's CHAT_PREFIX).
    static readonly Dictionary<char, string> Channels = new Dictionary<char, string> { ['!'] = "party", ['%'] = "guild", ['#'] = "zone", ['$'] = "shout" };

    void OnMsg(Session s, JObject m)
    {
        string t = (string)m["t"];
        if (t != "move") Print($"WS {s.Id} {m.ToString(Formatting.None)}");
        switch (t)
        {
            case "move":
                s.X = (float?)m["x"] ?? s.X; s.Z = (float?)m["z"] ?? s.Z; s.R = (float?)m["r"] ?? s.R;
                break;
            case "atk":
            {
                var b = Mobs(s.Zone).FirstOrDefault(x => x.Id == (string)m["id"] && !x.Dead);
                if (b == null) break;
                ToZone(s.Zone, new JObject { ["t"] = "fx", ["k"] = "atk", ["id"] = s.Id, ["to"] = b.Id });
                Hit(s, b, 10);
                break;
            }
            case "skill":
            {
                // {s,id} hits that mob; {s,x,z} hits the mobs within 4 units of the point.
                // s is the class's skill index; the fx carries the skill key from CLASSES[cls].skills.
                var fx = new JObject { ["t"] = "fx", ["k"] = "skill", ["id"] = s.Id, ["s"] = (data["CLASSES"]?[(string)s.Ch["cls"]]?["skills"] as JArray)?.ElementAtOrDefault((int)m["s"]) ?? m["s"] };
                var hit = new List<Mob>();
                if (m["id"]?.Type == JTokenType.String) { fx["to"] = m["id"]; hit = Mobs(s.Zone).Where(b => b.Id == (string)m["id"] && !b.Dead).ToList(); }
                else if (m["x"] != null && m["z"] != null)
                {
                    float x = (float)m["x"], z = (float)m["z"];
                    fx["at"] = new JArray(x, z);
                    hit = Mobs(s.Zone).Where(b => !b.Dead && (b.X - x) * (b.X - x) + (b.Z - z) * (b.Z - z) < 16).ToList();
                }
                fx["all"] = new JArray(hit.Select(b => b.Id));
                ToZone(s.Zone, fx);
                foreach (var b in hit) Hit(s, b, 20);
                break;
            }
            case "emote":
                ToZone(s.Zone, new JObject { ["t"] = "fx", ["k"] = "emote", ["id"] = s.Id, ["em"] = m["k"] });
                break;
            case "open": case "take":
            {
                var x = boxes.FirstOrDefault(b => b.Id == (string)m["id"] && b.Zone == s.Zone);
                if (x == null) break;
                if (t == "take") Take(s, x, (int)m["i"]); else x.Opened = true;
                s.Send(new JObject { ["t"] = "box", ["id"] = x.Id, ["entries"] = x.Entries });
                break;
            }
            case "door":
            {
                // The pens (PENS) stand in vadi: a door request toggles its door for everyone there.
                string id = (string)m["id"];
                doors[id] = !doors.GetValueOrDefault(id);
                ToZone("vadi", new JObject { ["t"] = "door", ["id"] = id, ["open"] = doors[id] });
                break;
            }
            case "doors":
                s.Send(new JObject { ["t"] = "doors", ["s"] = JObject.FromObject(doors) });
                break;
            case "chat":
            {
                // A leading !, %, # or $ names the party, guild, zone or shout channel. This server holds no party
                // or guild: their lines go back to the sender alone; zone lines go to that zone, the rest to all.
                string text = ((string)m["m"] ?? "").Trim(), ch = text.Length > 0 ? Channels.GetValueOrDefault(text[0], "gen") : "gen";
                if (ch != "gen") text = text.Substring(1).Trim();
                IEnumerable<Session> to = ch == "zone" ? sessions.Where(o => o.Zone == s.Zone) : ch is "party" or "guild" ? new[] { s } : sessions;
                if (text.Length > 0) foreach (var o in to) o.Send(new JObject { ["t"] = "chat", ["n"] = s.Name, ["k"] = s.Race, ["m"] = text, ["ch"] = ch });
                break;
            }
            case "wh":
            {
                string to = (string)m["to"] ?? "";
                var o = sessions.FirstOrDefault(x => string.Equals(x.Name, to, StringComparison.OrdinalIgnoreCase));
                if (o == null) s.Send(new JObject { ["t"] = "wh", ["to"] = to, ["err"] = chars.Any(c => string.Equals((string)c["name"], to, StringComparison.OrdinalIgnoreCase)) ? "off" : "nouser" });
                else { o.Send(new JObject { ["t"] = "wh", ["from"] = s.Name, ["m"] = m["m"] }); s.Send(new JObject { ["t"] = "wh", ["to"] = o.Name, ["m"] = m["m"] }); }
                break;
            }
            case "pinfo":
            {
                // The fields of the player info window that this server holds.
                var o = sessions.FirstOrDefault(x => x.Id == (string)m["id"]);
                if (o == null) { s.Send(new JObject { ["t"] = "warn", ["m"] = "Oyuncu çevrimiçi değil." }); break; }
                s.Send(new JObject { ["t"] = "pinfo", ["name"] = o.Name, ["cls"] = o.Ch["cls"], ["race"] = o.Race, ["level"] = o.Ch["level"], ["pvp"] = o.Ch["pvp"],
                    ["eq"] = Items(o.Ch)["eq"] ?? new JObject(), ["hp"] = o.Hp, ["maxHp"] = o.MaxHp, ["mp"] = o.Mp, ["maxMp"] = o.MaxMp });
                break;
            }
            case "lb":
                s.Send(new JObject
                {
                    ["t"] = "lb", ["guilds"] = new JArray(),
                    ["rows"] = new JArray(sessions.OrderByDescending(o => (int)o.Ch["pvp"]).Select(o => new JObject
                        { ["name"] = o.Name, ["race"] = o.Race, ["cls"] = o.Ch["cls"], ["level"] = o.Ch["level"], ["pvp"] = o.Ch["pvp"] })),
                });
                break;
            case "mails":
                s.Send(new JObject { ["t"] = "mails", ["list"] = new JArray() });   // this stand-in holds no mail
                break;
            case "fb":
                s.Send(new JObject { ["t"] = "fbok" });
                break;
            case "pinv": Invite(s, m, "pinvite"); break;
            case "treq": Invite(s, m, "treq"); break;
            case "freq": Invite(s, m, "freqin"); break;
            case "dreq": Invite(s, m, "dreq", new JObject { ["bet"] = m["bet"] }); break;
            case "pjoinreq": Invite(s, m, "pjoinreq", new JObject { ["level"] = s.Ch["level"], ["cls"] = s.Ch["cls"] }); break;
            case "faccept":
                if (int.TryParse(((string)m["from"] ?? "").TrimStart('p'), out int from)) Befriend(s.Cid, from, true);
                break;
            case "friend_remove":
                Befriend(s.Cid, (int)m["char_id"], false);
                break;
        }
    }

    // Forwards an invite to the player named by id or name, as {t, from, name, ...}.
    void Invite(Session s, JObject m, string type, JObject extra = null)
    {
        var o = sessions.FirstOrDefault(x => x != s && (x.Id == (string)m["id"] || string.Equals(x.Name, (string)m["name"], StringComparison.OrdinalIgnoreCase)));
        if (o == null) { s.Send(new JObject { ["t"] = "warn", ["m"] = "Oyuncu çevrimiçi değil." }); return; }
        var msg = new JObject { ["t"] = type, ["from"] = s.Id, ["name"] = s.Name };
        if (extra != null) msg.Merge(extra);
        o.Send(msg);
    }

    void Befriend(int a, int b, bool add)
    {
        if (a == b) return;
        foreach (var (x, y) in new[] { (a, b), (b, a) })
        {
            if (!friends.TryGetValue(x, out var set)) friends[x] = set = new HashSet<int>();
            if (add) set.Add(y); else set.Remove(y);
        }
        Friends(a); Friends(b);
    }

    void FriendsAround(int cid)
    {
        Friends(cid);
        if (friends.TryGetValue(cid, out var set)) foreach (int f in set) Friends(f);
    }

    // Sends character cid its friend list, if it is online.
    void Friends(int cid)
    {
        var s = sessions.FirstOrDefault(x => x.Cid == cid);
        if (s == null) return;
        var list = new JArray();
        if (friends.TryGetValue(cid, out var set))
            foreach (var c in chars.Where(c => set.Contains((int)c["id"])))
            {
                var o = sessions.FirstOrDefault(x => x.Cid == (int)c["id"]);
                list.Add(new JObject { ["cid"] = c["id"], ["name"] = c["name"], ["cls"] = c["cls"], ["level"] = c["level"], ["online"] = o != null, ["on"] = o != null, ["zone"] = o?.Zone });
            }
        s.Send(new JObject { ["t"] = "friends", ["list"] = list });
    }

    // fx shapes as SytatoGame.OnFx reads them: dmg {id, v, from}, die {id}.
    void Hit(Session s, Mob b, int dmg)
    {
        b.Hp = Math.Max(0, b.Hp - dmg);
        ToZone(b.Zone, new JObject { ["t"] = "fx", ["k"] = "dmg", ["id"] = b.Id, ["v"] = dmg, ["from"] = s.Id });
        if (b.Hp > 0) return;
        b.Dead = true; b.DeadAt = DateTime.UtcNow;
        ToZone(b.Zone, new JObject { ["t"] = "fx", ["k"] = "die", ["id"] = b.Id });
        Drop(s, b);
    }

    // A loot box where a mob died, holding the items of its MOBS loot list, the killer's own (mine in the rows).
    class Box { public string Id, Zone; public int Owner; public float X, Z; public bool Opened; public JArray Entries; }
    readonly List<Box> boxes = new List<Box>();
    int nextBox = 1;

    void Drop(Session s, Mob b)
    {
        var loot = new JArray((data["MOBS"][b.Kind]["loot"] as JArray ?? new JArray()).Select(id => new JObject { ["item"] = new JObject { ["id"] = id } }));
        if (loot.Count > 0) boxes.Add(new Box { Id = "b" + nextBox++, Zone = b.Zone, Owner = s.Cid, X = b.X, Z = b.Z, Entries = loot });
    }

    // Hands entry i of the box (-1: all) to the player's bag, in its first empty slot or after its last; an emptied box is gone.
    void Take(Session s, Box x, int i)
    {
        var it = Items(s.Ch);
        var bag = it["inv"] as JArray ?? new JArray();
        foreach (var e in x.Entries.Where((_, k) => i < 0 || k == i).ToList())
        {
            int free = bag.ToList().FindIndex(v => v.Type == JTokenType.Null);
            if (free >= 0) bag[free] = e["item"]; else bag.Add(e["item"]);
            e.Remove();
        }
        it["inv"] = bag;
        s.Ch["items"] = it.ToString(Formatting.None);
        s.Send(Inv(it));
        if (x.Entries.Count == 0) boxes.Remove(x);
    }

    static JObject Inv(JObject it) => new JObject { ["t"] = "inv", ["eq"] = it["eq"] ?? new JObject(), ["inv"] = it["inv"] ?? new JArray(), ["akce"] = it["akce"] ?? 0 };

    void ToZone(string zone, JObject m) { foreach (var o in sessions) if (o.Zone == zone) o.Send(m); }

    /// <summary>Sends one JSON object to every connected client (what a line typed on stdin does).</summary>
    public bool Broadcast(string json)
    {
        JObject m;
        try { m = JObject.Parse(json); } catch (Exception e) { Print("stdin: not a JSON object: " + e.Message); return false; }
        string t = (string)m["t"];
        lock (gate)
        {
            Print($"stdin -> {sessions.Count} client(s): {t}");
            foreach (var s in sessions.ToList())
            {
                // a zone message moves the player there; a kick or relog ends the connection after it
                if (t == "zone" && m["zone"] != null) { s.Zone = (string)m["zone"]; s.X = (float?)m["x"] ?? s.X; s.Z = (float?)m["z"] ?? s.Z; s.Seen.Clear(); Mobs(s.Zone); }
                s.Send(m);
                if (t == "kick" || t == "relog") { s.Close(t); sessions.Remove(s); }
            }
        }
        return true;
    }

    void Tick()
    {
        lock (gate)
        {
            var now = DateTime.UtcNow;
            // A dead mob leaves the snapshots (the client plays its fall) and comes back after 5 s under a new id.
            foreach (var l in mobs.Values)
                for (int i = 0; i < l.Count; i++)
                    if (l[i].Dead && (now - l[i].DeadAt).TotalSeconds > 5) l[i] = NewMob(l[i].Zone, l[i].Kind, l[i].X, l[i].Z, l[i].Level);
            foreach (var s in sessions)
            {
                var seen = new HashSet<string>();
                var p = new JArray();
                var m = new JArray();
                foreach (var o in sessions.Where(o => o.Zone == s.Zone))
                {
                    var row = new JArray(o.Id, o.X, o.Z, o.R, o.Hp, o.MaxHp, 0, 0);
                    if (!s.Seen.Contains(o.Id)) row.Add(Detail(o));
                    p.Add(row); seen.Add(o.Id);
                }
                foreach (var b in Mobs(s.Zone).Where(b => !b.Dead))
                {
                    var row = new JArray(b.Id, b.X, b.Z, 0, b.Hp, 0, 0);
                    if (!s.Seen.Contains(b.Id)) row.Add(new JArray(b.Kind, b.MaxHp, b.Level));
                    m.Add(row); seen.Add(b.Id);
                }
                s.Seen = seen;
                s.Send(new JObject
                {
                    ["t"] = "s", ["p"] = p, ["m"] = m,
                    ["g"] = new JArray(boxes.Where(b => b.Zone == s.Zone).Select(b => new JArray(b.Id, 0, b.X, b.Z, b.Owner == s.Cid ? 1 : 0, b.Opened ? 1 : 0))),
                    ["me"] = new JObject { ["hp"] = s.Hp, ["maxHp"] = s.MaxHp, ["mp"] = s.Mp, ["maxMp"] = s.MaxMp, ["level"] = s.Ch["level"], ["dead"] = false, ["safe"] = Safe(s), ["zone"] = s.Zone },
                });
            }
        }
    }

    // [name,cls,race,level,weaponId,armorId,helmetId,wPlus,aPlus,hPlus,gender,face,hair,guild,guildLead,petId,bits,rank,seekTitle]
    static JArray Detail(Session o)
    {
        var eq = Items(o.Ch)["eq"] as JObject ?? new JObject();
        string Id(string k) => (string)eq[k]?["id"] ?? "";
        int Plus(string k) => (int?)eq[k]?["plus"] ?? 0;
        return new JArray(o.Name, o.Ch["cls"], o.Race, o.Ch["level"], Id("weapon"), Id("armor"), Id("helmet"), Plus("weapon"), Plus("armor"), Plus("helmet"),
            o.Ch["gender"], o.Ch["face"], o.Ch["hair"], "", 0, "", 0, 0, "");
    }

    // A character's "items" is a JSON text {eq, inv, ...} when it has any.
    static JObject Items(JObject ch) => ch["items"]?.Type == JTokenType.String ? JObject.Parse((string)ch["items"]) : new JObject();

    string Home(int race) =>
        data["KINGDOMS"] is JArray k && race < k.Count && (string)k[race]["home"] is string h ? h
        : (data["ZONES"] as JObject)?.Properties().FirstOrDefault()?.Name ?? "orta";

    // The spawn is the zone's first safe area, else the origin.
    (float, float) Spawn(string zone) =>
        data["perZone"]?[zone]?["safe"] is JArray a && a.Count > 0 ? ((float)a[0]["x"], (float)a[0]["z"]) : (0f, 0f);

    bool Safe(Session s) =>
        data["perZone"]?[s.Zone]?["safe"] is JArray a && a.Any(c => (s.X - (float)c["x"]) * (s.X - (float)c["x"]) + (s.Z - (float)c["z"]) * (s.Z - (float)c["z"]) < (float)c["r"] * (float)c["r"]);

    // A zone's mobs: one minion per camp of MOB_CAMPS[zone] if the data has camps, else three MOBS around the spawn.
    List<Mob> Mobs(string zone)
    {
        if (mobs.TryGetValue(zone, out var l)) return l;
        mobs[zone] = l = new List<Mob>();
        if (data["MOBS"] is not JObject defs) return l;
        if (data["MOB_CAMPS"]?[zone] is JArray camps)
            foreach (var c in camps.Take(8).Where(c => defs[(string)c["minion"] ?? ""] != null))
                l.Add(NewMob(zone, (string)c["minion"], (float)c["x"], (float)c["z"], (int?)c["lvl"]));
        else
        {
            var (x, z) = Spawn(zone);
            int i = 0;
            foreach (var p in defs.Properties().Take(3)) { float a = i++ * 2.1f; l.Add(NewMob(zone, p.Name, x + 8 * MathF.Sin(a), z + 8 * MathF.Cos(a), null)); }
        }
        return l;
    }

    Mob NewMob(string zone, string kind, float x, float z, int? lvl)
    {
        var d = data["MOBS"][kind];
        float hp = d["hp"]?.Type is JTokenType.Integer or JTokenType.Float ? (float)d["hp"] : 100;
        return new Mob { Id = "m" + nextMob++, Kind = kind, Zone = zone, X = x, Z = z, Hp = hp, MaxHp = hp, Level = lvl ?? (int?)d["level"] ?? (int?)d["lvl"] ?? 1 };
    }
}
