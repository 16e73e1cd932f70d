/*
 * Launcher-side services for a Unity game: language choice, the optional server config, display
 * settings, window switching between launcher and game, allow-listed links, single-instance
 * control, a one-click file updater and Discord Rich Presence. Settings persist as small JSON
 * files under the user data folder. RunUpdate drives RunUpdateInner as a Unity coroutine: it
 * fetches a manifest, hashes the managed files, downloads the differing ones to a temp folder and
 * copies them in. Files that cannot be replaced are handed to Relaunch through
 * pending-update.json. Presence publishes activity JSON through volatile fields that a background
 * thread sends over Discord's local pipe.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;        // yamaları sha256 ile dogrula
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;

/// Sytato launcher core.
public static class KApp
{
    // ---- identity / config ----
    public const string DISCORD_URL = "https://discord.gg/example";
    public const string INSTAGRAM_URL = "https://www.instagram.com/kuzarkonline/";
    /// <summary>
    /// Sent as User-Agent on the manifest request and on every patch download.
    /// </summary>
    const string UA = "Sytato/3";
    public const int PORT = 3690;

    /// <summary>
    /// Cached by Config after the first call, including the empty object used when no file parses,
    /// so the disk is read at most once per process.
    /// </summary>
    static JObject cfg;
    /// <summary>
    /// Resolution order: the cached value, then the environment variable if it is exactly "en" or
    /// "tr", then lang.json, where anything but "en" means "tr". If the file is missing or
    /// unreadable, the system language decides and langChosen becomes false.
    /// </summary>
    public static string Lang { get { if (lang != null) return lang; string e = Environment.GetEnvironmentVariable("KZ_LANG"); if (e == "en" || e == "tr") return lang = e; try { lang = (string)JObject.Parse(File.ReadAllText(Path.Combine(UserData, "lang.json")))["lang"] == "en" ? "en" : "tr"; } catch { langChosen = false; lang = Application.systemLanguage == SystemLanguage.Turkish ? "tr" : "en"; } return lang; } }
    static string lang;
    /// <summary>
    /// False only after Lang fell back to the system language; SetLang sets it back to true.
    /// </summary>
    public static bool langChosen = true;
    /// <summary>
    /// Reads Lang each time, so a SetLang call changes every later string without any reload.
    /// </summary>
    public static string Localize(string tr, string en) { return Lang == "en" ? en : tr; }

    public static void SetLang(string l)
    {
        // Any value other than "en", null included, becomes "tr". The in-memory choice takes
        // effect even if the file write below fails.
        lang = l == "en" ? "en" : "tr";
        langChosen = true;
        try { File.WriteAllText(Path.Combine(UserData, "lang.json"), new JObject { ["lang"] = lang }.ToString(Newtonsoft.Json.Formatting.None)); }
        catch { }
    }

    public static bool inGame;
    /// <summary>
    /// The folder above Unity's data folder, used as the install root that patches are copied into.
    /// </summary>
    public static string ExeDir => Path.GetFullPath(Path.Combine(Application.dataPath, ".."));

    /// <summary>
    /// Creates the folder on every access, so callers can write into it without checking.
    /// </summary>
    public static string UserData { get { string d = Application.persistentDataPath; Directory.CreateDirectory(d); return d; } }
    // Unity editor / debug build'leri gelistirici modu sayilir
    public static bool Packaged { get { return !Application.isEditor && !UnityEngine.Debug.isDebugBuild; } }

    public static JObject Config()
    {
        if (cfg != null) return cfg;
        // ExeDir is tried before the working directory, and the first server.json that parses
        // wins. A file that fails to parse is skipped, not returned.
        foreach (string dir in new string[] { ExeDir, Environment.CurrentDirectory })
        {
            string path = Path.Combine(dir, "server.json");
            if (File.Exists(path))
            {
                try { return cfg = JObject.Parse(File.ReadAllText(path)); }
                catch { continue; }
            }
        }
        return cfg = new JObject();
    }

    public static string LocalVersion()
    {
        // "?" when the bundled version asset is missing; this value is reported whenever the
        // manifest gives no version.
        TextAsset t = Resources.Load<TextAsset>("kdata/version");
        return t != null ? t.text.Trim() : "?";
    }

    /// Oyun sunucu origin'i: config'teki url, yoksa EJDER_URL, yoksa varsayilan adres.
    public static string GameUrl()
    {
        string c = (string)Config()["url"];
        // Trailing slashes are stripped so that appending a path such as "/admin" gives exactly
        // one slash.
        if (!string.IsNullOrEmpty(c)) return c.TrimEnd('/');
        string e = Environment.GetEnvironmentVariable("EJDER_URL");
        if (!string.IsNullOrEmpty(e)) return e.TrimEnd('/');
        return "https://oyun.sytato.example";
    }

    // ---- display settings ----
    public class Display { public string mode = "fullscreen"; public int width = 1600, height = 900; public bool vsync = true; }

    /// <summary>
    /// Each key is optional and overrides only its own default. If a cast throws, keys already read
    /// are kept and the rest stay at 1600×900, fullscreen, vsync on.
    /// </summary>
    public static Display ReadDisplay()
    {
        Display d = new Display();
        try
        {
            JObject j = JObject.Parse(File.ReadAllText(Path.Combine(UserData, "display.json")));
            if (j["mode"] != null) d.mode = (string)j["mode"];
            if (j["width"] != null) d.width = (int)j["width"];
            if (j["height"] != null) d.height = (int)j["height"];
            if (j["vsync"] != null) d.vsync = (bool)j["vsync"];
        }
        catch { }
        return d;
    }

    /// <summary>
    /// Normalises before saving: any mode but "window" becomes "fullscreen". A width of 0 becomes
    /// 1600, and sizes are clamped, so 800 becomes 1024 and 5000 becomes 3840; heights stay within
    /// 640–2160.
    /// </summary>
    public static Display SetDisplay(string mode, int width, int height, bool vsync)
    {
        Display d = new Display
        {
            mode = mode == "window" ? "window" : "fullscreen",
            width = Mathf.Clamp(width == 0 ? 1600 : width, 1024, 3840),
            height = Mathf.Clamp(height == 0 ? 900 : height, 640, 2160),
            vsync = vsync
        };
        try
        {
            File.WriteAllText(Path.Combine(UserData, "display.json"),
                new JObject { ["mode"] = d.mode, ["width"] = d.width, ["height"] = d.height, ["vsync"] = d.vsync }.ToString(Newtonsoft.Json.Formatting.None));
        }
        catch { }
        // In the launcher the settings are only saved; OpenGameWindow applies them later.
        if (inGame) ApplyDisplay(d);
        return d;
    }

    /// <summary>
    /// Fullscreen always uses the monitor's current resolution, so the stored width and height
    /// matter only in windowed mode.
    /// </summary>
    public static void ApplyDisplay(Display d)
    {
        QualitySettings.vSyncCount = d.vsync ? 1 : 0;
        // With vsync off, the frame rate is uncapped; with vsync on, vSyncCount alone paces
        // frames.
        if (!d.vsync) Application.targetFrameRate = -1;
        if (inGame) GraphicsSettings.Apply();
        if (d.mode == "fullscreen")
        {
            Resolution r = Screen.currentResolution;
            Screen.SetResolution(r.width, r.height, FullScreenMode.ExclusiveFullScreen);
            KWin.BorderlessLater();
        }
        else
        {
            KWin.SetBorderless(false);   // windowed moda dusururken kaldir
            Screen.SetResolution(d.width, d.height, FullScreenMode.Windowed);
            KWin.CenterLater(d.width, d.height);
        }
    }

    // ---- window / ui navigation ----
    public static void ToggleFullscreen()
    {
        // Toggles only the live window: display.json keeps its stored mode, and going back to
        // windowed reuses the saved size rather than the current one.
        if (Screen.fullScreenMode == FullScreenMode.Windowed)
        {
            Resolution r = Screen.currentResolution;
            Screen.SetResolution(r.width, r.height, FullScreenMode.ExclusiveFullScreen);
            KWin.BorderlessLater();
        }
        else
        {
            KWin.SetBorderless(false);  // windowed'a ezmeden once borderless'i kaldir
            Display d = ReadDisplay();
            Screen.SetResolution(d.width, d.height, FullScreenMode.Windowed);
            KWin.CenterLater(d.width, d.height);
        }
    }

    /// <summary>
    /// Clearing inGame first keeps SetDisplay from resizing the fixed 940×560 launcher window.
    /// </summary>
    public static void OpenLauncherWindow()
    {
        inGame = false;
        Screen.SetResolution(940, 560, FullScreenMode.Windowed);   // kucuk, sabit launcher penceresine don
        KWin.SetBorderless(true);   // baslatici cercevesiz
        KWin.CenterLater(940, 560);
        Presence(Localize("Başlatıcıda", "In the launcher"), Localize("Oyuna hazırlanıyor", "Getting ready to play"));
    }

    public static void OpenGameWindow()
    {
        inGame = true;
        ApplyDisplay(ReadDisplay());
    }

    public static void OpenDiscord() => Application.OpenURL(DISCORD_URL);
    public static void OpenInstagram() => Application.OpenURL(INSTAGRAM_URL);

    // yalnizca bilinen sayfalar acilir
    static readonly Dictionary<string, string> SITE_PAGES = new Dictionary<string, string> { { "kayit", "https://sytato.example/hesap.html#kayit" }, { "sifre", "https://sytato.example/hesap.html#sifre" }, { "shop", "https://sytato.example/hesap.html" }, { "web", "https://sytato.example/" }, { "instagram", "https://www.instagram.com/kuzarkonline/" }, { "tiktok", "https://www.tiktok.com/@kuzarkonline" }, { "destek", "https://sytato.example/hesap.html#destek" } };
    public static void OpenShop() => OpenSite("shop");
    public static void OpenSite(string key) { string u; if (SITE_PAGES.TryGetValue(key ?? "", out u)) Application.OpenURL(u); }
    /// Yönetim paneli: oyun sunucu origin'i + /admin.
    public static void OpenAdmin() => Application.OpenURL(GameUrl() + "/admin");

    /// <summary>
    /// Cleared on the first Quit so that the site opens at most once, even if Quit runs again
    /// before the process exits.
    /// </summary>
    static bool siteOnQuit = true;
    public static void Quit() { if (siteOnQuit) { siteOnQuit = false; Application.OpenURL("https://sytato.example"); } DoQuit(); }
    /// <summary>
    /// QuitSilent and QuitLauncher both skip the website; Relaunch uses QuitSilent.
    /// </summary>
    public static void QuitSilent() { siteOnQuit = false; DoQuit(); }
    public static void QuitLauncher() { siteOnQuit = false; DoQuit(); }
    static void DoQuit() { Application.Quit(); }

    // ---- single instance ----
    static Mutex single;
    /// <summary>
    /// The mutex is kept in a static field so it stays owned for the life of the process. The
    /// editor bypasses the check entirely.
    /// </summary>
    public static bool SingleInstance()
    {
        if (Application.isEditor) return true;
        bool first;
        single = new Mutex(true, "Local\\SytatoSingle", out first);
        // "--relaunched" is the flag that Relaunch's helper script passes, so the restarted copy
        // runs even if the mutex still exists. The Contains call here is the KArgs extension.
        if (first || Environment.GetCommandLineArgs().Contains("--relaunched")) return true;
        KWin.FocusOther();   // diger ornegi one getir
        return false;
    }

    // ---- one-click update (calls the update server directly) ----
    static string NoConn() => Localize("Sunucuya ulaşılamıyor. İnternet bağlantını kontrol et; sunucu bakımda olabilir.", "Cannot reach the server. Check your internet connection; the server may be under maintenance.");

    /// <summary>
    /// Packaged builds block play with the generic no-connection text. Editor and debug builds keep
    /// play allowed and show the specific devText.
    /// </summary>
    static UpdateResult Offline(UpdateResult r, string devText)
    {
        r.offline = true;
        if (Packaged) { r.blocked = true; r.text = NoConn(); }
        else r.text = devText;
        return r;
    }

    /// <summary>
    /// An empty array replaces both a missing asset and unparsable JSON, so news is never null on
    /// the offline paths.
    /// </summary>
    static JToken LocalNews()
    {
        TextAsset t = Resources.Load<TextAsset>("kdata/news");
        try { return t != null ? JToken.Parse(t.text) : new JArray(); } catch { return new JArray(); }
    }

    public class UpdateResult
    {
        public bool ok = true;
        public bool offline, blocked, error, relaunch;
        /// <summary>
        /// The number of files downloaded and verified, including ones left for the relaunch swap.
        /// </summary>
        public int updated;
        public string version, text;
        public JToken news;
    }

    /// <summary>
    /// A manifest key must start with "unity/". Substring(6) later removes those six characters to
    /// get the path under ExeDir, so it depends on this entry's length.
    /// </summary>
    static readonly string[] MANAGED = { "unity" };          // only these root dirs ever take a patch
    static readonly Regex SAFE_KEY = new Regex(@"^[A-Za-z0-9_\-./ ]+$");

    // dosyanin sha256 ozeti (hex)
    public static string Sha256(string file)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(file))
        {
            byte[] h = sha.ComputeHash(fs);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// Coroutine: manifest request has a 4 s timeout with local fallback.
    /// Calls done() with the result on the main thread.
    public static IEnumerator RunUpdate(Action<string, int> send, Action<UpdateResult> done)
    {
        UpdateResult res = null;
        IEnumerator it = RunUpdateInner(send, r => res = r);
        while (true)
        {
            object yielded;
            try
            {
                if (!it.MoveNext()) break;
                yielded = it.Current;
            }
            catch (Exception e)
            {
                // Editor and debug builds may keep playing after a failure; packaged builds are
                // blocked until a retry succeeds.
                if (!Packaged) res = new UpdateResult { error = true, version = LocalVersion(), text = Localize("Güncelleme başarısız: " + e.Message + ". Yerel sürümle oynanabilir.", "Update failed: " + e.Message + ". You can play the local version.") };
                else res = new UpdateResult { error = true, blocked = true, version = LocalVersion(), text = Localize("Güncelleme başarısız: " + e.Message + ". Bağlantını kontrol edip tekrar dene.", "Update failed: " + e.Message + ". Check your connection and try again.") };
                break;
            }
            yield return yielded;
        }
        // res is set by the inner coroutine's done callback or by the catch above, so it exists
        // here; playBlocked exposes the outcome to other code.
        playBlocked = res.blocked;
        done(res);
        // If patch files were locked (game running), finish the swap after a restart.
        if (res.relaunch)
        {
            yield return new WaitForSeconds(1.5f);
            Relaunch();
        }
    }

    static IEnumerator RunUpdateInner(Action<string, int> send, Action<UpdateResult> done)
    {
        JObject c = Config();
        // updateUrl takes priority, then the config url, then GameUrl's fallbacks.
        string baseUrl = ((string)c["updateUrl"] ?? (string)c["url"] ?? GameUrl()).TrimEnd('/');
        if (!baseUrl.StartsWith("https://") && !Regex.IsMatch(baseUrl, @"^http://(localhost|127\.0\.0\.1)(:|/|$)"))
        { done(Offline(new UpdateResult { version = LocalVersion(), news = LocalNews() }, Localize("Güncelleme adresi güvenli değil (https gerekli); yerel sürümle oynanabilir.", "The update address is not secure (https required); you can play the local version."))); yield break; }

        send(Localize("Güncelleme sunucusuna bağlanılıyor...", "Connecting to the update server..."), 5);
        JObject m = null;
        using (UnityWebRequest req = UnityWebRequest.Get(baseUrl + "/update/manifest.json"))
        {
            req.SetRequestHeader("User-Agent", UA);
            // Timeout in seconds; a timeout, an HTTP error or an unparsable body all leave m null
            // and lead to the offline result.
            req.timeout = 4;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
                try { m = JObject.Parse(req.downloadHandler.text); } catch { }
        }
        send(Localize("Oyun dosyaları doğrulanıyor...", "Verifying game files..."), 15);

        string local = LocalVersion();
        if (m == null)                                       // no reachable server -> local play
        { done(Offline(new UpdateResult { version = local, news = LocalNews() }, Localize("Güncelleme sunucusuna ulaşılamadı; yerel sürümle oynanabilir.", "Could not reach the update server; you can play the local version."))); yield break; }

        // Hashable files: only game files the update manages, and only inside ExeDir.
        var report = m["files"] as JObject ?? new JObject();
        var stale = new List<(string key, string hash, long size)>();
        foreach (KeyValuePair<string, JToken> p in report)
        {
            if (!Array.Exists(MANAGED, d => p.Key.StartsWith(d + "/"))) continue;
            if (p.Key.Contains("..") || !SAFE_KEY.IsMatch(p.Key)) continue;          // reject traversal and odd chars before any file/url use
            string target = Path.GetFullPath(Path.Combine(ExeDir, p.Key.Substring(6)));
            // Appending the separator means a sibling folder whose name merely begins with the
            // install folder's name is rejected. The comparison ignores case.
            if (!target.StartsWith(Path.GetFullPath(ExeDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            // dosya varsa manifest hash'iyle eslesmeli
            if (!File.Exists(target) || Sha256(target) != (string)p.Value["h"])
                stale.Add((p.Key, (string)p.Value["h"], (long)p.Value["s"]));
        }

        string version = (string)m["version"] ?? local;
        if (stale.Count == 0)
        { done(new UpdateResult { version = version, news = m["news"], text = Localize("Oyun güncel.", "The game is up to date.") }); yield break; }

        // Download to temp, verify sha256, then swap into the install directory.
        long total = 0; foreach (var f in stale) total += f.size;
        // Avoids division by zero when every listed size is 0.
        if (total == 0) total = 1;
        long done_ = 0;
        string tmpDir = Path.Combine(Application.temporaryCachePath, "ejder-update");
        Directory.CreateDirectory(tmpDir);
        var staged = new List<(string local, string key)>();
        foreach (var f in stale)
        {
            // Text shows 0–100%, and the bar maps the download to 20–90. With total 1000 and done_
            // 250: pct 25, bar 20 + round(17.5) = 38, since Math.Round rounds halves to even.
            int pct = (int)Math.Round(100.0 * done_ / total);
            send(Localize("Yama " + version + " indiriliyor... %" + pct, "Downloading patch " + version + "... " + pct + "%"), 20 + (int)Math.Round(70.0 * done_ / total));
            // Each path segment is escaped separately so the slashes stay separators: "unity/My
            // File.dll" becomes "unity/My%20File.dll".
            string url = baseUrl + "/update/files/" + string.Join("/", Array.ConvertAll(f.key.Split('/'), Uri.EscapeDataString));
            using (UnityWebRequest req = UnityWebRequest.Get(url))
            {
                req.SetRequestHeader("User-Agent", UA);
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                    throw new Exception(Localize("yama dosyası indirilemedi (HTTP " + req.responseCode + ")", "a patch file could not be downloaded (HTTP " + req.responseCode + ")"));
                // Flattens the key into one file name: "unity/a/b.dll" becomes "unity__a__b.dll"
                // in the temp folder.
                string tmp = Path.Combine(tmpDir, f.key.Replace("/", "__"));
                File.WriteAllBytes(tmp, req.downloadHandler.data);
                // Every file is verified before any copy starts. A single failed or corrupt
                // download aborts the whole update while the install folder is still untouched.
                if (Sha256(tmp) != f.hash) throw new Exception(Localize("yama dosyası bozuk indi, tekrar dene", "a patch file was corrupted, try again"));
                staged.Add((tmp, f.key));
                done_ += f.size;
            }
        }

        send(Localize("Yama " + version + " uygulanıyor...", "Applying patch " + version + "..."), 92);
        JArray locked = new JArray();
        foreach (var (from, key) in staged)
        {
            // Same key-to-path mapping as the stale check above, so the destination is the path
            // that already passed the containment check.
            string to = Path.Combine(ExeDir, key.Substring(6));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(from, to, true);
                File.Delete(from);
            }
            catch
            {
                // Each entry is a [temp path, destination] pair. The temp copy stays in place for
                // the helper script.
                locked.Add(new JArray(from, to));      // file is in use (game running) -> swap on next start
            }
        }
        // Replaces any earlier pending list; Relaunch reads this file and then deletes it.
        if (locked.Count > 0) File.WriteAllText(Path.Combine(UserData, "pending-update.json"), locked.ToString());
        bool relaunch = locked.Count > 0;

        done(new UpdateResult { updated = staged.Count, version = version, news = m["news"], relaunch = relaunch,
            text = Localize("Yama " + version + " yüklendi" + (relaunch ? "; launcher yeniden başlatılıyor" : "") + ".", "Patch " + version + " installed" + (relaunch ? "; restarting the launcher" : "") + ".") });
    }

    /// <summary>
    /// Outside the editor, and only when a pending list exists, writes and starts a batch script.
    /// The script waits about two seconds while ping sends three echoes, copies each pending pair,
    /// starts the exe with "--relaunched", then deletes itself. The launcher quits in every case.
    /// </summary>
    static void Relaunch()
    {
        string exe = Process.GetCurrentProcess().MainModule?.FileName;
        string pending = Path.Combine(UserData, "pending-update.json");
        if (!string.IsNullOrEmpty(exe) && File.Exists(pending) && !Application.isEditor)
        {
            // Tiny cmd helper: wait for us/the game to exit, move locked files in, relaunch.
            StringBuilder script = new StringBuilder("@echo off\r\nping 127.0.0.1 -n 3 > nul\r\n");
            foreach (JArray pair in JArray.Parse(File.ReadAllText(pending)))
                script.Append($"copy /y \"{pair[0]}\" \"{pair[1]}\" > nul\r\ndel \"{pair[0]}\"\r\n");
            script.Append("start \"\" \"" + exe + "\" --relaunched\r\ndel \"%~f0\"\r\n");
            // Deleted before the script runs so that the next start does not build the same swap
            // again.
            File.Delete(pending);
            string bat = Path.Combine(Application.temporaryCachePath, "sytato-update.bat");
            File.WriteAllText(bat, script.ToString());
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"") { CreateNoWindow = true, UseShellExecute = false });
        }
        QuitSilent();
    }

    /// <summary>
    /// Set by RunUpdate from the last result's blocked flag.
    /// </summary>
    public static bool playBlocked;

    // ---- Discord Rich Presence over the local IPC named pipe: framed json, no SDK.
    const string DEFAULT_APP_ID = "YOUR_DISCORD_APP_ID";
    static Thread discordThread;
    /// <summary>
    /// Written by Presence on the main thread and read by the Discord thread. activityDirty marks
    /// that the latest JSON has not been sent yet.
    /// </summary>
    static volatile string activityJson;
    static volatile bool activityDirty;
    /// <summary>
    /// Fixed once per process, so the elapsed time shown in Discord does not reset when the
    /// activity text changes.
    /// </summary>
    static readonly long startTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Truncates both texts to 120 characters and stores the activity for the background thread.
    /// The thread is created on the first call only; later calls just replace the JSON.
    /// </summary>
    public static void Presence(string details, string state)
    {
        details = details ?? ""; state = state ?? "";
        if (details.Length > 120) details = details.Substring(0, 120);
        if (state.Length > 120) state = state.Substring(0, 120);
        JObject act = new JObject { { "details", details }, { "state", state } };
        act["timestamps"] = new JObject { { "start", startTs } };
        act["assets"] = new JObject { { "large_image", "https://sytato.example/logo.png" }, { "large_text", "Sytato" } };
        activityJson = act.ToString(Newtonsoft.Json.Formatting.None);
        activityDirty = true;
        if (discordThread == null)
        {
            discordThread = new Thread(DiscordLoop) { IsBackground = true, Name = "discord" };
            discordThread.Start();
        }
    }

    static void DiscordLoop()
    {
        // App id order: config, then the environment variable, then the built-in constant.
        string appId = (string)Config()["discordAppId"] ?? Environment.GetEnvironmentVariable("EJDER_DISCORD_ID") ?? DEFAULT_APP_ID;
        int pid = Process.GetCurrentProcess().Id;
        while (true)
        {
            NamedPipeClientStream pipe = null;
            // Probes pipes discord-ipc-0 through discord-ipc-9, waiting up to 300 ms on each, and
            // keeps the first that connects. If none connects, it retries every 15 s.
            for (int i = 0; i <= 9 && pipe == null; i++)
            {
                try
                {
                    NamedPipeClientStream candidate = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut);
                    candidate.Connect(300);
                    pipe = candidate;
                }
                catch { }
            }
            if (pipe == null) { Thread.Sleep(15000); continue; }
            try
            {
                // Handshake frame with opcode 0. Its reply is read and discarded before any
                // activity is sent.
                Send(pipe, 0, new JObject { ["v"] = 1, ["client_id"] = appId });
                Read(pipe);
                // Forces the current activity to be sent again after every connect or reconnect.
                activityDirty = true;
                while (pipe.IsConnected)
                {
                    if (activityDirty && activityJson != null)
                    {
                        // Cleared before sending, so a Presence call made during the send sets the
                        // flag again and is not lost.
                        activityDirty = false;
                        Send(pipe, 1, new JObject
                        {
                            ["cmd"] = "SET_ACTIVITY",
                            ["nonce"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                            ["args"] = new JObject { ["pid"] = pid, ["activity"] = JObject.Parse(activityJson) }
                        });
                        Read(pipe);
                    }
                    // Checks for new activity every 500 ms. Any read or write error leaves this
                    // loop through the catch, disposes the pipe and reconnects after 15 s.
                    Thread.Sleep(500);
                }
            }
            catch { }
            try { pipe.Dispose(); } catch { }
            Thread.Sleep(15000);
        }
    }

    // frame: int32 opcode, int32 length, utf8 json
    static void Send(Stream s, int op, JObject o)
    {
        byte[] body = Encoding.UTF8.GetBytes(o.ToString(Newtonsoft.Json.Formatting.None));
        byte[] head = new byte[8];
        BitConverter.GetBytes(op).CopyTo(head, 0);
        BitConverter.GetBytes(body.Length).CopyTo(head, 4);
        s.Write(head, 0, 8);
        s.Write(body, 0, body.Length);
        s.Flush();
    }

    // reads one frame and discards it
    static void Read(Stream s)
    {
        byte[] head = new byte[8];
        int got = 0;
        while (got < 8)
        {
            int n = s.Read(head, got, 8 - got);
            if (n <= 0) throw new IOException();
            got += n;
        }
        int len = BitConverter.ToInt32(head, 4);
        byte[] body = new byte[len];
        got = 0;
        while (got < len)
        {
            int n = s.Read(body, got, len - got);
            if (n <= 0) throw new IOException();
            got += n;
        }
    }
}

/// <summary>
/// Extension used by SingleInstance to test the command-line arguments for an exact, case-sensitive
/// match.
/// </summary>
static class KArgs { public static bool Contains(this string[] a, string s) => Array.IndexOf(a, s) >= 0; }
