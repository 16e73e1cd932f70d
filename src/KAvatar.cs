using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Player character built from plain parts: body, head with face/hair/beard, hands with the
/// weapon, helmet. The look (face, hair, beard, colours) is packed into the character's face
/// number; the animation tables name the clips per weapon kind.
/// </summary>
public class KAvatar : MonoBehaviour
{
    public struct LookSel { public int face, hair, beard, HairColor, EyeIndex, skin; }

    public static Shader shader;
    public static SytatoModels models;
    public static JObject data;   // game data: look tables and model scales

    // weapon kind → base clips; ATTACKS holds the same kinds
    public static readonly Dictionary<string, (string idle, string run)> ANIMS = new()
    {
        ["unarmed"] = ("Idle", "Running_A"), ["sword"] = ("1H_Melee_Idle", "Running_A"), ["magic"] = ("Idle", "Running_B"),
    };
    public static readonly Dictionary<string, string[]> ATTACKS = new()
    {
        ["unarmed"] = new[] { "Unarmed_Melee_Attack_Punch_A" },
        ["sword"] = new[] { "1H_Melee_Attack_Chop", "1H_Melee_Attack_Slice_Diagonal" },
        ["magic"] = new[] { "Spellcast_Shoot" },
    };

    public GameObject model;
    public string weaponKind;
    public LookSel look;
    public int HeadParts;       // parts built on the head bone
    GameObject body, hairPart, weapon, helmet;
    Color bodyCol;
    static Mesh box;

    public static KAvatar Create(Transform parent, int race, string gender, int face, int hair)
    {
        var go = new GameObject("avatar");
        if (parent) go.transform.SetParent(parent, false);
        var a = go.AddComponent<KAvatar>();
        var l = a.look = Valid(Look(race, gender, face, hair), gender);
        var lk = data?["look"];
        a.model = new GameObject("model"); a.model.transform.SetParent(go.transform, false);
        var hips = Bone("hips", a.model.transform, new Vector3(0, 1f, 0));
        var head = Bone("head", hips, new Vector3(0, .8f, 0));
        Bone("handslot.r", hips, new Vector3(-.42f, 0, .1f)); Bone("handslot.l", hips, new Vector3(.42f, 0, .1f));
        a.bodyCol = KData.KingdomColor(race);
        a.body = Part("govde", hips, Vector3.zero, new Vector3(.6f, 1.1f, .35f), a.bodyCol);
        Part("yuz" + l.face, head, Vector3.zero, Vector3.one * .36f, KData.Hex(KData.Str(lk?["skins"]?[l.skin], "#e0b090")));
        var hc = KData.Hex(KData.Str(lk?["hairColors"]?[l.HairColor], "#3a2a1a"));
        a.hairPart = Part("sac" + l.hair, head, new Vector3(0, .2f, 0), new Vector3(.4f, .12f, .4f), hc);
        a.HeadParts = 2;
        if (l.beard > 0) { Part("sakal" + l.beard, head, new Vector3(0, -.14f, .16f), new Vector3(.3f, .12f, .08f), hc); a.HeadParts++; }
        return a;
    }

    static Transform Bone(string name, Transform parent, Vector3 at)
    {
        var t = new GameObject(name).transform; t.SetParent(parent, false); t.localPosition = at; return t;
    }

