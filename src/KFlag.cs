/*
 * Swaps the materials of flag, hanging-banner and catapult-stone models for copies built on a flag
 * shader, makes a light flicker, and runs a small effects system for skills and boss attacks.
 * KFlag.Apply sorts a model by its file name, then gives every renderer under it a clone of each
 * material; clones are cached per source material and kind. Effects methods build meshes and glow
 * sprites, each with its own new material, and put an EffectHandle for each into one list.
 * LateUpdate then moves each handle along a progress value from 0 to 1 and tints its material.
 * When progress reaches 1 it runs onEnd, destroys the node's materials and the node, and drops the
 * handle. Glow sprites are also kept in a second list, and every frame they are turned to face the
 * main camera.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Bayrak (flag_*), askı (banner_patternA/triple) ve flamme/mancınık taşı (banner_*).
/// </summary>
public static class KFlag {
    private static Shader shader;
    /// <summary>
    /// Keyed by source material and kind, so renderers that share one material also share one
    /// clone. Entries are never removed here.
    /// </summary>
    private static readonly Dictionary<(Material, int), Material> cache = new Dictionary<(Material, int), Material>();

    /// <summary>1 bayrak, 2 askı, 3 mancınık taşı, 0 değil.</summary>
    public static int Kind(string name) {
        // Only the file name without its extension is tested, so "a/b/flag_x.glb" and "flag_x"
        // both give 1; a null name becomes "" and gives 0.
        string s = Path.GetFileNameWithoutExtension(name ?? "");
        if (s.StartsWith("flag_")) return 1;
        // Must come before the plain "banner_" test below, or "banner_tripleX" would fall through
        // to kind 3.
        if (s.StartsWith("banner_patternA") || s.StartsWith("banner_triple")) return 2;
        if (s.StartsWith("banner_")) return 3;
        return 0;
    }
    public static Material Make(Material m, int kind) {
        // The shader lookup is cached in a static field. If the shader is missing, each call looks
        // it up again and hands back the source material unchanged.
        if (!shader) shader = Shader.Find("Sytato/Flag");
        if (!shader || !m) return m;
        Material c = new Material(shader);
        c.name = m.name + "_bayrak";
        // Takes the glTF-style texture property first, then the legacy _MainTex; scale and offset
        // below come from the same property.
        Texture tex = m.HasProperty("baseColorTexture") ? m.GetTexture("baseColorTexture")
                    : m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
        if (tex) {
            c.SetTexture("baseColorTexture", tex);
            c.SetTextureScale("baseColorTexture", m.HasProperty("baseColorTexture") ? m.GetTextureScale("baseColorTexture") : m.mainTextureScale);
            c.SetTextureOffset("baseColorTexture", m.HasProperty("baseColorTexture") ? m.GetTextureOffset("baseColorTexture") : m.mainTextureOffset);
        }
        // Tint follows the same order: baseColorFactor, then _Color, then white.
        c.SetColor("baseColorFactor", m.HasProperty("baseColorFactor") ? m.GetColor("baseColorFactor")
            : m.HasProperty("_Color") ? m.color : Color.white);
        // Catapult stones (kind 3) are passed to the shader as 0, so they share one _Kind value
        // with "not a flag".
        c.SetFloat("_Kind", kind == 3 ? 0 : kind);
        // Glossiness is one minus roughness, e.g. roughness 0.3 gives 0.7; without roughnessFactor
        // it is 0.55.
        c.SetFloat("_Glossiness", m.HasProperty("roughnessFactor") ? 1f - m.GetFloat("roughnessFactor") : 0.55f);
        return c;
    }
    public static void Apply(GameObject go, string name) {
        int k = Kind(name);
        if (k == 0 || !go) return;
        foreach (var r in go.GetComponentsInChildren<Renderer>()) {
            // Unity's sharedMaterials getter gives back an array, so the converted array is
            // assigned back to make the swap take effect. Null slots stay null.
            r.sharedMaterials = Array.ConvertAll(r.sharedMaterials, m => {
                if (!m) return m;
                if (!cache.TryGetValue((m, k), out var mat)) cache[(m, k)] = mat = Make(m, k);
                return mat;
            });
        }
    }
}

/// <summary>Mancınık ateşi: ışık şiddeti titrer.</summary>
public class KFlicker : MonoBehaviour {
    private Light L;
    private float baseI, ph;
    /// <summary>
    /// Phase is sibling index times 1.7 rad, so sibling lights flicker out of step.
    /// </summary>
    private void Awake() { L = GetComponent<Light>(); baseI = L ? L.intensity : 0; ph = transform.GetSiblingIndex() * 1.7f; }
    /// <summary>
    /// Intensity swings between 0.7 and 1.0 of its starting value at 9 rad/s. A GameObject with no
    /// Light does nothing.
    /// </summary>
    private void Update() { if (L) L.intensity = baseI * (0.85f + 0.15f * Mathf.Sin(Time.time * 9f + ph)); }
}

/// <summary>
/// Boss/beceri FX'leri: halka yayılma, yağmur, nefes, iyileşme, aura... küçük geometri + FX shader'lı malzemelerle.
/// Bilboard: ışık sprite'ları her zaman kameraya bakar.
/// </summary>
public class Effects : MonoBehaviour {
    /// <summary>
    /// Set in Awake, so Instance names the last Effects that woke.
    /// </summary>
    public static Effects Instance;
    public Shader fxShader;
    /// <summary>
    /// Live effect handles. LateUpdate walks this list every frame and removes finished ones.
    /// </summary>
    private readonly List<EffectHandle> list = new List<EffectHandle>();
    /// <summary>
    /// Transforms whose rotation is copied from the main camera each frame. Entries for destroyed
    /// objects are pruned lazily.
    /// </summary>
    private readonly List<Transform> boards = new List<Transform>();
    private static Texture2D glowTex;
    private static Mesh quad, ringMesh, ringThin, ringFill, ringDot, ringMark;

    /// <summary>
    /// One running effect. kind picks the LateUpdate branch, and progress is Elapsed/life. A
    /// negative Elapsed is a start delay. A NaN StartAngle means "no orbit". mat is null for
    /// handles whose branch never tints it.
    /// </summary>
    public class EffectHandle {
        public string kind;
        public GameObject Node;
        public Material mat;
        public Transform parent;
        public float Elapsed, life = 1f, StartY, Height, spin, OrbitRadius, size = 1;
        public Vector3 from, to;
        public Func<Vector3> target;          // projectile
        public bool billboard;
        public Action<EffectHandle, float> tick;        // genel zincir
        public Action onEnd;
        public float Opacity = 1f, StartAngle = float.NaN, radius = 1f, baseOp = 0.8f;
    }

    private void Awake() => Instance = this;

    // ---- paylaşılan doku/mesh ----
    public static Texture2D Glow() {
        // Built once and shared by every glow material. Only materials are destroyed on release,
        // never this texture.
        if (glowTex) return glowTex;
        const int S = 64;
        Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        glowTex = t;
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++) {
                // d is 0 at the centre, 1 at an edge midpoint and about 1.41 in the corners.
                float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(S / 2f, S / 2f)) / (S / 2f);
                // Alpha falls from 0.95 to 0.35 out to d = 0.4, then to 0 at d = 1, and stays 0
                // beyond; e.g. d = 0.7 gives 0.35 * 0.5 = 0.175.
                float a = d < .4f ? Mathf.Lerp(.95f, .35f, d / .4f) : Mathf.Lerp(.35f, 0, Mathf.Clamp01((d - .4f) / .6f));
                glowTex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        glowTex.Apply();
        return glowTex;
    }
    public static Mesh Quad() {
        if (quad) return quad;
        Mesh m = new Mesh();
        // Unit square centred on the origin in the local XY plane; billboarding turns that plane
        // toward the camera.
        m.vertices = new[] { new Vector3(-.5f, -.5f), new Vector3(.5f, -.5f), new Vector3(-.5f, .5f), new Vector3(.5f, .5f) };
        m.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
        m.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        return quad = m;
    }
    public static Mesh Ring(float inner, int seg = 48) {
        // seg steps give seg + 1 vertex pairs; the last pair repeats the first angle to close the
        // seam. For seg = 48 that is 98 vertices and 288 indices.
        Vector3[] v = new Vector3[(seg + 1) * 2]; Vector2[] uv = new Vector2[v.Length]; int[] t = new int[seg * 6];
        for (int i = 0; i <= seg; i++) {
            float a = i * Mathf.PI * 2 / seg, c = Mathf.Cos(a), s = Mathf.Sin(a);
            // Even vertices lie on the inner circle and odd ones on the outer circle of radius 1,
            // flat in XZ. An inner radius of 0 makes a filled disc.
            v[i * 2] = new Vector3(c * inner, 0, s * inner); v[i * 2 + 1] = new Vector3(c, 0, s);
            // Every UV is the texture centre, so a ring takes its look from the material colour
            // alone.
            uv[i * 2] = uv[i * 2 + 1] = new Vector2(.5f, .5f);
            if (i < seg) { int o = i * 2; t[i * 6] = o; t[i * 6 + 1] = o + 1; t[i * 6 + 2] = o + 2; t[i * 6 + 3] = o + 1; t[i * 6 + 4] = o + 3; t[i * 6 + 5] = o + 2; }
        }
        return new Mesh { vertices = v, uv = uv, triangles = t };
    }
    /// <summary>
    /// Lazily built shared ring meshes. The number is the inner radius as a fraction of the outer
    /// radius.
    /// </summary>
    public static Mesh RingMesh => ringMesh ? ringMesh : ringMesh = Ring(.6f, 48);
    public static Mesh RingThin => ringThin ? ringThin : ringThin = Ring(.85f, 48);
    public static Mesh RingFill => ringFill ? ringFill : ringFill = Ring(0, 64);
    public static Mesh RingDot => ringDot ? ringDot : ringDot = Ring(0, 16);

    /// <summary>
    /// Each call makes a new material, so fading one effect's alpha never touches another's. add
    /// picks SrcAlpha/One additive blending over normal alpha blending, and noDepth draws over
    /// everything.
    /// </summary>
    public Material Mat(Color c, bool add = true, bool tex = false, bool noDepth = false) {
        Material m = new Material(fxShader);
        if (tex) m.mainTexture = Glow();
        m.color = c;
        m.SetFloat("_Src", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetFloat("_Dst", (int)(add ? UnityEngine.Rendering.BlendMode.One : UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha));
        m.SetFloat("_ZTest", (int)(noDepth ? UnityEngine.Rendering.CompareFunction.Always : UnityEngine.Rendering.CompareFunction.LessEqual));
        return m;
    }
    public GameObject MeshObj(string name, Mesh mesh, Material mat, Transform parent = null) {
        var go = new GameObject(name);
        // worldPositionStays is false, so the new node keeps an identity local transform under its
        // parent.
        if (parent) go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
        return go;
    }
    /// <summary>Bilboard (kameraya her zaman bakan) flu nokta.</summary>
    public GameObject GlowSprite(Color c, float size, Transform parent = null, bool add = true) {
        var go = MeshObj("isik", Quad(), Mat(c, add, true), parent);
        go.transform.localScale = Vector3.one * size;
        // Registered for camera-facing rotation. The transform's own rotation is overwritten every
        // frame from then on.
        boards.Add(go.transform);
        return go;
    }
    private EffectHandle Add(EffectHandle f) { list.Add(f); return f; }

    // ---- efektler ----
    private static Color A(Color c, float a) { c.a = a; return c; }
    public void Ring(Vector3 at, float radius, Color col, float life = .45f) {
        Material m = Mat(A(col, .8f));
        GameObject g = MeshObj("halka", RingMesh, m);
        // Lifted 0.25 above the point. LateUpdate grows the scale from 0.5 to 0.5 + radius while
        // alpha falls from 0.8 to 0.
        g.transform.position = at + Vector3.up * .25f;
        Add(new EffectHandle { kind = "ring", Node = g, mat = m, life = life, radius = radius });
    }
    public void Pillar(Transform on, Color col, float size = 1) {
        // The starting scale is replaced on the first LateUpdate by the pillar stretch (2.4 wide,
        // 2 to 7 tall, times size).
        GameObject g = GlowSprite(col, 3 * size, on);
        g.transform.localPosition = Vector3.up;
        Add(new EffectHandle { kind = "pillar", Node = g, mat = g.GetComponent<MeshRenderer>().sharedMaterial, parent = on, life = .9f, size = size });
    }
    public void Spark(Vector3 at, Color col, float size, float delay, float life) {
        GameObject g = GlowSprite(col, size);
        // Kept hidden until the negative Elapsed from delay has run out.
        g.transform.position = at; g.SetActive(false);
        Add(new EffectHandle { kind = "spark", Node = g, mat = g.GetComponent<MeshRenderer>().sharedMaterial, Elapsed = -delay, life = life, size = size });
    }
    /// <summary>Dash izi: parlama + sönen nokta dizisi.</summary>
    public void DashTrail(Vector3 a, Vector3 b) {
        // Both ends are raised 1.1 so the trail runs above the ground.
        a.y += 1.1f; b.y += 1.1f;
        Spark(a, KData.HexI(0xFFF4C0), 5.5f, 0, .35f);
        // The 11 dots sit at i/12 of the way, so they stop short of b. They alternate colours and
        // shrink from 2.12 to 1.32, and each starts 0.012 s after the one before, so the trail
        // draws outward from a.
        for (int i = 1; i < 12; i++)
            Spark(Vector3.Lerp(a, b, i / 12f), KData.HexI(i % 2 == 1 ? 0xFFD060 : 0xFFFFFF), 2.2f - i * .08f, i * .012f, .45f);
    }
    /// <summary>İyileşme: yükselen halkalar + dönerek yükselen noktalar.</summary>
    public void HealFx(Transform on, float tagH, Color c0, Color c1) {
        // top is the height to rise to, and r is the orbit radius with a floor of 0.7. E.g. tagH 3
        // gives top 2.6 and r max(0.7, 0.832) = 0.832.
        float top = tagH - .4f, r = Mathf.Max(.7f, top * .32f);
        // Three thin rings start 0.22 s apart and rise from 0.1 to about top.
        for (int i = 0; i < 3; i++) {
            Material m = Mat(A(i % 2 == 0 ? c0 : c1, 0));    // alfa eğrisi (0→.85→0) LateUpdate'te
            GameObject g = MeshObj("sifa", RingThin, m, on);
            g.transform.localScale = Vector3.one * r * 1.25f;
            Add(new EffectHandle { kind = "rise", Node = g, mat = m, parent = on, Elapsed = -i * .22f, life = .9f, StartY = .1f, Height = top * 1.05f, Opacity = .85f });
        }
        // Twelve sprites start evenly spaced around the circle and turn 4 rad over their life.
        // Random size, delay and rise height keep them from moving in lockstep.
        for (int i = 0; i < 12; i++) {
            GameObject g = GlowSprite(i % 2 == 0 ? c0 : c1, .9f + UnityEngine.Random.value * .5f, on);
            // Alpha starts at 0 so the sprite stays invisible until the rise curve fades it in.
            Material m = g.GetComponent<MeshRenderer>().sharedMaterial; m.color = A(m.color, 0);
            Add(new EffectHandle { kind = "rise", Node = g, mat = m, parent = on, Elapsed = -UnityEngine.Random.value * .5f, life = .9f + UnityEngine.Random.value * .4f,
                StartY = .2f, Height = top * (.9f + UnityEngine.Random.value * .4f), Opacity = 1f, StartAngle = i / 12f * Mathf.PI * 2, spin = 4f, OrbitRadius = r });
        }
    }
    /// <summary>Koruyucu aura: parent'e bağlı, yörüngede dönen noktalar. existing varsa onu tazeleyip döner.</summary>
    public EffectHandle Aura(Transform on, float tagH, Color[] cols, float y, float rMul, float spin, int count, float size, float life, EffectHandle existing) {
        // If the aura is still alive, its clock is restarted and its life renewed, and no new
        // sprites are built. A destroyed Node counts as null through Unity's equality operator.
        if (existing != null && existing.Node != null) { existing.Elapsed = 0; existing.life = life; return existing; }
        float top = tagH - .4f, r = Mathf.Max(.65f, top * .3f) * rMul;
        var go = new GameObject("lanet"); go.transform.SetParent(on, false);
        // The group sits at fraction y of top above the parent.
        go.transform.localPosition = Vector3.up * top * y;
        for (int i = 0; i < count; i++) {
            float a = i / (float)count * Mathf.PI * 2;
            GameObject g = GlowSprite(cols[i % cols.Length], size, go.transform, false);
            // Sprites are spaced evenly round a circle of radius r and bob ±0.1 in height at twice
            // the angular rate. They use alpha blending, not additive.
            g.transform.localPosition = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a * 2) * .1f, Mathf.Sin(a) * r);
        }
        // No mat is stored, because LateUpdate tints every child renderer of the group itself.
        return Add(new EffectHandle { kind = "aura", Node = go, parent = on, life = life, spin = spin });
    }
    /// <summary>
    /// Only ever shortens life, so the effect ends `after` seconds from now. E.g. Elapsed 2, life 5
    /// and after 0.15 give life 2.15. A null handle is ignored.
    /// </summary>
    public void Fade(EffectHandle f, float after = .15f) { if (f != null) f.life = Mathf.Min(f.life, f.Elapsed + after); }

    public void Rain(Vector3 center, float radius, Color col, string kind, Func<float, float, float> groundY, Func<Vector2, Vector3> toU, Vector2 c2) {
        Material m = Mat(A(col, .8f));
        GameObject ring = MeshObj("yagmur", RingThin, m);
        ring.transform.position = center + Vector3.up * .3f;
        ring.transform.localScale = Vector3.one * radius;
        Add(new EffectHandle { kind = "fade", Node = ring, mat = m, life = .9f });
        for (int i = 0; i < 12; i++) {
            // The square root of a uniform value spreads the points evenly over the disc's area
            // instead of crowding them at the centre.
            float ang = UnityEngine.Random.value * Mathf.PI * 2, d = Mathf.Sqrt(UnityEngine.Random.value) * radius;
            Vector2 g2 = c2 + new Vector2(Mathf.Cos(ang) * d, Mathf.Sin(ang) * d);
            // toU maps the 2D ground point to world space. Each drop starts 14 up and 2 back on X
            // and Z, so it falls on a slant.
            Vector3 gnd = toU(g2), from = gnd + new Vector3(-2, 14, -2);
            // Arrows give small sprites, fire the largest, and other kinds a middle size.
            GameObject g = GlowSprite(col, kind == "arrow" ? .9f : kind == "fire" ? 3.2f : 2.5f);
            g.transform.position = from; g.SetActive(false);
            Add(new EffectHandle { kind = "drop", Node = g, from = from, to = gnd, Elapsed = -i * .035f, life = .45f });
        }
    }
    public void Breath(Vector3 mouth, Vector2 at2, float r, Func<Vector2, Vector3> toU) {
        for (int i = 0; i < 26; i++) {
            // r is used as an angle here: each particle fans within ±0.55 rad of it and lands 4 to
            // 22 units out.
            float a = r + (UnityEngine.Random.value - .5f) * 1.1f, rr = 4 + UnityEngine.Random.value * 18;
            Vector3 gnd = toU(at2 + new Vector2(Mathf.Sin(a) * rr, Mathf.Cos(a) * rr)) + Vector3.up;
            // Two of every three particles take the first colour.
            GameObject g = GlowSprite(KData.HexI(i % 3 != 0 ? 0xFF6A20 : 0xFFD040), 3 + UnityEngine.Random.value * 3);
            g.transform.position = mouth; g.SetActive(false);
            // The whole burst waits at least 0.6 s, then particles leave the mouth 0.02 s apart.
            Add(new EffectHandle { kind = "drop", Node = g, from = mouth, to = gnd, Elapsed = -.6f - i * .02f, life = .6f });
        }
    }
    /// <summary>Mermi: hedefe uçan flu küre (ok/bıçakta ince gövde).</summary>
    public void Projectile(Vector3 from, Func<Vector3> target, Color col, string kind) {
        GameObject p = new GameObject("mermi");
        GlowSprite(col, kind == "fire" ? 2.6f : kind == "arrow" || kind == "knife" ? 1.2f : 2.2f, p.transform);
        if (kind == "arrow" || kind == "knife") {
            GameObject co = MeshObj("ok", Quad(), Mat(KData.HexI(kind == "arrow" ? 0xD8C8A0 : 0xE0E0F0), false), p.transform);
            co.transform.localScale = new Vector3(.08f, .08f, 1.2f); co.transform.localRotation = Quaternion.Euler(90, 0, 0);
        }
        p.transform.position = from;
        // target() is read once here to set the flight time and again every frame while in flight.
        float d = Vector3.Distance(from, target());
        // Flight time grows with distance but is capped: d = 10 gives 0.33 s, and from about 20.8
        // units on it is 0.6 s.
        Add(new EffectHandle { kind = "proj", Node = p, from = from, target = target, life = Mathf.Min(.6f, .08f + d * .025f) });
    }
    /// <summary>Tıklama işareti (açık sarı + turuncu, çöken iki halka).</summary>
    public void ClickMark(Vector3 at) {
        (float delay, int c)[] rings = { (0, 0xFFE08A), (.12f, 0xFFB040) };
        foreach (var (delay, c) in rings) {
            // Alpha starts at 0 and the mark curve brings it in, so the delayed second ring shows
            // nothing until its turn.
            Material m = Mat(A(KData.HexI(c), 0));
            // All marks share one ring mesh with inner radius .66.
            GameObject g = MeshObj("isaret", ringMark ? ringMark : ringMark = Ring(.66f, 32), m);
            // LateUpdate then shrinks the scale from 1.2 to 0.375.
            g.transform.position = at + Vector3.up * .1f; g.transform.localScale = Vector3.one * .75f;
            Add(new EffectHandle { kind = "mark", Node = g, mat = m, Elapsed = -delay, life = .65f });
        }
    }
    /// <summary>Falling shot (arrow rain, meteor): a glow flying from above the caster onto the ground point in t seconds.</summary>
    public void Arrow(Vector3 from, Vector3 to, int col, float t) {
        // col is a packed colour value passed through KData.HexI.
        GameObject g = GlowSprite(KData.HexI(col), 1.4f);
        g.transform.position = from + Vector3.up * 1.5f;
        // Travels in a straight line and lands at `to` exactly when life t runs out.
        Add(new EffectHandle { kind = "drop", Node = g, from = from + Vector3.up * 1.5f, to = to, life = t });
    }
    // Skill sounds by number: cast (light) and impact (heavy) cues of the KAudio tables.
    private static readonly Dictionary<int, string> SFX = new Dictionary<int, string> {
        [4] = "jc_elecl", [5] = "jc_fireh", [6] = "jc_hsh", [8] = "jc_bowh", [9] = "jc_icel", [10] = "jc_iceh",
        [11] = "jc_dh", [12] = "jc_bows", [13] = "jc_firel", [14] = "jc_elech", [15] = "thud", [999] = "jc_hsw",
    };
    /// <summary>
    /// Plays nothing if there is no KAudio instance or the number has no entry.
    /// </summary>
    public void Sfx(int id, float vol = 1f) { if (KAudio.Instance && SFX.TryGetValue(id, out var k)) KAudio.Instance.Play(k, vol); }

    /// <summary>Genel zincir: tick(fx, 0..1); süre dolunca onEnd + destroy.</summary>
    public EffectHandle Custom(GameObject go, float life, Action<EffectHandle, float> tick, float delay = 0f, Transform parent = null) {
        // A delayed node is hidden, and LateUpdate shows it again once the delay is over.
        if (delay > 0) go.SetActive(false);
        return Add(new EffectHandle { kind = "gen", Node = go, life = life, tick = tick, Elapsed = -delay, parent = parent });
    }

    private void LateUpdate() {
        float dt = Time.deltaTime; Camera cam = Camera.main;
        // Walks backward so RemoveAt does not skip the next handle.
        for (int i = list.Count - 1; i >= 0; i--) {
            EffectHandle f = list[i];
            // A node destroyed from outside drops its handle without calling onEnd.
            if (!f.Node) { list.RemoveAt(i); continue; }
            // u can go past 1 in the final frame, so branches that move things clamp it or rely on
            // the removal below.
            f.Elapsed += dt; float u = f.Elapsed / f.life;
            switch (f.kind) {
                case "ring":
                    f.Node.transform.localScale = Vector3.one * (.5f + u * f.radius);
                    f.mat.color = A(f.mat.color, .8f * (1 - u));
                    break;
                case "pillar":
                    f.Node.transform.localPosition = Vector3.up * (1 + u * 2.5f);
                    f.Node.transform.localScale = new Vector3(2.4f * f.size, (2 + u * 5) * f.size, 1);
                    f.mat.color = A(f.mat.color, 1 - u);
                    break;
                case "spark":
                    if (f.Elapsed < 0) break;
                    f.Node.SetActive(true);
                    f.Node.transform.localScale = Vector3.one * f.size * (1 + u * .6f);
                    f.mat.color = A(f.mat.color, 1 - u);
                    break;
                case "rise": {
                    if (f.Elapsed < 0) break;
                    float y = f.StartY + u * f.Height;
                    f.Node.transform.localPosition = float.IsNaN(f.StartAngle) ? new Vector3(0, y, 0)
                        : new Vector3(Mathf.Cos(f.StartAngle + u * f.spin) * f.OrbitRadius, y, Mathf.Sin(f.StartAngle + u * f.spin) * f.OrbitRadius);
                    // Alpha climbs to Opacity over the first 15% of life, then falls linearly to
                    // 0; e.g. u = 0.575 gives half of Opacity.
                    f.mat.color = A(f.mat.color, f.Opacity * (u < .15f ? u / .15f : 1 - (u - .15f) / .85f));
                    break;
                }
                case "aura": {
                    // spin is in rad/s and is turned into degrees, so the whole group orbits
                    // without moving each sprite.
                    f.Node.transform.Rotate(0, -f.spin * dt * Mathf.Rad2Deg, 0);
                    float pulse = .75f + .25f * Mathf.Sin(f.Elapsed * 6);
                    // Fades in over the first 0.25 s and out over the last 10% of life, on top of
                    // a 6 rad/s pulse between 0.5 and 1.
                    float fin = u > .9f ? (1 - u) / .1f : Mathf.Min(1, f.Elapsed / .25f);
                    foreach (var mr in f.Node.GetComponentsInChildren<MeshRenderer>())
                        mr.sharedMaterial.color = A(mr.sharedMaterial.color, .9f * pulse * fin);
                    break;
                }
                case "fade":
                    f.mat.color = A(f.mat.color, .8f * (1 - u));
                    break;
                case "mark":
                    if (f.Elapsed < 0) break;
                    // Scale goes from 1.2 to 0.375, so the mark collapses inward.
                    f.Node.transform.localScale = Vector3.one * (1.6f - u * 1.1f) * .75f;
                    // Alpha ramps to 1 at u = 0.2, then falls to 0 at u = 1.
                    f.mat.color = A(f.mat.color, u < .2f ? u * 5 : (1 - u) * 1.25f);
                    break;
                case "drop":
                    if (f.Elapsed < 0) break;
                    f.Node.SetActive(true);
                    f.Node.transform.position = Vector3.Lerp(f.from, f.to, Mathf.Min(1, u));
                    break;
                case "proj": {
                    // Aims 1.2 above the live target point. With no target callback it stays at
                    // its start.
                    Vector3 t = f.target != null ? f.target() + Vector3.up * 1.2f : f.from;
                    f.Node.transform.position = Vector3.Lerp(f.from, t, Mathf.Min(1, u));
                    // Skips the turn when target and start nearly coincide, since LookRotation
                    // needs a non-zero direction.
                    if ((t - f.from).sqrMagnitude > .01f) f.Node.transform.rotation = Quaternion.LookRotation(t - f.from);
                    break;
                }
                case "gen":
                    if (f.Elapsed < 0) break;
                    if (!f.Node.activeSelf) f.Node.SetActive(true);
                    f.tick?.Invoke(f, Mathf.Min(1, u));
                    break;
            }
            // End order: callback first, then materials, then the node. A callback can still read
            // the handle and node, which are destroyed only at the end of the frame.
            if (u >= 1) { f.onEnd?.Invoke(); Release(f); Destroy(f.Node); list.RemoveAt(i); }
        }
        // Bilboard tahtalar
        if (cam) {
            Quaternion rot = cam.transform.rotation;
            for (int i = boards.Count - 1; i >= 0; i--) {
                Transform t = boards[i];
                if (!t) { boards.RemoveAt(i); continue; }
                // Copying the camera rotation keeps each sprite parallel to the view plane. Dead
                // entries are only pruned while a main camera exists.
                t.rotation = rot;
            }
        }
    }

    public void ClearAll() {
        // Ends every effect at once without calling any onEnd. Billboard entries fall away later,
        // once their transforms are gone.
        foreach (var f in list) if (f.Node) { Release(f); Destroy(f.Node); }
        list.Clear();
    }

    /// <summary>
    /// Looks at inactive children too, so sprites still hidden by a delay give up their materials
    /// as well.
    /// </summary>
    private void Release(EffectHandle f) {
        // Every effect node, a Custom one too, holds materials made for it alone by Mat.
        foreach (var mr in f.Node.GetComponentsInChildren<MeshRenderer>(true))
            if (mr.sharedMaterial) Destroy(mr.sharedMaterial);
    }
}
