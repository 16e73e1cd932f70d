/*
 * Runs the client's online session: it loads static game data at start, opens a websocket for the
 * chosen character and drains queued server JSON every frame into a dispatcher keyed on the "t"
 * field. That dispatcher updates HUD windows, audio and local world state. A zone change sets
 * zoneLoading, and until the navigation grid is built and the additive scene has finished loading,
 * every message except "init" and "zone" is held in pending and then replayed in order. World
 * positions come from game x/z scaled per axis, with height sampled bilinearly from the current
 * zone's grid. Exit and OnClose end the session; kick and relog messages only record text that
 * OnClose acts on when the socket closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public partial class SytatoGame : MonoBehaviour
{
    /// <summary>
    /// The shared data table that EnterZone reads for NPCS, SIGNS and PENS and the party-join
    /// prompt reads for CLASSES.
    /// </summary>
    public static JObject GameData => KData.Shared;

    private void Awake()
    {
        Instance = this;
        if (cam) cam.fieldOfView = 55f;
    }

    private void Start()
    {
        // KData.Load has to run first because the next lines hand KData.Game and other loaded data
        // to the avatar and actor statics.
        KData.Load(sharedJson, gameJson);
        KAvatar.shader = charShader;
        KAvatar.models = models;
        KAvatar.data = KData.Game;
        // With no models asset the Unity bool check leaves KActor.Extra null.
        KActor.Extra = models ? models.clips : null;
    }

    private void OnDestroy()
    {
        sock?.Close();
    }

    // ================================================================== zones

    public Vector3 ToWorld(float x, float z) => new Vector3(x * FacingScale, Height(x, z), z * Scale);
    /// <summary>
    /// Height is sampled with the unscaled game coordinates, while only the horizontal axes get
    /// FacingScale and Scale.
    /// </summary>
    public Vector3 ToWorld(Vector2 p) => ToWorld(p.x, p.y);
    public Vector2 FromU(Vector3 u) => new Vector2(u.x * FacingScale, u.z * Scale);
    /// <summary>
    /// Scales the sine by FacingScale and the cosine by Scale before Atan2, so a negative factor
    /// mirrors the turn. For example, with FacingScale -1 and Scale 1, r = π/2 gives Atan2(-1, 0) =
    /// -90°.
    /// </summary>
    public float ToUnityYaw(float r) => Mathf.Atan2(Mathf.Sin(r) * FacingScale, Mathf.Cos(r) * Scale) * Mathf.Rad2Deg;

    /// <summary>
    /// Bilinear lookup in an n×n row-major grid spanning x0..x1 and z0..z1, with rows indexed by z.
    /// Example: x0=0, x1=100, n=11, x=55 gives fx=5.5, ix=5, tx=0.5, which averages columns 5 and
    /// 6.
    /// </summary>
    public float Height(float x, float z)
    {
        // With no zone or no decoded heights the ground is flat at 0.
        if (CurrentZone == null || CurrentZone.h == null) return 0;
        var h = CurrentZone.h; int n = CurrentZone.n;
        float fx = (x - CurrentZone.x0) / (CurrentZone.x1 - CurrentZone.x0) * (n - 1);
        float fz = (z - CurrentZone.z0) / (CurrentZone.z1 - CurrentZone.z0) * (n - 1);
        // Clamping the cell to n-2 keeps ix+1 and iz+1 inside the array. Clamping t to 0..1 then
        // holds points outside the bounds at the edge value instead of extrapolating.
        int ix = Mathf.Clamp((int)fx, 0, n - 2), iz = Mathf.Clamp((int)fz, 0, n - 2);
        float tx = Mathf.Clamp01(fx - ix), tz = Mathf.Clamp01(fz - iz);
        return Mathf.Lerp(Mathf.Lerp(h[iz * n + ix], h[iz * n + ix + 1], tx),
                          Mathf.Lerp(h[(iz + 1) * n + ix], h[(iz + 1) * n + ix + 1], tx), tz);
    }
    /// <summary>
    /// When no nav grid exists, every point counts as walkable.
    /// </summary>
    public bool Walkable(float x, float z) => nav == null || nav.Walkable(x, z);

    /// <summary>
    /// Selects the zone config by name (the last match wins), decodes its heights once, applies its
    /// camera settings and swaps the additive scene.
    /// </summary>
    public void LoadZoneScene(string z)
    {
        CurrentZone = null;
        if (zones != null)
            foreach (var v in zones) if (v.name == z) CurrentZone = v;
        // An unknown zone has no scene to wait for, so sceneReady is set right away and LoadZoneCo
        // does not hang.
        if (CurrentZone == null) { sceneReady = true; return; }
        if (CurrentZone.h == null && CurrentZone.heights)
        {
            // The heights asset is raw bytes read as 4-byte floats. They are cached on the zone
            // object, so later visits skip decoding.
            var b = CurrentZone.heights.bytes;
            CurrentZone.h = new float[b.Length / 4];
            Buffer.BlockCopy(b, 0, CurrentZone.h, 0, b.Length);
        }
        cam.clearFlags = CurrentZone.sky ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
        cam.backgroundColor = CurrentZone.background;
        cam.farClipPlane = CurrentZone.far;

        // The scene is already loaded, so it is reused and only graphics and day-night state are
        // refreshed.
        if (loadedScene == CurrentZone.scene)
        {
            sceneReady = true;
            GraphicsSettings.OnZone(CurrentZone.far, false);
            KDayNight.Dirty();
            return;
        }
        var old = loadedScene;
        // loadedScene is recorded before the async load so the completion callback can tell
        // whether a newer call has replaced it.
        loadedScene = CurrentZone.scene; sceneReady = false;
        ObstacleBoxes.Clear();
        KDayNight.Release();
        // The previous scene is unloaded before the new one is requested.
        if (old != null) SceneManager.UnloadSceneAsync(old);
        var name = CurrentZone.scene;
        var op = SceneManager.LoadSceneAsync(name, LoadSceneMode.Additive);
        if (op != null)
        {
            op.completed += _ =>
            {
                var sc = SceneManager.GetSceneByName(name);
                // A stale completion is ignored when loadedScene has since changed or been cleared
                // by UnloadZone, so the newer call keeps control of sceneReady.
                if (sc.IsValid() && loadedScene == name)
                {
                    // The new scene is made active before DynamicGI.UpdateEnvironment so the
                    // environment lighting refresh uses this scene's settings.
                    SceneManager.SetActiveScene(sc);
                    DynamicGI.UpdateEnvironment();
                    ObstacleBoxes.Build(sc);
                    sceneReady = true;
                    GraphicsSettings.OnZone(CurrentZone.far, true);
                    KDayNight.Capture(cam);
                }
            };
        }
        else sceneReady = true;
    }
    public void UnloadZone()
    {
        if (loadedScene != null) SceneManager.UnloadSceneAsync(loadedScene);
        loadedScene = null; sceneReady = false; CurrentZone = null; nav = null;
        ObstacleBoxes.Clear();
        KDayNight.Release();
    }

    /// <summary>
    /// async void, so nothing awaits it. The character row and HUDs are set up before connecting,
    /// and the await on BuildId lets frames run in between. closed is reset so the next Exit runs
    /// again.
    /// </summary>
    public async void StartGame(JObject ch, string note = "")
    {
        charRow = ch;
        notice = note ?? "";
        ClassId = (string)ch["cls"];
        myName = (string)ch["name"];
        race = (int)ch["race"];
        closed = false;
        playing = true;
        kickMsg = relogMsg = null;
        GameHud.Instance.Begin(this);
        KWebHud.Begin(this, ch);

        sock = new SytatoSocket();
        string wsBase = SytatoApi.Base.Replace("https://", "wss://").Replace("http://", "ws://");
        var buildId = await SytatoApi.BuildId();
        try
        {
            // The socket URL carries the API token, the character id and the escaped build id.
            await sock.Connect($"{wsBase}/ws?token={SytatoApi.Token}&char={(int)ch["id"]}&v={UnityWebRequest.EscapeURL(buildId)}");
        }
        catch (Exception e)
        {
            // sock is cleared before Exit so Exit does not close it again. Exit then returns to
            // character select with the connection error.
            sock = null;
            Exit("char", null, "Bağlanılamadı: " + e.Message);
        }
    }

    /// <summary>
    /// Guarded by closed, so repeated calls do nothing. The socket is closed first, then entities,
    /// effects, HUDs and the zone are torn down before the menu receives mode, extra and err.
    /// </summary>
    public void Exit(string mode = "char", JObject extra = null, string err = null)
    {
        if (closed) return;
        closed = true; playing = false;
        KAudio.Instance.Music(null);
        // A null sock also stops Update from draining messages and from calling OnClose.
        sock?.Close(); sock = null;
        ClearEntities(); Effects.Instance.ClearAll(); GameHud.Instance.End();
        KWebHud.End();
        self = null; target = null; zone = null;
        UnloadZone();
        KMenu.Instance.Back(mode, extra, err);
    }

    // =================================================================== loop

    private void Update()
    {
        if (sock != null)
        {
            // At most 400 messages are handled per frame (n++ < 400 passes for n = 0 to 399). The
            // rest stay in the inbox for later frames.
            int n = 0;
            while (n++ < 400 && sock.Inbox.TryDequeue(out var raw))
            {
                // Every raw string goes to the web HUD first, even text that later fails to parse
                // and is skipped.
                KWebHud.Msg(raw);
                JObject m;
                try { m = JObject.Parse(raw); } catch { continue; }
                OnMessage(m);
            }
            // sock is checked again because handling a message can clear it.
            if (sock != null && sock.CloseReason != null) OnClose(sock.CloseReason);
        }

        if (playing) UpdateGame(Time.deltaTime);
        if (playing) KWebHud.Flush();
    }

    /// <summary>
    /// Ignored after Exit. Otherwise a stored relog message sends the player back through the menu
    /// with the character id, and anything else shows a kick or lost-connection screen without
    /// calling Exit.
    /// </summary>
    private void OnClose(string reason)
    {
        if (closed) return;
        sock = null;
        if (relogMsg != null)
        {
            Exit("relog", new JObject { ["charId"] = charRow["id"], ["msg"] = relogMsg, ["look"] = relogLook });
            return;
        }
        GameHud.Instance.LostConnection(kickMsg != null ? "Oyundan çıkarıldın" : "Sunucu bağlantısı koptu",
            kickMsg ?? "Sunucuyla bağlantı kesildi. Sunucu yeniden başlatılıyor ya da internet bağlantın kopmuş olabilir.");
    }

    // ================================================================== send

    public void Send(JObject o) => sock?.Send(o.ToString(Formatting.None));
    /// <summary>
    /// Builds {"t": t} and merges in the key-value pairs built by KData.O.
    /// </summary>
    public void Send(string t, params object[] kv)
    {
        var o = new JObject { ["t"] = t };
        o.Merge(KData.O(kv));
        Send(o);
    }

    public void SendMove()
    {
        // Position and heading are rounded to three decimals; for example 12.34567 becomes 12.346.
        if (self) Send("move", "x", Round(self.x), "z", Round(self.z), "r", Round(self.r));
    }
    private static float Round(float v) => Mathf.Round(v * 1000f) / 1000f;

    // =============================================================== messages

    private void OnMessage(JObject m)
    {
        // inMsg marks that a server message is being handled, and finally clears it even when a
        // handler throws.
        inMsg = true;
        try { OnMessageRaw(m); }
        finally { inMsg = false; }
    }
    private void OnMessageRaw(JObject m)
    {
        string t = (string)m["t"];
        // While a zone loads, only "init" and "zone" run at once. All other messages queue in
        // pending until LoadZoneCo replays them.
        if (zoneLoading && t != "init" && t != "zone") { pending.Add(m); return; }
        var H = GameHud.Instance;

        switch (t)
        {
            case "init":
                // Records the player's entity id, server name and dev flag, then loads the
                // starting zone at the given spawn.
                selfId = (string)m["id"];
                server = Str(m["server"]);
                dev = KData.Bool(m["dev"]);
                LoadZone((string)m["zone"], (float)m["x"], (float)m["z"]);
                break;

            case "zone":
                KMenu.ShowLoading();
                LoadZone((string)m["zone"], (float)m["x"], (float)m["z"]);
                KAudio.Instance.Play("bell", 0.5f);
                break;

            case "s":
                OnSnapshot(m);
                break;

            case "door":
                // Door state is tracked only in "vadi", the only zone where EnterZone builds
                // doors.
                if (zone == "vadi") { doorState[(string)m["id"]] = KData.Bool(m["open"]); KAudio.Instance.Play("latch", 0.5f); }
                break;
            case "doors":
                if (zone == "vadi" && m["s"] is JObject ds)
                    foreach (var kv in ds) doorState[kv.Key] = KData.Bool(kv.Value);
                break;

            case "dev":
                dev = KData.Bool(m["on"]);
                break;

            case "pos":
                if (self)
                {
                    self.x = (float)m["x"]; self.z = (float)m["z"];
                    // A dash drops the current move goal and route and pushes lastSend 0.12 s
                    // ahead.
                    if (KData.Bool(m["dash"])) { moveGoal = null; route = null; lastSend = Time.time + 0.12f; }
                    if (KData.Bool(m["respawn"]))
                    {
                        self.actor?.Revive();
                        H.Toast("Dirildin", "#8fe08a");
                        target = null; attacking = false;
                    }
                }
                break;

            case "fx":
                OnFx(m);
                break;

            case "gemb":
                emblems[(string)m["name"]] = Str(m["png"]);
                break;

            case "chat":
            {
                // An explicit "ch" wins. Otherwise the party flag gives "party", the guild flag
                // gives "guild", and anything else is "gen".
                string ch = Str(m["ch"], KData.Bool(m["party"]) ? "party" : KData.Bool(m["guild"]) ? "guild" : "gen");
                H.Chat(Str(m["n"]), (int)m["k"], Str(m["m"]), ch);
                // Only public channels put a five-second speech bubble over same-named players.
                if (ch == "gen" || ch == "zone" || ch == "shout")
                    foreach (var o in ents.Values)
                        if (o.type == "player" && o.name == Str(m["n"]))
                        {
                            o.bubble = Str(m["m"]);
                            o.bubbleUntil = Time.time + 5f;
                        }
                break;
            }
            case "notice":
                H.Notice(Str(m["m"]));
                break;
            case "warn":
                H.Toast(Str(m["m"]), "#ff8a7a"); H.Sys(Str(m["m"]));
                break;

            case "friends":
                H.SetFriends(m["list"] as JArray);
                break;
            case "mallok":
                KAudio.Instance.Coin();
                H.MallClear();
                break;
            case "potcd":
                // left is in milliseconds and is shown in seconds with one decimal; for example
                // 1500 shows 1.5.
                H.Sys($"İksir henüz hazır değil ({(float)m["left"] / 1000f:0.0} sn).");
                break;
            case "craftres":
            {
                bool craftOk = KData.Bool(m["ok"]);
                // The result is copied into craftOk so the delayed sound, played 0.32 s later,
                // does not read the message again.
                StartCoroutine(KAudio.Instance.Later(0.32f, () => KAudio.Instance.Play(craftOk ? "craft_ok" : "craft_fail")));
                H.Toast(craftOk
                    ? "Üretildi: " + Str(m["name"]) + (((int?)m["n"] ?? 1) > 1 ? " x" + m["n"] : "")
                    : "Üretim başarısız! Malzemelerin yarısı yandı.",
                    craftOk ? "#9be37a" : "#ff6a5a");
                break;
            }
            case "guild":
                H.SetGuild(m["g"] as JObject);
                break;
            case "glvl":
                H.Toast("KLAN " + m["level"] + ". SEVİYE!"); KAudio.Instance.Play("levelup");
                break;
            case "freqin":
            {
                // The sender token is captured so the accept button can send it back with
                // "faccept".
                object from = m["from"];
                H.Ask(Str(m["name"]) + " seni arkadaş olarak eklemek istiyor.", () => Send("faccept", "from", from));
                break;
            }
            case "ginvite":
            {
                object from = m["from"];
                H.Ask(Str(m["name"]) + " seni «" + Str(m["guild"]) + "» klanına davet ediyor.", () => Send("gaccept", "from", from));
                break;
            }
            case "sys":
                H.Sys(Str(m["m"]));
                break;
            case "mailn":
                H.MailCount((int)m["n"], KData.Bool(m["fresh"]));
                break;
            case "mails":
                H.RenderMails(m["list"] as JArray);
                break;
            case "ann":
                H.Announce(Str(m["m"]));
                break;
            case "wh":
                H.Whisper(m);
                break;
            case "loot":
                string txt = Str(m["m"]);
                // The coin sound plays when the loot text contains the silver word. A " aldın
                // (a/b)" counter also gets a toast and a page sound.
                if (txt.Contains("Gümüş")) KAudio.Instance.Coin();
                H.Loot(txt);
                if (Regex.IsMatch(txt, @" aldın \(\d+/\d+\)"))
                {
                    H.Toast(txt, "#9be37a");
                    KAudio.Instance.Play("page");
                }
                break;
            case "kill":
                H.Kill(Str(m["a"]), (int)m["ak"], Str(m["b"]), (int)m["bk"]);
                break;
            case "lb":
                H.Leaderboard(m["rows"] as JArray, m["guilds"] as JArray);
                break;
            case "inv":
            {
                // Compares the old and new equipped item ids. A weapon change wins over an armor
                // or helmet change, and the first inventory (no eq0) plays nothing.
                var eq0 = H.inv?["eq"] as JObject;
                var eq1 = m["eq"] as JObject;
                string Id(JObject o, string j) => Str((o?[j] as JObject)?["id"]);
                if (eq0 != null && Id(eq0, "weapon") != Id(eq1, "weapon")) KAudio.Instance.Play("equip_weapon");
                else if (eq0 != null && (Id(eq0, "armor") != Id(eq1, "armor") || Id(eq0, "helmet") != Id(eq1, "helmet"))) KAudio.Instance.Play("equip_armor");
                H.SetInv(m);
                break;
            }
            case "box":
                // The chest sound plays only for a different box that has at least one entry.
                if (H.boxId != Str(m["id"]) && (m["entries"] as JArray)?.Count > 0) KAudio.Instance.Play("chest");
                H.OpenBox(m);
                break;
            case "quests":
                quests = m;
                H.SetQuests(m);
                break;
            case "stones":
                H.stones = m;
                break;

            case "party":
                party = m;
                H.SetParty(m);
                break;
            case "pinvite":
            {
                object from = m["from"];
                H.Ask(Str(m["name"]) + " seni partisine çağırıyor.", () => Send("paccept", "from", from));
                break;
            }
            case "dreq":
                H.DuelInvite(m);
                break;
            case "duel":
                // The countdown in ms becomes a local Time.time deadline; for example ms 3000 at
                // time 10 gives startAt 13.
                duel = new JObject { ["with"] = m["with"], ["startAt"] = Time.time + (float)m["ms"] / 1000f,
                                     ["x"] = m["x"], ["z"] = m["z"], ["r"] = m["r"] };
                H.DuelStart(m);
                DuelRing(true);
                break;
            case "duelend":
                duel = null;
                H.DuelEnd(m);
                DuelRing(false);
                // After a duel ends, auto-attack on a player target stops.
                if (target && target.type == "player") attacking = false;
                break;
            case "pinfo":
                H.ShowPlayerInfo(m);
                break;
            case "treq":
            {
                object from = m["from"];
                H.Ask(Str(m["name"]) + " seninle ticaret yapmak istiyor.", () => Send("taccept", "from", from));
                break;
            }
            case "trade":
                H.SetTrade(m);
                break;
            case "market":
                H.SetMarket(m);
                break;
            case "bank":
                H.SetBank(m);
                break;
            case "upres":
                H.UpgradeResult(m);
                break;
            case "kick":
                // Only stored here. OnClose shows it once the server closes the socket.
                kickMsg = Str(m["m"]);
                break;
            case "relog":
                relogMsg = Str(m["m"]); relogLook = KData.Bool(m["look"]);
                break;
            case "classpick":
                H.OpenClassChange();
                break;
            case "fbok":
                H.FbSent();
                break;
            case "seek":
                H.SetSeek(KData.Bool(m["on"]), null, Str(m["mode"], null), m["title"] != null ? Str(m["title"]) : null);
                break;
            case "seeklist":
                H.SetSeek(KData.Bool(m["on"]), m["rows"] as JArray, Str(m["mode"], null), m["title"] != null ? Str(m["title"]) : null);
                break;
            case "pjoinreq":
            {
                object from = m["from"];
                // The class display name is looked up in CLASSES. Accepting sends "pjoinok" with
                // the requester's id.
                H.Ask($"<b>{Str(m["name"])}</b> (Lv{m["level"]} {KData.Str(GameData["CLASSES"][Str(m["cls"])]?["name"])}) partine katılmak istiyor.",
                    () => Send("pjoinok", "id", from));
                break;
            }
        }
    }

    /// <summary>
    /// Missing tokens and JSON nulls both return d; for example Str(m["mode"], null) gives null
    /// when mode is absent.
    /// </summary>
    public static string Str(JToken t, string d = "") => t == null || t.Type == JTokenType.Null ? d : (string)t;

    // ================================================================= zone

    private void LoadZone(string z, float x, float zz)
    {
        // Earlier queued messages are dropped because they belong to the zone being left.
        zoneLoading = true;
        pending.Clear();
        GameHud.Instance.ShowLoading(0.25f, KData.ZoneName(z) + " kuruluyor...");
        StartCoroutine(LoadZoneCo(z, x, zz));
    }

    private IEnumerator LoadZoneCo(string z, float x, float zz)
    {
        // Each yield lets the loading screen draw before the next heavy step.
        yield return null;
        EnterZone(z, x, zz);
        GameHud.Instance.ShowLoading(0.45f, "Yollar hesaplanıyor...");
        yield return null;
        // nav is copied into a local so the background build works on this zone's grid even if nav
        // is replaced later.
        var navZone = nav;
        // The grid is built on a thread-pool task, and the coroutine polls it each frame instead
        // of blocking the main thread.
        var auTask = Task.Run(() => navZone.BuildGrid(KData.Shared["PENS"] as JArray));
        while (!auTask.IsCompleted) yield return null;
        GameHud.Instance.ShowLoading(0.72f, "Gölgelendiriciler hazırlanıyor...");
        while (!sceneReady) yield return null;
        GameHud.Instance.ShowLoading(0.85f, "Karakterler yükleniyor...");
        // zoneLoading is cleared before replay so the replayed messages are handled rather than
        // queued again.
        zoneLoading = false;
        // The queue is copied and then cleared so handlers can refill it safely, and each
        // message's exception is logged without stopping the rest.
        var list = new List<JObject>(pending);
        pending.Clear();
        foreach (var m in list)
        {
            try { OnMessage(m); }
            catch (Exception e) { Debug.LogException(e); }
        }
        // Sets waitSelf to 8 once all held messages have been replayed.
        waitSelf = 8;
    }

    /// <summary>
    /// Resets entities, effects, windows and every goal before building the new zone.
    /// </summary>
    private void EnterZone(string z, float x, float zz)
    {
        ClearEntities();
        Effects.Instance.ClearAll();
        GameHud.Instance.CloseWindows();
        self = null; target = null; attacking = false;
        moveGoal = null; npcGoal = null; pickGoal = null; gateGoal = null; doorGoal = null; nodeGoal = null; npcOpen = null;
        route = null; huntKind = null;
        zone = z;

        // LoadZoneScene runs before KNav is created because the grid uses CurrentZone's size, walk
        // bytes and collider text. Without a config, size falls back to the zone data's size or
        // 1000.
        LoadZoneScene(z);
        nav = new KNav(z, CurrentZone != null ? CurrentZone.size : KData.Num(KData.Zone(z)["size"], 1000f),
                       CurrentZone?.walk ? CurrentZone.walk.bytes : null, CurrentZone?.colliders ? CurrentZone.colliders.text : "");

        // An NPC with no race, or a null race, appears for every race; otherwise it must match the
        // player's race.
        foreach (var p in GameData["NPCS"])
            if (Str(p["zone"]) == z && (p["race"] == null || p["race"].Type == JTokenType.Null || (int)p["race"] == race))
                AddNpc((JObject)p);
        // Gate and sign entities get positional ids (gate0, sign0, and so on) from their index in
        // the per-zone arrays.
        if (KData.PerZone(z)?["gates"]?[(object)race] is JArray gs)
            for (int j = 0; j < gs.Count; j++) AddGate("gate" + j, gs[j]);
        if (GameData["SIGNS"]?[z] is JArray sg)
            for (int j = 0; j < sg.Count; j++)
                AddSign("sign" + j, (float)sg[j][0], (float)sg[j][1], KData.Strs(sg[j][2]).ToArray());
        // Doors exist only in "vadi". Their current open state is then requested from the server
        // with "doors".
        if (z == "vadi" && GameData["PENS"] is JArray pn)
        {
            foreach (var p in pn) AddDoor((JObject)p);
            Send("doors");
        }
        spawnAt = new Vector2(x, zz);

        // Spawn heading faces the race's gate unless the spawn lies within 0.1 units of it
        // (squared distance 0.01). Atan2(dx, dz) measures the angle from +z toward +x.
        var gate = KData.GateOf(z, race);
        if (gate != null)
        {
            float dx = (float)gate["x"] - x, dz = (float)gate["z"] - zz;
            if (dx * dx + dz * dz > .01f) yaw = Mathf.Atan2(dx, dz);
        }

        GameHud.Instance.SetZone(z);
        GameHud.Instance.Toast(KData.ZoneName(z), "#f6dc9c");
    }

    /// <summary>
    /// Creates a GameObject named type:id and starts x/tx, z/tz and r/tr with equal values. Reusing
    /// an id replaces its entry in ents.
    /// </summary>
    private Entity NewEnt(string id, string type, float x, float z, float r)
    {
        var o = new GameObject(type + ":" + id);
        var e = o.AddComponent<Entity>();
        e.id = id; e.type = type;
        e.x = e.tx = x; e.z = e.tz = z; e.r = e.tr = r;
        o.transform.position = ToWorld(x, z);
        ents[id] = e;
        return e;
    }
}
