/*
 * Creates and updates the scene entities built from server snapshots: players, mobs, stones and
 * monuments, NPCs, gates, gathering nodes, signs, pen doors and chests. Each Add method calls
 * NewEnt with a type string, attaches a model and usually a KActor, and sets the name-tag height
 * (tagH) and hit radius (hitR). OnSnapshot runs once per server message. It creates entities the
 * first time their descriptive data arrives, updates their hp, targets and flags, then removes
 * entities of those types that the message no longer lists. All of this works on the shared ents
 * dictionary, along with self, target, pickGoal, MyState and the emblems cache. Pets are rebuilt
 * by SetPet when a player's pet id changes and are moved each frame by UpdatePet.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>mob/NPC/node/box/player modeli fabrikaları ve durum</summary>
public partial class SytatoGame : MonoBehaviour
{
    // ----- modeller -----
    Entity AddPlayer(string id, string name, string pcls, int prace, string gender, int face, int hair, float x, float z, float r) {
        Entity e = NewEnt(id, "player", x, z, r);
        e.name = name; e.cls = pcls; e.race = prace; e.gender = gender; e.face = face; e.hair = hair;
        e.avatar = KAvatar.Create(e.transform, prace, gender, face, hair);
        // When the avatar cannot be created, model stays null and the KActor below is built around
        // a null model.
        e.model = e.avatar ? e.avatar.model : null;
        e.actor = new KActor(e.model);
        // Must come after the actor is assigned, because SetPlayerAnims reads e.actor.
        SetPlayerAnims(e);
        e.tagH = 2.7f; e.hitR = 0.9f;
        return e;
    }

    /// <summary>Silah türüne ve sınıfa göre saldırı/skill animasyonlarını kurar.
    /// Zincir süreleri: klip boyu / hedef süre / oran.</summary>
    void SetPlayerAnims(Entity e) {
        // Rebuilds all animation choices from scratch, so it can be called again whenever gear
        // changes.
        KActor a = e.actor;
        (string clip, float dur)[] Chain((string clip, float dur)[] t, float mul) {   // mevcut klipler; eksikler atlanır
            var w = new List<(string, float)>();
            foreach (var (k, dur) in t) { float len = a.Len(k); if (len > 0) w.Add((k, len / dur / mul)); }
            return w.Count > 0 ? w.ToArray() : null;
        }
        string kind = e.avatar ? e.avatar.weaponKind : null;
        // Falls back to "unarmed" when there is no avatar or its weapon kind has no ANIMS entry,
        // so sk is always a key of ANIMS.
        string sk = kind != null && KAvatar.ANIMS.ContainsKey(kind) ? kind : "unarmed";
        var d = KAvatar.ANIMS[sk];
        // Each clip from the table is used only if the actor has it; otherwise a generic clip name
        // is used.
        a.idle = a.Has(d.idle) ? d.idle : "Idle";
        a.run = a.Has(d.run) ? d.run : "Running_A";
        a.walk = "Walking_A";
        a.atk = KAvatar.ATTACKS[sk];
        a.hit = "Hit_A";
        a.death = a.Guess("Death_A", "Death");
        // Clearing prevents chains from piling up when gear updates call this method repeatedly.
        e.atkChains.Clear(); e.skillAnims.Clear(); e.typeAnims.Clear();
        if (sk == "bow") {   // çekiş + bırakış
            // The bow chain is added with fixed values and does not go through Chain, so clip
            // presence is not checked here.
            e.atkChains.Add(new[] { ("Ranged_Bow_Draw", 2.6f), ("Ranged_Bow_Release", 2.4f) });
        } else {
            // Every attack clip becomes its own one-step chain with value 1.
            foreach (var k in a.atk) e.atkChains.Add(new[] { (k, 1f) });
        }
        // Copies the weapon-type entries key by key, so later assignments to the same key override
        // them.
        if (TYPE_ANIMS.TryGetValue(sk, out var ts))
            foreach (var kv in ts) e.typeAnims[kv.Key] = kv.Value;
        if (sk == "unarmed") {   // sınıfa göre basit büyü animasyonları
            if (e.cls == "priest" || e.cls == "curser" || e.cls == "mage") {
                // Unarmed casters get spell clips for the single, area and aoe keys, replacing any
                // TYPE_ANIMS entries with those keys.
                e.typeAnims["single"] = new[] { ("Spellcast_Shoot", 1f) };
                e.typeAnims["area"] = e.typeAnims["aoe"] = new[] { ("Spellcast_Long", 1f) };
            }
        }
        // sınıfa özgü saldırı zincirleri ve skill animasyonları (silah türü sınıfa uyuyorsa)
        if (kind != null && e.cls != null && CLASS_ANIM_DEF.TryGetValue(e.cls, out var cd) && Array.IndexOf(cd.kinds, kind) >= 0) {
            var mine = new List<(string clip, float dur)[]>();
            foreach (var chain in cd.atk) {
                // Attack chains use divisor 1.5 and skills use 1, so the same clip and duration
                // give a smaller stored value for attacks.
                var c = Chain(chain, 1.5f);
                if (c != null) mine.Add(c);
            }
            // The generic chains are replaced, and skills are set, only if at least one class
            // chain resolved to real clips.
            if (mine.Count > 0) {
                e.atkChains = mine;
                foreach (var kv in cd.skills) {
                    var c = Chain(kv.Value, 1f);
                    if (c != null) e.skillAnims[kv.Key] = c;
                }
            }
        }
        // Re-bases the looping clip so renamed idle or run clips take effect at once, unless the
        // actor is dead or a one-shot is playing.
        if (!a.dead && a.oneShot == null) a.SetBase(e.moving ? a.run : a.idle, 1f);
    }

    /// <summary>mob varlığı; taş ve anıt için kalıcı yapı</summary>
    Entity AddMob(string id, string kind, float x, float z, float r) {
        // Stones and monuments get type "stone", rotation 0 and no KActor.
        if (kind == "stone" || kind == "monument") {   // taş/anıt (kalıcı varlık)
            bool mon = kind == "monument";
            Entity m = NewEnt(id, "stone", x, z, 0f);
            m.kind = kind;
            m.name = mon ? KData.Str(GameData["MONUMENT"]["name"], "") : KData.Str(GameData["STONE"]["name"], "");
            m.nameRich = mon ? "<color=#ff9a5a><size=15>" + m.name + "</size></color>" : m.name;
            m.model = MakeStone(m.transform, mon);
            // Gives a tag height of 11.4 for a monument and 6.9 for a stone.
            m.tagH = (mon ? 11f : 6.5f) + 0.4f; m.hitR = 2.4f;
            return m;
        }
        var d = GameData["MOBS"][kind];
        Entity e = NewEnt(id, "mob", x, z, r);
        e.kind = kind; e.name = KData.Str(d["name"], ""); e.boss = KData.Bool(d["boss"]); e.chief = KData.Bool(d["chief"]);
        e.nameRich = e.boss ? "<color=#ff6a4a><size=15>" + e.name + "</size></color>"
                          : (e.chief ? "<color=#ffb04a>" + e.name + "</color>" : e.name);
        float h = KData.Num(d["h"], 1.5f);
        float fly = KData.Num(d["fly"], 0f);
        // Character-based mobs get height 0. MobModel's char branch scales by data scale times
        // CharScale instead of fitting to a height.
        e.model = MobModel(e.transform, d, KData.Str(GameData["MOBS"][kind]?["char"], null) != null ? 0f : h, fly);
        e.actor = new KActor(e.model);
        var anim = d["a"];
        e.actor.idle = KData.Str(anim["idle"], "Idle");
        e.actor.walk = KData.Str(anim["walk"], "Walk");
        // The run clip falls back to the walk clip.
        e.actor.run = KData.Str(anim["run"], e.actor.walk);
        var atks = new List<string>();
        // At most two attack clips, atk and atk2, each becoming a one-step chain.
        if (anim["atk"] != null) atks.Add(KData.Str(anim["atk"], ""));
        if (anim["atk2"] != null) atks.Add(KData.Str(anim["atk2"], ""));
        e.actor.atk = atks.ToArray();
        foreach (string c in atks) e.atkChains.Add(new[] { (c, 1f) });
        e.actor.hit = KData.Str(anim["hit"], null);
        e.actor.death = KData.Str(anim["die"], null) ?? e.actor.Guess("Death_A", "Death");
        e.actor.SetBase(e.actor.idle, 1f);
        // The tag sits above any flying offset: h 1.5 and fly 2 give 3.9.
        e.tagH = h + fly + 0.4f;
        // Non-boss radius is 0.35·h with a floor of 0.8. For example, h 1.5 gives 0.8 and h 4
        // gives 1.4.
        e.hitR = e.boss ? 4.5f : Mathf.Max(0.8f, h * 0.35f);
        return e;
    }

    /// <summary>
    /// Returns null when neither the char model nor the file model is found. Otherwise it
    /// instantiates the model under parent at the local origin.
    /// </summary>
    public GameObject MobModel(Transform parent, JToken d, float hgt, float fly) {
        string ch = KData.Str(d["char"], null);
        var src = models.Get(ch ?? KData.Str(d["file"], ""));
        if (!src) return null;
        var o = Instantiate(src, parent);
        o.transform.localPosition = Vector3.zero;
        if (ch != null) {   // karakter modeli: yalnız başlık/pelerin/şapka/kukuleta parçaları görünür, silah düğüme takılır
            foreach (var m in o.GetComponentsInChildren<MeshRenderer>(true))
                m.enabled = System.Text.RegularExpressions.Regex.IsMatch(m.gameObject.name, "_(Helmet|Cloak|Hat|Hood)$");
            // Multiplies the instance's existing scale by the data scale and the per-character
            // scale.
            o.transform.localScale *= KData.Num(d["scale"], 1f) * KAvatar.CharScale(ch);
            // The weapon entry is a two-element array; both strings are passed to AttachNode.
            if (d["weapon"] is JArray w) KAvatar.AttachNode(o, KData.Str(w[0], ""), KData.Str(w[1], ""));
            return o;
        }
        // File models are fitted to hgt: renderer bounds are combined in world space and scaled so
        // their height equals hgt. The bottom is then shifted to the parent's height, plus fly.
        // For example, bounds 3 tall give s = 0.5 for hgt 1.5.
        var rs = o.GetComponentsInChildren<Renderer>();
        if (rs.Length > 0 && hgt > 0f) {
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            // The 0.01 floor avoids dividing by a near-zero height.
            if (b.size.y > 0.01f) {
                float s = hgt / b.size.y;
                o.transform.localScale *= s;
                o.transform.localPosition = new Vector3(0, -(b.min.y - parent.position.y) * s + fly, 0);
            }
        }
        return o;
    }

    static void Tint(GameObject o, Color c, Color emit) {   // malzeme rengini çarp, istenirse ışıma ver
        foreach (var rr in o.GetComponentsInChildren<Renderer>()) {
            // Reading rr.materials gives this renderer its own material instances, so shared
            // assets are not recoloured. The array is written back below.
            var mats = rr.materials;
            foreach (var mt in mats) {
                // Checks baseColorFactor and emissiveFactor before the standard _Color and
                // _EmissionColor properties, so either material style is tinted.
                if (mt.HasProperty("baseColorFactor")) mt.SetColor("baseColorFactor", mt.GetColor("baseColorFactor") * c);
                else if (mt.HasProperty("_Color")) mt.color *= c;
                // A black emit colour leaves emission untouched, which is how MakeStone tints the
                // base without a glow.
                if (emit.maxColorComponent > 0) {
                    if (mt.HasProperty("emissiveFactor")) mt.SetColor("emissiveFactor", emit);
                    else if (mt.HasProperty("_EmissionColor")) { mt.EnableKeyword("_EMISSION"); mt.SetColor("_EmissionColor", emit); }
                }
            }
            rr.materials = mats;
        }
    }

    /// <summary>taş/anıt modeli: kaide + gövde + kızıl parıltı ve nokta ışık</summary>
    GameObject MakeStone(Transform parent, bool mon) {
        var o = new GameObject(mon ? "anit" : "tas"); o.transform.SetParent(parent, false);
        var beton = models.Get("rock_single_C");
        // Falls back to rock_single_E when the decorated pillar is missing.
        var glb = models.Get(mon ? "pillar_decorated" : "rock_single_E") ?? models.Get("rock_single_E");
        if (beton) { var b = Instantiate(beton, o.transform); b.transform.localScale = mon ? new Vector3(20, 5, 20) : new Vector3(16, 6, 16); Tint(b, mon ? KData.HexI(0x2a2024) : Color.white, Color.black); }
        if (glb) {
            var g = Instantiate(glb, o.transform); g.name = "govde";
            // Uses scale 4.2 when the pillar model loaded and 20 when the rock fallback stands in
            // for it.
            if (mon) { g.transform.localScale = Vector3.one * (models.Get("pillar_decorated") ? 4.2f : 20); g.transform.localPosition = Vector3.up * 1.2f; Tint(g, KData.HexI(0x6a5a58), KData.HexI(0x9a1a10) * 0.18f); }
            else { g.transform.localScale = new Vector3(11, 30, 11); Tint(g, KData.HexI(0x1a1420), KData.HexI(0x9a1030) * 0.30f); }
        }
        // The monument's glow and light sit higher, reach farther and are larger than the stone's.
        var gl = Effects.Instance.GlowSprite(KData.HexI(mon ? 0xff5a2a : 0xff4040), mon ? 12 : 9, o.transform, true); gl.transform.localPosition = Vector3.up * (mon ? 7f : 3.2f); gl.name = "isik";
        var L = new GameObject("isik_kaynagi").AddComponent<Light>(); L.transform.SetParent(o.transform, false); L.transform.localPosition = Vector3.up * (mon ? 6 : 4); L.type = LightType.Point; L.color = KData.HexI(mon ? 0xff4a28 : 0xff3050); L.range = mon ? 26 : 18; L.intensity = 1.6f;
        return o;
    }

    Entity AddNpc(JObject n) {
        string type = Str(n["type"], "");
        var td = GameData["NPC_TYPES"][type];
        // x and z are cast directly and must be present; r defaults to 0.
        var e = NewEnt(Str(n["id"], ""), "npc", (float)n["x"], (float)n["z"], KData.Num(n["r"], 0f));
        e.npcType = type; e.name = e.npcName = Str(n["name"], "");
        e.nameRich = "<color=#ffe08a>" + e.name + "</color>";
        string npcModel = KData.Str(GameData["npcModels"]?[e.id], "Knight");   // NPC'ye özel model, yoksa Knight
        var src = models.Get(npcModel);
        if (src) {
            e.model = Instantiate(src, e.transform);
            e.model.transform.localScale *= KAvatar.CharScale(npcModel);
            // A mesh is enabled if the NPC type lists its name in show or its name matches
            // hidePat. Every other mesh is turned off.
            var show = new HashSet<string>(KData.Strs(td?["show"]));   // türün göstereceği parçalar
            // Leaving Helmet out of the bank pattern leaves bank NPC helmets off unless show lists
            // them.
            string hidePat = type == "bank" ? "_(Hat|Cape|Hood|Cloak)$" : "_(Hat|Cape|Helmet|Hood|Cloak)$";   // bankacıda kask görünmez
            foreach (var m in e.model.GetComponentsInChildren<MeshRenderer>(true))
                m.enabled = show.Contains(m.gameObject.name) || System.Text.RegularExpressions.Regex.IsMatch(m.gameObject.name, hidePat);
        }
        e.actor = new KActor(e.model);
        // Chooses the idle clip: the two-handed idle when the type shows 2H_Axe, Idle_B for
        // Skeleton models, otherwise Idle. The next line falls back to Idle if the chosen clip is
        // absent.
        string idle = show2h(td) ? "2H_Melee_Idle" : (npcModel.StartsWith("Skeleton") ? "Idle_B" : "Idle");
        e.actor.idle = e.actor.Has(idle) ? idle : "Idle"; e.actor.walk = "Walking_A"; e.actor.run = "Running_A";
        e.actor.SetBase(e.actor.idle, 1f);
        e.tagH = 2.8f; e.hitR = 0.9f;
        float patrol = KData.Num(n["patrol"], 0f);
        // Patrolling NPCs remember their spawn point as home and start with a random wait of 0–3
        // s.
        if (patrol > 0) { e.patrolR = patrol; e.home = new Vector2(e.x, e.z); e.patrolWait = UnityEngine.Random.value * 3f; }
        return e;
    }

    // türün gösterdiği parçalar arasında iki elli balta var mı
    static bool show2h(JToken t) { foreach (string n in KData.Strs(t?["show"])) if (n == "2H_Axe") return true; return false; }

    /// <summary>ışınlanma kapısı</summary>
    Entity AddGate(string id, JToken g) {
        // Gate coordinates are cast directly and must be present.
        var e = NewEnt(id, "gate", (float)g["x"], (float)g["z"], 0f);
        e.gateId = Str(g["id"], "");   // server gateId
        e.name = "Işınlanma Kapısı"; e.nameRich = "<color=#c9a8ff>Işınlanma Kapısı</color>";
        e.tagH = 6.6f; e.hitR = 2.6f;
        return e;
    }

    /// <summary>toplama kaynağı düğümü; model KNodes'tan</summary>
    Entity AddNode(string id, string kind, float x, float z) {
        var d = GameData["NODES"][kind];
        string prof = Str(d["prof"], "");
        // Rotation comes from position, so a node always faces the same way. For example, x 1 and
        // z 1 give 10, wrapped into [0, 6.28) as 3.72.
        var e = NewEnt(id, "node", x, z, Mathf.Repeat(x * 3f + z * 7f, 6.28f));
        e.kind = kind; e.name = Str(d["name"], "");
        string col = prof == "wood" ? "#c8a070" : prof == "mine" ? "#b8c8d8" : prof == "herb" ? "#9be37a" : "#8ad0ff";
        // The label shows the node name, then the profession name from PROFS and the node's lvl
        // value.
        e.nameRich = $"<color={col}>{e.name}</color> <color=#ffffffbb>{KData.Str(GameData["PROFS"][prof]["name"], "")} {d["lvl"]}</color>";
        e.model = KNodes.Make(e.transform, kind, models);
        // Tag height is 6.4 for wood, 2.2 for fish and 2.8 otherwise.
        e.tagH = (prof == "wood" ? 6f : prof == "fish" ? 1.8f : 2.4f) + 0.4f;
        e.hitR = prof == "wood" ? 1.2f : 1.6f;
        // Marks availability as unknown, so the first snapshot calls SetAvail with first = true.
        e.availKnown = false;
        return e;
    }

    Entity AddSign(string id, float x, float z, string[] lines) {
        var e = NewEnt(id, "sign", x, z, 0f);
        e.signLines = lines;
        // An empty lines array gives an empty name.
        e.name = lines.Length > 0 ? lines[0] : "";
        e.tagH = 3.6f; e.hitR = 0.4f;
        return e;
    }

    /// <summary>ağıl kapısı varlığı</summary>
    Entity AddDoor(JObject pen) {
        var gate = pen["gate"];
        // The "door_" prefix keeps the door's entity id distinct from the pen id itself.
        var e = NewEnt("door_" + Str(pen["id"], ""), "door", (float)gate["x"], (float)gate["z"], 0f);
        e.penId = Str(pen["id"], "");
        e.name = "Kapı";
        e.nameRich = $"<color=#f6dc9c>Kapı</color> <color=#ffffffbb>{Str(pen["name"], "")}</color>";
        e.tagH = 3.0f; e.hitR = 2.6f;
        return e;
    }

    Entity AddBox(string id, bool gold, float x, float z) {
        // Chests use type "ground", which RemoveEntity checks in order to notify the HUD.
        var e = NewEnt(id, "ground", x, z, Mathf.Repeat(x * 7f + z * 3f, 6.28f));
        e.gold = gold; e.name = gold ? "Altın Sandık" : "Sandık";
        e.nameRich = $"<color={(gold ? "#ffc040" : "#f6dc9c")}>{e.name}</color>";
        var src = models.Get(gold ? "chest_gold" : "chest");
        if (src) { e.model = Instantiate(src, e.transform); e.model.transform.localScale = Vector3.one * 0.62f; }
        // The glow is stretched into a tall column above the chest.
        var gl = Effects.Instance.GlowSprite(KData.HexI(gold ? 0xffc040 : 0xfff0c0), 1, e.transform, true); gl.transform.localScale = new Vector3(1.2f, 3.4f, 1); gl.transform.localPosition = Vector3.up * 1.5f; gl.name = "isik";
        e.tagH = 1.5f; e.hitR = 1.1f;
        return e;
    }

    // ----- varlık yaşam döngüsü -----
    public void RemoveEntity(Entity e) {
        // The pet object is created without a parent, so it has to be destroyed separately.
        if (!e) return;
        if (e.petObj) Destroy(e.petObj);
        ents.Remove(e.id);
        // Clears target, attacking state and pickGoal so they do not keep pointing at a destroyed
        // entity.
        if (target == e) { target = null; attacking = false; }
        if (pickGoal == e) pickGoal = null;
        if (e.type == "ground") GameHud.Instance.BoxGone(e.id);
        Destroy(e.gameObject);
    }

    void ClearEntities() {
        // Iterates over a copy of the values, then empties the dictionary and resets self and
        // target.
        foreach (var e in new List<Entity>(ents.Values)) { if (e) { if (e.petObj) Destroy(e.petObj); Destroy(e.gameObject); } }
        ents.Clear(); self = null; target = null;
    }

    // ----- sunucu anlık görüntüsü -----
    void OnSnapshot(JObject m) {
        // Collects every player, mob and chest id in this message. Entities of other types missing
        // from it are removed further down.
        var seen = new HashSet<string>();
        foreach (JArray p in (JArray)m["p"]) {   // [id,x,z,r,hp,maxHp,ölü,eş,me?]
            string id = (string)p[0];
            ents.TryGetValue(id, out var e);
            var me = p.Count > 8 ? p[8] as JArray : null;   // [isim,sınıf,ırk,seviye,donanım×6,cinsiyet,yüz,saç,lonca,lonca lideri,pet,bitler,rütbe,arayış unvanı]
            if (!e && me == null) continue;              // ilgi alanı dışı: ne model ne istatistik
            seen.Add(id);
            float nx = (float)p[1], nz = (float)p[2], nr = (float)p[3];
            if (me != null) {
                string mname = Str(me[0], "");
                string mcls = Str(me[1], "");
                int mrace = (int)me[2];
                int mlvl = (int)me[3];
                if (!e) {
                    // Gender defaults to "m", and face and hair default to 0.
                    e = AddPlayer(id, mname, mcls, mrace, Str(me[10], "m"), (int)KData.Num(me[11], 0), (int)KData.Num(me[12], 0), nx, nz, nr);
                    if (id == selfId) { self = e; e.isSelf = true; }
                }
                e.name = mname; e.lvl = mlvl; e.race = mrace; e.cls = mcls;
                e.guild = Str(me[13], "");
                e.gLead = KData.Num(me[14], 0) > 0f;
                int mbits = (int)KData.Num(me[16], 0);
                // me[16] holds flag bits: 1 game master, 2 ghost, 4 seek, 8 plead. For example, 5
                // sets game master and seek.
                e.IsGameMaster = (mbits & 1) != 0; e.ghost = (mbits & 2) != 0; e.seek = (mbits & 4) != 0;
                e.plead = (mbits & 8) != 0;
                e.rank = (int)KData.Num(me[17], 0);
                e.seekTitle = Str(me[18], "");
                e.nameRich = "<color=#" + ColorUtility.ToHtmlStringRGB(KData.KingdomColor(mrace)) + ">" + mname + "</color>";
                if (e.avatar) {
                    // Gear is applied first, then animations are rebuilt, because the weapon kind
                    // may have changed.
                    e.avatar.SetGear(Str(me[4], ""), Str(me[5], ""), Str(me[6], ""), (int)KData.Num(me[7], 0), (int)KData.Num(me[8], 0), (int)KData.Num(me[9], 0));
                    SetPlayerAnims(e);   // silah & sınıfa göre saldırı/skill animasyonları
                }
                string petId = Str(me[15], "");
                // The pet is rebuilt only when its id differs from the current one.
                if (e.petId != petId) SetPet(e, petId);
            }
            e.hp = (float)p[4];
            // The floor of 1 keeps maxHp from ever being zero.
            e.maxHp = Mathf.Max(1f, (float)p[5]);
            e.mate = (int)p[7] == 1;
            // The local player's target position is never taken from the server.
            if (!e.isSelf) { e.tx = nx; e.tz = nz; e.tr = nr; }
            bool dead = (int)p[6] == 1;
            // Death follows the server flag. Revive happens only for other players whose knockout
            // time has passed.
            if (dead && e.actor != null && !e.actor.dead) e.actor.Die();   // sunucu öldürdü
            if (!dead && e.actor != null && e.actor.dead && !e.isSelf && e.koUntil <= Time.time) e.actor.Revive();
            e.dead = dead;
        }
        foreach (JArray row in (JArray)m["m"]) {
            string id = (string)row[0];
            ents.TryGetValue(id, out var e);
            var me = row.Count > 7 ? row[7] as JArray : null;        // [tür,maxHp,seviye] — ilk görünüşte
            if (!e && me == null) continue;
            seen.Add(id);
            if (!e) e = AddMob(id, Str(me[0], ""), (float)row[1], (float)row[2], (float)row[3]);
            // maxHp and level are updated only on rows that carry the first-sight array.
            if (me != null) { e.maxHp = Mathf.Max(1f, (float)me[1]); e.lvl = (int)me[2]; }
            e.hp = (float)row[4];
            e.tx = (float)row[1]; e.tz = (float)row[2]; e.tr = (float)row[3];
            e.moving = (int)row[5] == 1; e.stun = (int)row[6] == 1;
        }
        // Chests are created from any row, with no first-sight array needed.
        if (m["g"] is JArray gs) foreach (JArray b in gs) {   // [id,gold,x,z,mine?,açık?]
            string id = (string)b[0];
            seen.Add(id);
            if (!ents.TryGetValue(id, out var e)) e = AddBox(id, (int)b[1] == 1, (float)b[2], (float)b[3]);
            e.mine = (int)b[4] == 1;
            e.opened = (int)b[5] == 1;
        }
        // Node ids are not added to seen; nodes are dropped by distance instead.
        if (m["n"] is JArray ns) foreach (JArray s in ns) {   // [id,kind,x,z,müsait]
            string id = (string)s[0]; bool av = (int)s[4] == 1;
            if (!ents.TryGetValue(id, out var e)) e = AddNode(id, Str(s[1], ""), (float)s[2], (float)s[3]);
            // SetAvail runs only on the first report or on a change. The wood sound plays only
            // when a known available tree becomes unavailable.
            if (!e.availKnown || e.avail != av) {
                bool first = !e.availKnown; e.availKnown = true; e.avail = av;
                KNodes.SetAvail(e.model, av, first);
                if (!first && !av && Str(GameData["NODES"][e.kind]["prof"], "") == "wood") Sfx(e, "woodm", 1f, 1f, 40f);
            }
        }
        float cx = self ? self.x : 0f, cz = self ? self.z : 0f, vr = KData.VIEW_RANGE;   // server AoI'si + pay; kapsam dışı node görsel yığılmasını önle
        // Iterates over a copy because RemoveEntity edits ents. Nodes are removed only when self
        // exists and they lie beyond vr + 15 on either axis; for example, vr 60 removes a node
        // when |dx| > 75.
        foreach (var e in new List<Entity>(ents.Values))
            if (e.type == "node") { if (self && (Mathf.Abs(e.x - cx) > vr + 15f || Mathf.Abs(e.z - cz) > vr + 15f)) RemoveEntity(e); }
            else if (!seen.Contains(e.id) && !e.dying && e.type != "npc" && e.type != "gate" && e.type != "sign" && e.type != "door") RemoveEntity(e);
            // statik varlıklar (NPC/geçit/tabela/kapı) görüntüde olmasa da silinmez
        if (m["me"] is JObject me2) foreach (var kv in me2) MyState[kv.Key] = kv.Value;
        GameHud.Instance.UpdateMe(MyState);
        // kendi durumu ölü diyorsa oyuncu modelini de öldür
        if (self && KData.Bool(MyState["dead"]) && self.actor != null && !self.actor.dead) self.actor.Die();
    }

    /// <summary>oyuncunun evcil hayvanını değiştirir (boş id: pet yok)</summary>
    void SetPet(Entity e, string petId) {
        // Always tears down the old pet first. A null id is stored as "".
        if (e.petObj) Destroy(e.petObj);
        e.petObj = null; e.PetActor = null;
        e.petId = petId ?? "";
        var pd = GameData["PETS"]?[e.petId];
        if (pd == null) return;   // pet yok
        var md = GameData["MOBS"][Str(pd["mob"], "")];
        var po = new GameObject("pet");
        // The pet model is fitted to the pet's h, defaulting to 1. Flying height is added later in
        // UpdatePet.
        var mo = MobModel(po.transform, md, KData.Num(pd["h"], 1f), 0f);
        e.petObj = po;
        e.PetActor = new KActor(mo);
        var anim = md["a"];
        e.PetActor.idle = KData.Str(anim["idle"], "Idle"); e.PetActor.walk = KData.Str(anim["walk"], "Walk");
        e.PetActor.SetBase(e.PetActor.idle, 1f);
        e.petPos = new Vector2(e.x - 1.5f, e.z - 1.5f);   // sahibin yanında başlar
        po.transform.position = ToWorld(e.petPos);
        // The sound plays only for the local player's pet.
        if (e.isSelf) KAudio.Instance.Play("equip_armor", 1f, 1f, 40f);
    }


    /// <summary>pet sahibini arkadan izler; uçan petler havada süzülür, yakınken boşta bekler</summary>
    void UpdatePet(Entity e, float dt) {
        // Stops quietly when the pet has no data or its object is gone.
        var pd = GameData["PETS"][e.petId];
        if (pd == null || !e.petObj) return;
        float fly = KData.Num(pd["fly"], 0f);
        bool aerial = fly > 0f;
        float fol = aerial ? 0.9f : 2f;
        float boyK = aerial ? 1.25f : 0.8f;
        // The follow point sits fol units from the owner, rotated by boyK from the facing r. For a
        // ground pet at r 0 it lands at (x + 1.43, z − 1.39).
        var tgt = new Vector2(e.x - Mathf.Sin(e.r - boyK) * fol, e.z - Mathf.Cos(e.r - boyK) * fol);
        var pos = e.petPos;
        float d = Vector2.Distance(tgt, pos);
        // Beyond 30 units the pet jumps straight to the follow point.
        if (d > 30f) pos = tgt;
        // uzaktayken hızlı, yaklaşınca yavaş yaklaş
        pos += (tgt - pos) * Mathf.Min(1f, dt * (d > 4f ? 6f : aerial ? 4f : 2.5f));
        e.petPos = pos;
        // Uses the distance measured before this frame's step.
        bool run = d > 0.6f;
        var t = e.petObj.transform;
        var wp = ToWorld(pos);
        // Flying pets bob 0.12 units above their fly height.
        if (aerial) wp.y += fly + 0.12f * Mathf.Sin(Time.time * 5f);
        t.position = wp;
        float yaw = run ? Mathf.Atan2(tgt.x - pos.x, tgt.y - pos.y) : e.r;
        // The factor 1 − e^(−dt·k) keeps the turn speed similar across frame rates.
        t.rotation = Quaternion.Slerp(t.rotation, Quaternion.Euler(0, ToUnityYaw(yaw), 0), 1f - Mathf.Exp(-dt * (run ? 8 : 4)));
        // A moving pet uses its walk clip; pets have no run clip.
        e.PetActor.SetBase(run ? e.PetActor.walk : e.PetActor.idle, 1f);
        e.PetActor.Update();
    }

    // ----- amblemler -----
    /// <summary>isim için amblemi döndürür; ilk sorguda sunucudan ister ("" = henüz yok)</summary>
    public string EmblemOf(string name) {
        // A null or empty name returns null without caching anything.
        if (string.IsNullOrEmpty(name)) return null;
        // Caching "" on the first query means later calls for the same name send nothing. They
        // keep returning null until a non-empty emblem is stored for that name.
        if (!emblems.ContainsKey(name)) { emblems[name] = ""; Send("gemb", "name", name); }
        return emblems[name].Length > 0 ? emblems[name] : null;
    }
}
