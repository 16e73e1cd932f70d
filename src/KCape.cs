/*
 * Simulates a cape as two point chains, one for the left edge and one for the right, and hands
 * their positions to the CharCape shader, which bends the mesh in its vertex stage. Attach swaps
 * the renderer's mesh for a cached, twice-subdivided copy, switches its materials to the cape
 * shader and hangs both chains straight down. Each LateUpdate reads the bone scale, runs Tick and
 * uploads the chain arrays plus the right, up and back axes through a MaterialPropertyBlock. Tick
 * turns root motion into smoothed forward and lateral speeds, then advances the chains in fixed
 * 1/120 s Verlet steps with length constraints, and Write copies the result into the upload
 * arrays.
 */
using System.Collections.Generic;
using UnityEngine;

// Pelerin fizigi: sol ve sag kenar icin iki zincir, Verlet + mesafe kisitiyla
// (Position Based Dynamics) sabit adimla simule edilir. Sonuc CharCape
// shader'ina dizi olarak gecirilir ve vertex shader'da uygulanir.
public class KCape : MonoBehaviour
{
    /// <summary>
    /// Each chain has SegmentCount + 1 = 9 points. Point 0 is the anchor: the loops start at 1, so
    /// it stays at the origin. SEG = 1.1 / 8 = 0.1375 is the rest length between neighbours.
    /// </summary>
    public const int SegmentCount = 8;
    public const float LEN = 1.1f;
    const float SEG = LEN / SegmentCount, H = 1f / 120f;
    const float GRAV = 15f, DRAG = 13f, WIND = 1.65f, FLUTTER = 1.3f, BREEZE = 9f;

    static Shader capeShader;
    /// <summary>
    /// Keyed by the source mesh and shared by all instances, so characters that use the same mesh
    /// get one subdivided copy.
    /// </summary>
    static readonly Dictionary<Mesh, Mesh> meshCache = new Dictionary<Mesh, Mesh>();

    Transform root;
    SkinnedMeshRenderer smr;
    Mesh mesh;
    // PBD zinciri: sol/sag guncel konumlar ve bir onceki adimin konumlari
    readonly Vector3[] L = new Vector3[SegmentCount + 1], R = new Vector3[SegmentCount + 1];
    readonly Vector3[] PL = new Vector3[SegmentCount + 1], PR = new Vector3[SegmentCount + 1];
    /// <summary>
    /// Vector4 copies of L and R, because SetVectorArray takes Vector4. The w component stays 0.
    /// </summary>
    readonly Vector4[] uL = new Vector4[SegmentCount + 1], uR = new Vector4[SegmentCount + 1];
    /// <summary>
    /// acc holds the time not yet simulated, t is simulated time for the oscillators, and seed is a
    /// per-instance phase offset.
    /// </summary>
    float acc, t, seed;
    /// <summary>
    /// px, pz and pyaw are the root's previous position and yaw. fwd and lat are the smoothed
    /// speeds along the root's forward and right axes, in bone-scale units.
    /// </summary>
    float px, pz, pyaw, fwd, lat;
    /// <summary>
    /// Stays false until the first Tick. It is sent to the shader as _CapeOn.
    /// </summary>
    bool ok;
    MaterialPropertyBlock mpb;

