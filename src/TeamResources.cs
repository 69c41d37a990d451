/*
 * Tracks per-team resource counts, refunds costs when objects are recycled, and keeps clients in
 * step with the server. Start builds one name-to-amount dictionary per team from the configured
 * list, then listens for assignments, joins, construct removals, deaths and server messages. On
 * the server, Master_Modify changes an amount and Master_Sync sends the resulting absolute value.
 * Clients apply that value through OnMessageFromServer and Set, which also refreshes the HUD.
 * Names are lowercased on each read and write, so lookups ignore case.
 */
using System;
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using Newtonsoft.Json;
using UnityEngine;

[DisallowMultipleComponent]
public class TeamResources : Modifiable {
    /// <summary>
    /// Set in Awake only when exactly one TeamResources exists at that moment, and cleared on
    /// destroy only by the component holding it.
    /// </summary>
    public static TeamResources instance;
    public static readonly string GOT_COST = "gotcost";
    /// <summary>
    /// Static mirror of infinite, copied in Update; it starts true, so the UpdateHUD call in Start
    /// hides the materials until later refreshes see the copied value.
    /// </summary>
    public static bool INFINITE = true;

    [JsonProperty("Infinite")]
    public bool infinite = false;

    [JsonProperty("AlwaysRecycle")]
    public bool alwaysRecycle = false;

    [JsonProperty("RecycleDuringWarmup")]
    public bool recycleDuringWarmup = true;

    [JsonProperty("Resources")]
    public List<Costs.Resource> resources;

    [Serializable]
    public class ResourcesDict : Dictionary<string, int> { }
    [NonSerialized]
    public List<ResourcesDict> resourcesDict;

    private Teams teams;
    private Match match;
    private Costs costs;

    void Awake() {
        if (FindObjectsOfType<TeamResources>().Length == 1)
        {
            instance = this;
        }
    }

    void Start() {
        match = GetComponent<Match>();
        costs = GetComponent<Costs>();

        CreateDict();
        UpdateHUD();

        if (HUD.instance) {
            HUD.instance.SetMaterialsVisiblity(false);
        }
        
        EventAggregator.AddListener(EventAggregator.Events.Assign, OnPlayerAssigned);
        EventAggregator.AddListener(EventAggregator.Events.Player_Joined, OnPlayerJoined);
        EventAggregator.AddListener(EventAggregator.Events.GLOBAL_CONSTRUCT_DESTROYED, OnConstructRemoveBody);
        EventAggregator.AddListener(EventAggregator.Events.GlobalDie, OnDied);

        GameClient.instance.Messaged.AddListener(OnMessageFromServer);
    }

    void OnDestroy() {
        if (instance == this)
        {
            instance = null;
        }

        EventAggregator.RemoveListener(EventAggregator.Events.Assign, OnPlayerAssigned);
        EventAggregator.RemoveListener(EventAggregator.Events.Player_Joined, OnPlayerJoined);
        EventAggregator.RemoveListener(EventAggregator.Events.GLOBAL_CONSTRUCT_DESTROYED, OnConstructRemoveBody);
        EventAggregator.RemoveListener(EventAggregator.Events.GlobalDie, OnDied);

        GameClient.instance.Messaged.RemoveListener(OnMessageFromServer);
    }

    void Update() {
        INFINITE = infinite;
    }

