using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// An actor's Animation: known clips, a base loop (idle/walk), and
/// one-shot actions queued on top of it. Models without an Animation
/// make everything here a no-op.
/// </summary>
public class KActor
{
    public Animation anim;
    public string idle, walk, run = null, hit, death;
    public string baseName; // Play() sets this; base anims never count as one-shots
    public string oneShot;
    public string[] atk = new string[0];
    public bool dead;
    private float oneShotEnd;
    private readonly Queue<(string name, float speed)> queue = new();
    // clip name, and the part after its last '|', -> Animation state name
    private readonly Dictionary<string, string> names = new();

    /// <summary>
    /// Extra clips added to models that carry a Rig.
    /// </summary>
    public static AnimationClip[] Extra;

    public KActor(GameObject model)
    {
        // A model with no Animation leaves anim null, and every method below checks it before
        // touching clips.
        anim = model ? model.GetComponentInChildren<Animation>() : null;
        if (!anim) return;
        // Extra clips are added only where the model has no clip of that name, so the model's own
        // clip always wins.
        if (Extra != null && model.transform.Find("Rig"))
        {
            var have = new HashSet<string>();
            foreach (AnimationState s in anim) have.Add(s.name);
            foreach (var c in Extra)
                if (c && !have.Contains(c.name)) anim.AddClip(c, c.name);
        }
        // Full names are stored first so an exact name always wins; a bare name maps to the first
        // clip that carries it, so later duplicates are ignored.
        foreach (AnimationState s in anim)
        {
            var full = s.name;
            var bare = full.Contains('|') ? full[(full.LastIndexOf('|') + 1)..] : full;
            names[full] = full;
            if (!names.ContainsKey(bare)) names[bare] = full;
        }
    }

    public bool Has(string name) => name != null && names.ContainsKey(name);
    public float Len(string name) { var c = Clip(name); return anim && c != null ? anim[c].length : 0; }

    /// <summary>Resolves an exact name; the bare clip name also works when the model carries it.</summary>
    public string Clip(string name) => name != null && names.TryGetValue(name, out var c) ? c : null;

    /// <summary>First clip whose name contains the fragment, when the wanted one is missing.</summary>
    public string Guess(string want, string contains)
    {
        if (Has(want)) return want;
        if (contains != null)
            foreach (var n in names.Keys)
                if (n.Contains(contains)) return n;
        return null;
    }

    /// <summary>Sets the looping base without interrupting a one-shot in progress.</summary>
    public void SetBase(string name, float speed = 1)
    {
        var c = Clip(name);
        if (!anim || c == null) return;
        anim[c].speed = speed;
        // Speed is applied before this early return, so calling again with the same name still
        // updates the playback rate.
        if (baseName == name) return;
        baseName = name;
        // During a one-shot or while dead only the base name is recorded; Update or Revive
        // crossfades to it later.
        if (oneShot != null || dead) return;
        anim[c].wrapMode = WrapMode.Loop;
        anim.CrossFade(c, 0.18f);
    }

    /// <summary>Plays a named clip once; a queued chain continues when it ends.</summary>
    public void Play(string name, float speed = 1)
    {
        queue.Clear();
        PlayOne(name, speed);
    }

    public void Play((string key, float speed)[] chain, float speed = 1)
    {
        queue.Clear();
        if (chain.Length == 0) return;
        // Every later step is multiplied by the overall speed, e.g. a step at 1.2 under speed 0.5
        // plays at 0.6.
        for (int i = 1; i < chain.Length; i++) queue.Enqueue((chain[i].key, chain[i].speed * speed));
        PlayOne(chain[0].key, chain[0].speed * speed);
    }

    private void PlayOne(string name, float speed)
    {
        var c = Clip(name);
        if (!anim || c == null || dead) return;
        var s = anim[c];
        s.wrapMode = WrapMode.ClampForever;
        s.speed = speed;
        s.time = 0;
        anim.CrossFade(c, 0.08f);
        oneShot = name;
        // The end time is the clip length over speed, with speed floored at 0.05, so a 1 s clip at
        // 2x ends 0.5 s from now and a zero speed cannot divide by zero.
        oneShotEnd = Time.time + s.length / Mathf.Max(0.05f, speed);
    }

    /// <summary>0..1 through the current one-shot, 1 when none is playing.</summary>
    public float OneShotProgress
    {
        get
        {
            if (oneShot == null) return 1;
            // Uses the same length-over-speed duration as PlayOne, with a 0.01 floor so a
            // zero-length clip cannot divide by zero.
            return 1 - Mathf.Clamp01((oneShotEnd - Time.time) / Mathf.Max(0.01f, anim[Clip(oneShot)].length / Mathf.Max(0.05f, anim[Clip(oneShot)].speed)));
        }
    }

    public void Die()
    {
        if (dead) return;
        dead = true;
        queue.Clear();
        oneShot = null;
        // The death clip name is resolved before the anim check, but nothing plays without an
        // Animation.
        var c = Clip(death) ?? Clip(Guess("Death_A", "Death"));
        if (!anim) return;
        // With no death clip everything stops, which freezes the model on its current pose.
        if (c == null) { anim.Stop(); return; }
        anim[c].wrapMode = WrapMode.ClampForever;
        anim[c].speed = 1;
        anim[c].time = 0;
        anim.CrossFade(c, 0.1f);
    }

    public void Revive()
    {
        if (!dead) return;
        dead = false;
        oneShot = null;
        // Revive returns to the last base set while dead, falling back to idle when none was ever
        // set.
        var c = Clip(baseName ?? idle);
        if (anim && c != null)
        {
            anim[c].wrapMode = WrapMode.Loop;
            anim.CrossFade(c, 0.2f);
        }
    }

    /// <summary>Call each frame so a finished one-shot falls back to the base loop and the queued chain continues.</summary>
    public void Update()
    {
        if (!anim || dead || oneShot == null || Time.time < oneShotEnd) return;
        // A queued step starts the moment the previous one ends, with no return to the base loop
        // in between.
        if (queue.Count > 0) { var (n, s) = queue.Dequeue(); PlayOne(n, s); return; }
        oneShot = null;
        var c = Clip(baseName ?? idle);
        if (c != null) { anim[c].wrapMode = WrapMode.Loop; anim.CrossFade(c, 0.15f); }
    }

    /// <summary>0..1 loop position of the base animation, for lining up attack start frames.</summary>
    public float BasePhase()
    {
        var c = Clip(baseName);
        // Returns -1 when there is no base or a one-shot covers it, so callers can tell that apart
        // from a real phase of 0.
        if (!anim || c == null || oneShot != null) return -1;
        var s = anim[c];
        if (!anim.IsPlaying(c) || s.length <= 0) return -1;
        return Mathf.Repeat(s.time / s.length, 1);
    }
}