    // Subdivision: her ucgen her adimda 4 ucgene bolunur; orta noktalarda
    // normal, UV ve kemik agirliklari iki ucun karisimidir.
    static Mesh Subdivide(Mesh src, int steps)
    {
        // The indexed mesh is unrolled into a triangle list in which every triangle owns its three
        // vertices, so each group of three list entries is one triangle. This is why the new mesh
        // can use sequential indices. Missing normals default to up and missing UVs to zero.
        var v = new List<Vector3>();
        var nm = new List<Vector3>();
        var uv = new List<Vector2>();
        var bw = new List<BoneWeight>();
        var tri = src.triangles;
        var vv = src.vertices;
        var vn = src.normals;
        var vu = src.uv;
        var vb = src.boneWeights;
        bool hasN = vn != null && vn.Length == vv.Length;
        bool hasU = vu != null && vu.Length == vv.Length;
        bool hasW = vb != null && vb.Length == vv.Length;
        foreach (int k in tri)
        {
            v.Add(vv[k]);
            nm.Add(hasN ? vn[k] : Vector3.up);
            uv.Add(hasU ? vu[k] : Vector2.zero);
            bw.Add(hasW ? vb[k] : new BoneWeight());
        }
        for (int it = 0; it < steps; it++)
        {
            var v2 = new List<Vector3>(v.Count * 4);
            var n2 = new List<Vector3>(v.Count * 4);
            var u2 = new List<Vector2>(v.Count * 4);
            var w2 = new List<BoneWeight>(v.Count * 4);
            // Each triangle becomes four: three corner triangles plus the centre triangle of its
            // edge midpoints, all in the original winding order. Two steps multiply the vertex
            // count by 16. For example, 500 triangles become 1,500 then 6,000 then 24,000
            // vertices.
            for (int i = 0; i < v.Count; i += 3)
            {
                int a = i, b = i + 1, c = i + 2;
                Add(a); Mid(a, b); Mid(c, a);
                Mid(a, b); Add(b); Mid(b, c);
                Mid(c, a); Mid(b, c); Add(c);
                Mid(a, b); Mid(b, c); Mid(c, a);
            }
            v = v2; nm = n2; uv = u2; bw = w2;

            void Add(int i) { v2.Add(v[i]); n2.Add(nm[i]); u2.Add(uv[i]); w2.Add(bw[i]); }
            void Mid(int i, int j)
            {
                v2.Add((v[i] + v[j]) * 0.5f);
                n2.Add((nm[i] + nm[j]).normalized);
                u2.Add((uv[i] + uv[j]) * 0.5f);
                w2.Add(hasW ? MixW(bw[i], bw[j]) : new BoneWeight());
            }
        }
        var m = new Mesh();
        m.name = src.name + "_cape";
        // 16-bit indices cannot address more than 65,535 vertices, so larger results switch to
        // 32-bit indices.
        if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        m.SetVertices(v); m.SetNormals(nm); m.SetUVs(0, uv);
        m.SetUVs(2, v); // bind-uzayi konumu shader'a UV2 olarak gider
        var idx = new int[v.Count];
        for (int i = 0; i < idx.Length; i++) idx[i] = i;
        m.SetTriangles(idx, 0);
        if (hasW) m.boneWeights = bw.ToArray();
        // Bind poses come from the source mesh, so the renderer's existing bones still skin the
        // copy.
        m.bindposes = src.bindposes;
        m.RecalculateBounds();
        return m;
    }

    // Iki vertex'in agirliklarinin ortalamasi: en cok agirlikli 4 kemige indirgenir
    static BoneWeight MixW(BoneWeight a, BoneWeight b)
    {
        // Each positive weight adds half of itself to its bone's entry, so a bone present in both
        // vertices accumulates both halves.
        var d = new Dictionary<int, float>();
        void Add(int i, float w) { if (w > 0f) { d.TryGetValue(i, out float o); d[i] = o + w * 0.5f; } }
        Add(a.boneIndex0, a.weight0); Add(a.boneIndex1, a.weight1);
        Add(a.boneIndex2, a.weight2); Add(a.boneIndex3, a.weight3);
        Add(b.boneIndex0, b.weight0); Add(b.boneIndex1, b.weight1);
        Add(b.boneIndex2, b.weight2); Add(b.boneIndex3, b.weight3);
        var l = new List<KeyValuePair<int, float>>(d);
        // After sorting by descending weight, only the top four are kept. Their sum renormalises
        // them to 1, which spreads any dropped weight across the survivors. Example: a = bone 3 at
        // 1.0, b = bone 3 at 0.5 plus bone 5 at 0.5, gives bone 3 at 0.75 and bone 5 at 0.25.
        l.Sort((x, y) => y.Value.CompareTo(x.Value));
        float sum = 0f;
        for (int i = 0; i < l.Count && i < 4; i++) sum += l[i].Value;
        // If neither vertex has a positive weight, the list is empty and the returned BoneWeight
        // stays all zero.
        if (sum <= 0f) sum = 1f;
        var r = new BoneWeight();
        if (l.Count > 0) { r.boneIndex0 = l[0].Key; r.weight0 = l[0].Value / sum; }
        if (l.Count > 1) { r.boneIndex1 = l[1].Key; r.weight1 = l[1].Value / sum; }
        if (l.Count > 2) { r.boneIndex2 = l[2].Key; r.weight2 = l[2].Value / sum; }
        if (l.Count > 3) { r.boneIndex3 = l[3].Key; r.weight3 = l[3].Value / sum; }
        return r;
    }