    /// <summary>
    /// Builds one dictionary per team, at least one even without a Teams component or with zero
    /// teams, each seeded with the configured amounts. A duplicate name after lowercasing throws on
    /// Add and is logged and skipped, so the first entry wins; a null list leaves resourcesDict
    /// empty.
    /// </summary>
    void CreateDict() {
        int num = 1;
        teams = GetComponent<Teams>();
        if (teams) {
            num = Mathf.Max(1, teams.GetTeamsCount());
        }
        resourcesDict = new List<ResourcesDict>();
        if (resources != null) {
            for (int i = 0; i < num; i++) {
                var dict = new ResourcesDict();
                try {
                    resourcesDict.Add(dict);
                    foreach (var res in resources) {
                        try {
                            dict.Add(res.resource.ToLower(), res.amount);
                        }
                        catch (Exception e) {
                            Debug.LogWarning("Team Resources 2: " + e.Message + "(res " + res.resource + ")");
                        }
                    }
                }
                catch (Exception e) {
                    Debug.LogWarning("Team Resources 1: " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// A missing name yields 0; the name is lowercased to match the stored keys.
    /// </summary>
    public int Get(int team, string name) {
        var dict = Get(team);
        if (dict == null)
            return 0;
        name = name.ToLower();
        if (dict.ContainsKey(name))
            return resourcesDict[team][name];
        else
            return 0;
    }

    public ResourcesDict Get(int team) {
        return resourcesDict[team];
    }

    /// <summary>
    /// Server only: applies add as a delta, then broadcasts and returns the new absolute value.
    /// Example: 10 stone with add -15 clamps to 0, and 0 is sent and returned. Returns 0 off the
    /// server or for an unknown team.
    /// </summary>
    public int Master_Modify(int team, string name, int add) {
        if (!Net.IsServer) {
            return 0;
        }
        bool changed = Set(team, name, add, true);
        if (changed) {
            var amount = resourcesDict[team][name.ToLower()];
            Master_Sync(team, name, amount);
            return amount;
        }
        return 0;
    }

    /// <summary>
    /// With add true the amount is a delta; with add false it overwrites. An existing entry is
    /// clamped at zero, while a new name is stored as given. A negative team is ignored silently
    /// and a too-high team is logged; both return false.
    /// </summary>
    private bool Set(int team, string name, int amount, bool add) {
        if (team < 0 || team >= resourcesDict.Count) {
            if (team >= 0)
                Debug.LogWarning("Resource for team " + team + " not found");
            return false;
        }
        name = name.ToLower();
        var dict = resourcesDict[team];
        if (!dict.ContainsKey(name)) {
            dict.Add(name, amount);
        }
        else {
            resourcesDict[team][name] = Math.Max(0, (add ? resourcesDict[team][name] : 0) + amount);
        }
        UpdateHUD();
        return true;
    }

    private void UpdateHUD() {
        if (Players.instance == null || resourcesDict == null || HUD.instance == null) {
            return;
        }
        if (INFINITE) {
            HUD.instance.materialsRoot.gameObject.SetActive(false);
            HUD.instance.materialsShadow.gameObject.SetActive(false);
            return;
        }
        var player = Players.instance.GetLocalPlayer();
        // A local player whose team has no dictionary gets the materials hidden rather than
        // another team's counts.
        if (player == null || (int)player.props["team"] > (resourcesDict.Count - 1)) {
            HUD.instance.SetMaterialsVisiblity(false);
            return;
        }
        var index = (int)player.props["team"];
        foreach (var kv in resourcesDict[index]) {
            HUD.instance.SetMaterialIcon(kv.Key, kv.Value);
        }
    }

    // Returns whether or not to recycle
    bool ShouldRecycle(GameObject go) {
        // An object already tagged as paid for, or a missing Costs component, never recycles.
        // Otherwise alwaysRecycle returns true. Failing that, the result is true during warmup or
        // waiting-for-players when recycleDuringWarmup is set, and in any other case it is the
        // match's debug flag.
        if (go.HasTag(GOT_COST) || costs == null)
            return false;
        if (!alwaysRecycle) {
            if (!recycleDuringWarmup || !match || (match.state != MatchState.Warmup && match.state != MatchState.WaitingForPlayers))
                return match && match.debug;
        }
        return true;
    }

    // modifier is 1 (for destroy) or -1 (for completion)
    bool ModifyCosts(GameObject go, int modifier) {
        // Looks up the cost by the object's StandardObject prefab name and applies modifier times
        // each amount to the object's team. Example: a cost of 3 wood with modifier 1 adds 3.
        // Returns true only when a cost was found.
        if (ShouldRecycle(go)) {
            var team = go.GetComponent<Team>();
            if (team) {
                var cost = costs.Get(go.GetComponent<StandardObject>().prefabName);
                if (cost != null) {
                    foreach (var kv in cost) {
                        this.Master_Modify(team.Number, kv.Key, modifier * kv.Value);
                    }
                    return true;
                }
            }
        }
        return false;
    }

    void Master_Sync(int team, string name, int amount, ushort playerId=0) {
        if (!Net.IsServer) {
            return;
        }
        // Pump.temp is a shared buffer, so it is cleared first. The field order, byte team, ASCII
        // name, int amount, must match the reads in OnMessageFromServer, and the byte cast limits
        // team numbers to 0–255.
        Pump.temp.Clear();
        Pump.temp.WriteByte((byte)team);
        Pump.temp.WriteStringASCII(name);
        Pump.temp.WriteInt(amount);
        GameServer.instance.Send(Net.Events.TeamResource, Pump.temp.Pack(), playerId, Net.SendFlags.Reliable);
    }


    private void OnPlayerJoined(IGameEvent e) {
        if (this == null) return;

        var args = e as GlobalPlayerEvent;
        // Runs on every peer, but Master_Sync sends only on the server; bots receive nothing.
        if (!args.Player.IsBot())
        {
            // prevent people joining after level is reset from viewing the resources
            // by syncing to each player, they only get fresh info on level change
            for (var j = 0; j < resourcesDict.Count; j++)
            {
                foreach (var kv in resourcesDict[j])
                {
                    Master_Sync(j, kv.Key, kv.Value, args.Player.id);
                }
            }
        }
    }

    private void OnPlayerAssigned(IGameEvent e) {
        if (this == null) return;

        var args = e as GlobalAssignPlayerEvent;
        if (args.Player.IsLocal()) {
            UpdateHUD();
        }
    }

    private void OnConstructRemoveBody(IGameEvent e) {
        if (this == null || Persistent.DESTROYED || GamesCycle.ChangingLevel)
            return;
        
        var args = e as GlobalConstructEvent;
        // Gives the removed body's behavior cost back to its team as a single resource entry.
        if (Net.IsServer && ShouldRecycle(args.Con.body.gameObject)) {
            Master_Modify(args.Con.body.team, args.Con.body.element.behavior.resource, args.Con.body.element.behavior.cost);
        }
    }

    private void OnDied(IGameEvent e) {
        if (this == null || Persistent.DESTROYED || GamesCycle.ChangingLevel)
            return;

        if (Net.IsServer) {
            var args = e as GlobalDieEvent;
            // A modifier of 1 adds the dying object's full cost back to its team.
            ModifyCosts(args.Sender, 1);
        }
    }

    private void OnMessageFromServer(Net.Events eventCode, byte[] data) {
        if (eventCode == Net.Events.TeamResource) {
            Pump.temp.Unpack(data, data.Length);
            byte team = Pump.temp.ReadByte();
            string name = Pump.temp.ReadStringASCII();
            int amount = Pump.temp.ReadInt();
            // Applied as an overwrite (add false), since the server sends totals, not deltas.
            Set(team, name, amount, false);
        }
    }
}
