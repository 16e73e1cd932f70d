/*
 * Launcher tests that start the whole program and drive the launcher window against a test server
 * built from the temp folder Srv. LauncherTest gives each test a fresh folder pair (Srv on the
 * server side, ExeDir/Mine on the install side) so that manifest paths under Files/Mine land under
 * Target. Launch must run first in each test, because Boot is emptied and nothing else starts the
 * program. Update, Exceptions and Status then read the launcher's state, and Dispose removes the
 * folders of both sides and any cached downloads that carry Mine in their name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>
/// Each test launches the program anew (SytatoBoot opens the launcher) against its own stand-in
/// server, which serves the update files under Files and the news in Srv/news.json.
/// </summary>
public abstract class LauncherTest : ServerTest
{
    /// <summary>
    /// The GUID makes the server folder unique to one test instance, so news.json, shared.json and
    /// the served files of one test are never seen by another.
    /// </summary>
    protected readonly string Srv = Path.Combine(Path.GetTempPath(), "lt-" + Guid.NewGuid().ToString("N"));
    // The update files of a test go to <ExeDir>/<Mine>/ (the test output folder) and are removed afterwards.
    protected readonly string Mine = "lt-" + Guid.NewGuid().ToString("N").Substring(0, 8);
    /// <summary>
    /// The server's file root: the manifest is built from what lies here, so Serve(rel) under
    /// Files/Mine pairs with Target(rel) under ExeDir/Mine.
    /// </summary>
    protected string Files => Path.Combine(Srv, "files");

    /// <summary>
    /// The files folder is created before the server starts, because Start is handed that folder.
    /// Build "1.0.1" is the version the tests later expect in the Sürüm/Version row.
    /// </summary>
    protected override string ServerUrl()
    {
        Directory.CreateDirectory(Files);
        server.Build = "1.0.1";
        server.Start(0, Path.Combine(Srv, "shared.json"), Files);
        return Url;
    }

    /// <summary>
    /// Left empty so that DevelopmentBuild, lang.json and the server address can all be set in
    /// Launch before Host.Boot runs.
    /// </summary>
    protected override void Boot() { }   // each test launches with its own setup

    /// <summary>Starts the program as a player would (development build or packaged) and waits for the launcher's update check.</summary>
    protected void Launch(bool dev = false, string url = null, string lang = "tr", List<string> statuses = null)
    {
        // Set before Boot because it decides the packaged rules: a failed or corrupt update blocks
        // play only when this is false.
        EngineHost.DevelopmentBuild = dev;
        // With lang null no file is written, which leaves the first-run language choice open (see
        // the first-run test).
        if (lang != null) File.WriteAllText(Path.Combine(UserDir, "lang.json"), "{\"lang\":\"" + lang + "\"}");
        if (url != null) Point(url);
        Host.Boot(null, UserDir);
        // Done once the status row has left its checking value in either language, so the same
        // wait serves Turkish and English runs. Each pass also records the status line, which lets
        // a test see passing values such as the %0 and %50 progress lines.
        Until(() => { if (statuses != null) statuses.Add(Status); return Row("Durum") is string s && s != "Kontrol" || Row("Status") is string e && e != "Checking"; });
    }

    /// <summary>
    /// Null-conditional at each step: after the launcher gives way to the game, or before any UI
    /// exists, this yields null instead of throwing.
    /// </summary>
    protected static string Status => UiKit.Root?.Q<Label>(className: "l-status")?.text;
    protected string Target(string rel) => Path.Combine(KApp.ExeDir, Mine, rel);

    protected string Serve(string rel, string text)
    {
        // Places the file under Files/Mine so the manifest path starts with Mine and updates land
        // in Target(rel).
        string f = Path.Combine(Files, Mine, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        File.WriteAllText(f, text);
        return f;
    }

    /// <summary>
    /// Runs one update pass on the UI's coroutine runner and waits for its result callback. send is
    /// the progress callback (message and percent), and null gives a no-op so callers need not pass
    /// one.
    /// </summary>
    protected static KApp.UpdateResult Update(Action<string, int> send = null)
    {
        KApp.UpdateResult r = null;
        UiKit.Instance.StartCoroutine(KApp.RunUpdate(send ?? ((_, _) => { }), x => r = x));
        Until(() => r != null);
        return r;
    }

    /// <summary>What the engine logs as exceptions while act runs (handlers' exceptions are logged, not thrown).</summary>
    protected static string Exceptions(Action act)
    {
        // Console.Error is swapped for a StringWriter and restored in finally, so a throwing act
        // still leaves later tests with the real error stream.
        var old = Console.Error;
        var err = new StringWriter();
        Console.SetError(err);
        try { act(); } finally { Console.SetError(old); }
        // Keeps only lines that begin with "[Exception]"; an empty string means nothing was
        // logged.
        return string.Join("\n", err.ToString().Split('\n').Where(l => l.StartsWith("[Exception]")));
    }

    public override void Dispose()
    {
        // Base cleanup runs first, then both folders of this test are deleted.
        base.Dispose();
        foreach (var d in new[] { Srv, Path.Combine(KApp.ExeDir, Mine) }) if (Directory.Exists(d)) Directory.Delete(d, true);
        string tmp = Path.Combine(Application.temporaryCachePath, "ejder-update");
        // Only cached downloads whose names contain this test's Mine are deleted, so files of
        // other tests in the shared cache folder stay.
        if (Directory.Exists(tmp)) foreach (var f in Directory.GetFiles(tmp, "*" + Mine + "*")) File.Delete(f);
    }
}

/// <summary>The jobs of the launcher and the start-up, from the start's scene.</summary>
public class LauncherTests : LauncherTest
{
    [Fact]
    public void OpensWithVersionStatusAndServerRowsAndFindsTheGameUpToDate()
    {
        // The manifest lists a game file equal to the installed one: it is hashed, not downloaded.
        const string rel = "Sytato_Data/Resources/kdata/version.txt";
        // version.txt from the test output is served byte for byte, so its hash matches the
        // installed one and no download is needed. The write time taken below proves the file was
        // left untouched.
        string installed = Path.Combine(AppContext.BaseDirectory, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Files, rel)));
        File.Copy(installed, Path.Combine(Files, rel));
        var stamp = File.GetLastWriteTimeUtc(installed);
        Launch();

        Assert.Equal(Url, SytatoApi.Base);   // the bootstrap points the API at server.json's url
        // 940×560 is the launcher window's size; the game size is applied only later (see the
        // display test).
        Assert.Equal((940, 560), (Screen.width, Screen.height));
        Assert.Equal(("1.0.1", "Güncel", "Bağlı"), (Row("Sürüm"), Row("Durum"), Row("Sunucu")));
        Assert.Equal("Oyun güncel.", Status);
        Assert.Contains("OYNA", Host.Screen());
        Assert.DoesNotContain("Yönetim Paneli", Host.Screen());   // packaged build
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(installed));
        // The manifest was fetched, but no file path under /update/files/ was requested.
        Assert.Contains("GET /update/manifest.json", Log);
        Assert.DoesNotContain("/update/files/", Log);
    }

    [Fact]
    public void StaleFilesAreDownloadedVerifiedAndAppliedWithProgress()
    {
        // Two 500-byte files, one existing locally with other content and one missing. With 1000
        // bytes in all, finishing the first file puts progress at %50, which is why %50 must
        // follow %0.
        string a = Serve("a.bin", new string('a', 500));
        Serve("sub/b.bin", new string('b', 500));
        Directory.CreateDirectory(Target(""));
        File.WriteAllText(Target("a.bin"), "old");
        var seen = new List<string>();
        Launch(statuses: seen);

        Assert.Equal(("1.0.1", "Güncellendi", "Bağlı"), (Row("Sürüm"), Row("Durum"), Row("Sunucu")));
        Assert.Equal("Yama 1.0.1 yüklendi.", Status);
        int p0 = seen.IndexOf("Yama 1.0.1 indiriliyor... %0"), p50 = seen.IndexOf("Yama 1.0.1 indiriliyor... %50");
        // On failure the message lists the distinct statuses that were seen.
        Assert.True(p0 >= 0 && p50 > p0, string.Join(" | ", seen.Distinct()));
        Assert.Equal(KApp.Sha256(a), KApp.Sha256(Target("a.bin")));
        Assert.Equal(new string('b', 500), File.ReadAllText(Target("sub/b.bin")));
    }

    [Fact]
    public void ACorruptDownloadIsRefusedAndBlocksOnlyAPackagedBuild()
    {
        // Launch is called before Serve, so the first pass finds nothing to do and a.bin is only
        // picked up by the Update calls below.
        Launch();
        string f = Serve("a.bin", "good");
        // Packaged first, then development, on the same setup. Each pass must refuse the file and
        // leave no a.bin behind.
        foreach (bool dev in new[] { false, true })
        {
            EngineHost.DevelopmentBuild = dev;
            // The file changes on the server after the manifest hashed it.
            var r = Update((_, pct) => File.WriteAllText(f, pct >= 20 ? "evil" : "good"));
            Assert.True(r.error);
            Assert.Equal((!dev, 0), (r.blocked, r.updated));
            Assert.Contains("yama dosyası bozuk indi", r.text);
            Assert.EndsWith(dev ? "Yerel sürümle oynanabilir." : "tekrar dene.", r.text);
            Assert.Equal(!dev, KApp.playBlocked);
            Assert.False(File.Exists(Target("a.bin")));
        }
    }

    [Fact]
    public void WithoutAServerADevelopmentBuildPlaysTheLocalVersion()
    {
        // FreePort gives a port with nothing listening, so the update check fails to connect.
        Launch(dev: true, url: "http://127.0.0.1:" + FreePort());
        Assert.Equal(("1.0.0", "Çevrimdışı", "Yerel"), (Row("Sürüm"), Row("Durum"), Row("Sunucu")));
        Assert.Equal("Güncelleme sunucusuna ulaşılamadı; yerel sürümle oynanabilir.", Status);
        Assert.Contains("Bakım duyurusu", Host.Screen());   // news from kdata/news
        Assert.True(UiKit.ClickText("OYNA"));
        Assert.True(KApp.inGame);
    }

    [Fact]
    public void ANonHttpsUpdateAddressIsRefused()
    {
        Launch(dev: true, url: "http://example.test");
        Assert.Equal(("Çevrimdışı", "Yerel"), (Row("Durum"), Row("Sunucu")));
        Assert.Equal("Güncelleme adresi güvenli değil (https gerekli); yerel sürümle oynanabilir.", Status);
        Assert.Contains("Bakım duyurusu", Host.Screen());
        foreach (var u in new[] { "http://127.0.0.1.example.test", "http://localhost.example.test", "ftp://127.0.0.1" })
        {
            Point(u);
            Assert.Contains("https gerekli", Update().text);
        }
        // https, and plain http to this machine, pass the rule and are asked.
        Point("https://127.0.0.1:" + FreePort());
        // https to a port with no listener passes the rule and then fails to connect; plain http
        // to the test server on localhost passes and finds the game current.
        Assert.Contains("ulaşılamadı", Update().text);
        Point("http://localhost:" + server.Port);
        Assert.Equal("Oyun güncel.", Update().text);
    }

    [Fact]
    public void NewsCarryCategoryTagsAndEnglishShowsOnlyTranslatedEntries()
    {
        // The first entry has five items, of which three carry a "Category:" prefix and two do
        // not, plus an English translation. The second entry is Turkish only.
        File.WriteAllText(Path.Combine(Srv, "news.json"), new JArray(
            new JObject { ["title"] = "Yama 2", ["date"] = "2025-02-01", ["items"] = new JArray("Denge: ok hızı", "HARİTA: yeni bölge", "Bilgi: sunucu", "düz satır", "beşinci"),
                ["en"] = new JObject { ["title"] = "Patch 2", ["items"] = new JArray("Balance: arrow speed") } },
            new JObject { ["title"] = "Sadece Türkçe", ["date"] = "2025-01-30", ["text"] = "bakım" }).ToString());
        Launch();
        string s = Host.Screen();
        Assert.Contains("Yama 2", s);
        Assert.Contains("Sadece Türkçe", s);
        // Only four items are shown, and the fifth folds into the "+1 madde daha" line.
        Assert.Contains("+1 madde daha", s);
        Assert.DoesNotContain("beşinci", s);
        // Each prefix becomes a tag with its own colour; "düz satır" has no prefix and gives no
        // tag.
        Assert.Equal(new[] { ("Denge", UiKit.Hex("#3a6fb0")), ("HARİTA", UiKit.Hex("#2f8a8a")), ("Bilgi", UiKit.Hex("#4a4f5c")) }, Tags());

        Send<ClickEvent>(UiKit.Root.Query(className: "l-lg").ToList()[1]);   // the English flag
        Until(() => Row("Status") == "Up to date");
        s = Host.Screen();
        Assert.Contains("Patch 2", s);
        // In English, entries without an "en" part are left out, and tags come from the translated
        // items.
        Assert.DoesNotContain("Sadece Türkçe", s);
        Assert.Equal(new[] { ("Balance", UiKit.Hex("#3a6fb0")) }, Tags());
    }

    /// <summary>
    /// Reads the tag labels with their background colours, in screen order.
    /// </summary>
    static (string, Color)[] Tags() => UiKit.Root.Query<Label>(className: "l-nc").ToList().Select(l => (l.text, l.style.backgroundColor.value)).ToArray();

    [Fact]
    public void TheFirstRunLanguageChoiceIsSavedAndTheFlagsSwitchTheWindow()
    {
        // No lang.json exists, so the language chooser is shown and langChosen stays false until a
        // choice is made.
        Launch(lang: null);
        Assert.False(KApp.langChosen);
        Assert.True(UiKit.ClickText("Türkçe"));
        Until(() => Row("Durum") == "Güncel");
        Assert.DoesNotContain("Dil · Language", Host.Screen());
        // The choice is written to lang.json in UserDir, which Restart then reads.
        Assert.Equal("tr", Saved());

        Send<ClickEvent>(UiKit.Root.Query(className: "l-lg").ToList()[1]);
        Until(() => Row("Status") == "Up to date");
        Assert.Equal(("1.0.1", "Connected"), (Row("Version"), Row("Server")));
        Assert.Contains("PLAY", Host.Screen());
        Assert.Equal("en", Saved());
        Restart();   // the next run reads the saved choice
        Assert.Equal(("en", true), (KApp.Lang, KApp.langChosen));
    }

    /// <summary>
    /// Reads the "lang" value that the launcher wrote to UserDir.
    /// </summary>
    string Saved() => (string)JObject.Parse(File.ReadAllText(Path.Combine(UserDir, "lang.json")))["lang"];

    [Fact]
    public void WindowButtonsMinimizeDragAndClose()
    {
        Launch();
        // No window of a Windows player here: KWin leaves it alone, and nothing fails.
        Assert.Equal("", Exceptions(() =>
        {
            // The minimize button, then a press on the title bar to start a drag; two frames let
            // any drag handling run.
            Assert.True(UiKit.ClickText("–"));
            Send<PointerDownEvent>(UiKit.Root.Q(className: "l-bar"));
            EngineHost.Frames(2);
        }));
        // Neither minimize nor drag may quit, and the launcher must still be showing its rows.
        Assert.False(EngineHost.QuitRequested);
        Assert.NotNull(Row("Sürüm"));
        Assert.True(UiKit.ClickText("×"));
        Assert.True(EngineHost.QuitRequested);
        Assert.Empty(EngineHost.OpenedUrls);   // closing the launcher opens no site
    }

    [Fact]
    public void SiteLinksAndTheAdminPanelOfADevelopmentBuild()
    {
        Launch(dev: true);
        // Each button must exist in a development build; the text is the assertion's message on
        // failure.
        foreach (var t in new[] { "Discord", "Instagram", "Yönetim Paneli" }) Assert.True(UiKit.ClickText(t), t);
        // An unknown key and null open nothing: the list below has four entries, one for each link
        // button and one for "destek".
        KApp.OpenSite("nope");
        KApp.OpenSite(null);
        KApp.OpenSite("destek");
        Assert.Equal(new[] { KApp.DISCORD_URL, KApp.INSTAGRAM_URL, Url + "/admin", "https://sytato.example/hesap.html#destek" }, EngineHost.OpenedUrls);
    }

    [Fact]
    public void PlayAppliesTheDisplaySettingsThenBootsTheMenuWhoseQuitOpensTheSiteOnce()
    {
        Launch();
        // Set while still in the launcher; nothing changes until OYNA opens the game window.
        KApp.SetDisplay("window", 1280, 720, false);
        Assert.True(UiKit.ClickText("OYNA"));
        // vSyncCount 0 follows from the false vsync argument.
        Assert.Equal((1280, 720, FullScreenMode.Windowed, 0), (Screen.width, Screen.height, Screen.fullScreenMode, QualitySettings.vSyncCount));
        // The launcher rows are gone once the game starts.
        Assert.Null(Row("Sürüm"));
        Until(() => UiKit.ClickText("Oyundan Çık"), 20f);   // clicked once shown, then once more
        Assert.True(UiKit.ClickText("Oyundan Çık"));
        Assert.True(EngineHost.QuitRequested);
        // Quitting the game opens the site exactly once, unlike closing the launcher.
        Assert.Equal(new[] { "https://sytato.example" }, EngineHost.OpenedUrls);
    }

    [Fact]
    public void PresenceFramesReachTheStandInPipe()
    {
        // The pipe's name is machine-wide: one served already (bash start/run) is left alone.
        using (var probe = new NamedPipeClientStream(".", "discord-ipc-0"))
            try { probe.Connect(100); return; } catch (Exception) { }
        // A pipe server of the test's own, logging into a StringWriter; the log is read under its
        // lock because the server writes from its own thread.
        var pipe = new StandInServer { Log = new StringWriter() };
        pipe.Start(0, null, null, pipe: true);
        string log() { lock (pipe.Log) return pipe.Log.ToString(); }
        try
        {
            Launch();   // the launcher window sets its presence
            Until(() => log().Contains("Başlatıcıda"), 30f);
            // 130 characters go in, and the assertion below expects the details field cut to 120.
            KApp.Presence(new string('a', 130), "Ejder İni");
            Until(() => log().Contains("Ejder İni"));
        }
        finally { pipe.Stop(); }
        // The handshake line shows the presence client connected before sending frames.
        Assert.Contains("PIPE handshake v=1", log());
        Assert.Contains("\"details\":\"" + new string('a', 120) + "\"", log());
    }

    [Fact]
    public void DisplaySettingsAreSavedClampedAndAppliedOnlyInTheGameWindow()
    {
        Launch();
        // Out-of-range input is cleaned up: an unknown mode becomes fullscreen, width 100 rises to
        // 1024 and height 99999 falls to 2160. The cleaned values are both returned and saved, as
        // ReadDisplay shows next.
        var d = KApp.SetDisplay("bogus", 100, 99999, true);
        Assert.Equal(("fullscreen", 1024, 2160, true), (d.mode, d.width, d.height, d.vsync));
        d = KApp.ReadDisplay();
        Assert.Equal(("fullscreen", 1024, 2160, true), (d.mode, d.width, d.height, d.vsync));
        // The launcher keeps its own size; the saved settings wait for the game window.
        Assert.Equal((940, 560), (Screen.width, Screen.height));

        KApp.OpenGameWindow();
        // The game window does not take the saved 1024×2160; it opens at 1920×1080 exclusive
        // fullscreen.
        Assert.Equal((1920, 1080, FullScreenMode.ExclusiveFullScreen), (Screen.width, Screen.height, Screen.fullScreenMode));
        KApp.SetDisplay("window", 0, 0, false);   // 0: the default size
        Assert.Equal((1600, 900, FullScreenMode.Windowed), (Screen.width, Screen.height, Screen.fullScreenMode));

        // Broken JSON on disk makes ReadDisplay return defaults (fullscreen, 1600×900, vsync)
        // instead of throwing.
        File.WriteAllText(Path.Combine(UserDir, "display.json"), "{bad");
        d = KApp.ReadDisplay();
        Assert.Equal(("fullscreen", 1600, 900, true), (d.mode, d.width, d.height, d.vsync));
    }

    [Fact]
    public void GraphicsPresetFollowsTheHardwareAndApplies()
    {
        Launch();
        // The stand-in's device is no known card: the lowest tier.
        Assert.Equal(("low", "low"), (GraphicsSettings.Recommended, GraphicsSettings.Preset));
        GraphicsSettings.Apply();
        // The low tier's values: no shadows, texture mip limit 2, no anti-aliasing and LOD bias
        // 0.55.
        Assert.Equal((ShadowQuality.Disable, 2, 0, 0.55f), (QualitySettings.shadows, QualitySettings.globalTextureMipmapLimit, QualitySettings.antiAliasing, QualitySettings.lodBias));

        GraphicsSettings.Set("preset", "ultra");
        Assert.Equal((ShadowQuality.All, 4, 0, 4, 1.4f, AnisotropicFiltering.ForceEnable),
            (QualitySettings.shadows, QualitySettings.shadowCascades, QualitySettings.globalTextureMipmapLimit, QualitySettings.antiAliasing, QualitySettings.lodBias, QualitySettings.anisotropicFiltering));
        GraphicsSettings.Set("shadows", "low");
        // Changing one knob away from the preset's value turns the preset into "custom"; setting
        // it back makes the knobs match "ultra" again, and the preset returns.
        Assert.Equal("custom", GraphicsSettings.Preset);
        GraphicsSettings.Set("shadows", "high");
        Assert.Equal("ultra", GraphicsSettings.Preset);
        // The settings are stored as JSON under "kz_settings" in PlayerPrefs.
        Assert.Equal("ultra", (string)JObject.Parse(PlayerPrefs.GetString("kz_settings"))["preset"]);

        // The settings page: a preset then a knob that leaves it, camAuto for "cam"; the display size is read-only.
        GraphicsSettings.FromPage(new JObject { ["preset"] = "mid", ["camAuto"] = true, ["aa"] = false, ["width"] = 5, ["junk"] = new JObject() });
        var page = GraphicsSettings.ForPage();
        // scale 0.85 and width 1600 come through although the page sent no scale and sent width 5.
        Assert.Equal(("custom", true, 0f, 0.85f, 1600), ((string)page["preset"], (bool)page["camAuto"], (float)page["aa"], (float)page["scale"], (int)page["width"]));
        Assert.True(SytatoGame.Instance.camAuto);
        Assert.Null(page["junk"]);
    }

    [Fact]
    public void SceneComponentsRunAsInAPlayer()
    {
        Launch();
        // No SytatoFps object exists in this run.
        Assert.Empty(UnityEngine.Object.FindObjectsByType<SytatoFps>(FindObjectsSortMode.None));   // editor only
        var tone = Camera.main.GetComponent<SytatoTonemap>();
        GraphicsSettings.Set("bright", "1.4");
        // OnRenderImage is private, so it is called through reflection with null source and target
        // to make it set up its material.
        typeof(SytatoTonemap).GetMethod("OnRenderImage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tone, new object[] { null, null });
        var mat = F<Material>(tone, "mat");
        // Exposure is 0.85 times the brightness 1.4, that is 1.19, compared to four decimal
        // places.
        Assert.Equal(0.85f * 1.4f, mat.GetFloat("_Exposure"), 4);

        // Grass near the camera is drawn in chunks of the instancing limit; far grass is skipped.
        var grass = UnityEngine.Object.FindAnyObjectByType<SytatoGrass>();
        // 2500 instances in rows of 50 along x: the first 2100 sit at z 0 and the last 400 at z
        // 500, so both near and far grass are drawn in a frame.
        grass.batches = new[] { new SytatoGrass.Batch { mesh = new Mesh(), material = new Material(Shader.Find("grass")),
            matrices = Enumerable.Range(0, 2500).Select(i => Matrix4x4.TRS(new Vector3(i % 50, 0, i < 2100 ? 0 : 500), Quaternion.identity, Vector3.one)).ToArray() } };
        // The pass counts as passing when two frames log no exception.
        Assert.Equal("", Exceptions(() => EngineHost.Frames(2)));
    }
}

/// <summary>The rules the launcher's jobs rest on.</summary>
public class LauncherRuleTests : LauncherTest
{
    [Fact]
    public void ASecondCopyQuitsQuietly()
    {
        // The mutex is held under the same name a running copy would hold, so the Boot inside
        // finds it already taken; it is released when the using block ends.
        using (new Mutex(true, "Local\\SytatoSingle", out bool first))   // the copy already running
        {
            Assert.True(first);
            Host.Boot(null, UserDir);
            EngineHost.Frames(3);
        }
        // The second copy quits without opening any site and without showing the launcher.
        Assert.True(EngineHost.QuitRequested);
        Assert.Empty(EngineHost.OpenedUrls);
        Assert.Null(Row("Sürüm"));
    }

    [Fact]
    public void APackagedBuildWithoutServerBlocksPlayAndRetries()
    {
        // The port is kept so a server can be started on that same address later.
        string port = FreePort();
        Launch(url: "http://127.0.0.1:" + port);
        Assert.Equal(("Bağlantı yok", "Ulaşılamıyor"), (Row("Durum"), Row("Sunucu")));
        Assert.StartsWith("Sunucuya ulaşılamıyor.", Status);
        Assert.True(KApp.playBlocked);
        string s = Host.Screen();
        Assert.DoesNotContain("OYNA", s);
        Assert.DoesNotContain("Yönetim Paneli", s);

        // In a blocked packaged build the button retries the check instead of starting the game.
        Assert.True(UiKit.ClickText("TEKRAR DENE"));   // checks again instead of playing
        Assert.Equal("Güncelleme sunucusuna bağlanılıyor...", Status);
        Assert.False(KApp.inGame);
        // The wait covers the retry failing again, so the server started below can only be found
        // by a later retry.
        Until(() => Row("Durum") == "Bağlantı yok" && Status != "Güncelleme sunucusuna bağlanılıyor...");

        var late = new StandInServer { Log = TextWriter.Null };
        // Started on the saved port, so the launcher's next retry reaches it at the same address.
        late.Start(int.Parse(port), null, null);
        try { Until(() => Row("Durum") == "Güncel", 30f); }   // the 20-second retry finds it
        finally { late.Stop(); }
        Assert.False(KApp.playBlocked);
        Assert.True(UiKit.ClickText("OYNA"));
        Assert.True(KApp.inGame);
    }

    [Fact]
    public void ManifestKeysOutsideTheManagedGameFilesAreIgnored()
    {
        Launch();
        // A file entry with a hash and a size that no real file would match; it is never fetched.
        var file = new JObject { ["h"] = "00", ["s"] = 1 };
        var m = new JObject { ["version"] = "2", ["files"] = new JObject
        {
            ["unity/../" + Mine + ".txt"] = file, ["unity/" + Mine + "/a$b.txt"] = file,     // traversal, odd characters
            ["unity//tmp/" + Mine + ".txt"] = file, ["other/" + Mine + ".txt"] = file,       // outside ExeDir, not a managed root
        } };
        var asked = new List<string>();
        string port = FreePort();
        using var l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        l.Start();
        // Answers every request with the manifest and records its path. When the listener is
        // disposed at the end of the test, GetContextAsync throws, and the empty catch ends the
        // loop.
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var c = await l.GetContextAsync();
                    lock (asked) asked.Add(c.Request.Url.AbsolutePath);
                    c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(m.ToString()));
                    c.Response.Close();
                }
            }
            catch (Exception) { }
        });
        Point("http://127.0.0.1:" + port);
        var r = Update();
        Assert.Equal(("Oyun güncel.", 0, false), (r.text, r.updated, r.error));
        // Only the manifest was asked for: none of the four keys led to a file request.
        lock (asked) Assert.Equal(new[] { "/update/manifest.json" }, asked);
    }

    [Fact]
    public void GpuNamesGiveTheHardwareTier()
    {
        // GpuTier is private and static, so it is called through reflection with the device name.
        var tier = typeof(GraphicsSettings).GetMethod("GpuTier", BindingFlags.NonPublic | BindingFlags.Static);
        // Each case pairs a device name with its expected tier from 0 to 3; an empty name gives 0.
        foreach (var (name, want) in new[] { ("NVIDIA GeForce RTX 4070", 3), ("Intel(R) Arc(TM) A770 Graphics", 3), ("AMD Radeon RX 6500 XT", 2),
            ("NVIDIA GeForce GTX 1650", 2), ("Intel(R) Iris(R) Xe Graphics", 1), ("NVIDIA GeForce GT 1030", 1), ("AMD Radeon(TM) 780M", 1),
            ("NVIDIA Unnamed", 1), ("Intel(R) UHD Graphics 620", 0), ("llvmpipe (LLVM 15.0.7, 256 bits)", 0), ("", 0) })
            Assert.True(want == (int)tier.Invoke(null, new object[] { name }), name);
    }
}
