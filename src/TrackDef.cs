using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Describes one AI opponent by its car, skin and difficulty.
/// </summary>
[System.Serializable]
public class AIDef
{
    public string car;
    public string skin;
    public float difficulty;
}

/// <summary>
/// Track asset with a name, a lap count defaulting to 3 and the AI opponents to spawn.
/// </summary>
public class TrackDef : ScriptableObject {

    public string trackName;
    public int lapCount = 3;
    public List<AIDef> opponents = new List<AIDef>();
}
