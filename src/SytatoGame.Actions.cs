/*
 * Handles the local character's actions: skill casts, aiming for area skills, the Escape key,
 * emotes, chat, and walking on its own to NPCs, quest goals and pen doors. The methods share the
 * partial class's goal fields (moveGoal, npcGoal, gateGoal, nodeGoal, target, attacking). Each
 * entry point clears or sets these fields before PlanRoute reads them through CurGoal and stores
 * an A* path in route. A skill out of range sends nothing; it only records pendingSkill or
 * groundCast. Area skills go from StartAim to UpdateAim, which moves the marker, and then to
 * AimCast, which casts at once through CastGround or stores a deferred groundCast.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

public partial class SytatoGame : MonoBehaviour
{
    // ---- girdi ----
    /// <summary>Yetenek atar: tek tıkta otomatik kurallar — uzağa çağırınca hedefe yürüyüp vurur, mana yetmiyorsa sebebini söyler.</summary>
    public void UseSkill(int i)
    {
        if (!self) return;
        // If the class cannot fight with the current equipment, show a message, play the error
        // sound and stop before any other check.
        if (!CanFightNow()) { GameHud.Instance.Sys($"{ClassName} yalnızca {WeaponWord} ile saldırabilir; silahını kuşan."); KAudio.Instance.Play("error"); return; }
        var key = KData.SkillKey(ClassId, i);
        var sk = GameData["SKILLS"][key];
        // KData.SkillLevels[i] is the level at which slot i unlocks. Below that level the method
        // reports it and returns without checking mana.
        if ((KData.Num(MyState["level"]) < KData.SkillLevels[i])) { GameHud.Instance.Sys($"{KData.Str(sk["name"])} {KData.SkillLevels[i]}. seviyede açılır."); return; }
        // SkillCost is given maxMp, so the mana cost can scale with the pool size.
        if (KData.Num(MyState["mp"]) < KData.SkillCost(sk, KData.Num(MyState["maxMp"]))) { GameHud.Instance.Sys("Yeterli mana yok."); return; }
        // The cooldown is read here, but non-ground skills check it only at the end. A skill that
        // is still cooling down can therefore still start a chase toward a distant target.
        float cd = KData.Num(MyState["cds"]?[key]);
        // Ground skills do not use targeting. A cooldown blocks them, pressing the same slot while
        // aiming cancels the aim, and otherwise aiming starts.
        if (KData.Bool(sk["ground"])) { if (cd > 0) return; if (aim != null && aim.i == i) { CancelAim(); return; } StartAim(i, sk); return; }
        string t = Str(sk["type"]);
        // Atılabilir tek hedef yoksa dövüşü başlatırız: seçili düşman varsa ona, yoksa menzildeki en yakın mora.
        bool needsTarget = t is "single" or "dash" or "area";
        // For single and area skills, SpaceAttack tries to pick an enemy when none is selected.
        // Dash is left out, so it never picks a target by itself.
        if (needsTarget && t != "dash" && !IsEnemy(target)) SpaceAttack();
        // Checked again after SpaceAttack, because that call may have failed to find an enemy.
        if (needsTarget && !IsEnemy(target)) { GameHud.Instance.Sys(t == "dash" ? $"{KData.Str(sk["name"])} için önce bir hedef seç." : "Önce bir hedef seç."); return; }

        // Otomatik dövüş: hedef çok uzaktaysa önce yürü, menzile girince kendiliğinden vur (Tibia/Lineage tarzı).
        bool fightable = needsTarget || ((t == "melee" || t == "aoe") && IsEnemy(target));
        float need = KData.Num(sk["range"], 3f);
        if (fightable && target)
        {
            float d = target.Dist(self);
            // Example: a single skill with range 3 gives 3 + 0.6 = 3.6, or 3 + 5 = 8 against a
            // boss. For melee with range 3 and MyRange 1.5, min(3, 2.5) + 0.6 = 3.1.
            float goal = (needsTarget ? need : Mathf.Min(need, MyRange + 1f)) + (target.boss ? 5f : 0.6f);
            if (d > goal)
            {
                // Out of reach: store the slot in pendingSkill and turn on attacking. moveGoal is
                // cleared so the goal becomes the target. Nothing is sent and no cooldown is used.
                pendingSkill = i; attacking = true; moveGoal = null;
                return;   // menzile girince kendiliğinden vurur (Tick'te)
            }
        }
        if (cd > 0) return;
        // Casting cancels every walk goal, so the character stops travelling.
        moveGoal = null; npcGoal = gateGoal = doorGoal = pickGoal = null;
        // castUntil lasts 1.2 s for heals and 0.65 s for all other casts.
        castUntil = Time.time + (t == "heal" ? 1.2f : 0.65f);
        if (t == "cure")
        {
            // The target counts as the player's own only if it is a player of the same race.
            bool own = target && target.type == "player" && target.race == race;
            SendMove();
            Send("skill", "s", i, "id", own ? target.id : (object)null);   // kendi oyuncun varsa onu, yoksa sunucu kendini arıtır
            SkillSfx(self, key); return;
        }
        // The new facing is set before SendMove, so the move message carries it ahead of the skill
        // message.
        if (t == "melee" && IsEnemy(target)) self.r = Mathf.Atan2(target.x - self.x, target.z - self.z);  // vururken düşmana dön
        SendMove();
        // Sağlık: kendi oyuncun hedefliyiz onu iyileştir, değilse kendi üstüne yaz.
        bool ally = target && target.type == "player" && target.race == race;
        // A heal sends an id only for a same-race player and null otherwise. Every other type
        // sends whatever target is selected, or null.
        Send("skill", "s", i, "id", t == "heal" ? (ally ? target.id : (object)null) : (target ? target.id : (object)null));
        SkillSfx(self, key);
    }

    /// <summary>Alan büyüsü nişan aracı: merkez imleci izler, menzilde kendi renginde, yetersizse kırmızı, sol tıkta atar.</summary>
    void StartAim(int i, JToken sk)
    {
        // Any earlier marker is destroyed first, so only one aim marker exists at a time.
        CancelAim();
        var go = new GameObject("nisan");
        var fire = Str(sk["rain"], "") == "fire";
        var hot = fire ? Col(0xff8a40) : Col(0x8ad8ff);
        var body = hot; body.a = 0.95f; var faint = hot; faint.a = 0.18f;
        var halka = Effects.Instance.MeshObj("halka", Effects.Ring(.93f, 64), Effects.Instance.Mat(body, false, false, true), go.transform);
        var doldur = Effects.Instance.MeshObj("dolgu", Effects.RingFill, Effects.Instance.Mat(faint, false, false, true), go.transform);
        // The fill is scaled to the ring's 0.93 radius so the two line up. The parent's radius
        // scale, 5 by default, then sizes both together.
        doldur.transform.localScale = Vector3.one * .93f;
        go.transform.localScale = Vector3.one * KData.Num(sk["radius"], 5f);
        // The marker stays hidden until UpdateAim finds a ground point under the cursor.
        go.SetActive(false);
        // The two materials are kept so UpdateAim can recolour them, and col holds the in-range
        // colour to restore.
        aim = new AimState { i = i, sk = sk, mesh = go, mats = new[] { MatOf(halka), MatOf(doldur) }, col = hot };
        GameHud.Instance.Toast($"{KData.Str(sk["name"])}: alanı seç (sol tık at, sağ tık vazgeç)", "#8ad8ff");
    }

    void UpdateAim()
    {
        var a = aim;
        if (a == null || !self || Mouse.current == null) return;
        // GroundHit returns a 2D point whose y component is the world z.
        var hit = GroundHit(Mouse.current.position.ReadValue());
        if (hit == null) { a.mesh.SetActive(false); return; }
        // ok is true when the distance is within the skill range, which defaults to 20.
        a.x = hit.Value.x; a.z = hit.Value.y; a.ok = self.Dist(a.x, a.z) <= KData.Num(a.sk["range"], 20f);
        a.mesh.transform.position = ToWorld(a.x, a.z) + Vector3.up * .25f;
        var hot = a.ok ? a.col : Col(0xff3a2a);   // menzil dışı kırmızı gösterilir
        // Both materials are recoloured while keeping their fixed alphas: 0.95 for the ring and
        // 0.18 for the fill.
        hot.a = .95f; a.mats[0].color = hot;
        hot.a = .18f; a.mats[1].color = hot;
        a.mesh.SetActive(true);
    }

    void AimCast()
    {
        var a = aim;
        // A click is ignored, and the aim stays open, while the marker is hidden because the
        // cursor is not over ground.
        if (a == null || !a.mesh.activeSelf) return;
        // The values are copied before CancelAim sets aim to null.
        int i = a.i; float x = a.x, z = a.z, range = KData.Num(a.sk["range"], 20f);
        CancelAim();
        // The 0.3 margin defers borderline casts: with range 20, a distance of 19.8 is more than
        // 19.7. groundCast packs the slot into x and the ground x, z into y, z, and clears
        // walking, attacking and the route.
        if (self.Dist(x, z) > range - .3f) { groundCast = new Vector3(i, x, z); moveGoal = null; attacking = false; route = null; return; }
        CastGround(i, x, z);
    }

    void CastGround(int i, float x, float z)
    {
        // Clearing groundCast keeps a deferred cast from repeating after it has been sent.
        groundCast = null; moveGoal = null;
        self.r = Mathf.Atan2(x - self.x, z - self.z);
        castUntil = Time.time + .65f; SendMove();
        // The coordinates are passed through Round before sending.
        Send("skill", "s", i, "x", Round(x), "z", Round(z));
        SkillSfx(self, KData.SkillKey(ClassId, i));
    }

    /// <summary>Browser Esc ile çağırır: önce açık nişanı kapatır, otomatik saldırıyı bırakır, o da yoksa ayarlara döner.</summary>
    public void WebEscape()
    {
        // The order matters: an open aim is closed first, then the target, and only then do
        // settings open.
        if (CancelAim()) return;
        if (target) { target = null; attacking = false; return; }
        KWebHud.Settings();
    }

    /// <summary>
    /// Returns whether an aim was actually cancelled, which lets WebEscape stop at the first step.
    /// </summary>
    bool CancelAim()
    {
        if (aim == null) return false;
        Object.Destroy(aim.mesh);
        aim = null;
        return true;
    }

    // ---- isteğe bağlı çok oyunculu: diğer oyuncular ----
    /// <summary>Serbest el: hedeften bağımsız, tek tuşluk emote.</summary>
    public void Emote(string k)
    {
        // Only a living character can emote. Movement and auto-attack stop, but the target stays
        // selected.
        if (!self || self.actor == null || self.actor.dead) return;
        moveGoal = null; route = null; attacking = false; npcGoal = null;
        Send("emote", "k", k);
    }

    /// <summary>
    /// Empty or whitespace-only messages are dropped without sending.
    /// </summary>
    public void Say(string text) { if (!string.IsNullOrWhiteSpace(text)) Send("chat", "m", text); }

    //---- Otomatik yürüyüş: A* ile engellerin etrafından dolaş ----
    Vector2? CurGoal(Entity goal) => goal ? goal.Position : moveGoal ?? (npcGoal ? npcGoal.Position : gateGoal ? gateGoal.Position
        : attacking && target ? target.Position : (Vector2?)null);

    /// <summary>Hedef değişince A* ile dolaşma rotasını hazırlar. Rota yoksa çizgi kalkar, düz yürünür.</summary>
    public async void PlanRoute(bool dots = true, Entity goal = null)
    {
        // routeSeq numbers each request and zone is captured, so the checks after the await can
        // detect stale results. CurGoal never reads nodeGoal, pickGoal or doorGoal; callers pass
        // such goals through goal.
        var g = CurGoal(goal); int seq = ++routeSeq; var z = zone;
        routeDots = dots;
        // With no goal, no character or no navigator, the route and pending flag are cleared and
        // the player walks straight.
        if (g == null || !self || nav == null) { route = null; routePending = 0; return; }
        routePending = seq;
        var p = await nav.FindPathAsync(self.Position, g.Value);
        // A newer PlanRoute call has started, so this result is dropped and routePending is left
        // to the newer call.
        if (seq != routeSeq) return;
        routePending = 0;
        if (zone != z || CurGoal(goal) != g) return;   // A* beklerken hedef ya da bölge değiştiyse yayınlama — komşu bölgenin yolu olmasın
        route = p;
    }

    public bool GoToNpc(string type)
    {
        if (!self) return false;
        // Race 1 looks for ids starting with n_e_; every other race uses n_w_.
        var want = race == 1 ? "n_e_" : "n_w_";   // kendi ırkının köyündeki NPC
        Entity pick = null; float best = float.MaxValue;   // kendi köyünde yoksa en yakın aynı türe gidiyoruz
        foreach (var e in ents.Values)
            if (e && e.type == "npc" && e.npcType == type)
            {
                // An NPC in the player's own village wins at once and ends the loop. Otherwise the
                // nearest NPC of that type seen so far is kept.
                if (e.id.StartsWith(want)) { pick = e; break; }
                float d = e.Dist(self); if (d < best) { best = d; pick = e; }
            }
        if (!pick) return false;
        ClearGoals(); target = null; attacking = false;
        npcGoal = pick; PlanRoute(dots: false);
        return true;
    }

    /// <summary>Yol bulma tanı metni: konum, hedef, rota, kapıya giden yol ve çevredeki yürünebilirlik.</summary>
    public string NavDebug()
    {
        if (!self || nav == null) return "self/nav yok";
        var sb = new System.Text.StringBuilder();
        sb.Append($"poz {self.x:0.0},{self.z:0.0} walk={nav.Walkable(self.x, self.z)} goal={(gateGoal ? "gate" : npcGoal ? "npc" : moveGoal != null ? "move" : "-")} route={(route==null?"null":route.Count.ToString())} pending={routePending}");
        Entity gate = null;
        // If there are several gates, the last one found is used.
        foreach (var e in ents.Values) if (e && e.type == "gate") gate = e;
        if (gate)
        {
            // This search runs synchronously and lists at most the first 6 points of the path.
            var path = nav.FindPath(self.Position, gate.Position);
            sb.Append($" | kapı {gate.x:0},{gate.z:0} yol={(path==null?"YOK": path.Count+" nokta: "+string.Join(" ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(path,6), v=>$"({v.x:0},{v.y:0})")))}");
        }
        // Eight walkability samples at 45° steps, 1.5 units out: k=0 points along +z and k=2 along
        // +x.
        for (int k = 0; k < 8; k++)
        {
            float ang = k * Mathf.PI / 4; float px = self.x + Mathf.Sin(ang) * 1.5f, pz = self.z + Mathf.Cos(ang) * 1.5f;
            sb.Append($" {k}:{(nav.Walkable(px,pz)?1:0)}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Clearing the other goals first makes npcGoal the one CurGoal picks.
    /// </summary>
    public void GoNpc(Entity n) { ClearGoals(); target = null; attacking = false; npcGoal = n; PlanRoute(); }

    public void WalkTo(Vector2 p) { ClearGoals(); target = null; attacking = false; moveGoal = p; PlanRoute(); }

    public void GotoQuest(string id) { route = null; GotoQuestRaw(id); PlanRoute(); }   // tıklanan hedefe götüren görev — rotayı sıfırla, değilse o konuma kalan eski nokta dolanırdı
    void GotoQuestRaw(string id)
    {
        var ctx = new QuestContext { Game = this, id = id };
        var q = KData.Shared["QUEST_BY_ID"]?[ctx.id]; if (q == null || !self) return;
        var g = q["goal"];
        string t = Str(g?["type"]);
        ctx.act = quests?["active"] as JObject;
        bool activeThis = ctx.act != null && Str(ctx.act["id"]) == ctx.id;
        // The quest is done when it is the active talk quest, or when the counter n reaches count
        // (default 1). For example, with count 10 and n 10 it is done.
        bool done = activeThis && (t == "talk" || KData.Num(ctx.act["n"]) >= KData.Num(g?["count"], 1f));
        ctx.Hud = GameHud.Instance;

        // Finished quests, talk quests and quests that are not active all send the player to the
        // elder.
        if (done || t == "talk" || !activeThis)
        {
            ctx.TravelToElder();
            return;
        }
        if (t == "kill" || t == "gather" || t == "loot")
        {
            var kind = Str(g["kind"]);
            // The nearest mob within 40 units whose base kind matches becomes the attack target.
            var m = NearestMob(e => KData.MobBase(e.kind) == kind, 40);
            if (m) { ctx.ClearGoals(); target = m; attacking = true; return; }   // bölgede yoksa kamp noktasına otomatik yürü
            JToken pick = null; float bd = float.MaxValue;
            // Searches only the current zone's camps and matches the minion, the chief, or the
            // chief's base kind.
            foreach (var c in KData.Shared["MOB_CAMPS"]?[zone] as JArray ?? new JArray())
                if (Str(c["minion"]) == kind || Str(c["chief"]) == kind || KData.MobBase(Str(c["chief"])) == kind)
                { float d = Vector2.Distance(new Vector2(KData.Num(c["x"]), KData.Num(c["z"])), self.Position); if (d < bd) { bd = d; pick = c; } }
            if (pick == null) { ctx.Hud.Sys($"{Str(KData.Shared["MOBS"]?[kind]?["name"])} bu bölgede yok; ışınlanma kapısını kullan."); ctx.GoToGateway(); return; }
            ctx.ClearGoals();
            // huntKind records which mob kind this walk is hunting.
            moveGoal = new Vector2(KData.Num(pick["x"]), KData.Num(pick["z"])); huntKind = kind;
            ctx.Hud.Sys($"{Str(pick["name"])} bölgesine gidiliyor.");
            return;
        }
        if (t == "stone")
        {
            var s = NearestMob(e => e.kind == "stone", 400f);   // mühür taşı
            if (s) { ctx.ClearGoals(); target = s; attacking = true; return; }
            // The stone list is used only when the HUD's list belongs to the current zone. Each
            // entry holds [x, z].
            var list = Str(ctx.Hud.stones?["zone"]) == zone ? ctx.Hud.stones["list"] as JArray : null;
            if (list == null || list.Count == 0) { ctx.Hud.Sys("Bu bölgede şu an Mühür Taşı yok; biraz sonra yeniden çıkar ya da başka bölgeye geç."); return; }
            var near = System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Select(list, x => new Vector2(KData.Num(x[0]), KData.Num(x[1]))),
                ctx.DistanceToSelf));
            ctx.ClearGoals();
            moveGoal = near; ctx.Hud.Sys("En yakın Mühür Taşı'na gidiliyor (büyük haritada işaretli).");
            return;
        }
        if (t == "upgrade") { ctx.GoToNpcOfType("smith"); return; }
        if (t == "craft")
        {
            var prof = Str(g["prof"]);
            ctx.GoToNpcOfType(prof == "alch" ? "alchemist" : prof == "cook" ? "cook" : "crafter");
            return;
        }
        if (t == "res")
        {
            var item = Str(g["item"]);
            var nodes = new HashSet<string>();
            // Fish quests match nodes flagged fish. All others match the item the node gives.
            foreach (var p in ((JObject)KData.Shared["NODES"]).Properties())
                if (item == "fish" ? KData.Bool(p.Value["fish"]) : Str(p.Value["item"]) == item) nodes.Add(p.Name);
            Entity pick = null; float best = float.MaxValue;
            foreach (var e in ents.Values)
                if (e && e.type == "node" && nodes.Contains(e.kind) && e.avail)
                { float d2 = e.Dist(self); if (d2 < best) { best = d2; pick = e; } }
            if (pick) { ctx.ClearGoals(); nodeGoal = pick; target = pick;
                // A route is planned only beyond 10 units. The node is passed as goal because
                // CurGoal does not read nodeGoal.
                if (best > 10) PlanRoute(dots: false, goal: pick); return; }
            ctx.Hud.Sys(Str(g["prof"]) == "fish" ? "Balık Tutma Yeri bu bölgede yok; Orta Diyar ya da Bereket Vadisi'ndeki köprülere git." : "Bu kaynak yalnızca Bereket Vadisi'nde; ışınlanma kapısından Bereket Vadisi'ne git.");
            ctx.GoToGateway();
            return;
        }
        // Boss quests walk to 20 units short of the arena on z, but only inside the dungeon.
        // Anywhere else they fall through to the gateway.
        if (t == "boss" && zone == "dungeon")
        {
            var a = KData.Zone("dungeon")?["arena"];
            ctx.ClearGoals(); moveGoal = new Vector2(KData.Num(a?["x"]), KData.Num(a?["z"]) - 20);
            return;
        }
        ctx.GoToGateway();
    }

    void AutoDoor(Entity s)
    {
        if (zone != "vadi" || GameData["PENS"] is not JArray pens) return;
        // This goal order differs from CurGoal: it also includes pickGoal and nodeGoal but leaves
        // out gateGoal.
        var to = moveGoal ?? (attacking && target ? target.Position : npcGoal ? npcGoal.Position : pickGoal ? pickGoal.Position : nodeGoal ? nodeGoal.Position : (Vector2?)null);
        // doorAt limits requests to one burst every 2 s.
        if (to == null || Time.time < doorAt) return;
        foreach (JToken p in pens)
            {
                string id = Str(p["id"]);
                if (doorState.TryGetValue(id, out var open) && open) continue;
                var gate = p["gate"];
                // Hedefle aramızda bir ağıl sınırı varsa geçilmesi gereken kapıyı aç
                if (s.Dist((float)gate["x"], (float)gate["z"]) > KData.DOOR_RANGE) continue;   // yalnız yakındaki kapılar
                float px = (float)p["x"], pz = (float)p["z"], ph = (float)p["h"];
                // Square test with half-size h: for px 10 and ph 4, x must be between 6 and 14,
                // exclusive.
                bool inside(float x, float z) => Mathf.Abs(x - px) < ph && Mathf.Abs(z - pz) < ph;
                if (inside(s.x, s.z) == inside(to.Value.x, to.Value.y)) continue;
                // The loop does not stop after a send, so several nearby doors can be requested in
                // one call.
                doorAt = Time.time + 2f;
                Send("door", "id", id);
            }
    }
}
