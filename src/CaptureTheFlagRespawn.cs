/*
 * Sets the respawn rules for capture the flag. Awake fills the shared RespawningCommon.setup with
 * this object's respawning and team components and a respawn-time callback. The join, level-load
 * and death events then hand players to RespawningCommon, and respawn times come in waves whose
 * length grows with the player count.
 */
using Newtonsoft.Json;
using UnityEngine;

[DisallowMultipleComponent]
public class CaptureTheFlagRespawn : Modifiable
{
    [JsonProperty("JoinDelaySecs")]
    public float joinDelaySecs = 2.0f;//delay before player comes alive on spawn point
    [JsonProperty("WaveRespawnSecs")]
    public float waveRespawnSecs = 5.0f;
    [JsonProperty("PlayerIncreaseRespawnSecs")]
    public float playerIncreaseRespawnSecs = 0.5f;

    float lastRespawnTime;
    Respawning respawning;

    void Awake()
    {
        this.respawning = GetComponent<Respawning>();
        // The setup is a static slot, so the last component to run Awake sets the values
        // RespawningCommon uses.
        RespawningCommon.setup = new RespawningCommon.Setup
        {
            respawning = this.respawning,
            teams = GetComponent<Teams>(),
            showWeaponry = true,
            GetRespawnTime = () => GetRespawnTime()
        };

        lastRespawnTime = Time.time;

        EventAggregator.AddListener(EventAggregator.Events.Player_Joined, OnPlayerJoined);
        EventAggregator.AddListener(EventAggregator.Events.GlobalDie, OnDied);
        EventAggregator.AddListener(EventAggregator.Events.OnGlobalPlayerAdded, OnLevelLoaded);
    }

    void OnDestroy()
    {
        EventAggregator.RemoveListener(EventAggregator.Events.Player_Joined, OnPlayerJoined);
        EventAggregator.RemoveListener(EventAggregator.Events.GlobalDie, OnDied);
        EventAggregator.RemoveListener(EventAggregator.Events.OnGlobalPlayerAdded, OnLevelLoaded);
    }

    void OnPlayerJoined(IGameEvent e)
    {
        // Events are ignored while this object is inactive or destroyed.
        if (this == null || !gameObject.activeInHierarchy)
            return;

        RespawningCommon.PlayerJoin((e as GlobalPlayerEvent).Player, joinDelaySecs);
    }

    void OnLevelLoaded(IGameEvent e)
    {
        if (this == null || !gameObject.activeInHierarchy)
            return;

        RespawningCommon.StandardOnJoined((e as GlobalPlayerEvent).Player, joinDelaySecs);
    }

    void OnDied(IGameEvent e)
    {
        if (this == null || !gameObject.activeInHierarchy)
            return;

        Controls controls = e.Sender.GetComponent<Controls>();
        // Deaths of objects without Controls, or without a player behind them, are ignored.
        if (controls && controls.player)
        {
            RespawningCommon.StandardOnDied(controls.player);
        }
    }

    float GetRespawnTime()
    {
        //Calculate respawn here
        float elapsedTime = Time.time - lastRespawnTime;

        float playersRespawnSecs = this.waveRespawnSecs + this.playerIncreaseRespawnSecs * Players.instance.GetPlayersCount();
        // Example with 4 players: the wave is 5 + 0.5·4 = 7 s. Asked 3 s after the wave started,
        // the answer is 4 s; asked 9 s after, the answer is the full 7 s and a new wave starts
        // now.
        float respawnTime = (elapsedTime > playersRespawnSecs) ? playersRespawnSecs : playersRespawnSecs - elapsedTime;

        // The wave timer restarts only when the previous wave has ended.
        if (elapsedTime > playersRespawnSecs)
            lastRespawnTime = Time.time;

        //Add a little variation
        return respawnTime + UnityEngine.Random.Range(0.1f, 0.3f);
    }
}