    /// <summary>
    /// Returns without adding a component when there is no skinned mesh or the CharCape shader
    /// cannot be loaded from Resources.
    /// </summary>
    public static void Attach(GameObject go, Transform root)
    {
        var s = go.GetComponent<SkinnedMeshRenderer>();
        if (!s || !s.sharedMesh) return;
        if (!capeShader) capeShader = Resources.Load<Shader>("CharCape");
        if (!capeShader) return;
        var c = go.AddComponent<KCape>();
        c.root = root;
        c.smr = s;
        if (!meshCache.TryGetValue(s.sharedMesh, out Mesh sub))
            meshCache[s.sharedMesh] = sub = Subdivide(s.sharedMesh, 2);
        s.sharedMesh = sub;
        c.mesh = sub;
        foreach (var m in s.sharedMaterials)
            if (m) { m.shader = capeShader; m.SetFloat("_CapeTop", sub.bounds.max.y); }
        c.seed = Random.value * 20f;
        // Current and previous positions are equal, so the chains start hanging straight down with
        // zero velocity.
        for (int i = 0; i <= SegmentCount; i++) c.L[i] = c.R[i] = c.PL[i] = c.PR[i] = new Vector3(0, -i * SEG, 0);
    }

    void LateUpdate()
    {
        if (!root || !smr) return;
        // Kemiklerin dunya olcegi ilk kemik ve bind matrisinden okunur
        float s = 1f;
        var bp = mesh.bindposes;
        var bn = smr.bones;
        // The world scale is the x scale of the first bone's world matrix times its bind pose. It
        // falls back to 1 when there are no bones or the result is near zero.
        if (bp.Length > 0 && bn.Length > 0 && bn[0]) s = (bn[0].localToWorldMatrix * bp[0]).lossyScale.x;
        if (s <= 0.0001f) s = 1f;

        Tick(Time.deltaTime, root.position, root.eulerAngles.y * Mathf.Deg2Rad, s, root.right, root.forward);

        if (mpb == null) mpb = new MaterialPropertyBlock();
        smr.GetPropertyBlock(mpb);
        mpb.SetFloat("_CapeOn", ok ? 1f : 0f);
        mpb.SetVectorArray("_CapeL", uL);
        mpb.SetVectorArray("_CapeR", uR);
        mpb.SetVector("_CapeAxR", root.right * s);
        mpb.SetVector("_CapeAxU", Vector3.up * s);
        mpb.SetVector("_CapeAxB", -root.forward * s);
        smr.SetPropertyBlock(mpb);
    }

