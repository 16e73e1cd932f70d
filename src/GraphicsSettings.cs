/*
 * Keeps graphics and interface options as one JSON object in PlayerPrefs, cached in memory on
 * first read, and turns them into engine state. On a first launch the object is seeded from a
 * preset picked by a heuristic that looks at the GPU name, core count and RAM. Set and FromPage
 * write knobs, work out whether the state still matches a preset, save, and call Apply, which
 * pushes the values into QualitySettings, RenderSettings, the camera, dynamic resolution and frame
 * pacing. ForPage gives the settings page typed values plus the live display state. OnZone must
 * receive each zone's far plane so that view-distance scaling multiplies the zone's base values
 * and not values that are already scaled.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Newtonsoft.Json.Linq;

/// <summary>
/// Graphics settings — PlayerPrefs key "kz_settings" holds ONE json string.
/// </summary>
public static class GraphicsSettings {
    /// <summary>
    /// One menu knob: its JSON key, label, hint and the allowed stored values with their labels.
    /// Every value is stored as a string, and numeric ones are parsed later with the invariant
    /// culture.
    /// </summary>
    public class Opt { public string key, name, hint; public (string val, string lbl)[] opts; }

    /// <summary>
    /// A change to any key listed here, except vsync and bright, makes Set re-check which preset
    /// the state matches.
    /// </summary>
    public static readonly Opt[] OPTIONS = {
        new Opt { key="scale", name="Çözünürlük ölçeği", hint="Ekranın kaç pikselinin çizileceği. Düşürmek en çok FPS kazandıran ayardır.",
            opts=new[]{("0.6","%60"),("0.7","%70"),("0.85","%85"),("1","%100")} },
        new Opt { key="shadows", name="Gölgeler", hint="Gölge haritasının boyutu, yumuşaklığı ve gölgenin göründüğü mesafe.",
            opts=new[]{("off","Kapalı"),("low","Düşük"),("mid","Orta"),("high","Yüksek")} },
        new Opt { key="tex", name="Doku kalitesi", hint="Model dokularının çözünürlüğü. Düşük, ekran kartı belleğini azaltır.",
            opts=new[]{("low","Düşük"),("mid","Orta"),("high","Yüksek")} },
        new Opt { key="aniso", name="Doku filtreleme", hint="Yere eğik bakınca dokuların keskinliği (anizotropik filtreleme).",
            opts=new[]{("1","Kapalı"),("2","2x"),("4","4x"),("8","8x"),("16","16x")} },
        new Opt { key="view", name="Görüş mesafesi", hint="Sisin başladığı ve uzak nesnelerin göründüğü mesafe.",
            opts=new[]{("near","Yakın"),("mid","Orta"),("far","Uzak"),("vfar","Çok uzak")} },
        new Opt { key="detail", name="Nesne detayı", hint="Ağaç, kaya, çalı gibi dekorun ne kadar uzaktan çizileceği.",
            opts=new[]{("low","Düşük"),("mid","Orta"),("high","Yüksek"),("ultra","Çok yüksek")} },
        new Opt { key="grass", name="Çimen ve çiçekler", hint="Yerdeki çimen, çiçek ve yonca öbekleri.",
            opts=new[]{("off","Kapalı"),("low","Az"),("mid","Normal"),("high","Yoğun")} },
        new Opt { key="chars", name="Karakter görüş mesafesi", hint="Oyuncu ve canavarların ne kadar uzaktan çizileceği. Kalabalık yerlerde FPS’i etkiler.",
            opts=new[]{("low","Yakın"),("mid","Orta"),("high","Uzak")} },
        new Opt { key="aa", name="Kenar yumuşatma", hint="Kenarlardaki tırtıkları giderir (MSAA).",
            opts=new[]{("0","Kapalı"),("1","Açık")} },
        new Opt { key="vsync", name="V-Sync (dikey eşitleme)", hint="Açık (önerilen): kare hızı ekranın yenileme hızını geçmez, görüntü pürüzsüz akar. Kapalı: FPS sınırsız olur ama hareket ederken görüntü yırtılır ve iz bırakır. Yalnızca FPS 60’ta takılı kalıyorsa kapat.",
            opts=new[]{("1","Açık"),("0","Kapalı")} },
        new Opt { key="bright", name="Parlaklık", hint="Karanlık bölgelerde (Ejder İni, mağaralar) ya da parlak ekranda görüntüyü aydınlatır veya karartır.",
            opts=new[]{("0.8","Düşük"),("1","Normal"),("1.2","Yüksek"),("1.4","Çok yüksek")} },
        new Opt { key="fpsCap", name="Kare hızı sınırı", hint="Dizüstü bilgisayarda ısınmayı ve pil tüketimini azaltır.",
            opts=new[]{("0","Sınırsız"),("144","144"),("60","60"),("30","30")} },
    };

    // Hardware presets. Each one sets every visual knob; touching any knob flips preset to "custom"
    // (or to the preset it now matches) so the stored value always matches what is shown.
    public static readonly Dictionary<string, Dictionary<string, string>> PRESETS = new Dictionary<string, Dictionary<string, string>>{
        {"low",  new Dictionary<string, string>{ {"scale","0.7"},{"shadows","off"},{"tex","low"},{"aniso","1"},{"view","near"},{"detail","low"},{"grass","off"},{"chars","low"},{"aa","0"},{"fpsCap","60"} } },
        {"mid",  new Dictionary<string, string>{ {"scale","0.85"},{"shadows","low"},{"tex","mid"},{"aniso","4"},{"view","mid"},{"detail","mid"},{"grass","low"},{"chars","mid"},{"aa","1"},{"fpsCap","0"} } },
        {"high", new Dictionary<string, string>{ {"scale","1"},{"shadows","mid"},{"tex","high"},{"aniso","8"},{"view","far"},{"detail","high"},{"grass","mid"},{"chars","high"},{"aa","1"},{"fpsCap","0"} } },
        {"ultra",new Dictionary<string, string>{ {"scale","1"},{"shadows","high"},{"tex","high"},{"aniso","16"},{"view","vfar"},{"detail","ultra"},{"grass","high"},{"chars","high"},{"aa","1"},{"fpsCap","0"} } },
    };
    /// <summary>
    /// "custom" has no table in PRESETS, so Set("preset","custom") only stores the word and leaves
    /// the knobs as they are.
    /// </summary>
    public static readonly Dictionary<string, string> PRESET_NAMES = new Dictionary<string, string>{
        {"low","Düşük"},{"mid","Orta"},{"high","Yüksek"},{"ultra","Çok Yüksek"},{"custom","Özel"},
    };
    // Font scale is NOT a preset knob (it is about the player’s eyes, not the GPU) — it outlives preset switches.
    public static readonly (string val, string lbl)[] FONT_SIZES = {("1","Normal"), ("1.18","Büyük"), ("1.35","Çok büyük")};

    /// <summary>
    /// Lazily built cache. Stored text that cannot be parsed yields an empty object, which the
    /// steps below then seed. Seeded values stay in memory only until the next Save.
    /// </summary>
    static JObject s; static JObject S { get {
        if (s != null) return s;
        try { s = JObject.Parse(PlayerPrefs.GetString("kz_settings", "{}")); } catch { s = new JObject(); }
        // A first launch gets the recommended preset written straight away, so readers always get a real value for ["preset"], not null.
        if (s["preset"] == null) { s["preset"] = Recommended; foreach (var kv in PRESETS[Recommended]) s[kv.Key] = kv.Value; }
        // Without a stored V-Sync value, the one the display actually uses is taken over.
        if (s["vsync"] == null) s["vsync"] = KApp.ReadDisplay().vsync ? "1" : "0";
        return s; } }

    /// <summary>
    /// Keys that ForPage sends as numbers. "fs" (font scale) is here although it is not an OPTIONS
    /// knob.
    /// </summary>
    static readonly HashSet<string> NUM = new HashSet<string>{"scale","aniso","aa","vsync","fpsCap","fs","bright"};
    /// <summary>
    /// Writes compact JSON under the single key, then PlayerPrefs.Save flushes it to storage.
    /// </summary>
    static void Save() { PlayerPrefs.SetString("kz_settings", S.ToString(Newtonsoft.Json.Formatting.None)); PlayerPrefs.Save(); }

    // ---- accessors (a missing knob falls back to the "high" preset's value) ----
    public static string Get(string k, string def = null) { var t = (string)S[k]; return t ?? def ?? (PRESETS["high"].TryGetValue(k, out var p) ? p : null); }
    /// <summary>
    /// Invariant culture keeps "0.85" parsing on locales that use a comma. The "high" fallback in
    /// Get comes before def, so a missing "aniso" yields 8 from the preset.
    /// </summary>
    public static float FloatSetting(string k, float def = 0) { return float.TryParse(Get(k), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def; }
    public static string Preset => Get("preset", "custom");
    public static bool ShowFps => Get("showFps", "0") == "1";
    public static bool LowHp => Get("lowHp", "1") == "1";
    public static bool CamAuto => Get("cam", "0") == "1";
    public static float FontScale => FloatSetting("fs", 1.18f);
    /// <summary>
    /// Clamped so that a hand-edited value outside 0.5–2 cannot reach the renderer.
    /// </summary>
    public static float Bright => Mathf.Clamp(FloatSetting("bright", 1f), 0.5f, 2f);

    /// <summary>
    /// Order matters: store the value, fix up the preset, sync the display, save, then apply. For
    /// example, on "mid" setting aniso to "8" matches no table and flips the preset to "custom",
    /// while setting it back to "4" finds "mid" again. vsync and bright are excluded because no
    /// preset table holds them. fpsCap is in every table, so changing it can flip the preset.
    /// </summary>
    public static void Set(string k, string v) {
        S[k] = v;
        // Picking a preset pours its whole table over the file; any manual knob flips that back to custom.
        if (k == "preset" && PRESETS.TryGetValue(v, out var pr)) foreach (var kv in pr) S[kv.Key] = kv.Value;
        else if (k != "vsync" && k != "bright" && OPTIONS.Any(o => o.key == k)) S["preset"] = PresetOf();
        // V-Sync is also pushed to the display through KApp.SetDisplay, keeping the current mode,
        // width and height.
        if (k == "vsync") { var d = KApp.ReadDisplay(); KApp.SetDisplay(d.mode, d.width, d.height, v == "1"); }
        Save(); Apply();
    }

    // ---- page bridge ----
    public static JObject ForPage() {
        // Converts stored strings into the types the page expects.
        var o = new JObject();
        // "cam" is renamed "camAuto". The three flags become booleans, NUM keys that parse become
        // floats, and everything else stays a string. The stored vsync written here is then
        // replaced by the display's value.
        foreach (var p in S.Properties()) { var k = p.Name == "cam" ? "camAuto" : p.Name; var v = (string)p.Value;
            if (k == "showFps" || k == "lowHp" || k == "camAuto") o[k] = v == "1";
            else if (NUM.Contains(k) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) o[k] = f;
            else o[k] = v;
        }
        // Display mode, resolution and V-Sync come from the current display state.
        var d = KApp.ReadDisplay(); o["mode"] = d.mode; o["width"] = d.width; o["height"] = d.height; o["vsync"] = d.vsync ? 1 : 0;
        return o;
    }
    // Every key in `patch` is written to the file.
    public static void FromPage(JObject patch) {
        // A null patch changes nothing.
        if (patch == null) return;
        var pr = patch["preset"];
        // The preset is applied first so that individual keys in the same patch land on top of it
        // and can flip it back to custom. A non-string value or an unknown preset name is ignored.
        if (pr != null && pr.Type == JTokenType.String && PRESETS.ContainsKey((string)pr)) Set("preset", (string)pr);
        foreach (var p in patch.Properties()) {
            // Display keys are not stored; ForPage always reads them from the display.
            if (p.Name == "preset" || p.Name == "mode" || p.Name == "width" || p.Name == "height") continue;
            // Nulls and nested values are dropped, since Str handles only scalars.
            if (p.Value.Type == JTokenType.Null || p.Value.Type == JTokenType.Object || p.Value.Type == JTokenType.Array) continue;
            // Each key goes through Set, so a patch of N keys saves and applies N times. Unknown
            // keys are stored too. "camAuto" is mapped back to "cam".
            Set(p.Name == "camAuto" ? "cam" : p.Name, Str(p.Value));
        }
    }
    // Which preset does the CURRENT stored state match (so a manual knob automatically marks it custom)?
    static string PresetOf() {
        // Returns the first preset whose every entry equals the current value. No two tables are
        // identical, so at most one can match. Missing keys count as the "high" value because of
        // the fallback in Get.
        foreach (var kv in PRESETS) if (kv.Value.All(q => Get(q.Key) == q.Value)) return kv.Key;
        return "custom";
    }
    /// <summary>
    /// Booleans become "1"/"0". Numbers go through double to invariant text, e.g. 60 → "60" and
    /// 0.85 → "0.85". Strings pass through unchanged.
    /// </summary>
    static string Str(JToken t) => t.Type == JTokenType.Boolean ? ((bool)t ? "1" : "0") : (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) ? ((double)t).ToString(CultureInfo.InvariantCulture) : (string)t;

    /// <summary>
    /// A null device name becomes an empty string, which GpuTier rates 0.
    /// </summary>
    public static string GpuName => SystemInfo.graphicsDeviceName ?? "";
    // 0 = low, 1 = mid, 2 = high, 3 = ultra; a software renderer or an unknown device gives 0.
    static int GpuTier(string n) {
        // Case-insensitive regex test against the device name.
        bool M(string rx) => System.Text.RegularExpressions.Regex.IsMatch(n, rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (string.IsNullOrEmpty(n) || M(@"SwiftShader|llvmpipe|Microsoft Basic|Software")) return 0;
        // The checks run from the top tier down and the first match wins. "NVIDIA GeForce RTX
        // 3070" stops here at tier 3, while "RTX 3050" falls through to tier 2.
        if (M(@"RTX\s*(20[6-8]0|30[6-9]0|40[6-9]0|50\d0)|RX\s*(6[6-9]\d\d|7[6-9]\d\d|9\d\d\d)|Arc(\(TM\))?\s*A7|Titan")) return 3;
        if (M(@"RTX\s*(2050|3050|4050)|GTX\s*(1060|1070|1080|16\d0)|RX\s*(5[5-7]\d\d|6[45]\d\d|7600S?|5[78]0|590|Vega\s*(56|64))|Arc(\(TM\))?\s*A[35]")) return 2;
        // This tier also catches "Iris Xe" before the broader Iris/Intel pattern below can rate it
        // 0.
        if (M(@"GTX\s*(7\d0|9\d0|1050)|GT\s*\d{3,4}|MX\s*\d{3}|RX\s*(4[6-9]0|5[0-6]0)|Radeon\s*(R7|R9|HD)|Quadro|Iris(\(R\))?\s*Xe|Radeon\(TM\)\s*(680M|780M|880M|890M)")) return 1;
        if (M(@"Intel|UHD|HD Graphics|Iris|Radeon\(TM\)\s*Graphics|Vega\s*\d\b|Mali|Adreno|Apple")) return 0;
        // An unmatched name that still mentions a known discrete vendor gets 1, and anything else
        // gets 0.
        return M(@"NVIDIA|GeForce|Radeon|AMD") ? 1 : 0;
    }
    /// <summary>
    /// Cached after the first computation, since the hardware does not change while running.
    /// </summary>
    static string rec;
    public static string Recommended { get {
        if (rec != null) return rec;
        int tier = GpuTier(GpuName);
        // systemMemorySize is in megabytes and the division is integer, so 8000 MB becomes 7.
        int cores = SystemInfo.processorCount, ramGb = SystemInfo.systemMemorySize / 1024;
        // CPU and RAM only ever lower the GPU tier. For example, a tier-3 GPU with 4 cores and 16
        // GB gives min(3,1) = 1, which is "mid".
        if (cores <= 2 || ramGb <= 2) tier = Mathf.Min(tier, 0);
        else if (cores <= 4 || ramGb <= 4) tier = Mathf.Min(tier, 1);
        return rec = new[]{"low","mid","high","ultra"}[tier]; } }

    // ---- apply ----
    static float baseFar=400f, baseFogStart=-1f, baseFogEnd=-1f;

    /// <summary>Records the zone's own camera/fog values so the “görüş mesafesi” factor always works off the original, not off the previous multiplier.</summary>
    public static void OnZone(float far, bool fresh = true) {
        // The fog base is re-read only for a fresh zone, or when none has been recorded yet
        // (baseFogEnd starts at -1).
        baseFar = far;
        if (fresh || baseFogEnd < 0) { baseFogStart = RenderSettings.fogStartDistance; baseFogEnd = RenderSettings.fogEndDistance; }
        Apply();
    }

    /// <summary>
    /// Every knob is read through Get, so missing knobs take the "high" values.
    /// </summary>
    public static void Apply() {
        // "high" and any unknown value take the default branch.
        string sh = Get("shadows"); switch (sh) {
            case "off": QualitySettings.shadows = ShadowQuality.Disable; break;
            case "low": QualitySettings.shadows = ShadowQuality.HardOnly; QualitySettings.shadowResolution = ShadowResolution.Low; QualitySettings.shadowDistance = 42; QualitySettings.shadowCascades = 1; break;
            case "mid": QualitySettings.shadows = ShadowQuality.All; QualitySettings.shadowResolution = ShadowResolution.Medium; QualitySettings.shadowDistance = 60; QualitySettings.shadowCascades = 2; break;
            default:    QualitySettings.shadows = ShadowQuality.All; QualitySettings.shadowResolution = ShadowResolution.VeryHigh; QualitySettings.shadowDistance = 85; QualitySettings.shadowCascades = 4; break;
        }
        // The mipmap limit skips that many top mip levels: low drops 2 and mid drops 1.
        QualitySettings.globalTextureMipmapLimit = Get("tex") == "low" ? 2 : Get("tex") == "mid" ? 1 : 0;
        int an = Mathf.RoundToInt(FloatSetting("aniso", 8));
        // An aniso value of 1 (or less) disables filtering. Otherwise it is forced on, with both
        // limits pinned to the chosen level.
        QualitySettings.anisotropicFiltering = an > 1 ? AnisotropicFiltering.ForceEnable : AnisotropicFiltering.Disable;
        Texture.SetGlobalAnisotropicFilteringLimits(an > 1 ? an : 1, an > 1 ? an : 1);
        // Unknown or "high" gives a bias of 1.
        string dt = Get("detail"); float lod = dt == "low" ? 0.55f : (dt == "mid" ? 0.8f : (dt == "ultra" ? 1.4f : 1)); QualitySettings.lodBias = lod;
        QualitySettings.antiAliasing = Get("aa") == "1" ? 4 : 0;
        // The factor scales the zone bases. For example, "near" with a base far plane of 400 gives
        // 240.
        string vw = Get("view"); float vf = vw == "near" ? 0.6f : (vw == "mid" ? 0.8f : (vw == "vfar" ? 1.15f : 1));
        var cmr = SytatoGame.Instance ? SytatoGame.Instance.cam : null;
        if (cmr) cmr.farClipPlane = baseFar * vf;
        // Fog is scaled only once OnZone has recorded positive base values.
        if (baseFogEnd > 0) { RenderSettings.fogStartDistance = baseFogStart * vf; RenderSettings.fogEndDistance = baseFogEnd * vf; }
        // Scale: dynamic resolution on the camera.
        float scale = FloatSetting("scale", 1f);
        if (cmr) cmr.allowDynamicResolution = scale < 1f;
        // Buffers are resized only when the factor actually differs, so repeated Apply calls do
        // not reallocate.
        if (!Mathf.Approximately(ScalableBufferManager.widthScaleFactor, scale)) ScalableBufferManager.ResizeBuffers(scale, scale);
        // V-Sync / FPS cap. A cap close to an even fraction of the refresh rate uses vSyncCount (1..4);
        // any other cap falls back to a manual target frame rate. V-Sync off uses the cap directly, or none.
        int capFps = Mathf.RoundToInt(FloatSetting("fpsCap", 0));
        // A refresh rate below 30, such as an unreported 0, is treated as 60. Examples: 144 Hz
        // with a 60 cap gives div 2, and 72 exceeds 66, so V-Sync count is 0 with a target of 60.
        // 120 Hz with a 60 cap gives div 2, and 60 ≤ 66, so V-Sync count is 2. A cap of 144 on 144
        // Hz is ≥ 143, so V-Sync count is 1 and there is no target.
        bool vsync = Get("vsync", "1") != "0"; double hz = Screen.currentResolution.refreshRateRatio.value; if (hz < 30) hz = 60;
        if (!vsync) { QualitySettings.vSyncCount = 0; Application.targetFrameRate = capFps > 0 ? capFps : -1; }
        else if (capFps <= 0 || capFps >= hz - 1) { QualitySettings.vSyncCount = 1; Application.targetFrameRate = -1; }
        else { int div = Mathf.Clamp(Mathf.RoundToInt((float)(hz / capFps)), 1, 4); if (hz / div <= capFps * 1.1) { QualitySettings.vSyncCount = div; Application.targetFrameRate = -1; } else { QualitySettings.vSyncCount = 0; Application.targetFrameRate = capFps; } }
        // Font scale is divided by the default 1.18, so the default size gives a UI scale of 1 and
        // "Çok büyük" gives about 1.14.
        if (SytatoGame.Instance) SytatoGame.Instance.camAuto = CamAuto; UiKit.SetUiScale(FontScale / 1.18f);
    }
}
