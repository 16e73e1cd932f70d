using UnityEngine;

/// <summary>
/// Look of a curse/buff aura (Effects.Aura): sprite colours, height (share of the tag height),
/// radius factor, spin in rad/s, sprite count and size.
/// </summary>
public class CurseDef
{
    public Color[] cols;
    public float y = 0.5f, rMul = 1f, spin = 2f, size = 0.5f;
    public int count = 6;
}
