using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Ground-skill aiming: the skill slot, its data, the circle shown under the cursor and where it points.
/// </summary>
public class AimState
{
    public int i;
    public JToken sk;
    public GameObject mesh;
    public Material[] mats;
    public Color col;
    public float x, z;
    public bool ok;     // within the skill's range
}
