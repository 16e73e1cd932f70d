/*
 * Exercises the UI kit, the shared data tables, the audio volumes and the day–night clock, each
 * test on a freshly booted run from HostTest. Tests build elements or call static helpers, pump
 * frames with EngineHost.Frames so layout and input settle, and then assert on handler side
 * effects, the screen text or computed values.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class UiKitTests : HostTest
{
    [Fact]
    public void PanelButtonClickAndTypedFieldReachTheirHandlers()
    {
        int clicks = 0;
        var panel = UiKit.Panel(UiKit.Root, "kpanel", "Ayarlar", null);
        UiKit.Btn("Kaydet", "btn", () => clicks++, panel);
        var field = UiKit.Field(panel, "isim", max: 5);
        // Two frames after building the elements let them lay out before ClickText searches the
        // visible labels.
        EngineHost.Frames(2);

        // ClickText ignores case here, so "kaydet" finds the "Kaydet" button; an absent label
        // returns false and runs no handler, which is why clicks ends at 1.
        Assert.True(UiKit.ClickText("kaydet"));
        Assert.False(UiKit.ClickText("Yok"));
        Assert.Equal(1, clicks);
        // The panel title "Ayarlar" appears upper-cased in the screen dump.
        Assert.Contains("AYARLAR", Host.Screen());

        field.Focus();
        // max: 5 caps the field's length, so of the eight typed letters only the first five,
        // "abcde", remain.
        Type("abcdefgh");
        Assert.Equal("abcde", field.value);
    }

    [Fact]
    public void ClickTextPrefixAndHiddenLabels()
    {
        int a = 0, b = 0;
        UiKit.Btn("Sunucu Listesi", "btn", () => a++, UiKit.Root);
        var hidden = UiKit.Btn("Gizli", "btn", () => b++, UiKit.Root);
        hidden.style.display = DisplayStyle.None;
        EngineHost.Frames(2);
        // A trailing * matches by prefix; the hidden button is not found because its display is
        // None, so only a is counted.
        Assert.True(UiKit.ClickText("sunucu*"));
        Assert.False(UiKit.ClickText("Gizli"));
        Assert.Equal((1, 0), (a, b));
    }

    [Fact]
    public void CheckToggles()
    {
        bool? seen = null;
        // The checkbox starts false; each click flips it and passes the new value to the callback,
        // first true and then false.
        UiKit.Check(UiKit.Root, "Beni hatırla", false, v => seen = v);
        EngineHost.Frames(2);
        Assert.True(UiKit.ClickText("Beni hatırla"));
        Assert.True(seen);
        Assert.True(UiKit.ClickText("Beni hatırla"));
        Assert.False(seen);
    }

    [Fact]
    public void HostCommandsDriveTheConsole()
    {
        int clicks = 0;
        UiKit.Btn("Oyna", "btn", () => clicks++, UiKit.Root);
        EngineHost.Frames(2);
        // A successful console click returns an empty string, while failures return a message
        // whose start names the reason.
        Assert.Equal("", Host.Command("click Oyna"));
        Assert.StartsWith("no visible text", Host.Command("click Yok"));
        Assert.StartsWith("no such key", Host.Command("key Nope"));
        Host.Command("quit");
        // quit only sets the flag, so the test can still read it and the click count afterwards.
        Assert.True(EngineHost.QuitRequested);
        Assert.Equal(1, clicks);
    }
}

public class KDataTests : HostTest
{
    /// <summary>
    /// Each test instance loads both JSON assets first, so KData.Shared and the per-zone tables are
    /// filled before any assertion.
    /// </summary>
    public KDataTests() => KData.Load(Resources.Load<TextAsset>("kdata/shared"), Resources.Load<TextAsset>("kdata/game"));

    [Fact]
    public void ZoneRules()
    {
        var zones = (JObject)KData.Shared["ZONES"];
        // The first PvP zone and the first non-PvP zone are taken from the data itself, so the
        // test does not depend on zone names.
        string pvp = zones.Properties().First(p => KData.Bool(p.Value["pvp"])).Name;
        string calm = zones.Properties().First(p => !KData.Bool(p.Value["pvp"])).Name;
        Assert.True(KData.IsPvp(pvp));
        Assert.False(KData.IsPvp(calm));
        Assert.False(KData.IsPvp("no-such-zone"));

        var safe = KData.PerZone(calm)["safe"][0];
        float x = (float)safe["x"], z = (float)safe["z"], r = (float)safe["r"];
        // Safe areas are circles: a point half a radius from the centre is inside, and a point
        // exactly r away is outside, so the bound is strict.
        Assert.True(KData.InSafeZone(calm, x + r * 0.5f, z));
        Assert.False(KData.InSafeZone(calm, x + r, z));   // the edge is outside
        Assert.False(KData.InSafeZone("no-such-zone", x, z));
    }

    [Fact]
    public void ValueReadersAndSkillCost()
    {
        // Item "0" yields null, Str falls back to its default on a null token, and Bool treats a
        // non-empty string as true and zero as false.
        Assert.Null(KData.Item("0"));
        Assert.Equal("d", KData.Str(null, "d"));
        Assert.True(KData.Bool(JToken.FromObject("x")));
        Assert.False(KData.Bool(JToken.FromObject(0)));
        // A mana cost of 40 against 500 gives 20, and a zero cost is raised to 1.
        Assert.Equal(20, KData.SkillCost(new JObject { ["mp"] = 40 }, 500));
        Assert.Equal(1, KData.SkillCost(new JObject { ["mp"] = 0 }, 500));
        Assert.Equal(721f, KData.ExpForLevel(2));
        Assert.Equal(new Color(1f, 0f, 0f, 1f), KData.Hex("#ff0000"));
    }
}

public class KAudioTests : HostTest
{
    [Fact]
    public void VolumesAreKeptInPlayerPrefsAcrossARestart()
    {
        // SetVolume stores each volume in PlayerPrefs; saving before Restart lets the new run read
        // back sfx into SfxVolume and music into musicVol.
        KAudio.Instance.SetVolume("sfx", 0.2f);
        KAudio.Instance.SetVolume("music", 0.9f);
        PlayerPrefs.Save();
        Restart();
        Assert.Equal(0.2f, KAudio.Instance.SfxVolume);
        Assert.Equal(0.9f, KAudio.Instance.musicVol);
    }

    [Fact]
    public void MusicFadesInAtItsVolume()
    {
        KAudio.Instance.Music("town");
        // The music fades in over frames, so after 200 frames one looping source should sit
        // exactly at musicVol.
        EngineHost.Frames(200);
        var sources = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
        Assert.Contains(sources, s => s.loop && Mathf.Approximately(s.volume, KAudio.Instance.musicVol));
    }
}

public class KDayNightTests : HostTest
{
    [Fact]
    public void HourFollowsUnixTimeAndNightEases()
    {
        // The hour comes from wall-clock Unix seconds taken modulo CYCLE_SEC, as a fraction of the
        // cycle, times 24; for example, a time halfway through the cycle gives 12.
        float want = (float)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d % KDayNight.CYCLE_SEC / KDayNight.CYCLE_SEC * 24d);
        Assert.InRange(KDayNight.Hour, want - 0.01f, want + 0.01f);
        Assert.InRange(KDayNight.Night, 0f, 1f);
    }

    [Fact]
    public void CaptureDarkensTheSceneByNight()
    {
        var sun = new GameObject("sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.intensity = 1f;
        RenderSettings.skybox = new Material(Shader.Find("Skybox/Procedural"));
        // A directional light and a procedural skybox exist before Capture is called with null.
        // Two frames later the sun's intensity is 1 lerped toward 0.42 by Night, checked to three
        // decimals.
        KDayNight.Capture(null);
        EngineHost.Frames(2);
        float n = KDayNight.Night;
        Assert.Equal(Mathf.Lerp(1f, 0.42f, n), sun.intensity, 3);
    }
}
