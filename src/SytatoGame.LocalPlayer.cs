/*
 * Drives the locally controlled character each frame. UpdateSelf turns held keys, or the first
 * pending goal (NPC, resource node, gate, door, pickup, attack target, ground-targeted skill, move
 * point), into a wanted velocity. It may bend that velocity along a planned route, tries a fan of
 * steering angles against the walkable grid, and regularly reports position and facing to the
 * server. UpdateCamera orbits the camera behind the character and pulls it in when terrain or
 * obstacle boxes block the view. UpdateSelRing pulses a ring under the target, and the remaining
 * helpers play sounds or defer effects until their entity is confirmed still registered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;


public partial class SytatoGame : MonoBehaviour {
    // ---------------- local player ----------------

    void UpdateSelf(Entity s, float dt) {
        var hud = GameHud.Instance;
        // While the chat box has focus, every key check below is skipped, so typed letters neither
        // move the character nor turn the camera.
        bool typing = hud.typing;
        float k = 0f, mz = 0f;
        if (!typing) {
            // mz is the forward/back axis and k the strafe axis; left is positive k.
            if (Held("up")) mz += 1;
            if (Held("down")) mz -= 1;
            if (Held("left")) k += 1;
            if (Held("right")) k -= 1;
            // The camera turns at 1.8 radians per second and zooms at 14 units per second, kept
            // within 5 to 30.
            if (Held("camL")) yaw += dt * 1.8f;
            if (Held("camR")) yaw -= dt * 1.8f;
            if (Held("zoomIn")) distance = Mathf.Clamp(distance - dt * 14f, 5f, 30f);
            if (Held("zoomOut")) distance = Mathf.Clamp(distance + dt * 14f, 5f, 30f);
        }
        // Walk speed comes from the server state, defaulting to 8 units per second.
        float maxSp = KData.Num(MyState["speed"], 8f);
        Vector2? vel = null;
        if (Time.time < castUntil) { k = 0; mz = 0; }

        if (k != 0 || mz != 0) {
            // Any walk key cancels every automatic goal at once.
            attacking = false; moveGoal = null; pendingSkill = null; npcGoal = null; pickGoal = null; gateGoal = null; doorGoal = null; nodeGoal = null; groundCast = null;
            // Forward and right come from the camera yaw. With yaw 0, forward is (0,-1) and right
            // (1,0), so up gives (0,-1) and left gives (-1,0).
            float fx = -Mathf.Sin(yaw), fz = -Mathf.Cos(yaw), rx = -fz, rz = fx;
            vel = new Vector2(fx * mz - rx * k, fz * mz - rz * k);
        } else if (npcGoal) {
            var g = npcGoal;
            // Each approach stops a margin short of the server range, here 1.5, so the final
            // position is comfortably inside it.
            if (g.Dist(s) > KData.NPC_RANGE - 1.5f) {
                vel = g.Position - s.Position;
            } else {
                // Facing uses Atan2(dx, dz), matching the movement below where heading 0 points
                // along +z.
                s.r = Mathf.Atan2(g.x - s.x, g.z - s.z);
                npcGoal = null;
                // The final position goes out before the interaction, so the server judges range
                // from where we actually stopped.
                SendMove();
                hud.OpenNpc(g.npcType, g.npcName, g);
                npcOpen = g;
            }
        } else if (nodeGoal) {
            var g = nodeGoal;
            if (g.Dist(s) > KData.GATHER_RANGE - 0.9f) {
                vel = g.Position - s.Position;
            } else {
                s.r = Mathf.Atan2(g.x - s.x, g.z - s.z);
                nodeGoal = null;
                SendMove();
                JToken def = GameData["NODES"][g.kind];
                // A depleted node only prints a message (a different one for wood) and sends no
                // gather request.
                if (!g.avail) hud.Sys(Str(def["prof"], "") == "wood" ? Str(def["name"], "") + " kesildi; biraz sonra yeniden büyür." : Str(def["name"], "") + " tükendi; biraz sonra yeniden büyür.");
                else Send("gather", "id", g.id);
            }
        } else if (gateGoal) {
            var g = gateGoal;
            if (g.Dist(s) > KData.GATE_RANGE - 2f) {
                vel = g.Position - s.Position;
            } else {
                gateGoal = null;
                doorGoal = null;
                SendMove();
                hud.OpenTeleport(g.gateId);
            }
        } else if (doorGoal) {
            var g = doorGoal;
            if (g.Dist(s) > KData.DOOR_RANGE - 1f) {
                vel = g.Position - s.Position;
            } else {
                doorGoal = null;
                s.r = Mathf.Atan2(g.x - s.x, g.z - s.z);
                SendMove();
                Send("door", "id", g.penId);
            }
        } else if (pickGoal) {
            var g = pickGoal;
            if (g.Dist(s) > KData.PICKUP_RANGE - 1f) {
                vel = g.Position - s.Position;
            } else {
                pickGoal = null;
                s.r = Mathf.Atan2(g.x - s.x, g.z - s.z);
                SendMove();
                Send("open", "id", g.id);
            }
        } else if (attacking && IsEnemy(target) && !CanFightNow()) {
            attacking = false;
            pendingSkill = null;
            hud.Sys(ClassName + " yalnızca " + WeaponWord + " ile saldırabilir; silahını kuşan.");
            KAudio.Instance.Play("error", 1f, 1f, 40f);
        } else if (attacking && IsEnemy(target)) {
            var tgt = target;
            float d = tgt.Dist(s);
            // A queued skill slot switches the approach range to that skill's range minus 0.5
            // (default 3).
            JToken sk = pendingSkill is int cp ? GameData["SKILLS"][KData.SkillKey(ClassId, cp)] : null;
            float range = sk != null ? KData.Num(sk["range"], 3f) - 0.5f
                : MyRange + (tgt.type == "stone" ? 2.2f : tgt.boss ? 5f : 0.6f);
            if (d > range) {
                vel = tgt.Position - s.Position;
            } else {
                s.r = Mathf.Atan2(tgt.x - s.x, tgt.z - s.z);
                if (sk != null) {
                    int si = (int)pendingSkill;
                    pendingSkill = null;
                    UseSkill(si);
                } else if ((Time.time - lastAtkReq) * 1000f > KData.Num(MyState["atkCd"], KData.Num(GameData["CLASSES"][ClassId]?["atkCd"], 1000f))) {
                    lastAtkReq = Time.time;
                    SendMove();
                    Send("atk", "id", tgt.id);
                    var atkKind = SfxKind(s);
                    // The table tuple's third item is the volume and its second the rate.
                    if (atkKind != null && ATK_SFX.TryGetValue(atkKind, out var sfx)) KAudio.Instance.Play(sfx.Item1, sfx.Item3, sfx.Item2, 150f);
                    else KAudio.Instance.Play(s.avatar && s.avatar.weaponKind == "magic" ? "spell" : "swing", 0.8f, 1f, 150f);
                }
            }
        } else if (attacking) {
            // The target is gone or no longer an enemy, so the attack state ends.
            attacking = false;
        } else if (groundCast.HasValue) {
            var gc = groundCast.Value;
            // groundCast packs the skill slot in x and the target point in y and z.
            var gsk = GameData["SKILLS"][KData.SkillKey(ClassId, (int)gc.x)];
            if (s.Dist(gc.y, gc.z) <= KData.Num(gsk["range"], 20f) - 0.5f) CastGround((int)gc.x, gc.y, gc.z);
            else vel = new Vector2(gc.y - s.x, gc.z - s.z);
        } else if (moveGoal is Vector2 g2) {
            // A move point counts as reached within 0.6 units.
            if (Vector2.Distance(g2, s.Position) < 0.6f) moveGoal = null; else vel = g2 - s.Position;
        }

        // --- path following; manual movement cancels it. ---
        bool man = !typing && WalkKeys();
        // A route is dropped once nothing wants to move, or when walk keys take over.
        if (route != null && (vel == null || man)) route = null;
        else if (route != null && vel != null) {
            while (route.Count > 1 && Vector2.Distance(route[0], s.Position) < 2.6f) route.RemoveAt(0);
            var corner = route[0];
            // Near the last corner the route is dropped, so the next frame steers straight at the
            // goal.
            if (route.Count == 1 && Vector2.Distance(corner, s.Position) < 3f) route = null;  // task goal decides
            else vel = corner - s.Position;
        }

        // In this zone, while on a route or hunting, the nearest closed pen door within range is
        // opened, at most once every 1.2 seconds; the door the walk goes to opens itself on arrival.
        if (vel is Vector2 v && zone == "vadi") {
            // Hunt / route walking: open any pen door in the way.
            if (route != null || huntKind != null)
            if (Time.time - doorTryAt > 1.2f) {
                // Only the first match is tried: a door that is not the walk goal, not recorded as
                // open and within DOOR_RANGE. Stamping doorTryAt throttles further tries.
                foreach (var e in ents.Values)
                    if (e.type == "door" && e != doorGoal && !(doorState.TryGetValue(e.penId, out var oo) && oo) && e.Dist(s) <= KData.DOOR_RANGE) {
                        doorTryAt = Time.time;
                        SendMove();
                        Send("door", "id", e.penId);
                        break;
                    }
            }
        }

        selfMoving = false;
        if (Time.time < castUntil) vel = null;  // rooted while casting
        if (vel is Vector2 step && step.magnitude > 0.001f) {
            float spd = maxSp * dt;
            // desired is the heading angle of the wanted step, 0 along +z.
            float desired = Mathf.Atan2(step.x, step.y);
            // Standing in a wall: free the way out first.
            float[] offs = man ? new[] { 0f, 0.4f, -0.4f, 0.8f, -0.8f, 1.2f, -1.2f }
                : new[] { steer, 0f, 0.6f, -0.6f, 1.2f, -1.2f, 1.8f, -1.8f };
            // When the current spot is already unwalkable, any candidate is accepted so the
            // character can leave it.
            bool stuck = !Walkable(s.x, s.z);
            bool moved = false;
            float ba = desired;
            foreach (float off in offs) {
                ba = desired + off;
                // nav.Resolve may adjust the candidate point; without a nav grid the raw point is
                // used.
                Vector2 to = nav != null
                    ? nav.Resolve(s.x + Mathf.Sin(ba) * spd, s.z + Mathf.Cos(ba) * spd)
                    : new Vector2(s.x + Mathf.Sin(ba) * spd, s.z + Mathf.Cos(ba) * spd);
                float step2 = Vector2.Distance(to, s.Position);
                if (Walkable(to.x, to.y) || stuck) {
                    // A candidate must cover over a quarter (manual) or half (automatic) of a full
                    // step. At speed 8 and dt 1/60 the automatic minimum is about 0.067 units,
                    // which rejects tiny slides along walls.
                    if (step2 > spd * (man ? 0.25f : 0.5f)) {
                        s.x = to.x; s.z = to.y; moved = true;
                        if (man) break;  // manual otomatiksiz birebir: ilk birakilabilir adim
                        // The working offset is kept so the next frame starts from it.
                        steer = off; break;
                    }
                }
            }
            if (moved) selfMoving = true; else {
                steer = 0f;
                if (route != null) {
                    // Walked into where the route thinks it open - re-plan (a pen just
                    // closed, or the wall isn't where the snapshot says).
                    if (Time.time - replanAt > 0.8f) { replanAt = Time.time; PlanRoute(routeDots, null); }
                } else if (moveGoal is Vector2) {
                    // Cancel an unreachable move goal, otherwise running into a wall
                    // keeps us "walking" forever. A pending route isn't unreachable.
                    if (routePending == 0) moveGoal = null;
                }
            }
            // About 1.5 times per second on average the remembered offset resets so the walk
            // straightens.
            if (steer != 0f && UnityEngine.Random.value < dt * 1.5f) steer = 0f;  // straighten now and then
            // The smoothing factor 1 - exp(-14 dt) is about 0.21 per frame at 60 fps; automatic
            // walking faces the direction actually taken.
            s.r = LerpAngle(s.r, man ? desired : ba, 1 - Mathf.Exp(-dt * 14f));
        }

        // Report our position and facing while they change.
        if (Time.time - lastSend > 0.05f) {
            lastSend = Time.time;
            // A report goes out only when the character moved or turned since the last one.
            if (selfMoving || lastSentR != s.r)
                SendMove();
            lastSentR = s.r;
        }
    }

    void UpdateCamera(Entity s, float dt) {
        if (!cam) return;
        // Auto-camera eases yaw toward s.r + π, putting the camera behind the facing, unless back,
        // strafe or camera keys are held.
        if (camAuto && selfMoving && !Held("left") && !Held("right") && !Held("down") && !Held("camL") && !Held("camR"))
            yaw = LerpAngle(yaw, s.r + Mathf.PI, 1 - Mathf.Exp(-dt * 2.4f));
        // The camera aims at a point 1.7 units above the ground under the character.
        float feet = Height(s.x, s.z) + 1.7f;
        float cp = Mathf.Cos(pitch);
        var ctr = s.Position;
        // Pitch splits the distance into a horizontal part (cos) and a height part (sin).
        var wantWp = ctr + new Vector2(Mathf.Sin(yaw), Mathf.Cos(yaw)) * cp * distance;
        var wantWy = feet + Mathf.Sin(pitch) * distance;
        // Occlusion: pull in when the blocker grid or an obstacle box lies between
        // camera and character. Refreshed every third frame.
        if (++camFrame % 3 == 0 && nav != null) {
            float t = nav.FirstHit(ctr, wantWp, Height, feet, wantWy);
            // A negative hit value means nothing blocks; the grid hit is divided by cos pitch,
            // floored at 0.2, before comparing with the box hit.
            float hnd = t >= 0f ? t / Mathf.Max(0.2f, cp) : -1f;
            float ot = ObstacleBoxes.FirstHit(new Vector3(ctr.x * FacingScale, feet, ctr.y * Scale), new Vector3(wantWp.x * FacingScale, wantWy, wantWp.y * Scale));
            if (ot >= 0f && (hnd < 0f || ot < hnd)) hnd = ot;
            // The nearer hit minus 0.6, at least 3, caps the distance until the next refresh; no
            // hit removes the cap.
            camClamp = hnd >= 0f ? Mathf.Max(3f, hnd - 0.6f) : (float?)null;
        }
        float want = camClamp.HasValue ? Mathf.Min(camClamp.Value, distance) : distance;
        // A negative camD marks the first frame, which snaps instead of easing.
        if (camD < 0) camD = want;
        // Distance shrinks fast (rate 18) when blocked and grows back slowly (rate 3).
        camD += (want - camD) * (1 - Mathf.Exp(-dt * (want < camD ? 18 : 3)));
        var hp = ctr + new Vector2(Mathf.Sin(yaw), Mathf.Cos(yaw)) * cp * camD;
        float wy = feet + Mathf.Sin(pitch) * camD;
        // Keep the camera above the terrain under it.
        float ground = Height(hp.x, hp.y) + 1f;
        // The camera is kept at least 1 unit above the terrain under it.
        if (wy < ground) wy = ground;
        var tp = new Vector3(hp.x * FacingScale, wy, hp.y * Scale);
        var head = new Vector3(s.x * FacingScale, feet, s.z * Scale);
        // Position is smoothed at rate 20, then the camera looks at the head point.
        cam.transform.position = Vector3.Lerp(cam.transform.position, tp, 1 - Mathf.Exp(-dt * 20f));
        cam.transform.LookAt(head);
    }

    void UpdateSelRing(float dt) {
        // The ring and its inner copy (scaled 0.56) are built once and share selMat, so one color
        // change tints both.
        if (!selRing) {
            selMat = Effects.Instance.Mat(Col(0x50FF70), false, false, false);
            selRing = Effects.Instance.MeshObj("secim", Effects.Ring(0.78f, 48), selMat);
            var inner = Effects.Instance.MeshObj("ic", Effects.Ring(0.8928571f, 48), selMat, selRing.transform);
            inner.transform.localScale = Vector3.one * 0.56f;
        }
        var ent = target;
        if (!ent || ent.dying || ent.type == "ground" || ent.type == "sign" || ent.type == "gate") {
            selRing.SetActive(false);
            return;
        }
        // Hostile means a mob, a stone, an other-race player in a PvP zone, or the current duel
        // opponent.
        bool bad = ent.type == "mob" || ent.type == "stone" || (ent.type == "player"
            && ((ent.race != race && KData.IsPvp(zone)) || (duel != null && Str(duel["with"], "") == ent.id)));
        Color c = Col(bad ? 0xFF3A2A : 0x50FF70);
        // Alpha pulses between 0.35 and 0.95, one cycle about every 1.13 seconds.
        c.a = 0.65f + 0.3f * Mathf.Sin(Time.time * 1000f / 180f);
        selMat.color = c;
        selRing.transform.position = ToWorld(ent.x, ent.z) + Vector3.up * 0.07f;
        // Size follows the hit radius, enlarged 2.2 times for bosses and 1.35 otherwise.
        selRing.transform.localScale = Vector3.one * ent.hitR * (ent.boss ? 2.2f : 1.35f);
        selRing.transform.Rotate(0, dt * 1.2f * Mathf.Rad2Deg, 0);
        selRing.SetActive(true);
    }

    /// <summary>
    /// Unknown mob bases fall back to a fixed hit/thud pair at volume 1.
    /// </summary>
    static (string, string, float) MobSfx(string kind) => MOB_SFX.TryGetValue(KData.MobBase(kind), out var s) ? s : ("hit", "thud", 1f);

    // ---------------- skill effects ----------------

    static string SfxKind(Entity e) { var wk = e != null && e.avatar ? e.avatar.weaponKind : null; return wk == "magic" ? (e.cls is "mage" or "priest" or "curser" ? e.cls : "mage") : wk; }

    static string SkillSound(JToken sk) {
        string proj = KData.Str(sk["projectile"]), type = KData.Str(sk["type"], "");
        // Knife, arrow or no projectile sounds as a swing unless the skill is a buff, heal or
        // area; any other projectile sounds as a spell.
        return proj is "knife" or "arrow" or null ? (type is "buff" or "heal" or "area" ? "spell" : "swing")
            : "spell";
    }

    static Color PCol(string kind, int d = 0xFFFFFF) => KData.HexI(kind != null && PROJ_COLOR.TryGetValue(kind, out int c) ? c : d);

    public void SkillSfx(Entity e, string key) {
        if (!SKILL_SFX.TryGetValue(key, out var sfx)) { Sfx(e, SkillSound(GameData["SKILLS"][key])); return; }
        // Delays are in milliseconds; zero plays now, others are deferred through Later.
        foreach (var (name, delay, rate, vol) in sfx) {
            if (delay == 0) Sfx(e, name, vol, rate);
            else Later(delay / 1000f, e, () => Sfx(e, name, vol, rate));
        }
    }
    // ---------------- audio ----------------

    void Footsteps(Entity e) {
        var bm = e.actor;
        // stepT = -1 marks "no previous phase", so the next valid frame cannot fire a false step.
        if (bm == null || bm.baseName == null || !STEP_PHASES.TryGetValue(bm.baseName, out var phases)) { stepT = -1; return; }
        float ph = bm.BasePhase();
        if (ph < 0) { stepT = -1; return; }
        float prev = stepT < 0 ? ph : stepT;
        stepT = ph;
        for (int i = 0; i < phases.Length; i++) {
            float f = phases[i];
            // Handles wrap-around: from prev 0.9 to ph 0.1, a step at 0.05 fires. At most one step
            // sounds per frame.
            bool hit = prev <= ph ? prev < f && f <= ph : (prev < f || f <= ph);
            if (hit) {
                KAudio.Instance.Play(KData.Bool(MyState["safe"]) ? "stepstone" : "step", 0.35f, 1f, 150f);
                return;
            }
        }
    }

    // ---------------- helpers ----------------

    static (string, float)[] One(string n) => new[] { (n, 1f) };

    static (string, float)[] WeightedOne(string n, float s) => new[] { (n, s) };

    /// <summary>
    /// True only if the same instance is still registered under its id; a replacement with that id
    /// fails.
    /// </summary>
    bool Alive(Entity e) => e && ents.TryGetValue(e.id, out var cur) && cur == e;

    void Later(float sec, Entity e, Action fn) => StartCoroutine(LaterCo(sec, e, fn));

    IEnumerator LaterCo(float sec, Entity e, Action fn) {
        // With no delay, fn runs immediately inside StartCoroutine.
        if (sec > 0f) yield return new WaitForSeconds(sec);
        // A null entity means the effect has no owner and always runs; exceptions are logged, not
        // rethrown.
        if (e == null || Alive(e)) {
            try { fn(); } catch (Exception ex) { Debug.LogWarning("efekt: " + ex.Message); }
        }
    }

    Vector3 PosOf(Entity e, float y = 1.1f) => e.transform.position + Vector3.up * y;

    Vector3 Ground(float x, float z) => ToWorld(x, z);

    static Color Col(int v) => KData.HexI(v);

    static Color[] Cols(params int[] v) {
        var cols = new Color[v.Length];
        for (int i = 0; i < v.Length; i++) cols[i] = KData.HexI(v[i]);
        return cols;
    }

    public void Sfx(Entity e, string kind, float vol = 1f, float rate = 1f, float gap = 40f) {
        if (!self || !e) return;
        // Our own sounds play unpositioned; others are attenuated by their distance to us.
        if (e.isSelf) { KAudio.Instance.Play(kind, vol, rate, gap); return; }
        KAudio.Instance.PlayAt(kind, Vector3.Distance(e.transform.position, self.transform.position), vol, rate, gap);
    }
}