    // sabit adimli simulasyon
    void Tick(float dt, Vector3 w, float yaw, float scale, Vector3 right, Vector3 forward)
    {
        // The first call, and any frame with dt outside (0, 0.25], only records the root pose.
        // This keeps a pause or hitch from becoming a huge velocity.
        if (!ok || dt <= 0f || dt > 0.25f)
        {
            px = w.x; pz = w.z; pyaw = yaw; ok = true;
            Write();
            return;
        }
        // Dividing by scale puts the speeds in the chain's own units. Speeds over 30 and turns
        // over 1.2 rad in one frame are treated as teleports and zeroed.
        float vx = (w.x - px) / dt / scale, vz = (w.z - pz) / dt / scale;
        float dyaw = Mathf.DeltaAngle(pyaw * Mathf.Rad2Deg, yaw * Mathf.Rad2Deg) * Mathf.Deg2Rad;
        px = w.x; pz = w.z; pyaw = yaw;
        if (Mathf.Sqrt(vx * vx + vz * vz) > 30f) vx = vz = 0f;
        if (Mathf.Abs(dyaw) > 1.2f) dyaw = 0f;
        // Exponential smoothing. At dt = 1/60, ease = 0.133, so fwd and lat move about 13% toward
        // the new projected speed each frame.
        float ease = Mathf.Min(1f, dt * 8f);
        fwd += (vx * forward.x + vz * forward.z - fwd) * ease;
        lat += (vx * right.x + vz * right.z - lat) * ease;
        float speed = Mathf.Sqrt(fwd * fwd + lat * lat);

        // The accumulator is capped at six steps (0.05 s), which bounds catch-up work. At dt =
        // 1/60, two steps run and the remainder carries to the next frame.
        acc = Mathf.Min(acc + dt, H * 6f);
        int steps = Mathf.FloorToInt(acc / H);
        if (steps == 0) return;
        acc -= steps * H;
        // The frame's yaw change is split evenly over the steps. Both current and previous points
        // are rotated about y, so the chain keeps its world heading while the root turns and
        // trails behind.
        float cs = Mathf.Cos(dyaw / steps), sn = Mathf.Sin(dyaw / steps);
        // Flutter switches on above speed 2 and is capped at speed 10, so its amplitude stays in 0
        // or 2.6 to 13.
        float flutter = speed > 2f ? Mathf.Min(speed, 10f) * FLUTTER : 0f;

        for (int st = 0; st < steps; st++)
        {
            t += H;
            for (int side = 0; side < 2; side++)
            {
                var cur = side == 1 ? R : L;
                var prv = side == 1 ? PR : PL;
                // The right chain's phase is shifted by 1.9 so the two edges do not wave in step.
                float sd = seed + side * 1.9f;
                for (int i = 1; i <= SegmentCount; i++)
                {
                    // wi grows from 0.125 to 1 toward the free end, so the lower points take more
                    // of the gusts and flutter.
                    float wi = i / (float)SegmentCount;
                    var c = cur[i];
                    var p = prv[i];
                    c = new Vector3(c.x * cs + c.z * sn, c.y, c.z * cs - c.x * sn);
                    p = new Vector3(p.x * cs + p.z * sn, p.y, p.z * cs - p.x * sn);
                    float vlx = (c.x - p.x) / H, vly = (c.y - p.y) / H, vlz = (c.z - p.z) / H;
                    // A slow gust factor that stays between 0.1 and 1.0.
                    float breeze = 0.55f + 0.45f * Mathf.Sin(t * 0.7f + seed) * Mathf.Sin(t * 0.31f + seed * 2f);
                    float slow = 9f * wi * breeze * (0.5f + 0.5f * Mathf.Sin(t * 2.4f - i * 0.9f + sd));
                    float lift = 4.5f * wi * breeze * Mathf.Sin(t * FLUTTER - i * 0.6f + sd);
                    // Sideways motion pushes the cape the opposite way (-lat). Forward motion
                    // pushes it backward along +z, and DRAG * velocity damps both.
                    float ax = WIND * -lat - DRAG * vlx + lift + flutter * wi * 0.6f * Mathf.Sin(t * 7.1f + i * 0.9f + sd);
                    float ay = -GRAV - DRAG * vly;
                    float az = WIND * fwd - DRAG * vlz + slow + flutter * wi *
                        (Mathf.Sin(t * 10.5f - i * LEN + sd) + 0.4f * Mathf.Sin(t * 17f - i * 2.3f + sd));
                    // Since vl * H = c - p, the new point equals 2c - p + a H², the Verlet update.
                    // The rotated current point becomes the new previous point.
                    prv[i] = c;
                    cur[i] = new Vector3(
                        c.x + vlx * H + ax * H * H,
                        c.y + vly * H + ay * H * H,
                        c.z + vlz * H + az * H * H);
                }
            }
            // Four relaxation passes. Each walks from the anchor down and puts every point exactly
            // SEG from its already-placed predecessor, after clamping it to z ≥ 0.
            for (int it = 0; it < 4; it++)
            {
                for (int side = 0; side < 2; side++)
                {
                    var cur = side == 1 ? R : L;
                    for (int i = 1; i <= SegmentCount; i++)
                    {
                        var curi = cur[i];
                        var prevI = cur[i - 1];
                        if (curi.z < 0f) curi.z = 0f; // govdenin icinden gecmesin
                        var d = curi - prevI;
                        float k = SEG / Mathf.Max(d.magnitude, 1e-6f);
                        cur[i] = prevI + d * k;
                    }
                }
                for (int i = 1; i <= SegmentCount; i++) // iki zinciri birbirine yaklastir
                {
                    // Moving each point 20% of the gap toward the other leaves 60% of the
                    // left-right gap after each pass.
                    var m = (L[i] - R[i]) * 0.2f;
                    L[i] -= m; R[i] += m;
                }
            }
        }
        // A frame with no due steps returns earlier, and the upload arrays keep their last values.
        Write();
    }

    void Write()
    {
        for (int i = 0; i <= SegmentCount; i++) { uL[i] = L[i]; uR[i] = R[i]; }
    }
}
