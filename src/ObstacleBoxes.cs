using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Box colliders of the loaded zone scene, for camera occlusion: the camera pulls in before a wall
/// or a roof comes between it and the character.
/// </summary>
public static class ObstacleBoxes
{
    static readonly List<Bounds> boxes = new List<Bounds>();

    public static void Clear() => boxes.Clear();

    public static void Build(Scene sc)
    {
        boxes.Clear();
        foreach (var go in sc.GetRootGameObjects())
            foreach (var c in go.GetComponentsInChildren<BoxCollider>()) boxes.Add(c.bounds);
    }

    /// <summary>Distance from a along a→b to the first box hit, or -1 when the segment is clear.</summary>
    public static float FirstHit(Vector3 a, Vector3 b)
    {
        Vector3 d = b - a; float len = d.magnitude, best = -1f;
        if (len < 1e-4f) return -1f;
        d /= len;
        foreach (var bx in boxes)
        {
            // Slab test on each axis; a start inside a box counts as a hit at 0.
            float t0 = 0f, t1 = len; bool miss = false;
            for (int k = 0; k < 3 && !miss; k++)
            {
                float o = a[k], v = d[k], lo = bx.min[k], hi = bx.max[k];
                if (Mathf.Abs(v) < 1e-6f) { if (o < lo || o > hi) miss = true; continue; }
                float ta = (lo - o) / v, tb = (hi - o) / v;
                if (ta > tb) (ta, tb) = (tb, ta);
                t0 = Mathf.Max(t0, ta); t1 = Mathf.Min(t1, tb);
                if (t0 > t1) miss = true;
            }
            if (!miss && (best < 0 || t0 < best)) best = t0;
        }
        return best;
    }
}
