/*
 * Marks a spawn point with a name, a prefab name and bookkeeping fields, and reports its team
 * number.
 */
using Newtonsoft.Json;
using UnityEngine;

[DisallowMultipleComponent]
public class Respawn : Modifiable
{
    [JsonProperty("RespawnName")]
    public string respawnName = "";
    [JsonProperty("RespawnPrefab")]
    public string respawnPrefab = "Gostek";

    [HideInInspector]
    public float respawnTimeElapsed = 0;
    [HideInInspector]
    public GameObject lastRespawnObject;
    [HideInInspector]
    public float maxDistance = 0;

    private Team team;

    private void Awake()
    {
        team = GetComponent<Team>();
    }

    public int GetTeam()
    {
        // Without a Team component the spawn reports team 0.
        if (!team) return 0;
        return team.Number;
    }
}
