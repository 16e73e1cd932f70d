/*
 * Plays the visual and sound side of skill casts. SkillFx takes a skill key, the caster, an
 * optional target and a JSON message, and sends each key to a mix of effects: flashes, slashes,
 * floor rings, spikes, bubbles, swirls, beams, strikes and clouds, with sound cues timed through
 * After and Later. Each effect builds its GameObjects at once and hands them to
 * Effects.Instance.Custom with a life, a delay and a per-frame callback. The callbacks treat k as
 * progress from 0 to 1 and set scale, position and opacity from it. Shot timings come from Travel,
 * so sounds fall when the shot would arrive.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;

public partial class SytatoGame {

    void Burst(Vector3 p, int col, int n = 10, float speed = 5, float life = 0.5f, float size = 1.4f, float up = 1.5f, float delay = 0) {
        // Turns the hex colour into a palette with Cols and passes it on to the palette overload
        // with every other argument unchanged.
        Burst(p, Cols(col), n, speed, life, size, up, delay);
    }

    void Flash(Vector3 p, int col, float size = 5, float life = 0.3f, float delay = 0) {
        // The glow grows from 0.6 to 1.4 times size over its life while fading from fully opaque
        // to clear. For example, size 5 runs from scale 3 to 7.
        var s = Effects.Instance.GlowSprite(Col(col), size);
        s.transform.position = p;
        var mat = MatOf(s);
        Effects.Instance.Custom(s, life, (f, k) => {
            s.transform.localScale = Vector3.one * size * (0.6f + k * 0.8f);
            SetOpacity(mat, 1 - k);
        }, delay);
    }

    // ---------------------------------------------------------------- melee

    // A slash is a ribbon bent into an arc, swept in the caster's own frame.
    // `tilt` rolls it around the forward axis.
    void Slash(Entity e, int col, float radius = 2.4f, float arc = 2.2f, float tilt = 0.25f,
               float dir = 1, float y = 1.2f, float life = 0.28f, float delay = 0, float width = 0.55f) {
        var holder = new GameObject("kesik");
        holder.transform.position = e.transform.position + Vector3.up * y;
        // The holder sets the caster's position and yaw once, when the slash is made. It does not
        // follow the entity afterwards; only its scale changes each frame.
        holder.transform.rotation = Quaternion.Euler(0, ToUnityYaw(e.r), 0);

        var g = Obj("hilal", Arc(arc, width), Col(col), 0.95f, true);
        g.transform.SetParent(holder.transform, false);
        g.transform.localScale = Vector3.one * radius;
        var mat = MatOf(g);

        // Tilt and sweep are both multiplied by dir and FacingScale, so a negative dir mirrors the
        // whole cut.
        float tiltDeg = tilt * dir * Mathf.Rad2Deg * FacingScale;
        Effects.Instance.Custom(holder, life, (f, k) => {
            // Each frame rolls the arc by the fixed tilt, then sweeps it about the vertical axis
            // from -0.45·arc to +0.45·arc radians as k goes 0→1. With arc 2.2 that is about -56°
            // to +56°.
            g.transform.localRotation = Quaternion.AngleAxis(tiltDeg, Vector3.forward) *
                Quaternion.AngleAxis(dir * FacingScale * (k - 0.5f) * arc * 0.9f * Mathf.Rad2Deg, Vector3.up);
            // Opacity rises over the first quarter of the life, then falls over the last three
            // quarters. At k 0.125 and at k 0.625 it is 0.475.
            SetOpacity(mat, 0.95f * (k < 0.25f ? k / 0.25f : 1 - (k - 0.25f) / 0.75f));
            holder.transform.localScale = Vector3.one * (0.85f + k * 0.3f);
        }, delay);
    }

    // Expanding floor ring - earth and shockwaves.
    void Shock(Vector3 p, float radius, int col, float life = 0.5f, float delay = 0, float thick = 0.22f, float y = 0.25f) {
        var g = Obj("sok", RingGeo(thick), Col(col), 0.9f, true);
        g.transform.position = p + Vector3.up * y;
        var mat = MatOf(g);
        Effects.Instance.Custom(g, life, (f, k) => {
            // The ring grows from scale 0.3 to 0.3 + radius, so radius is growth, not final size.
            // Radius 5 ends at 5.3. Opacity falls linearly from 0.9 to 0.
            g.transform.localScale = Vector3.one * (0.3f + k * radius);
            SetOpacity(mat, 0.9f * (1 - k));
        }, delay);
    }

    /// <summary>
    /// Uses the entity's position only at call time. The ring stays where the entity stood and does
    /// not follow it.
    /// </summary>
    void ShockAt(Entity e, float radius, int col, float life = 0.5f, float delay = 0, float thick = 0.22f) {
        Shock(e.transform.position, radius, col, life, delay, thick);
    }

    // Cones that erupt from a point and then sink/settle - earth, meteor, ice.
    void Spikes(float x, float z, float radius, int col, int n = 10, float h = 2.2f,
                float life = 0.9f, float delay = 0, bool filled = false, int solid = 0xffffff) {
        // The cone colour is 65% of the way from solid toward col, so solid lightens or tints the
        // given colour.
        var baseCol = Color.Lerp(Col(solid), Col(col), 0.65f);
        for (int i = 0; i < n; i++) {
            // Cones are spaced evenly around the circle, each pushed up to 0.4 rad further on at
            // random.
            float a = (float)i / n * Mathf.PI * 2 + Random.value * 0.4f;
            // When filled, the square root spreads cones evenly over the disc's area rather than
            // crowding the centre. Otherwise they sit in a band from 0.75 to 1.05 of radius.
            float rr = filled ? Mathf.Sqrt(Random.value) * radius : radius * (0.75f + Random.value * 0.3f);
            float sxp = x + Mathf.Cos(a) * rr, szp = z + Mathf.Sin(a) * rr;
            float hh = h * (0.6f + Random.value * 0.7f);
            float w = 0.28f + Random.value * 0.2f;
            var g = Obj("diken", Cone(), baseCol, 0.92f, false);
            var mat = MatOf(g);
            g.transform.localScale = new Vector3(w, hh, w);
            g.transform.rotation = Quaternion.Euler((Random.value - 0.5f) * 28, Random.value * 170, (Random.value - 0.5f) * 28);
            var gp = ToWorld(sxp, szp);
            float gy = gp.y;
            // Each cone starts fully sunk, its height below the ground point gy, so nothing shows
            // before its delay starts.
            g.transform.position = new Vector3(gp.x, gy - hh, gp.z);

            Effects.Instance.Custom(g, life, (f, k) => {
                // hk rises to 1 over the first 18% of the life, holds, then falls back to 0 over
                // the last 30%.
                float hk = k < 0.18f ? k / 0.18f : k > 0.7f ? 1 - (k - 0.7f) / 0.3f : 1;
                var p2 = g.transform.position;
                // At hk 1 this gives y = gy, the raised position. At hk 0 it gives gy - hh - 0.2,
                // a little deeper than the start, so the cone sinks out while fading. Opacity
                // reaches full by hk 2/3.
                p2.y = gy - hh / 2 + hh * (hk - 0.5f) - (1 - hk) * 0.2f;
                g.transform.position = p2;
                SetOpacity(mat, 0.92f * Mathf.Min(1, hk * 1.5f));
            }, delay + i * 0.012f);
        }
    }

    void Spikes(Vector3 at, float radius, int col, int n = 10, float h = 2.2f,
                float life = 0.9f, float delay = 0, bool filled = false, int solid = 0xffffff) {
        // FromU gives a plane point whose y is used as the z coordinate.
        var gp = FromU(at);
        Spikes(gp.x, gp.y, radius, col, n, h, life, delay, filled, solid);
    }

    // ---------------------------------------------------------------- self

    // Translucent dome around the caster - iron skin, blessings, wards.
    void Bubble(Entity e, int col, float life = 1.2f, float r = 1.5f, float delay = 0) {
        // The sphere is made clear and parented to the entity, so it follows the caster. The
        // callback sets its real opacity each frame.
        var g = Obj("kure", Sphere(), Col(col), 0, true);
        g.transform.SetParent(e.transform, false);
        g.transform.localPosition = Vector3.up * 1.15f;
        var mat = MatOf(g);
        Effects.Instance.Custom(g, life, (f, k) => {
            // The diameter is 2r. Over the first 15% it grows from half size to full, then pulses
            // ±3% by Sin(f.Elapsed·10).
            g.transform.localScale = Vector3.one * 2 * r * (k < 0.15f ? 0.5f + k / 0.15f * 0.5f : 1 + Mathf.Sin(f.Elapsed * 10) * 0.03f);
            // Opacity rises to 0.38 by k 0.15, holds until k 0.6, then fades to 0 at the end.
            SetOpacity(mat, 0.38f * (k < 0.15f ? k / 0.15f : 1 - Mathf.Max(0, (k - 0.6f) / 0.4f)));
        }, delay);

        var ring = Obj("kure_halka", RingGeo(0.14f), Col(col), 0.9f, true);
        ring.transform.SetParent(e.transform, false);
        ring.transform.localPosition = Vector3.up * 0.15f;
        var rm = MatOf(ring);
        // The foot ring lasts 60% of the bubble's life and grows from 0.6r to 1.4r.
        Effects.Instance.Custom(ring, life * 0.6f, (f, k) => {
            ring.transform.localScale = Vector3.one * r * (0.6f + k * 0.8f);
            SetOpacity(rm, 0.9f * (1 - k));
        }, delay);
    }

    // Motes spiralling around the caster - buffs and heals.
    void Swirl(Entity e, Color[] cols, int n = 14, float life = 1f, float r = 1, float h = 2.6f,
               float spin = 5, float size = 1, float delay = 0) {
        for (int i = 0; i < n; i++) {
            // Colours cycle through cols by index, so cols needs at least one entry. Each mote is
            // a child of the entity, so its local position moves with the caster.
            var s = Effects.Instance.GlowSprite(cols[i % cols.Length], size * (0.7f + Random.value * 0.6f), e.transform);
            var mat = MatOf(s);
            float a0 = (float)i / n * Mathf.PI * 2;
            // Each mote gets up to 0.35 s of random extra delay and a life of 0.8 to 1.2 times the
            // given one, so the motes don't pulse together.
            float d = delay + Random.value * 0.35f;
            Effects.Instance.Custom(s, life * (0.8f + Random.value * 0.4f), (f, k) => {
                // spin is radians turned over the whole life. A negative spin, as used by ironBody
                // and cleanse, turns the other way.
                float a = a0 + k * spin;
                // The orbit shrinks to 70% of r while the mote climbs from 0.2 to 0.2 + h above
                // the entity's origin.
                s.transform.localPosition = new Vector3(Mathf.Cos(a) * r * (1 - k * 0.3f), 0.2f + k * h, Mathf.Sin(a) * r * (1 - k * 0.3f));
                SetOpacity(mat, k < 0.15f ? k / 0.15f : 1 - (k - 0.15f) / 0.85f);
            }, d);
        }
    }

    // ---------------------------------------------------------------- beams

    // A held beam between two entities - drain and the fire ray.
    void Beam(Entity from, Entity to, Color[] cols, float life = 0.55f, float width = 0.5f,
              float delay = 0, float yA = 1.3f, float yB = 1.2f) {
        var grp = new GameObject("isin");
        for (int layer = 0; layer < 2; layer++) {
            // Layer 0 is the bright core at half width and 0.9 alpha, coloured cols[0]. Layer 1 is
            // the faint halo at full width, coloured cols[1], or the last colour if cols has only
            // one entry.
            float s = layer == 0 ? 0.5f : 1;
            float a = layer == 0 ? 0.9f : 0.35f;
            var b = Obj("boru", Tube(), cols[Mathf.Min(layer, cols.Length - 1)], a, true);
            b.transform.SetParent(grp.transform, false);
            // Cylinder mesh runs along +Y; tip it so the beam goes along +Z.
            b.transform.localRotation = Quaternion.Euler(90, 0, 0);
            b.transform.localScale = new Vector3(s, 1, s);
        }
        Effects.Instance.Custom(grp, life, (f, k) => {
            // Unity's null test on the two entities hides the beam once either one is destroyed,
            // so the callback never reads a dead transform.
            if (!from || !to) { grp.SetActive(false); return; }
            var pa = from.transform.position + Vector3.up * yA;
            var pb = to.transform.position + Vector3.up * yB;
            // Width rises over the first 15%, holds until k 0.7, then falls. It flickers ±12% at
            // 40 rad/s.
            float wNow = width * (k < 0.15f ? k / 0.15f : 1 - Mathf.Max(0, (k - 0.7f) / 0.3f)) * (1 + Mathf.Sin(f.Elapsed * 40) * 0.12f);
            grp.transform.position = Vector3.Lerp(pa, pb, 0.5f);
            // LookRotation is skipped when the ends almost meet, since a zero direction gives no
            // usable rotation. The last rotation is kept.
            if ((pb - pa).sqrMagnitude > 0.001f) grp.transform.rotation = Quaternion.LookRotation(pb - pa);
            // The group sits at the midpoint, faces from pa to pb, and its z scale is the distance
            // between them, so the tubes span the gap. The 0.01 floor keeps the width from
            // reaching zero.
            grp.transform.localScale = new Vector3(Mathf.Max(0.01f, wNow), Mathf.Max(0.01f, wNow), Vector3.Distance(pa, pb));
        }, delay);
    }

    // A tall beam from the sky.
    void Strike(Vector3 p, Color[] cols, float life = 0.45f, float h = 14, float width = 0.7f, float delay = 0) {
        var grp = new GameObject("simsek");
        // The group is centred h/2 above p and scaled h on y, so the tubes run upward from the
        // strike point.
        grp.transform.position = p + Vector3.up * h / 2;
        var core = Obj("oz", Tube(), cols[0], 0.95f, true);
        core.transform.SetParent(grp.transform, false);
        core.transform.localScale = new Vector3(0.42f, 1, 0.42f);
        var halo = Obj("hale", Tube(), cols[cols.Length > 1 ? 1 : 0], 0.35f, true);
        halo.transform.SetParent(grp.transform, false);
        halo.transform.localScale = new Vector3(1.05f, 1, 1.05f);

        Effects.Instance.Custom(grp, life, (f, k) => {
            // Width rises over the first 10% of the life, then shrinks in step with 1 - k, with a
            // ±20% flicker at 60 rad/s.
            float wv = width * (k < 0.1f ? k / 0.1f : 1 - k) * (1 + Mathf.Sin(f.Elapsed * 60) * 0.2f);
            grp.transform.localScale = new Vector3(Mathf.Max(0.01f, wv), h, Mathf.Max(0.01f, wv));
        }, delay);
        // The ground flash starts 0.03 s after the column and takes its colour from cols[0],
        // turned back into a hex int.
        Flash(p + Vector3.up * 0.6f, ColorInt(cols[0]), 5, 0.35f, delay + 0.03f);
    }

    /// <summary>
    /// Packs 0..1 channels into 0xRRGGBB by truncating each channel, and drops alpha. For example,
    /// (1, 0.5, 0) gives 255, 127, 0, which is 0xff7f00.
    /// </summary>
    static int ColorInt(Color c) => ((int)(c.r * 255) << 16) | ((int)(c.g * 255) << 8) | (int)(c.b * 255);

    // A cluster of rising clouds around a point.
    void Cloud(Vector3 p, Color[] cols, int n = 8, float life = 1.2f, float r = 1.2f,
               float size = 2.4f, float delay = 0, float rise = 0.8f) {
        for (int i = 0; i < n; i++) {
            // Angle and distance are both uniform, so puffs crowd toward the centre. Each puff
            // also starts up to 0.6 higher than p.
            float a = Random.value * Mathf.PI * 2;
            float rr = Random.value * r;
            float sz = size * (0.7f + Random.value * 0.6f);
            var from = new Vector3(p.x + Mathf.Cos(a) * rr, p.y + Random.value * 0.6f, p.z + Mathf.Sin(a) * rr);
            var s = Effects.Instance.GlowSprite(cols[i % cols.Length], sz, null, false);
            s.transform.position = from;
            var mat = MatOf(s);
            Effects.Instance.Custom(s, life * (0.7f + Random.value * 0.6f), (f, k) => {
                var q = from;
                q.y += k * rise;
                s.transform.position = q;
                SetOpacity(mat, 0.55f * (k < 0.2f ? k / 0.2f : 1 - (k - 0.2f) / 0.8f));
                // The scale is reset each frame from size, growing from 0.8 to 1.5 times it, so
                // the random sz only sets the sprite's first size.
                s.transform.localScale = Vector3.one * size * (0.8f + k * 0.7f);
            }, delay + Random.value * 0.15f);
        }
    }

    // ---------------------------------------------------------------- routing

    // Travel time used to land the impact when the shot connects.
    static float Travel(Entity e, Entity tg) => Mathf.Min(0.6f, 0.08f + Vector3.Distance(e.transform.position, tg.transform.position) * 0.025f);

    // Returns true when the cast already played.
    bool SkillFx(Entity e, string key, JObject m, Entity tg) {
        // P and the facing sine and cosine are taken once, so every effect placed through Ofs uses
        // the pose at cast time.
        var P = e.transform.position;
        float fs = Mathf.Sin(e.r), fc = Mathf.Cos(e.r);
        // Ofs gives a point fwd along the caster's facing and up above it. x is scaled by
        // FacingScale and z by Scale.
        Vector3 Ofs(float fwd, float up) => P + new Vector3(fs * fwd * FacingScale, up, fc * fwd * Scale);
        var all = new List<Entity>();
        // Ids under "all" that are not found in ents are skipped, so all may be shorter than the
        // list, or empty.
        if (m["all"] is JArray arr) foreach (var tk in arr) if (ents.TryGetValue((string)tk, out var en0)) all.Add(en0);
        // "at" is read as a plane [x, z] pair through ToWorld. It is null when absent, and every
        // area case then draws nothing.
        Vector3? at = m["at"] is JArray ar ? (Vector3?)ToWorld((float)ar[0], (float)ar[1]) : null;
        switch (key) {
            // ---- melee arts: one cut per hit, landing in time with the swing
            case "tripleSlash":
                // The three cuts start at 0, 0.26 and 0.52 s and alternate direction. The burst
                // 2.2 ahead starts at 0.55 s, just after the last cut.
                Slash(e, 0xffb060, 2.6f, 2.2f, 0.5f, 1, 1.2f, 0.28f, 0, 0.55f);
                Slash(e, 0xff7040, 2.8f, 2.2f, -0.5f, -1, 1.2f, 0.28f, 0.26f, 0.55f);
                Slash(e, 0xfff0c0, 3.1f, 2.8f, 0.1f, 1, 1.2f, 0.34f, 0.52f, 0.55f);
                Burst(Ofs(2.2f, 1.1f), Cols(0xffd080, 0xff7040), 10, 6, 0.5f, 1.4f, 1.5f, 0.55f);
                return true;
            case "charge":
                // Plays only a sound and returns false, leaving the rest of the cast to the
                // caller.
                After(0.12f, () => Effects.Instance.Sfx(999, 0.5f));
                return false;
            case "swordAura":
                Swirl(e, Cols(0xff5020, 0xffa040, 0xffe080), 18, 1.1f, 1.1f, 2.6f, 6, 1, 0);
                Flash(PosOf(e, 1.4f), 0xff6030, 5, 0.5f, 0.1f);
                ShockAt(e, 3.5f, 0xff5020, 0.6f, 0, 0.22f);
                Burst(PosOf(e, 2.2f), Cols(0xff7030, 0xffd070), 10, 4, 0.5f, 1.4f, 3, 0.5f);
                return true;
            case "earthquake":
                // Rings and spikes start between 0.42 and 0.64 s, and the sound at 0.42 s matches
                // the first ring. Later, unlike After, is given the caster.
                ShockAt(e, 7, 0xffb040, 0.6f, 0.42f, 0.3f);
                ShockAt(e, 4.55f, 0xff7030, 0.55f, 0.54f, 0.22f);
                ShockAt(e, 7.7f, 0xffe0a0, 0.7f, 0.64f, 0.10f);
                Spikes(e.x, e.z, 3.85f, 0x8a6a48, 12, 2.0f, 0.9f, 0.42f, false, 0xb89a78);
                Spikes(e.x, e.z, 5.95f, 0x8a6a48, 14, 1.5f, 0.8f, 0.52f, false, 0xb89a78);
                Later(0.42f, e, () => Effects.Instance.Sfx(15));
                return true;
            // ---- tank arts
            case "ironBody":
                Bubble(e, 0x9ab8ff, 1.4f, 1.55f);
                Swirl(e, Cols(0xc0d0ff, 0x8090d0), 10, 0.9f, 1.3f, 2.2f, -3, 1, 0);
                Flash(PosOf(e, 1.2f), 0xb0c8ff, 4.5f, 0.4f);
                return true;
            // ---- rogue arts
            case "ambush":
                Slash(e, 0xc080ff, 2.0f, 2.2f, 0.9f, 1, 1.2f, 0.2f, 0, 0.4f);
                Slash(e, 0xf0d0ff, 2.0f, 2.2f, -0.9f, -1, 1.2f, 0.2f, 0.14f, 0.4f);
                After(0.2f, () => Effects.Instance.Sfx(999, 0.7f));
                return true;
            case "poisonArrow":
                // The sound waits for the time a shot takes to reach the target, and plays at once
                // when there is no target.
                After(tg != null ? Travel(e, tg) : 0f, () => Effects.Instance.Sfx(11));
                return false;
            case "stealthStep":
                Cloud(PosOf(e, 0.6f), Cols(0x3a3048, 0x5a4a78, 0x241c30), 14, 0.9f, 1.3f, 3, 0, 1.4f);
                Swirl(e, Cols(0xa070ff, 0x6040b0), 10, 0.7f, 0.9f, 2.6f, 8, 1, 0);
                ShockAt(e, 2.6f, 0x9060e0, 0.35f, 0, 0.22f);
                return true;
            case "bladeStorm":
                for (int i = 0; i < 5; i++) {
                    // Five cuts start 0.15 s apart, each sweeping about 1.7π. Odd cuts are paler,
                    // wider (3.8 against 3.2) and tilted the other way. Heights cycle with i % 3
                    // through 0.9, 1.25 and 1.6.
                    Slash(e, i % 2 == 1 ? 0xe8d8ff : 0xb080ff, 3.2f + (i % 2) * 0.6f, Mathf.PI * 1.7f, (i % 2 == 1 ? -1 : 1) * 0.12f, 1, 0.9f + (i % 3) * 0.35f, 0.30f, i * 0.15f, 0.35f);
                }
                ShockAt(e, 6, 0xb080ff, 0.5f, 0.2f, 0.22f);
                Burst(PosOf(e, 1.1f), Cols(0xd0b0ff, 0xffffff), 16, 7, 0.5f, 1.0f, 1.5f, 0.3f);
                return true;
            case "deathBlow":
                // Both cuts use dir -1 and the same steep tilt, starting 0.04 s apart. The sound
                // at 0.28 s lands as they finish.
                Slash(e, 0xff3030, 2.8f, 2.6f, 1.35f, -1, 1.2f, 0.30f, 0.12f, 0.55f);
                Slash(e, 0xffd0d0, 2.3f, 2.2f, 1.35f, -1, 1.2f, 0.26f, 0.16f, 0.3f);
                After(0.28f, () => Effects.Instance.Sfx(6));
                return true;

            // ---- ranged skills that are not auto-attacks
            case "piercingShot":
                Flash(Ofs(1.2f, 1.4f), 0xfff0a0, 3.5f, 0.2f, 0.3f);
                // The 0.35 s draw time before the shot leaves matches the muzzle flash at 0.3 s.
                After(tg != null ? 0.35f + Travel(e, tg) : 0, () => Effects.Instance.Sfx(8));
                return false;
            case "arrowRain":
                if (at != null) {
                    var c2 = at.Value;
                    Shock(c2, 5, 0xb0ff60, 0.9f, 0f, 0.08f, 0.25f);
                    var c22 = FromU(c2);
                    // Six arrows fall from 0.35 to 0.70 s, 0.07 s apart. Each is aimed at the
                    // centre after a FromU/ToWorld round trip, from wherever the caster is when it
                    // fires.
                    for (int i = 0; i < 6; i++) {
                        Later(0.35f + i * 0.07f, e, () => {
                            Effects.Instance.Arrow(e.transform.position, ToWorld(c22), 0xb0e040, 0.3f);
                            Effects.Instance.Sfx(12, 0.7f);
                        });
                    }
                }
                return false;
            case "venomArrow":
                After(tg != null ? 0.35f + Travel(e, tg) : 0, () => Effects.Instance.Sfx(12));
                return false;
            case "eagleEye":
                Swirl(e, Cols(0xffe070, 0xfff8d0), 14, 1.0f, 0.9f, 3, 5, 1, 0);
                Flash(PosOf(e, 2.3f), 0xffe890, 4, 0.6f, 0.2f);
                Strike(P, Cols(0xfff0a0, 0xffd040), 0.5f, 9, 0.5f, 0);
                return true;
            case "multiShot":
                Slash(e, 0xfff0a0, 3.4f, 1.5f, 0, 1, 1.2f, 0.25f, 0.3f, 0.18f);
                foreach (Entity t in all) {
                    // Each target gets its own hit burst at 0.1 s plus its own travel time, so far
                    // targets are hit later.
                    Later(0.1f + Travel(e, t), t, () => {
                        Burst(PosOf(t, 1.2f), 0xfff0a0);
                        Effects.Instance.Sfx(8);
                    });
                }
                return false;
            case "fireball2":
                Flash(Ofs(0.9f, 1.5f), 0xff8030, 3.5f, 0.25f, 0);
                After(tg != null ? Travel(e, tg) : 0, () => Effects.Instance.Sfx(5));
                return false;
            case "iceBolt":
                Flash(Ofs(0.9f, 1.5f), 0x90d8ff, 3.2f, 0.25f, 0);
                After(tg != null ? Travel(e, tg) : 0, () => Effects.Instance.Sfx(9));
                return false;
            case "frostNova":
                if (at != null) {
                    var ctr = at.Value;
                    Shock(ctr, 5, 0x90d8ff, 0.55f, 0.45f, 0.30f, 0.25f);
                    Shock(ctr, 5.25f, 0xffffff, 0.6f, 0.55f, 0.08f, 0.25f);
                    Spikes(ctr, 4.5f, 0x70c8ff, 16, 2.4f, 1.3f, 0.45f, false, 0xffffff);
                    Spikes(ctr, 2.5f, 0xa8e0ff, 8, 1.6f, 1.2f, 0.50f, true, 0xffffff);
                    Later(0.45f, e, () => Effects.Instance.Sfx(10));
                }
                return true;
            case "meteor":
                if (at != null) {
                    var mC = at.Value;
                    Shock(mC, 5, 0xff6020, 1, 0, 0.08f, 0.25f);
                    var c22 = FromU(mC);
                    // Five falling arrows between 0.42 and 0.78 s lead to the impact at 0.9 s.
                    for (int i = 0; i < 5; i++) {
                        Later(0.42f + i * 0.09f, e, () => {
                            Effects.Instance.Arrow(e.transform.position, mC, 0x99f5ff, 0.7f);
                            Effects.Instance.Sfx(13, 0.9f);
                        });
                    }
                    Later(0.9f, e, () => {
                        var ctr = mC;
                        // The impact rings use ShockAt on the caster and are centred where the
                        // caster stands at 0.9 s. The spikes sit at the target point.
                        ShockAt(e, 7.14f, 0xff8030, 0.8f, 0, 0.2f);
                        ShockAt(e, 4.29f, 0xff5020, 0.65f, 0.1f, 0.2f);
                        Spikes(ctr, 4.8f, 0xc8521c, 16, 2.6f, 1.5f, 0.35f);
                        Spikes(ctr, 2.8f, 0xff5020, 7, 1.6f, 1.3f, 0.4f, true);
                        Effects.Instance.Sfx(5);
                        Effects.Instance.Sfx(13, 1.16f);
                        Effects.Instance.Sfx(14, 1.13f);
                    });
                }
                return false;
            case "fireRay":
                if (tg != null) {
                    Beam(e, tg, Cols(0xfff0a0, 0xff5010), 0.6f, 0.42f, 0, 1.3f, 1.2f);
                    Flash(Ofs(0.9f, 1.4f), 0xff9030, 4, 0.5f, 0f);
                    // Four sounds at 0.08, 0.21, 0.34 and 0.47 s all fall within the beam's 0.6 s
                    // life.
                    for (int i = 0; i < 4; i++) {
                        After(0.08f + i * 0.13f, () => Effects.Instance.Sfx(5, 0.9f));
                    }
                }
                return true;
            case "smite":
                // Lands at 60% of the usual travel time.
                After(tg != null ? Travel(e, tg) * 0.6f : 0, () => Effects.Instance.Sfx(6, 0.7f));
                return false;
            case "blessing":
                // All listed targets are used when there are any. Otherwise a player target is
                // used, and failing that the caster.
                foreach (Entity x in all.Count > 0 ? all : new List<Entity> { tg != null && tg.type == "player" ? tg : e }) {
                    Bubble(x, 0xffe080, 1.3f, 1.5f);
                    Swirl(x, Cols(0xffe890, 0xffffff), 10, 1, 1, 2.8f, 4, 1, 0);
                    ShockAt(x, 3, 0xffe080, 0.6f, 0f, 0.1f);
                }
                return true;
            case "cleanse":
                // Works only on a player target, falling back to the caster. Returns false
                // although it draws effects.
                var tgt = tg != null && tg.type == "player" ? tg : e;
                Swirl(tgt, Cols(0xffffff, 0xc8ffe0, 0xa0f0ff), 16, 0.9f, 1, 2.8f, -7, 0.9f, 0);
                Flash(PosOf(tgt, 1.3f), 0xe8fff0, 5, 0.4f);
                ShockAt(tgt, 2.8f, 0xd0fff0, 0.45f, 0f, 0.22f);
                return false;
            case "massHeal":
                ShockAt(e, 10, 0x70ff80, 0.8f, 0f, 0.14f);
                ShockAt(e, 6, 0xc8ffa0, 0.6f, 0.12f, 0.22f);
                Swirl(e, Cols(0x70ff80, 0xd8ffb0), 12, 1, 1.6f, 3, 3, 1, 0);
                return false;
            case "shadowBolt":
                Flash(Ofs(0.9f, 1.5f), 0x9050e0, 3.2f, 0.25f, 0);
                After(tg != null ? Travel(e, tg) : 0, () => Effects.Instance.Sfx(11));
                return false;
            case "parasite":
                After(tg != null ? Travel(e, tg) : 0, () => Effects.Instance.Sfx(11));
                return false;
            case "malice":
                Swirl(e, Cols(0xff50c8, 0x802060), 8, 0.7f, 0.8f, 2, -6, 1, 0);
                After(tg != null ? Travel(e, tg) : 0, () => Effects.Instance.Sfx(4));
                return false;
            case "drain":
                if (tg != null) {
                    // The beam is drawn from the target back to the caster. It starts after the
                    // travel time, capped at 0.5 s, and its five sounds run from 0.2 to 0.76 s.
                    Beam(tg, e, Cols(0xff4040, 0x60ff60), 0.9f, 0.3f, Mathf.Min(0.5f, Travel(e, tg)), 1.3f, 1.2f);
                    for (int i = 0; i < 5; i++) {
                        After(0.2f + i * 0.14f, () => Effects.Instance.Sfx(4, 0.9f));
                    }
                }
                return false;
            case "curseRain":
                if (at != null) {
                    var c2 = at.Value;
                    Shock(c2, 5, 0xa050ff, 1.0f, 0f, 0.08f, 0.25f);
                    var c22 = FromU(c2);
                    for (int i = 0; i < 5; i++) {
                        // Five bolts fall from 0.45 to 0.85 s, 0.10 s apart, each from the
                        // caster's position at that moment toward the centre.
                        Later(0.45f + i * 0.10f, e, () => {
                            Effects.Instance.Arrow(e.transform.position, c2, 0xa080ff, 0.3f);
                            Effects.Instance.Sfx(12, 0.9f);
                        });
                    }
                    Later(0.6f, e, () => {
                        // The rings at 0.6 s are centred on the caster, not on c2.
                        ShockAt(e, 5.72f, 0xa080ff, 0.6f, 0, 0.2f);
                        ShockAt(e, 3.43f, 0xb0b0ff, 0.5f, 0.1f, 0.2f);
                        Effects.Instance.Sfx(13, 1.13f);
                        Effects.Instance.Sfx(14, 1.16f);
                    });
                }
                return false;
        }
        // Unknown keys draw nothing and report false.
        return false;
    }
}