    // An inert box part; the stand-in scene is never drawn.
    static GameObject Part(string name, Transform parent, Vector3 at, Vector3 size, Color c)
    {
        if (!box) box = new Mesh
        {
            vertices = new[] { new Vector3(-.5f, -.5f, -.5f), new Vector3(.5f, -.5f, -.5f), new Vector3(.5f, .5f, -.5f), new Vector3(-.5f, .5f, -.5f),
                               new Vector3(-.5f, -.5f, .5f), new Vector3(.5f, -.5f, .5f), new Vector3(.5f, .5f, .5f), new Vector3(-.5f, .5f, .5f) },
            triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 6, 2, 3, 7, 6, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 },
        };
        var go = new GameObject(name); go.transform.SetParent(parent, false);
        go.transform.localPosition = at; go.transform.localScale = size;
        go.AddComponent<MeshFilter>().sharedMesh = box;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader) { color = c };
        return go;
    }

    static Transform Find(GameObject root, string name) => root ? root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name) : null;

    public Transform Bone(string name) => Find(model, name);

    /// <summary>Hangs the named model on a node of a character model (a mob's weapon).</summary>
    public static void AttachNode(GameObject root, string node, string name)
    {
        var at = Find(root, node); var src = models ? models.Get(name) : null;
        if (at && src) Instantiate(src, at);
    }

    public static float CharScale(string name) => KData.Num(data?["charScale"]?[name ?? ""], 1f);

    /// <summary>Builds weapon and helmet from the item ids; higher upgrades shine more golden. Unknown ids leave the slot empty.</summary>
    public void SetGear(string weaponId, string armorId, string helmetId, int wPlus, int aPlus, int hPlus)
    {
        Color Plus(int p) => Color.Lerp(new Color(.6f, .6f, .65f), new Color(1f, .8f, .3f), p / 8f);
        var w = KData.Item(weaponId);
        weaponKind = w != null ? KData.Str(w["wk"], null) : null;
        if (weapon) Destroy(weapon);
        weapon = w != null ? Part(weaponId, Bone("handslot.r"), new Vector3(0, .35f, 0), new Vector3(.08f, .9f, .08f), Plus(wPlus)) : null;
        if (helmet) { Destroy(helmet); HeadParts--; }
        helmet = KData.Item(helmetId) != null ? Part(helmetId, Bone("head"), new Vector3(0, .12f, 0), new Vector3(.42f, .3f, .42f), Plus(hPlus)) : null;
        if (helmet) HeadParts++;
        hairPart.SetActive(!helmet);
        body.GetComponent<MeshRenderer>().sharedMaterial.color = KData.Item(armorId) != null ? Color.Lerp(bodyCol, Plus(aPlus), .5f) : bodyCol;
    }

    public void ShowWeapon(bool on) { if (weapon) weapon.SetActive(on); }

    // Packed look: LOOK_FLAG + face + 32·(hair + 32·(beard + 16·(eye + 16·skin))); the hair colour travels as the hair number.
    public static int Pack(LookSel l) => KData.GetInt("LOOK_FLAG", 1000) + l.face + 32 * (l.hair + 32 * (l.beard + 16 * (l.EyeIndex + 16 * l.skin)));

    /// <summary>Unpacks a character's look; faces below LOOK_FLAG are older characters that chose only a face.</summary>
    public static LookSel Look(int race, string gender, int face, int hair)
    {
        int v = face - KData.GetInt("LOOK_FLAG", 1000);
        if (v < 0) return new LookSel { face = face, HairColor = hair };
        return new LookSel { face = v % 32, hair = v / 32 % 32, beard = v / 1024 % 16, EyeIndex = v / 16384 % 16, skin = v / 262144, HairColor = hair };
    }

    /// <summary>
    /// Clamps every choice to the look tables: women take no beard and no face marked male, and a
    /// face that lists its hair styles or beards allows only those.
    /// </summary>
    public static LookSel Valid(LookSel l, string gender)
    {
        var lk = data?["look"];
        int Fit(int v, string k) => Mathf.Clamp(v, 0, Mathf.Max(1, (lk?[k] as JArray)?.Count ?? 1) - 1);
        int Allowed(int v, JToken only) => only is JArray a && a.Count > 0 && !a.Any(x => (int)x == v) ? (int)a[0] : v;
        l.face = Fit(l.face, "faces");
        if (gender == "f" && lk?["faces"] is JArray fs && KData.Bool(fs[l.face]["male"]))
            l.face = Mathf.Max(0, fs.ToList().FindIndex(x => !KData.Bool(x["male"])));
        var fd = lk?["faces"]?[l.face];
        l.hair = Allowed(Fit(l.hair, "hairs"), fd?["hairs"]);
        l.beard = gender == "f" ? 0 : Allowed(Fit(l.beard, "beards"), fd?["beards"]);
        l.HairColor = Fit(l.HairColor, "hairColors"); l.EyeIndex = Fit(l.EyeIndex, "eyes"); l.skin = Fit(l.skin, "skins");
        return l;
    }
}
