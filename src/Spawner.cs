/*
 * While active, spawns a prefab over the network, one every max(0.15, intervalSecs) seconds, until
 * the tracked count reaches count. Tracking uses global events. Each created object whose
 * StandardObject prefab name matches is added and the sound is played; the object is removed when
 * destroyed, which reactivates spawning when keepAmount is set. Positions come from the Respawning
 * component on the same object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UberAudio;
using UnityEngine;

public class Spawner : Modifiable
{
    [JsonProperty("Spawns")]
    public string prefabName;
    [JsonProperty("Direction")]
    public float direction;
    [JsonProperty("Count")]
    public int count;
    [JsonProperty("KeepAmount")]
    public bool keepAmount;
    [JsonProperty("IntervalSecs")]
    public float intervalSecs;
    [JsonProperty("Sound")]
    public string sound;

    public bool active;

    /// <summary>
    /// Holds matching objects from any source, not only from this spawner, because it is filled
    /// from the global creation event.
    /// </summary>
    [HideInInspector]
    public List<GameObject> spawned = new List<GameObject>();
    [HideInInspector]
    public float lastSpawnTime;

    private Respawning respawning;

    public int LeftToSpawn()
    {
        // With count 5 and 3 tracked objects, 2 are left; more tracked objects than count gives a
        // negative value, which stops spawning.
        return count - spawned.Count;
    }

    void Awake()
    {
        respawning = GetComponent<Respawning>();
    }

    void Start()
    {
        EventAggregator.AddListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
        EventAggregator.AddListener(EventAggregator.Events.StandardObjectDestroyed, OnDestroyGameObject);
    }

    void OnDestroy()
    {
        EventAggregator.RemoveListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
        EventAggregator.RemoveListener(EventAggregator.Events.StandardObjectDestroyed, OnDestroyGameObject);
    }

    void Update()
    {
        if (active)
            UpdateSpawn();
    }

    void UpdateSpawn()
    {
        // Even with intervalSecs 0, spawns are more than 0.15 s apart.
        if (Time.time - lastSpawnTime > Mathf.Max(0.15f, intervalSecs) && LeftToSpawn() > 0) //0.15 so that it's not being spammed thousand-fold
        {
            lastSpawnTime = Time.time;

            Prefabs.instance.Master_InstantiateOnNetwork(new InstantiateParams
            {
                prefabName = prefabName,
                pos = GetRespawnPosition(prefabName),
                preSendInit = go => { }
            });
        }
    }

    public void ActivateAll()
    {
        active = true;
    }

    public Vector2 GetRespawnPosition(string prefabName)
    {
        // The default respawn is asked for with no player and team 0.
        return respawning.GetDefaultRespawn(prefabName, null, 0);
    }

    void OnCreateGameObject(IGameEvent e)
    {
        if (this == null) return; //most events are not removed on destroy

        StandardObject obj = e.Sender.GetComponent<StandardObject>();
        if (obj && obj.prefabName == prefabName)
        {
            spawned.Add(e.Sender);
            UberAudio.AudioManager.Instance.Play(sound, null, true);
        }
    }

    void OnDestroyGameObject(IGameEvent e)
    {
        if (this == null || AudioManager.Instance == null) //most events are not removed on destroy
            return;

        StandardObject obj = e.Sender.GetComponent<StandardObject>();
        if (obj && obj.prefabName == prefabName)
        {
            spawned.Remove(e.Sender);

            if (keepAmount)
                active = true;
        }
    }

    public static Spawner GetSpawner(string prefabName, GameObject root)
    {
        // Returns the first child Spawner for the prefab, or null.
        Spawner[] spawners = root.GetComponentsInChildren<Spawner>();
        foreach (Spawner spawner in spawners)
        {
            if (spawner.prefabName == prefabName)
                return spawner;
        }

        return null;
    }
}
