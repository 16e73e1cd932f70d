/*
 * Holds the core per-game state: entities by server id, the merged own state, quests, emblems and
 * door states, together with static tables that the static constructor fills once (key actions,
 * sounds, animations, curse auras, projectile colours). OnFx takes one server effect message,
 * finds the acting entity and its optional target in ents, turns the actor toward the target and
 * then branches on k into animations, floating numbers, sounds and Effects visuals. The mesh
 * helpers build lathe, arc and ring shapes, and Sphere, Cone, Tube, Arc and RingGeo keep what they
 * build in fields so each shape or key is built once. NetSend and the request helpers pass
 * messages on to Send.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>Core state, the static tables, the fx handler and the effect helpers.</summary>
public partial class SytatoGame : MonoBehaviour
{
    /// <summary>
    /// Entities keyed by server id; OnFx resolves a message's "id", "to", "from" and "node" fields
    /// through this map, and an id not in it yields no entity.
    /// </summary>
    public readonly Dictionary<string, Entity> ents = new Dictionary<string, Entity>();
    public JObject MyState = new JObject();       // "me" of the snapshots, merged
    public JObject quests;
    public readonly Dictionary<string, string> emblems = new Dictionary<string, string>();
    readonly Dictionary<string, bool> doorState = new Dictionary<string, bool>();
    readonly List<JObject> pending = new List<JObject>();
    string notice = "";
    // Camera: pitch above the ground plane (rad), distance to the head; camD < 0 snaps on the next frame.
    float pitch = 0.55f, distance = 14f, camD = -1f;
    float stepT = -1f, lastAtkReq, lastSentR;
    // Server x runs the other way in the scene (the menu's P() mirrors x the same way).
    const float FacingScale = -1f, Scale = 1f;
    /// <summary>
    /// Another name for ClassId, read again on each access.
    /// </summary>
    public string cls => ClassId;

    partial class SkillContext { public SytatoGame Game; public Entity Target; }

    /// <summary>
    /// Runs once, before the class is first used, so every SytatoGame instance reads the same
    /// filled tables.
    /// </summary>
    static SytatoGame()
    {
        // Test hook like KZ_HOUR: KZ_CAM="yaw;pitch;distance" pins the camera.
        CAM_ENV = ParseCam(Environment.GetEnvironmentVariable("KZ_CAM"));
        // Each row holds three strings: an action id (the ids HOLD refers to), a label and a key
        // name such as "w" or "space".
        KEY_ACTIONS = new[]
        {
            new[] { "up", "İleri", "w" }, new[] { "down", "Geri", "s" }, new[] { "left", "Sola", "a" }, new[] { "right", "Sağa", "d" },
            new[] { "camL", "Kamera sola", "q" }, new[] { "camR", "Kamera sağa", "e" }, new[] { "zoomIn", "Yakınlaş", "r" }, new[] { "zoomOut", "Uzaklaş", "f" },
            new[] { "attack", "Saldır", "space" }, new[] { "nearest", "Yakındaki sandık", "z" },
            new[] { "s1", "Yetenek 1", "1" }, new[] { "s2", "Yetenek 2", "2" }, new[] { "s3", "Yetenek 3", "3" }, new[] { "s4", "Yetenek 4", "4" }, new[] { "s5", "Yetenek 5", "5" },
            new[] { "potHp", "Can iksiri", "6" }, new[] { "potMp", "Mana iksiri", "7" },
            new[] { "inv", "Çanta", "i" }, new[] { "char", "Karakter", "c" }, new[] { "skills", "Yetenekler", "k" }, new[] { "quest", "Görevler", "l" },
            new[] { "map", "Harita", "m" }, new[] { "party", "Parti", "p" }, new[] { "friends", "Arkadaşlar", "o" }, new[] { "guild", "Klan", "g" },
            new[] { "emote", "Hareketler", "t" },
        };
        // The eight movement and camera action ids of KEY_ACTIONS, set apart from the other
        // actions.
        HOLD = new HashSet<string> { "up", "down", "left", "right", "camL", "camR", "zoomIn", "zoomOut" };
        keyCache = new Dictionary<string, UnityEngine.InputSystem.Key>();
        // (hit taken, attack/death, rate) per mob base
        MOB_SFX = new Dictionary<string, (string, string, float)> { ["wolf"] = ("mobhit", "soft", 1.1f), ["dragon"] = ("mobhit", "thud", .7f) };
        // For each listed clip, two points in its cycle, given as fractions between 0 and 1.
        STEP_PHASES = new Dictionary<string, float[]> { ["Running_A"] = new[] { .25f, .75f }, ["Running_B"] = new[] { .25f, .75f }, ["Walking_A"] = new[] { .2f, .7f } };
        // (sound, delay ms, rate, volume)
        SKILL_SFX = new Dictionary<string, (string, int, float, float)[]>
        {
            // The three tripleSlash sounds start 260 ms apart, one for each of the three clips the
            // warrior's tripleSlash lists in CLASS_ANIM_DEF below.
            ["tripleSlash"] = new[] { ("jc_hsw", 0, 1f, .8f), ("jc_hsw", 260, 1.1f, .8f), ("jc_hsh", 520, 1f, .9f) },
            ["fireball2"] = new[] { ("jc_firel", 0, 1f, .8f) },
        };
        // (sound, rate, volume) per SfxKind
        ATK_SFX = new Dictionary<string, (string, float, float)> { ["sword"] = ("jc_sw", 1f, .8f), ["mage"] = ("jc_firel", 1.1f, .6f) };
        // Same (sound, rate, volume) layout and keys as ATK_SFX; in the dmg case OnFx picks an
        // entry by the attacker's kind.
        HIT_SFX = new Dictionary<string, (string, float, float)> { ["sword"] = ("jc_sh", 1f, .8f), ["mage"] = ("jc_fireh", 1f, .7f) };
        // Aura looks per curse code c. For a code not listed here, OnFx uses a fallback CurseDef
        // that sets only its colours.
        CURSE_FX = new Dictionary<string, CurseDef>
        {
            ["slow"] = new CurseDef { cols = Cols(0x90d8ff, 0xffffff), y = .15f, spin = 1.5f },
            ["poison"] = new CurseDef { cols = Cols(0x70ff60, 0x307020), y = .6f, count = 8 },
        };
        // A kind listed here fires a "fire" projectile on each plain attack in OnFx; a kind not in
        // the map fires nothing.
        PROJ_COLOR = new Dictionary<string, int> { ["mage"] = 0xff8a40 };
        // Two levels: an animation group, then a skill type, then (clip, number) pairs built by
        // One or WeightedOne.
        TYPE_ANIMS = new Dictionary<string, Dictionary<string, (string, float)[]>>
        {
            ["sword"] = new Dictionary<string, (string, float)[]> { ["melee"] = One("1H_Melee_Attack_Slice_Horizontal"), ["aoe"] = WeightedOne("1H_Melee_Attack_Spin", 1.2f) },
            ["magic"] = new Dictionary<string, (string, float)[]> { ["single"] = One("Spellcast_Shoot"), ["area"] = One("Spellcast_Long") },
        };
        // The warrior alternates two one-clip attack chains, and its tripleSlash plays three clips
        // in sequence.
        CLASS_ANIM_DEF = new Dictionary<string, ClassAnimDef>
        {
            ["warrior"] = new ClassAnimDef
            {
                kinds = new[] { "sword" },
                atk = new[] { new[] { ("1H_Melee_Attack_Chop", .7f) }, new[] { ("1H_Melee_Attack_Slice_Diagonal", .7f) } },
                skills = { ["tripleSlash"] = new[] { ("1H_Melee_Attack_Slice_Diagonal", .3f), ("1H_Melee_Attack_Slice_Horizontal", .3f), ("1H_Melee_Attack_Chop", .3f) } },
            },
        };
    }

    // ================================================================== fx
    /// <summary>
    /// What the server shows of fights and actions: {k, id, to?, ...}. k = atk (id hits to), skill
    /// (s, to, all, at), dmg (v, crit, from), heal (v), die (ko ms), gather (node; none = stop),
    /// emote (em; "" = stop), aura (c, ms; 0 = off), lvl.
    /// </summary>
    void OnFx(JObject m)
    {
        // TryGetValue leaves e or tg null when an id is absent; without an actor the whole message
        // is dropped.
        ents.TryGetValue(Str(m["id"]), out var e);
        ents.TryGetValue(Str(m["to"]), out var tg);
        if (!e) return;
        // Atan2(dx, dz) gives the yaw from +Z toward +X. A target 1 unit along +X gives π/2. Both
        // r and tr are set, so the turn is immediate. A self-target is skipped.
        if (tg && tg != e) e.r = e.tr = Mathf.Atan2(tg.x - e.x, tg.z - e.z);   // face the target
        switch (Str(m["k"]))
        {
            case "atk":
            {
                // atkIdx advances on every swing, so with two chains the swings play 0, 1, 0, 1.
                if (e.actor != null && e.atkChains.Count > 0) e.actor.Play(e.atkChains[e.atkIdx++ % e.atkChains.Count]);
                string ak = SfxKind(e);
                if (ak != null && PROJ_COLOR.ContainsKey(ak) && tg) Shot(e, tg, "fire");
                // Our own swing already sounded when the request went out.
                if (e.isSelf) break;
                // Sfx takes volume before rate, so each tuple's third item is passed third. A mob
                // swing uses the second sound of its MobSfx entry.
                if (e.type == "mob") Sfx(e, MobSfx(e.kind).Item2, .8f, MobSfx(e.kind).Item3);
                else if (ak != null && ATK_SFX.TryGetValue(ak, out var a)) Sfx(e, a.Item1, a.Item3, a.Item2);
                else Sfx(e, "swing", .8f);
                break;
            }
            case "skill":
            {
                string key = Str(m["s"]); var sk = GameData["SKILLS"][key];
                // Clip choice order: the entity's clip for this exact skill, then its clip for the
                // skill's type, then its first attack chain. With none of these, the current
                // animation keeps playing.
                var anim = e.skillAnims.TryGetValue(key, out var sa) ? sa : e.typeAnims.TryGetValue(Str(sk?["type"]), out var ta) ? ta
                    : e.atkChains.Count > 0 ? e.atkChains[0] : null;
                if (anim != null) e.actor?.Play(anim);
                if (!e.isSelf) SkillSfx(e, key);
                // Skills without their own cast visual fly their projectile at the target.
                if (!SkillFx(e, key, m, tg) && sk?["projectile"] != null && tg) Shot(e, tg, Str(sk["projectile"]));
                break;
            }
            case "dmg":
            {
                bool crit = KData.Bool(m["crit"]);
                // Style of the floating number: "crit" for a critical hit, "taken" for damage to
                // ourselves, plain otherwise.
                GameHud.Instance.Number(e, KData.Num(m["v"]).ToString("0"), crit ? "crit" : e.isSelf ? "taken" : "");
                // The hit reaction plays only on a living actor with no one-shot running, so a
                // swing or fall in progress is not cut off.
                if (e.actor != null && !e.actor.dead && e.actor.oneShot == null && e.actor.hit != null) e.actor.Play(e.actor.hit);
                ents.TryGetValue(Str(m["from"]), out var by);
                string hk = SfxKind(by);
                // Mobs and the seal stone sound their own hit. Other targets sound by the
                // attacker's kind, and `by` stays null when "from" is unknown.
                if (e.type == "mob" || e.type == "stone") Sfx(e, MobSfx(e.kind).Item1, .9f, MobSfx(e.kind).Item3);
                else if (hk != null && HIT_SFX.TryGetValue(hk, out var h)) Sfx(e, h.Item1, h.Item3, h.Item2);
                else Sfx(e, "hit", .9f);
                if (e.type == "stone") e.shake = .35f;   // the seal stone wobbles under hits
                break;
            }
            case "heal":
                GameHud.Instance.Number(e, "+" + KData.Num(m["v"]).ToString("0"), "heal");
                Effects.Instance.HealFx(e.transform, e.tagH, Col(0x70ff80), Col(0xd8ffb0));
                break;
            case "die":
                e.actor?.Die();
                // ko comes in milliseconds; for example, ko = 3000 sets koUntil 3 seconds ahead.
                e.koUntil = Time.time + KData.Num(m["ko"]) / 1000f;
                Sfx(e, e.type == "player" ? "death" : MobSfx(e.kind).Item2, .9f);
                // A dead target ends auto-attack. A dead player stays targeted, while anything
                // else is cleared.
                if (target == e) { attacking = false; if (e.type != "player") target = null; }
                // A dead mob stays for its fall and then goes; snapshots leave a dying entity alone.
                if (e.type == "mob") { e.dying = true; Later(2.5f, e, () => RemoveEntity(e)); }
                break;
            case "gather":
            {
                ents.TryGetValue(Str(m["node"]), out var nd);
                // A known node sets a fresh gathering record with next = 0 and the node's prof
                // from NODES. An unknown or missing node clears it to null.
                e.gathering = nd ? new JObject { ["prof"] = Str(GameData["NODES"]?[nd.kind]?["prof"]), ["next"] = 0 } : null;
                if (nd) e.r = e.tr = Mathf.Atan2(nd.x - e.x, nd.z - e.z);
                if (e.isSelf) gatherNode = nd;
                break;
            }
            case "emote":
                PlayEmote(e, Str(m["em"]));
                break;
            case "aura":
            {
                string c = Str(m["c"]); float ms = KData.Num(m["ms"]);
                e.auras.TryGetValue(c, out var old);
                // ms <= 0 fades the old aura and drops its entry. When no aura was stored under c,
                // old is null.
                if (ms <= 0) { Effects.Instance.Fade(old); e.auras.Remove(c); break; }
                var d = CURSE_FX.TryGetValue(c, out var cd) ? cd : new CurseDef { cols = Cols(0xffe080, 0xffffff) };
                // The previous aura is handed in with the new one; its length in seconds is ms /
                // 1000, so 4000 gives 4.
                e.auras[c] = Effects.Instance.Aura(e.transform, e.tagH, d.cols, d.y, d.rMul, d.spin, d.count, d.size, ms / 1000f, old);
                break;
            }
            case "lvl":
                Effects.Instance.Pillar(e.transform, Col(0xffd060));
                if (e.isSelf) KAudio.Instance.Play("levelup");
                break;
        }
    }

    void Shot(Entity e, Entity tg, string kind)
    {
        var last = tg.transform.position;
        // last keeps the final known position. The lambda follows the live target and, after the
        // target is destroyed, keeps returning that spot.
        Effects.Instance.Projectile(PosOf(e, 1.3f), () => tg ? last = tg.transform.position : last, PCol(SfxKind(e)), kind);
    }

    /// <summary>Plays an emote of EMOTES ({clips:[[clip,speed]], hold?, up?, fix?}); "" ends a held one.</summary>
    public void PlayEmote(Entity e, string k)
    {
        if (!e || e.actor == null) return;
        // A null key is looked up as "". Any key with no EMOTES entry ends a held emote instead.
        var em = GameData["EMOTES"]?[k ?? ""];
        if (em == null)
        {
            // Plays the held emote's "up" clip, if it has one, when it ends.
            var up = e.emoteHold?["up"]; e.emoteHold = null;
            if (up != null) e.actor.Play(Str(up));
            return;
        }
        // Only an emote with "hold" is kept, so that a later end can play its "up" clip.
        e.emoteHold = em["hold"] != null ? em : null;
        e.emoteHide = true;
        if (e.avatar) e.avatar.ShowWeapon(false);
        // "fix" moves the model to a local offset, and emoteFix records that the offset was
        // applied.
        if (em["fix"] is JArray f && e.model) { e.model.transform.localPosition = new Vector3((float)f[0], (float)f[1], (float)f[2]); e.emoteFix = true; }
        var clips = new List<(string key, float speed)>();
        // A clip without a speed plays at 1.
        foreach (JArray c in em["clips"] as JArray ?? new JArray()) clips.Add((Str(c[0]), KData.Num(c.Count > 1 ? c[1] : null, 1f)));
        if (clips.Count > 0) e.actor.Play(clips.ToArray());
        if (e.emoteHold != null) e.actor.SetBase(Str(em["hold"]), 1f);
    }

    /// <summary>The duel arena: a red ring of radius r round the duel's centre.</summary>
    void DuelRing(bool on)
    {
        // Any existing ring is destroyed first, so each call rebuilds from scratch or leaves none.
        if (duelMesh) Destroy(duelMesh);
        duelMesh = null;
        if (!on || duel == null) return;
        duelMesh = Obj("duello", RingGeo(.04f), Col(0xff5040), .8f, true);
        duelMesh.transform.position = ToWorld(KData.Num(duel["x"]), KData.Num(duel["z"])) + Vector3.up * .1f;
        // The ring mesh has outer radius 1, so scaling by r gives a world radius of r, with 12
        // when r is missing.
        duelMesh.transform.localScale = Vector3.one * KData.Num(duel["r"], 12f);
    }

    // ================================================================== effect helpers
    void After(float delay, Action fn) => Later(delay, null, fn);

    GameObject Obj(string name, Mesh mesh, Color c, float alpha, bool additive)
    {
        // Alpha goes into the colour before the material is made from it.
        c.a = alpha;
        return Effects.Instance.MeshObj(name, mesh, Effects.Instance.Mat(c, additive));
    }

    static Material MatOf(GameObject g) => g.GetComponent<MeshRenderer>().sharedMaterial;

    static void SetOpacity(Material m, float a) { var c = m.color; c.a = a; m.color = c; }

    // Sparks flung out from p in random directions with an upward push, pulled down by fall.
    void Burst(Vector3 p, Color[] cols, int n = 10, float speed = 5, float life = 0.5f, float size = 1.4f, float up = 1.5f, float delay = 0, float fall = 0)
    {
        for (int i = 0; i < n; i++)
        {
            // Each spark's size is 50–100% of size.
            var s = Effects.Instance.GlowSprite(cols[i % cols.Length], size * (0.5f + UnityEngine.Random.value * 0.5f));
            s.transform.position = p;
            var mat = MatOf(s);
            var dir = new Vector3(UnityEngine.Random.value - .5f, UnityEngine.Random.value - .5f, UnityEngine.Random.value - .5f).normalized;
            // Speed is 50–100% of speed along a random unit direction, plus a fixed upward push.
            var vel = dir * speed * (0.5f + UnityEngine.Random.value * 0.5f) + Vector3.up * up;
            Effects.Instance.Custom(s, life * (0.7f + UnityEngine.Random.value * 0.6f), (f, k) =>
            {
                // Position at time t is p + vel·t − fall·t²/2; for example, fall = 9.8 at t = 0.5
                // s drops 1.225.
                s.transform.position = p + vel * f.Elapsed + Vector3.down * (fall * f.Elapsed * f.Elapsed / 2);
                // Opacity falls linearly from 1 to 0 over the spark's life.
                SetOpacity(mat, 1 - k);
            }, delay);
        }
    }

    // Unit meshes (size 1, centred) turned round +Y from a (radius, height) profile.
    static Mesh Lathe(Vector2[] prof, int seg = 16)
    {
        var v = new List<Vector3>(); var t = new List<int>(); int m = prof.Length;
        // seg + 1 rings are built, so the first and last coincide at 0 and 2π. Vertex (ring i,
        // profile point j) has index i·m + j.
        for (int i = 0; i <= seg; i++) { float a = i * Mathf.PI * 2 / seg; foreach (var p in prof) v.Add(new Vector3(Mathf.Cos(a) * p.x, p.y, Mathf.Sin(a) * p.x)); }
        // Two triangles per quad join profile points j and j + 1 across rings i and i + 1.
        for (int i = 0; i < seg; i++) for (int j = 0; j < m - 1; j++) { int a = i * m + j, b = a + m; t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b }); }
        var mesh = new Mesh(); mesh.SetVertices(v); mesh.SetTriangles(t.ToArray(), 0); mesh.RecalculateNormals();
        return mesh;
    }
    Mesh Sphere()
    {
        if (sphereMesh) return sphereMesh;
        var p = new Vector2[9];
        // Nine points run from the top (0, .5) to the bottom (0, −.5) at radius .5 around the
        // axis, which gives a unit-diameter sphere.
        for (int i = 0; i < 9; i++) p[i] = new Vector2(Mathf.Sin(i * Mathf.PI / 8) * .5f, Mathf.Cos(i * Mathf.PI / 8) * .5f);
        return sphereMesh = Lathe(p);
    }
    /// <summary>
    /// A closed base at y −.5 with radius .5, tapering to a tip at +.5. Tube is an open cylinder of
    /// the same size.
    /// </summary>
    Mesh Cone() => coneMesh ? coneMesh : coneMesh = Lathe(new[] { new Vector2(0, -.5f), new Vector2(.5f, -.5f), new Vector2(0, .5f) });
    Mesh Tube() => tubeMesh ? tubeMesh : tubeMesh = Lathe(new[] { new Vector2(.5f, -.5f), new Vector2(.5f, .5f) });

    // Flat crescent in the XZ plane round +Z: outer radius 1, width thick, arc radians wide.
    Mesh Arc(float arc, float width)
    {
        // Cached by both parameters, since meshes with the same arc but a different width differ.
        string key = arc + ":" + width;
        if (arcMeshes.TryGetValue(key, out var m)) return m;
        var v = new List<Vector3>(); var t = new List<int>(); const int seg = 24;
        for (int i = 0; i <= seg; i++)
        {
            float a = -arc / 2 + arc * i / seg, s = Mathf.Sin(a), c = Mathf.Cos(a);
            // Inner edge at radius 1 − width, outer edge at 1; angle 0 points along +Z.
            v.Add(new Vector3(s * (1 - width), 0, c * (1 - width))); v.Add(new Vector3(s, 0, c));
            if (i < seg) t.AddRange(new[] { i * 2, i * 2 + 1, i * 2 + 2, i * 2 + 1, i * 2 + 3, i * 2 + 2 });
        }
        m = new Mesh(); m.SetVertices(v); m.SetTriangles(t.ToArray(), 0);
        return arcMeshes[key] = m;
    }
    /// <summary>
    /// Cached under the thickness as text, with inner radius 1 − thick and 48 segments.
    /// </summary>
    Mesh RingGeo(float thick) => ringMeshes.TryGetValue(thick + "", out var m) ? m : ringMeshes[thick + ""] = Effects.Ring(1 - thick, 48);

    // ================================================================== HUD requests
    /// <summary>Sends a request built with KData.O; its "type" is the message type.</summary>
    public void NetSend(JObject o)
    {
        // Moves "type" to the "t" field that Send receives.
        if (o["type"] != null) { o["t"] = o["type"]; o.Remove("type"); }
        Send(o);
    }
    /// <summary>
    /// Empty names are not sent; GuildDonate likewise sends nothing for n ≤ 0.
    /// </summary>
    public void FriendInvite(string name) { if (!string.IsNullOrEmpty(name)) Send("freq", "name", name); }
    public void GuildCreate(string name) => Send("gcreate", "name", name);
    public void GuildDonate(int n) { if (n > 0) Send("gdonate", "n", n); }
}
