using System.Collections.Generic;

/// <summary>
/// A class's own attack chains and skill animations, used when its weapon kind is one of kinds.
/// Each step is (clip, target duration in seconds).
/// </summary>
public class ClassAnimDef
{
    public string[] kinds;
    public (string clip, float dur)[][] atk;
    public Dictionary<string, (string clip, float dur)[]> skills = new Dictionary<string, (string clip, float dur)[]>();
}
