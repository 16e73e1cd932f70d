using System;
using UnityEngine;

/// <summary>
/// One zone as set in the scene: its scene name, camera setup, bounds of the height map and the
/// baked walk grid and colliders the navigation reads.
/// </summary>
[Serializable]
public class ZoneInfo
{
    public string name, scene;
    public float size = 1000f, far = 800f;
    public bool sky;
    public Color background = Color.black;
    // Height map: n×n floats (z-major) over x0..x1, z0..z1; h is decoded from heights on first use.
    public TextAsset heights;
    public int n;
    public float x0, x1, z0, z1;
    [NonSerialized] public float[] h;
    // walk: n×n bytes over the zone square, 0 = blocked; colliders: JSON [[x,z,r] | [x0,z0,x1,z1], ...]
    public TextAsset walk, colliders;
}
