/*
 * Holds one team's settings, read from JSON under the given property names: name, team color,
 * player prefab, optional body and hat color overrides and a damage scale, plus a running score.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

// This doesn't inherit from Modifiable, because TeamData is more like a structure and
// teams[id] shouldn't be changed directly.
[Serializable]
public class TeamData {
    [JsonProperty("Name")]
    public string name;

    [JsonProperty("Color")]
    public Color color = Color.white;

    [JsonProperty("Prefab")]
    public string playerPrefab = "Soldier";

    [JsonProperty("UseTeamUpperBodyColor")]
    public bool useTeamUpperBodyColor;

    [JsonProperty("UseTeamLowerBodyColor")]
    public bool useTeamLowerBodyColor;

    [JsonProperty("UpperBodyColor")]
    public Color upperBodyColor = Color.white;

    [JsonProperty("LowerBodyColor")]
    public Color lowerBodyColor = Color.white;

    [JsonProperty("UseTeamHatColor")]
    public bool useTeamHatColor;

    [JsonProperty("HatColor")]
    public Color hatColor = Color.white;

    [JsonProperty("DamageScale")]
    public float damageScale = 1f;

    /// <summary>
    /// The only field here without a JsonProperty name.
    /// </summary>
    public int score = 0;
}
