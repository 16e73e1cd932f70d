/*
 * Runs the client's per-frame play loop on top of the entity table. UpdateGame is the entry point:
 * it skips the whole frame while a zone scene loads, then reads input, resolves hunting, moves the
 * local player, smooths and animates every other entity, and finally updates the camera, selection
 * ring and aim. Keyboard actions resolve through saved per-player bindings, with the defaults in
 * KEY_ACTIONS. Mouse clicks either pick an entity with a ray–cylinder test or hit the ground with
 * a ray march. Click, PickNearest and SpaceAttack share one set of goal fields, plus target and
 * attacking, which UpdateSelf and the other update steps then act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Newtonsoft.Json.Linq;
using UnityEngine.EventSystems;
using VoltstroStudios.UnityWebBrowser;

public partial class SytatoGame : MonoBehaviour
{
    /// <summary>
    /// Ground destination set by a ground click. A hunt searches for mobs only while this is set,
    /// and a hunt ends once it becomes null.
    /// </summary>
    public Vector2? moveGoal;
    public Entity npcGoal;
    public Entity pickGoal;
    public Entity gateGoal;
    public Entity doorGoal;
    public Entity nodeGoal;
    public Entity npcOpen;
    /// <summary>
    /// Waypoint list; ClearGoals drops it together with every other goal.
    /// </summary>
    public List<Vector2> route;
    bool routeDots;
    int routeSeq, routePending;
    float replanAt;
    float doorTryAt, doorAt;
    /// <summary>
    /// Base mob kind being hunted. Each frame while moveGoal is set, the nearest living mob of that
    /// kind within 28 m becomes the target and the hunt ends.
    /// </summary>
    public string huntKind;
    /// <summary>
    /// Set true only for hostile targets: a second click on an enemy, SpaceAttack, or a hunt match.
    /// </summary>
    public bool attacking;
    public bool selfMoving;
    public float yaw;
    float lastSend;
    float castUntil;
    float steer;
    float? camClamp;
    int camFrame;
    int? pendingSkill;
    Vector3? groundCast;
    AimState aim;
    GameObject selRing; Material selMat;
    // ─── Kamera (serbest 360°) ───
    public bool camAuto;
    bool dragging;
    Vector2 dragFrom;
    /// <summary>
    /// Where the right button went down. A release within 5 px of it counts as a click, not a drag.
    /// </summary>
    Vector2 rcStart; bool rcDown;
    /// <summary>
    /// When non-null, its three values overwrite yaw, pitch and distance every frame, after drag
    /// input. This is the same layout ParseCam produces.
    /// </summary>
    static readonly float[] CAM_ENV;   // [yaw, pitch, distance]

    public Entity gatherNode;
    GameObject duelMesh;
    static Mesh coneMesh, sphereMesh, tubeMesh;
    static readonly Dictionary<string, Mesh> arcMeshes = new Dictionary<string, Mesh>();
    static readonly Dictionary<string, Mesh> ringMeshes = new Dictionary<string, Mesh>();

    #region Ayarlar
    // Her oyuncu kendi tuşlarını seçer; kayıt olmayan tuş varsayılandır.
    public static readonly string[][] KEY_ACTIONS;
    /// <summary>
    /// HandleInput's press dispatch skips every action in this set.
    /// </summary>
    static readonly HashSet<string> HOLD;
    /// <summary>
    /// Memo of binding string to Key, filled by ToKey. It also stores failed lookups as Key.None.
    /// </summary>
    static readonly Dictionary<string, Key> keyCache;
    /// <summary>
    /// Built lazily on the first IsEmoteClip call and never rebuilt afterwards.
    /// </summary>
    static HashSet<string> emoteClips;
    static readonly Dictionary<string, (string, string, float)> MOB_SFX;
    static readonly Dictionary<string, float[]> STEP_PHASES;
    static readonly Dictionary<string, (string, int, float, float)[]> SKILL_SFX;
    static readonly Dictionary<string, (string, float, float)> ATK_SFX;
    static readonly Dictionary<string, (string, float, float)> HIT_SFX;
    static readonly Dictionary<string, CurseDef> CURSE_FX;
    static readonly Dictionary<string, int> PROJ_COLOR;
    static readonly Dictionary<string, Dictionary<string, (string, float)[]>> TYPE_ANIMS;
    static readonly Dictionary<string, ClassAnimDef> CLASS_ANIM_DEF;
    #endregion

    #region Çekirdek durum
    public static SytatoGame Instance;

    public SytatoModels models;
    public TextAsset gameJson;
    public TextAsset sharedJson;
    public ZoneInfo[] zones;
    public Camera cam;
    public Shader charShader;
    public Shader groundShader;

    public bool playing;
    public bool closed;
    public JObject charRow;
    public string ClassId;
    public string myName;
    public string selfId;
    public string server, zone;
    public int race;
    public JObject party, duel;
    public bool dev;
    public SytatoSocket sock;

    public Entity self;
    public Entity target;
    public KNav nav;

    ZoneInfo CurrentZone;
    string loadedScene;
    bool zoneLoading;        // yeni zon sahnesi yükleniyor — o an döngüler beklesin
    /// <summary>
    /// Frame counter that only counts down while self exists. When it reaches zero, the loading
    /// screen is hidden and any pending notice is shown once as a toast.
    /// </summary>
    int waitSelf;
    string kickMsg, relogMsg;
    bool relogLook;
    bool sceneReady;
    public static bool inMsg;
    /// <summary>
    /// Used only while self is absent: the camera sits 10 m off on both axes and 8 m up, looking
    /// 1.5 m above this point.
    /// </summary>
    Vector2? spawnAt;
    #endregion

    // 'yaw;pitch;distance' biçimindeki kamera ayarı
    static float[] ParseCam(string s) {
        // Returns null for empty input, for fewer than three parts, or for any part that fails to
        // parse. Extra parts are ignored, e.g. "0.5;0.9;14;x" gives [0.5, 0.9, 14]. The invariant
        // culture means a dot is always the decimal separator, whatever the system locale.
        if (string.IsNullOrEmpty(s)) return null;
        var p = s.Split(';');
        if (p.Length < 3) return null;
        var v = new float[3];
        for (int i = 0; i < 3; i++) if (!float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return null;
        return v;
    }


    /// <summary>
    /// Linear search over KEY_ACTIONS. A saved "key_"+action preference wins over the default in
    /// column 2. An unknown action gives "", which ToKey maps to Key.None.
    /// </summary>
    public static string Binding(string act) {
        foreach (var k in KEY_ACTIONS) if (k[0] == act) return PlayerPrefs.GetString("key_" + act, k[2]);
        return "";
    }
    /// <summary>
    /// Turns a binding string into an Input System key name. For example "5" becomes "Digit5",
    /// "arrowup" becomes "UpArrow", "control" becomes "LeftCtrl", and "a" becomes "A". The parse
    /// ignores case, and anything that fails to parse becomes Key.None.
    /// </summary>
    public static Key ToKey(string k) {
        if (string.IsNullOrEmpty(k)) return Key.None;
        if (keyCache.TryGetValue(k, out var known)) return known;   // her karede yeni Key çözümlemesi yapılmasın
        var n = k.Length == 1 && char.IsDigit(k[0]) ? "Digit" + k
              : k == "arrowup" ? "UpArrow" : k == "arrowdown" ? "DownArrow"
              : k == "arrowleft" ? "LeftArrow" : k == "arrowright" ? "RightArrow"
              : k == "control" ? "LeftCtrl" : k == "shift" ? "LeftShift" : k == "alt" ? "LeftAlt"
              : char.ToUpperInvariant(k[0]) + k.Substring(1);
        if (!Enum.TryParse<Key>(n, true, out var key)) key = Key.None;
        return keyCache[k] = key;
    }
    /// <summary>
    /// Held and Pressed are both false when there is no keyboard or the action is unbound.
    /// </summary>
    bool Held(string act) { var kb = Keyboard.current; var k = ToKey(Binding(act)); return kb != null && k != Key.None && kb[k].isPressed; }
    bool Pressed(string act) { var kb = Keyboard.current; var k = ToKey(Binding(act)); return kb != null && k != Key.None && kb[k].wasPressedThisFrame; }
    bool WalkKeys() { return Held("up") || Held("down") || Held("left") || Held("right"); }

    /// <summary>
    /// Hostility rule for targeting. Null, self and dying entities are never enemies.
    /// </summary>
    public bool IsEnemy(Entity e)
    {
        if (!e || e == self || e.dying) return false;
        if (e.type == "player")
        {
            if (e.dead || !self) return false;
            // A duel partner becomes hostile only once the duel's startAt time is reached. This
            // check comes before the race check, so same-race duel partners can fight.
            if (duel != null && e.id == Str(duel["with"], ""))
                return Time.time >= (float)duel["startAt"];
            // Any other player is hostile only if of another race, in a PvP zone, and with neither
            // player inside a safe zone.
            if (e.race == race) return false;
            if (!KData.IsPvp(zone)) return false;
            return !KData.InSafeZone(zone, e.x, e.z) && !KData.InSafeZone(zone, self.x, self.z);
        }
        // Interactive and scenery types are never hostile; any remaining type counts as an enemy
        // while its hp is above zero.
        if (e.type == "npc" || e.type == "ground" || e.type == "gate" || e.type == "door" || e.type == "node" || e.type == "sign") return false;
        return e.hp > 0;
    }
    bool CanFightNow()
    {
        // Returns true while the inventory is not yet loaded, so combat is not blocked before data
        // arrives.
        var inv = GameHud.Instance.inv;
        return inv == null || KData.CanFight(ClassId, inv["eq"]?["weapon"]);
    }
    string WeaponWord => KData.Str(GameData["WEAPON_WORD"]?[ClassId], "silahı");
    string ClassName  => KData.Str(GameData["CLASSES"][ClassId]?["name"], ClassId);
    /// <summary>
    /// Falls back from the live state's range to the class range, then to 2.5.
    /// </summary>
    float MyRange => KData.Num(MyState["range"], KData.Num(GameData["CLASSES"][ClassId]?["range"], 2.5f));

    void UpdateGame(float dt)
    {
        if (zoneLoading) return;

        // This check sits before input handling, so the toast appears in the first frame in which
        // self exists.
        if (waitSelf > 0 && self)   // self geldi — bekleme penceresini kapat, duyuruyu yaz
            if (--waitSelf <= 0) {
                waitSelf = 0; GameHud.Instance.HideLoading();
                if (notice.Length > 0) { string n = notice; notice = ""; GameHud.Instance.Toast(n, "#9be37a"); }
            }

        HandleInput(dt);

        if (self && huntKind != null)
        {
            var m = moveGoal != null ? NearestMob(x => KData.MobBase(x.kind) == huntKind, 28f) : null;
            if (m) { target = m; attacking = true; moveGoal = null; huntKind = null; }
            else if (moveGoal == null) huntKind = null;
        }

        // Dead or stunned players get no self update, and their movement flag is cleared so
        // footsteps and run animation stop.
        if (self && !KData.Bool(MyState["dead"]) && !KData.Bool(MyState["stun"])) UpdateSelf(self, dt);
        else selfMoving = false;

        // Closes the NPC windows once the player walks 3 m beyond interaction range.
        if (npcOpen && self && npcOpen.Dist(self.x, self.z) > KData.NPC_RANGE + 3f)
        { GameHud.Instance.CloseWindows(); npcOpen = null; }
        if (self) {
            AutoDoor(self);
            if (selfMoving && !KData.Bool(MyState["dead"])) Footsteps(self);
            else stepT = -1;
            KAudio.Instance.Music(KData.Bool(MyState["safe"]) ? "town" : "field");
        }

        foreach (var e in ents.Values)
        {
            if (!e) continue;
            if (!e.isSelf)
            {
                // Frame-rate independent smoothing toward the server position. At dt = 1/60, k ≈
                // 0.154, so about 15% of the gap closes per frame. Gaps over 25 m snap at once.
                float k = 1f - Mathf.Exp(-dt * 10f);
                float dx = e.tx - e.x, dz = e.tz - e.z;
                float rem = Mathf.Sqrt(dx * dx + dz * dz);
                if (rem > 25f) { e.x = e.tx; e.z = e.tz; }
                else { e.x += dx * k; e.z += dz * k; }
                // Moving average of per-frame speed, weighted 0.15 for the new sample. Other
                // players switch to running above 1.2, and mobs switch from walk to run above 4.
                e.speedEst = e.speedEst * 0.85f + rem * k / Mathf.Max(dt, 0.001f) * 0.15f;
                e.r = LerpAngle(e.r, e.tr, 1f - Mathf.Exp(-dt * 12f));
            }
            e.transform.position = ToWorld(e.x, e.z);
            // Gates and doors only take a position, never a rotation or animation.
            if (e.type == "gate" || e.type == "door") continue;
            if (e.type == "ground")
            {
                e.transform.rotation = Quaternion.Euler(0, ToUnityYaw(e.r), 0);
                // Eases the lid toward 1 when opened and 0 when closed, at rate 6.
                e.LidOpenAmount += ((e.opened ? 1 : 0) - e.LidOpenAmount) * (1f - Mathf.Exp(-dt * 6f));
                continue;
            }
            if (e.petObj) UpdatePet(e, dt);
            if (e.type == "npc")
            {
                UpdateNpc(e, dt);
                continue;
            }
            if (e.type == "node" || e.type == "sign")
            {
                continue;
            }
            UpdateGathering(e);
            if (e.type == "stone")
            {
                var w = e.model ? e.model.transform.Find("govde") : null;
                if (w) {
                    if (e.kind == "stone") w.Rotate(0, dt * 0.3f * Mathf.Rad2Deg, 0);
                    // While shake is positive it counts down by dt, and the trunk gets a fresh
                    // random x offset each frame; after that the offset returns to 0.
                    float sx = e.shake > 0 ? ((e.shake -= dt) > -1 ? ((UnityEngine.Random.value - .5f) * .25f) : 0f) : 0f;
                    w.localPosition = new Vector3(sx, w.localPosition.y, w.localPosition.z);  // x±0.125 titreme
                }
                continue;
            }
            e.transform.rotation = Quaternion.Euler(0, ToUnityYaw(e.r), 0);
            if (e.actor == null) continue;
            if (e.actor.dead) { e.actor.Update(); continue; }
            // Mobs use the server's moving flag, other players use the speed estimate, and the
            // local player uses selfMoving.
            bool move = e.isSelf ? selfMoving : e.type == "mob" ? e.moving : e.speedEst > 1.2f;
            string one = e.actor.oneShot;
            if (e.emoteHold != null && one != null && !IsEmoteClip(one)) e.emoteHold = null;  // emote biter → bekleme gider
            if (e.emoteHide && e.emoteHold == null && (one == null || move || !IsEmoteClip(one)))
            { e.emoteHide = false; if (e.avatar) e.avatar.ShowWeapon(true);
                if (e.emoteFix) { e.emoteFix = false; if (e.model) e.model.transform.localPosition = Vector3.zero; } }   // konum yaması kalkar
            // Moving cancels a held emote. For the local player a move message is sent first.
            if (e.emoteHold != null && move) { if (e.isSelf) SendMove(); PlayEmote(e, ""); }
            var a = e.actor;
            if (e.type == "mob") a.SetBase(move ? (e.speedEst > 4 ? a.run : a.walk) : a.idle, 1f);
            else a.SetBase(move ? a.run : e.emoteHold != null ? Str(e.emoteHold["hold"], "") : a.idle, move ? 1.1f : 1.0f);
            a.Update();
        }

        if (self && GameHud.Instance.boxId != null)
        {
            // The loot window closes when its box entity disappears or the player is more than 6 m
            // away.
            if (!ents.TryGetValue(GameHud.Instance.boxId, out var bx) || bx.Dist(self) > 6f) GameHud.Instance.BoxGone(GameHud.Instance.boxId);
        }

        if (self) UpdateCamera(self, dt);
        else { Vector2 sp; if (spawnAt != null && cam) { Vector3 o=ToWorld(sp=spawnAt.Value); cam.transform.position=ToWorld(sp.x+10,sp.y+10)+Vector3.up*8; cam.transform.LookAt(o+Vector3.up*1.5f);} }
        UpdateSelRing(dt);
        UpdateAim();
    }

    /// <summary>
    /// Atan2(sin, cos) wraps the difference into (-π, π], so turning takes the short way. For
    /// example, a = 3.0 and b = -3.0 step by about 0.28 rather than -6.
    /// </summary>
    static float LerpAngle(float a, float b, float t) { return a + Mathf.Atan2(Mathf.Sin(b - a), Mathf.Cos(b - a)) * t; }

    static bool IsEmoteClip(string n) {
        // Collects the first element of every clip entry plus each emote's hold and up clips. If
        // EMOTES is missing on the first call, the set stays empty.
        if (emoteClips == null) {
            emoteClips = new HashSet<string>();
            var em = GameData["EMOTES"] as JObject;
            if (em != null) foreach (var kv in em) {
                foreach (var c in (JArray)kv.Value["clips"]) emoteClips.Add((string)c[0]);
                if (kv.Value["hold"] != null) emoteClips.Add((string)kv.Value["hold"]);  // "sit" tutulan gövde
                if (kv.Value["up"] != null) emoteClips.Add((string)kv.Value["up"]);      // sit'in ayağa kalkma geçişi
            }
        }
        return emoteClips.Contains(n);
    }

    #region NPC
    void UpdateNpc(Entity e, float dt)   // 2-6 s bekleme, evin çevresinde yürüyüş
    {
        // Only NPCs with a patrol radius move. Each new goal is a random point 40–100% of the
        // radius from home, or home itself when that point is not walkable.
        if (e.patrolR > 0)
        {
            if (e.patrolWait > 0) { e.patrolWait -= dt;
                if (e.patrolWalking) { e.patrolWalking = false; e.actor?.SetBase(e.actor.idle, 1f); } }
            else
            {
                if (e.patrolGoal == null) { float ang = UnityEngine.Random.value * Mathf.PI * 2, rr = e.patrolR * (0.4f + UnityEngine.Random.value * 0.6f);
                    var pg = new Vector2(e.home.x + Mathf.Sin(ang) * rr, e.home.y + Mathf.Cos(ang) * rr);
                    e.patrolGoal = Walkable(pg.x, pg.y) ? pg : e.home; }   // duvar içine seçilen hedef yerine eve döner
                Vector2 g = e.patrolGoal.Value; float dx = g.x - e.x, dz = g.y - e.z, d = Mathf.Sqrt(dx * dx + dz * dz);
                if (!e.patrolWalking) { e.patrolWalking = true; e.actor?.SetBase("Walking_A", 1f); }
                // Arriving within 0.3 m starts a 2–6 s pause. Otherwise the NPC walks at 1.6 m/s.
                if (d < 0.3f) { e.patrolGoal = null; e.patrolWait = 2f + UnityEngine.Random.value * 4f; }
                else { float step = Mathf.Min(d, dt * 1.6f); e.x = e.tx = e.x + dx / d * step; e.z = e.tz = e.z + dz / d * step;
                    e.r = e.tr = Mathf.Atan2(dx, dz); e.transform.position = ToWorld(e.x, e.z); }
            }
        }
        e.transform.rotation = Quaternion.Euler(0, ToUnityYaw(e.r), 0); e.actor?.Update();
    }
    #endregion

    #region Toplama animasyonu
    void UpdateGathering(Entity e)
    {
        // g["next"] has two uses: for fishing it is a played-once flag, and for other professions
        // it is the time of the next swing.
        if (e.gathering == null || e.actor == null || e.actor.dead) return;
        var g = e.gathering; string prof = Str(g["prof"], "");
        if (prof == "fish") {
            // Fishing plays a single cast when gathering begins, not a repeating loop.
            if (KData.Num(g["next"], 0) == 0) {
                g["next"] = 1;
                e.actor.Play("1H_Melee_Attack_Slice_Diagonal", 0.9f);
                Later(0.2f, e, () => Sfx(e, "swing", 0.6f, 1f, 40f));
            }
            return;
        }
        if (Time.time < KData.Num(g["next"], 0)) return;
        // Other professions swing every 0.9 s. The sound is delayed 0.2 s for herbs and 0.38 s
        // otherwise, to land on the impact.
        g["next"] = Time.time + 0.9f;
        e.actor.Play(prof == "herb" ? "Interact" : "1H_Melee_Attack_Chop", prof == "herb" ? 1.2f : 1.1f);
        string snd = prof == "wood" ? "woodm" : prof == "mine" ? "mine" : "equip_armor";
        Later(prof == "herb" ? 0.2f : 0.38f, e, () => Sfx(e, snd, 0.75f, 1f, 80f));
    }
    #endregion

    #region Hedef & girdi

    /// <summary>
    /// Considers only mobs and stones, skipping dead actors. Distance must be strictly below max,
    /// and the result is null when nothing qualifies. The caller must have self set.
    /// </summary>
    Entity NearestMob(Func<Entity, bool> pred, float max)
    {
        Entity best = null; float bd = max;
        foreach (var e in ents.Values)
        {
            if (e.type != "mob" && e.type != "stone") continue;
            if (e.actor != null && e.actor.dead) continue;
            if (!pred(e)) continue;
            float d = e.Dist(self);
            if (d < bd) { bd = d; best = e; }
        }
        return best;
    }

    void HandleInput(float dt)
    {
        var kb = Keyboard.current; var mouse = Mouse.current;
        if (kb == null || mouse == null) return;
        var hud = GameHud.Instance;
        // When the web HUD is active, keys are forwarded to it, and only the attack and nearest
        // actions still run in game.
        bool web = KWebHud.On;   // tuşlar web önyüzüne devredildi
        if (web) KWebHud.Keys();
        if (!web && kb.enterKey.wasPressedThisFrame && !hud.typing) { hud.OpenChat(); return; }
        if (!web && kb.escapeKey.wasPressedThisFrame)
        {
            if (hud.typing) { hud.CloseChat(); return; }
            if (CancelAim()) return;
            if (hud.AnyWindow()) { hud.CloseWindows(); return; }
            if (target) { target = null; attacking = false; return; }
            hud.Toggle("set");
            return;
        }
        if (kb.backquoteKey.wasPressedThisFrame && !hud.typing) Send("gmfast");
        if (!hud.typing)
            foreach (var ka in KEY_ACTIONS)
            {
                var act = ka[0];
                if (HOLD.Contains(act) || !Pressed(act)) continue;
                if (web && act != "attack" && act != "nearest") continue;  // webde yalnız bu iki tuş oyunda işlenir
                switch (act)
                {
                    case "attack": SpaceAttack(); break;
                    case "nearest": PickNearest(); break;
                    case "potHp": hud.UseBar(5); break;
                    case "potMp": hud.UseBar(6); break;
                    default:
                        // Actions "s1" to "s9" map to bar slots 0 to 8; every other action toggles
                        // the window of the same name.
                        if (act.Length == 2 && act[0] == 's' && char.IsDigit(act[1])) hud.UseBar(act[1] - '1');
                        else hud.Toggle(act);
                        break;
                }
            }

        var mp = mouse.position.ReadValue();
        // Clicks over either the native UI or the web overlay do not reach the world.
        bool overUi = hud.MouseOverUi(mp) || (web && KWeb.Current != null && KWeb.Current.MouseOver);
        if (web && !overUi && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame))
            KWebHud.WorldClick();
        if (mouse.leftButton.wasPressedThisFrame && !overUi)
        {
            if (aim != null) AimCast(); else Click(mp);
        }
        if (mouse.rightButton.wasPressedThisFrame && !overUi)
        {
            if (aim != null) CancelAim();
            else { dragging = !camAuto; dragFrom = mp; rcStart = mp; rcDown = true; }
        }
        if (mouse.rightButton.wasReleasedThisFrame)
        {
            dragging = false;
            if (rcDown && Vector2.Distance(mp, rcStart) < 5f)   // sürüklenmeyen sağ tık oyuncu menüsünü açar
            { var pe = PickEntity(mp);
                if (pe && pe.type == "player" && !pe.isSelf) {
                    if (web) KWebHud.PlayerMenu(pe, mp); else hud.PlayerMenu(pe, mp); } }
            rcDown = false;
        }
        if (dragging && mouse.rightButton.isPressed)
        {
            var dd = mp - dragFrom; dragFrom = mp;
            // Dragging 100 px sideways changes yaw by 0.6. Pitch is kept between 0.08 and 1.35.
            yaw -= dd.x * 0.006f;
            pitch = Mathf.Clamp(pitch - dd.y * 0.004f, 0.08f, 1.35f);
        }
        if (CAM_ENV != null) { yaw = CAM_ENV[0]; pitch = CAM_ENV[1]; distance = CAM_ENV[2]; }  // sabit kamera ayarı son uygulanır
        float sc = mouse.scroll.ReadValue().y;
        // Each scroll event moves a fixed 1.2 whatever its magnitude, with distance kept between 5
        // and 30.
        if (Mathf.Abs(sc) > 0.01f && !overUi)
            distance = Mathf.Clamp(distance - Mathf.Sign(sc) * 1.2f, 5f, 30f);
    }

    Ray MouseRay(Vector2 mp) { return cam.ScreenPointToRay(new Vector3(mp.x, mp.y, 0)); }

    // Işın–silindir: her varlık dikey bir silindirle seçilir.
    public Entity PickEntity(Vector2 mp)
    {
        if (!cam) return null;
        var ry = MouseRay(mp);
        Entity best = null; float bd = float.MaxValue;
        foreach (var e in ents.Values)
        {
            if (!e || e == self || e.dying) continue;
            var b = e.transform.position;
            // The cylinder height is the name-tag height minus 0.4, but at least 1. Hits are
            // accepted from 0.2 below the base up to that top.
            float R = e.hitR, top = Mathf.Max(1f, e.tagH - 0.4f);
            float dx = ry.origin.x - b.x, dz = ry.origin.z - b.z;
            // Solves a·t² + b·t + c = 0 in the horizontal plane only. A negative c means the ray
            // starts inside the cylinder's radius.
            float a = ry.direction.x * ry.direction.x + ry.direction.z * ry.direction.z;
            float bq = 2f * (dx * ry.direction.x + dz * ry.direction.z);
            float c = dx * dx + dz * dz - R * R;
            float t;
            if (a < 1e-6f)
            {
                // dikey ışın: yanal uzaklık yarıçaptan büyükse atlanır
                if (c > 0f) continue;
                // A near-vertical ray inside the radius is taken to hit where it reaches the
                // cylinder top.
                t = (b.y + top - ry.origin.y) / ry.direction.y;
            }
            else
            {
                float disc = bq * bq - 4 * a * c;
                if (disc < 0) continue;
                float sq = Mathf.Sqrt(disc);
                float tc1 = (-bq - sq) / (2 * a), tc2 = (-bq + sq) / (2 * a);
                t = -1f;
                // The first non-negative crossing whose height is within the cylinder wins. If the
                // entry point misses, the exit point is tried.
                foreach (float tc in new[] { tc1, tc2 })
                {
                    if (tc < 0) continue;
                    float yy = ry.origin.y + ry.direction.y * tc;
                    if (yy >= b.y - 0.2f && yy <= b.y + top) { t = tc; break; }
                }
                if (t < 0) continue;
            }
            // The entity nearest along the ray is chosen, so a closer body hides those behind it.
            if (t > 0 && t < bd) { bd = t; best = e; }
        }
        return best;
    }

    public Vector2? GroundHit(Vector2 mp)
    {
        if (!cam) return null;
        var ry = MouseRay(mp);
        // Kaba adımla ilk kesişim aralığı bulunur, sonra ikiye bölmeyle daraltılır.
        float above(float tt) { var q = ry.GetPoint(tt); var md = FromU(q); return q.y - Height(md.x, md.y); }
        float lo = 0f, step = 1f;
        // Steps start at 1 m and grow by 15% per sample, up to 4 m, out to 600 m. Null means the
        // ray never went below ground.
        for (float t = step; t < 600f; step = Mathf.Min(4f, step * 1.15f), t += step)
            if (above(t) < 0)
            {
                float a = lo, b = t;
                // Eighteen halvings shrink an interval of at most 4 m to about 0.000015 m. The
                // underground end is returned.
                for (int i = 0; i < 18; i++) { float m = (a+b)/2; if (above(m) < 0) b = m; else a = m; }
                return FromU(ry.GetPoint(b));
            }
            else lo = t;
        return null;
    }

    /// <summary>
    /// Leaves target, attacking and the open NPC untouched.
    /// </summary>
    void ClearGoals() { moveGoal = null; npcGoal = null; pickGoal = null; gateGoal = null; doorGoal = null; huntKind = null; nodeGoal = null; route = null; }

    void Click(Vector2 mp)
    {
        // An entity under the cursor takes priority over the ground behind it.
        var hit = PickEntity(mp);
        if (hit)
        { ClearGoals();
          bool needRoute = self && hit.Dist(self) > 10f;   // uzak hedefe önce rota çıkarılır
          switch (hit.type)
          {
            // NPC and node clicks also set the target, while gate, door and ground-item clicks do
            // not.
            case "npc": npcGoal = hit; target = hit; attacking = false; if (needRoute) PlanRoute(false, null); break;
            case "node": nodeGoal = hit; attacking = false; target = hit; if (needRoute) PlanRoute(false, hit); break;
            case "sign": GameHud.Instance.ShowSign(hit); break;
            case "gate": gateGoal = hit; attacking = false; if (needRoute) PlanRoute(false, null); break;
            case "door": doorGoal = hit; attacking = false; if (needRoute) PlanRoute(false, hit); break;
            case "ground": pickGoal = hit; attacking = false; break;
            default:
              bool enemy = IsEnemy(hit);
              if (enemy && target != hit) { target = hit; attacking = false; }   // ilk tık seçer, ikinci tık saldırır
              else { target = hit; attacking = enemy; }
              break;
          }
          return;
        }
        var hp = GroundHit(mp);
        if (hp is Vector2 g)
        {
            ClearGoals();
            moveGoal = g;
            attacking = false;
            // A ground click also drops any pending skill, ground-targeted cast and target.
            groundCast = null; pendingSkill = null; target = null;
            Effects.Instance.ClickMark(ToWorld(g));
        }
    }
    public void PickNearest()   // 8 m içindeki en yakın kendi kaynağına git
    {
        if (!self) return;
        Entity best = null; float bd = 8f;
        // Only ground items flagged as the player's own count, strictly within 8 m. The target and
        // other goals are kept.
        foreach (var e in ents.Values) if (e.type == "ground" && e.mine)
                { float d = e.Dist(self); if (d < bd) { bd = d; best = e; } }
        if (best) { pickGoal = best; attacking = false; moveGoal = null; }
    }
    public void SpaceAttack()   // hedef düşman değilse 22 m içindeki en yakın düşman seçilir
    {
        if (!self) return;
        // A null target also fails IsEnemy, so pressing attack with nothing selected still
        // searches.
        if (!IsEnemy(target))
        {
            Entity best = null; float bd = 22f;
            foreach (var e in ents.Values) if (IsEnemy(e)) { float d = e.Dist(self); if (d < bd) { bd = d; best = e; } }
            target = best;
        }
        // Attacking overrides a ground destination; with no enemy found, nothing changes.
        if (target) { attacking = true; moveGoal = null; }
    }
    #endregion
}
