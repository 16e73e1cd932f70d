using UnityEngine;

/// <summary>
/// Gathering node models (trees, ore, herbs, fishing spots): the model named in NODES[kind].model
/// under "dolu" (ready to gather) and a small stump under "bos" (used up).
/// </summary>
public static class KNodes
{
    public static GameObject Make(Transform parent, string kind, SytatoModels models)
    {
        var o = new GameObject("node_" + kind); o.transform.SetParent(parent, false);
        var full = new GameObject("dolu"); full.transform.SetParent(o.transform, false);
        var src = models ? models.Get(KData.Str(KData.Shared["NODES"]?[kind]?["model"], kind)) : null;
        if (src) Object.Instantiate(src, full.transform);
        var empty = new GameObject("bos"); empty.transform.SetParent(o.transform, false);
        empty.SetActive(false);
        return o;
    }

    /// <summary>Shows the ready or the used-up look; a change after the first report puffs a ring.</summary>
    public static void SetAvail(GameObject model, bool av, bool first)
    {
        if (!model) return;
        model.transform.Find("dolu")?.gameObject.SetActive(av);
        model.transform.Find("bos")?.gameObject.SetActive(!av);
        if (!first && Effects.Instance) Effects.Instance.Ring(model.transform.position, 2f, KData.HexI(av ? 0x9be37a : 0xc8a070));
    }
}
