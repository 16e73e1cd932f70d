/*
 * Plays short sound cues and a two-source music crossfade. Awake must run first: it loads the
 * saved volumes, builds a pool of 24 non-spatial voices and two looping music sources, and adds an
 * AudioListener when none exists. Play maps a cue kind to a random file variant and loads and
 * caches that clip from Resources. It throttles repeats of the same kind, then uses an idle voice
 * or takes over a random busy one. Music swaps the two music sources, and Update fades the new
 * track in and the old one out each frame.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Sound effects and music. Every cue in the client goes through Play.
/// </summary>
public class KAudio : MonoBehaviour
{
    /// <summary>
    /// Assigned in each Awake, so it refers to whichever instance woke last.
    /// </summary>
    public static KAudio Instance;
    /// <summary>
    /// Keyed by file variant name, not by cue kind.
    /// </summary>
    private readonly Dictionary<string, AudioClip> clips = new();
    /// <summary>
    /// Holds the time in milliseconds of each kind's last accepted play, keyed by kind, so all its
    /// variants share one throttle.
    /// </summary>
    private readonly Dictionary<string, float> last = new(); // throttle: same cue never stacks
    private readonly List<AudioSource> pool = new();
    /// <summary>
    /// Read from PlayerPrefs in Awake and written back by SetVolume.
    /// </summary>
    public float SfxVolume, musicVol;

    /// <summary>
    /// Maps a cue kind to file names under Resources/sfx. A kind not listed here plays the file of
    /// the same name.
    /// </summary>
    private static readonly Dictionary<string, string[]> SFX = new()
    {
        ["jc_hsw"] = new[] { "jc_hsw1", "jc_hsw2", "jc_hsw3" }, ["jc_hsh"] = new[] { "jc_hsh1", "jc_hsh2", "jc_hsh3" },
        ["jc_sw"] = new[] { "jc_sw1", "jc_sw2", "jc_sw3" }, ["jc_sh"] = new[] { "jc_sh1", "jc_sh2", "jc_sh3" },
        ["jc_dg"] = new[] { "jc_dg1", "jc_dg2", "jc_dg3" }, ["jc_dh"] = new[] { "jc_dh1", "jc_dh2", "jc_dh3" },
        ["jc_bows"] = new[] { "jc_bows1", "jc_bows2" }, ["jc_bowh"] = new[] { "jc_bowh1", "jc_bowh2" },
        ["jc_firel"] = new[] { "jc_firel1", "jc_firel2", "jc_firel3" }, ["jc_fireh"] = new[] { "jc_fireh1", "jc_fireh2", "jc_fireh3" },
        ["jc_icel"] = new[] { "jc_icel1", "jc_icel2", "jc_icel3" }, ["jc_iceh"] = new[] { "jc_iceh1", "jc_iceh2", "jc_iceh3" },
        ["jc_elecl"] = new[] { "jc_elecl1", "jc_elecl2", "jc_elecl3" }, ["jc_elech"] = new[] { "jc_elech1", "jc_elech2", "jc_elech3" },
        ["step"] = new[] { "step0", "step1", "step2", "step3", "step4" },
        ["stepstone"] = new[] { "stepstone0", "stepstone1", "stepstone2", "stepstone3", "stepstone4" },
        ["swing"] = new[] { "swing0", "swing1" },
        ["hit"] = new[] { "hit0", "hit1", "hit2" },
        ["mobhit"] = new[] { "mobhit0", "mobhit1", "mobhit2" },
        ["soft"] = new[] { "soft0", "soft1", "soft2" },
        ["woodl"] = new[] { "woodl0", "woodl1", "woodl2" }, ["woodm"] = new[] { "woodm0", "woodm1", "woodm2" },
        ["woodh"] = new[] { "woodh0", "woodh1", "woodh2" }, ["plank"] = new[] { "plank0", "plank1", "plank2" },
        ["mine"] = new[] { "mine0", "mine1", "mine2" },
        ["glassl"] = new[] { "glassl0", "glassl1", "glassl2" }, ["glassm"] = new[] { "glassm0", "glassm1", "glassm2" },
        ["glassh"] = new[] { "glassh0", "glassh1" },
        ["metalm"] = new[] { "metalm0", "metalm1", "metalm2" }, ["platem"] = new[] { "platem0", "platem1", "platem2" },
        ["plateh"] = new[] { "plateh0", "plateh1", "plateh2" },
        ["punchh"] = new[] { "punchh0", "punchh1", "punchh2" }, ["bellh"] = new[] { "bellh0", "bellh1", "bellh2" },
        ["clink"] = new[] { "clink" }, ["metal"] = new[] { "metal0", "metal1", "metal2" },
        ["thud"] = new[] { "thud0", "thud1", "thud2" }, ["spell"] = new[] { "spell" }, ["potion"] = new[] { "potion" },
        ["coins"] = new[] { "coins2" }, ["chest"] = new[] { "chest" }, ["latch"] = new[] { "latch" },
        ["book_open"] = new[] { "book_open" }, ["book_close"] = new[] { "book_close" }, ["page"] = new[] { "page" },
        ["drop"] = new[] { "drop" }, ["equip_weapon"] = new[] { "equip_weapon" }, ["equip_armor"] = new[] { "equip_armor" },
        ["click"] = new[] { "click" }, ["open"] = new[] { "page2" }, ["close"] = new[] { "bag2" }, ["bag"] = new[] { "bag", "bag2" },
        ["cloth"] = new[] { "cloth" }, ["belt"] = new[] { "belt" },
        ["confirm"] = new[] { "confirm" }, ["error"] = new[] { "error" }, ["select"] = new[] { "select" },
        ["whisper"] = new[] { "whisper" }, ["burn"] = new[] { "burn" }, ["death"] = new[] { "death" },
        ["bell"] = new[] { "bell" }, ["logo_whoosh"] = new[] { "logo_whoosh" },
        ["levelup"] = new[] { "levelup" }, ["quest"] = new[] { "quest" }, ["quest_accept"] = new[] { "quest_accept" },
        ["upgrade_ok"] = new[] { "upgrade_ok" }, ["upgrade_fail"] = new[] { "upgrade_fail" },
        ["anvil"] = new[] { "anvil0", "anvil1", "anvil2" }, ["craft_craft"] = new[] { "craft_smith" },
        ["craft_alch"] = new[] { "craft_alch" }, ["craft_cook"] = new[] { "craft_cook" },
        ["craft_ok"] = new[] { "craft_ok" }, ["craft_fail"] = new[] { "craft_fail" },
    };

    void Awake()
    {
        Instance = this;
        SfxVolume = PlayerPrefs.GetFloat("ed_sfx", 0.7f);
        musicVol = PlayerPrefs.GetFloat("ed_music", 0.35f);
        // The pool size caps overlapping cues. When all 24 are busy, Play cuts off a random voice.
        for (int i = 0; i < 24; i++) // voices
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false; s.spatialBlend = 0;
            pool.Add(s);
        }
        // Adds a listener to the main camera, or to this object when there is no main camera, so
        // the sources can be heard.
        if (!FindAnyObjectByType<AudioListener>()) (Camera.main ? Camera.main.gameObject : gameObject).AddComponent<AudioListener>();
        musA = gameObject.AddComponent<AudioSource>();
        musB = gameObject.AddComponent<AudioSource>();
        // Music sources start silent; Update raises their volume.
        foreach (var m in new[] { musA, musB }) { m.loop = true; m.playOnAwake = false; m.volume = 0; }
    }

    private AudioClip Clip(string n)
    {
        if (clips.TryGetValue(n, out var c)) return c;
        c = Resources.Load<AudioClip>("sfx/" + n);
        clips[n] = c; // cache failures too, a kind with no file must not retry every hit
        return c;
    }

    /// <summary>One-shot with pitch randomisation and throttling (gap ms per kind).</summary>
    public void Play(string kind, float vol = 1f, float rate = 1f, float gap = 40)
    {
        // Returns before the throttle records a time, so muted calls do not block later ones.
        if (SfxVolume <= 0) return;
        // Uses unscaled milliseconds, so throttling is unaffected by Time.timeScale.
        float now = Time.unscaledTime * 1000;
        // With a gap of 40, a repeat 25 ms later is dropped and one 45 ms later plays. A gap of 0
        // never drops a call.
        if (last.TryGetValue(kind, out float t) && now - t < gap) return;
        last[kind] = now;
        var names = SFX.TryGetValue(kind, out var voices) ? voices : new[] { kind };
        // Random.Range with int bounds excludes the maximum, so every variant can be picked.
        var clip = Clip(names[Random.Range(0, names.Length)]);
        // A missing file still counts as a play for the throttle.
        if (!clip) return;
        AudioSource s = null;
        foreach (var p in pool) if (!p.isPlaying) { s = p; break; }
        if (!s) s = pool[Random.Range(0, pool.Count)];
        // Pitch varies from 0.94 to 1.06 times rate, so rate 1.4 gives between 1.316 and 1.484.
        s.clip = clip; s.pitch = rate * (0.94f + Random.value * 0.12f);
        // vol 2 with SfxVolume 0.7 gives 1.4, which is clamped to 1.
        s.volume = Mathf.Clamp01(vol * SfxVolume);
        s.Play();
    }

    /// <summary>World-space cue; fainter with distance and silent past 45u.</summary>
    public void PlayAt(string kind, float dist, float vol = 1f, float rate = 1f, float gap = 40)
    {
        if (dist > 45) return;
        // Volume falls linearly with a floor of 0.08: at distance 9 it is 0.8, and at 44 it would
        // be about 0.022, so it is raised to 0.08.
        Play(kind, vol * Mathf.Max(0.08f, 1f - dist / 45f), rate, gap);
    }

    /// <summary>Coins, followed by three quieter clinks at short random delays.</summary>
    public void Coin()
    {
        Play("coins", 0.9f, 1, 120);
        // The clinks start about 25–50, 80–105 and 135–160 ms after the call. Their gap of 0 keeps
        // them from throttling each other.
        for (int k = 0; k < 3; k++)
            StartCoroutine(Later(0.025f + k * 0.055f + Random.value * 0.025f, () => Play("clink", 0.35f, 1.4f + Random.value * 0.5f, 0)));
    }

    /// <summary>
    /// WaitForSeconds uses scaled time, so this delay stretches with Time.timeScale and never ends
    /// while it is 0.
    /// </summary>
    public System.Collections.IEnumerator Later(float s, System.Action a) { yield return new WaitForSeconds(s); a(); }

    // music: town loop in town, overworld loop otherwise
    AudioSource musA, musB;
    /// <summary>
    /// Null means music is off.
    /// </summary>
    string track;
    float musFade;
    public void Music(string name) // "town" or "overworld"
    {
        // Asking for the current track again does not restart it.
        if (track == name) return;
        track = name;
        (musA, musB) = (musB, musA);
        // After the swap, musA carries the new track and musB the old one, which Update fades out.
        if (name != null)
        {
            // Any name other than "town" loads the overworld track.
            var c = Resources.Load<AudioClip>("music/" + (name == "town" ? "town" : "overworld"));
            musA.clip = c; musA.volume = 0;
            // If the file is missing, musA stays silent, but track is still set.
            if (c) musA.Play();
        }
        else musA.Stop();
        musFade = 0;
    }
    void Update()
    {
        musFade += Time.unscaledDeltaTime;
        // Fades musA in at musicVol/1.6 per second, so it reaches musicVol in about 1.6 s. The
        // 0.05 floor keeps very low volumes moving.
        musA.volume = Mathf.MoveTowards(musA.volume, track != null ? musicVol : 0, Time.unscaledDeltaTime / 1.6f * Mathf.Max(0.05f, musicVol));
        // The old track fades out over about 1.2 s at the same kind of rate.
        musB.volume = Mathf.MoveTowards(musB.volume, 0, Time.unscaledDeltaTime / 1.2f * Mathf.Max(0.05f, musicVol));
        // Stops the old source once it is near silent, so it does not keep playing at zero volume.
        if (musB.isPlaying && musB.volume <= 0.001f) musB.Stop();
    }

    public void SetVolume(string kind, float v)
    {
        // Any kind other than "sfx" sets music volume. The value is stored unclamped under the
        // keys Awake reads.
        if (kind == "sfx") { SfxVolume = v; PlayerPrefs.SetFloat("ed_sfx", v); }
        else { musicVol = v; PlayerPrefs.SetFloat("ed_music", v); }
    }
}
