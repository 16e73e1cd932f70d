/*
 * Holds the client's state for one entity reported by the server: identity strings, the position
 * and targets from the latest snapshot, status flags, appearance and mob-patrol fields, and links
 * to its KActor, model, pet and effect handles. It has almost no behaviour of its own. Other code
 * fills and reads these fields, and the class adds only a few derived properties and distance
 * helpers.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A live entity as the server tells us about it.
/// </summary>
public class Entity : MonoBehaviour
{
    public string id, type, kind, name, nameRich;
    // state as of the last snapshot
    public float x, z, r, tx, tz, tr, speedEst;
    public int lvl;
    /// <summary>
    /// hp and maxHp start at 1 rather than 0, so dividing hp by maxHp before a snapshot arrives
    /// never divides by zero.
    /// </summary>
    public float hp = 1, maxHp = 1;
    public bool isSelf, dead, dying, boss, chief, moving, stun;
    public float tagH = 2.4f;
    public float hitR = 0.9f;

    /// <summary>
    /// Both checks compare type with exact lowercase strings. HasHp also counts "stone", so a stone
    /// has hit points but is not living.
    /// </summary>
    public bool IsLiving => type == "player" || type == "mob";
    public bool HasHp => type == "player" || type == "mob" || type == "stone";

    public string cls, guild = "";
    public bool seen = true;
    public int rank;
    public string seekTitle = "";
    public int face, hair;
    public int race = -1;
    public string gender = "m";
    public bool gLead, IsGameMaster, ghost, seek, plead, avail = true;
    public bool mate;
    public KAvatar avatar;
    public string petId = "";

    // mob
    public string npcType, npcName;
    public float patrolR;
    // client observer: where we believe a passive mob started, and the
    // point it is currently walking towards (simulated locally)
    public Vector2 home;
    /// <summary>
    /// Null means no patrol target is set.
    /// </summary>
    public Vector2? patrolGoal;
    public float patrolWait;
    public bool patrolWalking;
    public string gateId;
    public string penId;
    public string[] signLines;
    public bool availKnown;
    public bool mine, opened;
    // object
    public bool gold;
    public float LidOpenAmount;
    public bool doorOpen;

    public KActor actor;
    public GameObject model;
    public string bubble;
    public float bubbleUntil;
    public float numAt;
    public int numSlot;
    public int atkIdx;
    public bool emoteFix;
    public float koUntil;
    public float shake;
    public Newtonsoft.Json.Linq.JObject gathering;
    public Newtonsoft.Json.Linq.JToken emoteHold;
    public bool emoteHide;

    public KActor PetActor;
    public GameObject petObj;
    public Vector2 petPos;

    public readonly Dictionary<string, Effects.EffectHandle> auras = new();
    /// <summary>
    /// Each chain is an array of (clip key, speed) steps, the shape KActor.Play takes for a chain:
    /// it plays the first step and queues the rest.
    /// </summary>
    public List<(string key, float speed)[]> atkChains = new();
    public Dictionary<string, (string key, float speed)[]> typeAnims = new();
    public Dictionary<string, (string key, float speed)[]> skillAnims = new();

    /// <summary>
    /// Packs the ground coordinates into a Vector2, with z in the y slot.
    /// </summary>
    public Vector2 Position => new(x, z);
    /// <summary>
    /// Distance on the ground plane only, from x and z. An entity at (0,0) and another at (3,4) are
    /// 5 apart.
    /// </summary>
    public float Dist(Entity o) => Mathf.Sqrt((o.x - x) * (o.x - x) + (o.z - z) * (o.z - z));
    public float Dist(float ox, float oz) => Mathf.Sqrt((ox - x) * (ox - x) + (oz - z) * (oz - z));
}
