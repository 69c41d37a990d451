/*
 * Keeps the list of connected players and mirrors it between the server and its clients. Players
 * enter through AddPlayer, called either from the global connection event or from an All_Players
 * snapshot written by Master_SyncAllPlayers. Players leave when the server sends Remove_Player,
 * which becomes a Player_Removed event and then RemovePlayer. The shared Pump.temp buffer is
 * cleared, written and packed inside each sending method, so no two writers may interleave. On the
 * server, team changes also post a chat line and kill the player's controlled object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using ZionBandwidthOptimizer.BitPacking;
using ZionBandwidthOptimizer.Compression;

[DisallowMultipleComponent]
public class Players : MonoBehaviour {
    /// <summary>
    /// Assigned in Awake only when exactly one Players exists in the scene, and cleared in
    /// OnDestroy only by that same instance.
    /// </summary>
    public static Players instance;
    public List<Player> players;

    [HideInInspector]
    public bool justConnected;

    [HideInInspector]
    public Teams teams;

    /// <summary>
    /// Set by AddPlayer for a player of type Local and cleared by RemovePlayer, so it is null
    /// before the local player joins and after it leaves.
    /// </summary>
    Player localPlayer;

    /// <summary>
    /// Both GameServer.instance and GameClient.instance are used here without a null check, so both
    /// must exist before this component wakes.
    /// </summary>
    void Awake() {
        if (GameObject.FindObjectsOfType<Players>().Length == 1) {
            instance = this;
        }

        players = new List<Player>();

        teams = GameObject.FindObjectOfType<Teams>();

        EventAggregator.AddListener(EventAggregator.Events.NET_GlobalPlayerConnection, OnAddPlayer);
        EventAggregator.AddListener(EventAggregator.Events.Player_Removed, OnRemovePlayer);
        EventAggregator.AddListener(EventAggregator.Events.OnRulesReloaded, OnRulesLoaded);
        EventAggregator.AddListener(EventAggregator.Events.NET_PlayerConnecting, OnNewConnection);
        EventAggregator.AddListener(EventAggregator.Events.GlobalPropertyChangeEvent, OnPropertiesChanged);

        GameServer.instance.ClientDisconnected.AddListener(OnClientDisconnected);
        GameClient.instance.Messaged.AddListener(OnMessageFromServer);

        justConnected = true;
    }

    void OnDestroy() {
        if (instance == this) {
            instance = null;
        }

        EventAggregator.RemoveListener(EventAggregator.Events.NET_GlobalPlayerConnection, OnAddPlayer);
        EventAggregator.RemoveListener(EventAggregator.Events.Player_Removed, OnRemovePlayer);
        EventAggregator.RemoveListener(EventAggregator.Events.OnRulesReloaded, OnRulesLoaded);
        EventAggregator.RemoveListener(EventAggregator.Events.NET_PlayerConnecting, OnNewConnection);
        EventAggregator.RemoveListener(EventAggregator.Events.GlobalPropertyChangeEvent, OnPropertiesChanged);

        GameServer.instance.ClientDisconnected.RemoveListener(OnClientDisconnected);
        GameClient.instance.Messaged.RemoveListener(OnMessageFromServer);
    }

    /// <summary>
    /// Unity's overloaded == reports a destroyed component as null, so a handler that fires after
    /// destruction returns here.
    /// </summary>
    void OnRulesLoaded(IGameEvent e) {
        // dunno why this  happens
        if (this == null)
            return;

        this.teams = e.Sender.GetComponent<Teams>();
    }

    public int GetPlayersCount() {
        return players.Count;
    }

    public Player GetLocalPlayer() {
        return localPlayer;
    }

    public Controls GetLocalPlayerControlled() {
        if (localPlayer)
            return localPlayer.controlled;
        return null;
    }

    public Player GetPlayerByID(ushort ID) {
        return players.Where(p => p.id == ID).FirstOrDefault();
    }

    public Player GetPlayerByNick(string nick) {
        return players.Where(p => p.nick == nick).FirstOrDefault();
    }

    public Player GetPlayerByPropertyId(ushort id) {
        return players.Where(p => p.id == id).FirstOrDefault();
    }


    public Controls GetPlayerControlledByID(ushort ID) {
        var player = GetPlayerByID(ID);
        if (player)
            return player.controlled;
        return null;
    }

    /// <summary>
    /// The (int) cast unboxes props["team"], so the property must hold a boxed int; any other type
    /// throws an InvalidCastException.
    /// </summary>
    public List<Player> GetPlayersOfTeam(int team) {
        return players.Where(p => (int)p.props["team"] == team).ToList();
    }

    /// <summary>
    /// Called for connection events and for each entry of an All_Players snapshot; when
    /// bitsOfProperties is given, the packer's read position must sit at this player's packed
    /// properties.
    /// </summary>
    public Player AddPlayer(ConnectionProps cp, int team, Player.Type type, BitPacker bitsOfProperties = null) {
        var go = new GameObject() { transform = { parent = transform } };
        go.AddComponent<SyncedProperties>();
        var p = go.AddComponent<Player>();

        if (p != null) {
            // A nick that is empty or whitespace after MainMenuPlayer.GetPlayerName falls back to
            // the name derived from Global.defaultPlayerName.
            cp.nick = MainMenuPlayer.GetPlayerName(cp.nick);
            if (string.IsNullOrEmpty(cp.nick.Trim())) {
                cp.nick = MainMenuPlayer.GetPlayerName(Global.defaultPlayerName);
                Debug.Log("No name supplied - taking default " + cp.nick);
            }
            p.nick = p.gameObject.name = cp.nick;
            p.id = cp.id;
            p.type = type;
            p.CreateProperties(team);
            if (bitsOfProperties != null)
                p.props.Unpack(bitsOfProperties);
            // Marked ready only after any unpacked values are applied, so the properties are
            // complete before anything reads them.
            p.props.ready = true;

            if (p.type == Player.Type.Local) {
                this.localPlayer = p;
            }

            // Only human players on the server need a transport client; a client that has already
            // gone yields null here and the player is never added to the list.
            if (Net.IsServer && p.type != Player.Type.Bot) {
                p.client = GameServer.instance.GetClient(cp.id);
                if (p.client == null) {
                    Debug.Log("Client disconnected before adding player");
                    return null;
                }
            }

            // The security level depends on p.client, so it must be set after the client lookup
            // above.
            Master_SetSeclev(p, cp.account);

            players.Add(p);

            EventAggregator.Publish(EventAggregator.Events.Player_Joined, new GlobalPlayerEvent(this.gameObject, p));

            return p;
        } else {
            return null;
        }
    }

    /// <summary>
    /// Player_Left is published while the player object still exists, and only then are its
    /// controlled object and GameObject destroyed.
    /// </summary>
    void RemovePlayer(Player p) {
        if (p == null)
            return;

        players.Remove(p);

        if (p == this.localPlayer) {
            this.localPlayer = null;
        }

        EventAggregator.Publish(EventAggregator.Events.Player_Left, new GlobalPlayerEvent(this.gameObject, p));

        if (p.controlled) {
            // Master_Destroy returns at once when not on the server, so on a client the controlled
            // object stays until the server's Destroy message arrives.
            Prefabs.instance.Master_Destroy(p.controlled.gameObject);
        }

        GameObject.Destroy(p.gameObject);
    }

    void OnAddPlayer(IGameEvent e) {
        // dunno why this  happens
        if (this == null)
            return;

        var ev = e as GlobalPlayerConnectionEvent;
        Debug.Log("Player: New player connected " + ev.Props.id + " " + ev.Props.nick + " myID " + GameClient.instance.cl.ID);
        // A connection is marked Local only on a client whose own network ID matches the
        // connecting ID; every other connection is Remote.
        AddPlayer(ev.Props, ev.Team, (Net.IsClient && ev.Props.id == GameClient.instance.cl.ID) ? Player.Type.Local : Player.Type.Remote);
    }

    void OnRemovePlayer(IGameEvent e) {
        // dunno why this  happens
        if (this == null)
            return;

        var ev = e as GlobalPlayerEvent;
        RemovePlayer(ev.Player);
    }

    /// <summary>
    /// The transport signals a disconnect; the server then broadcasts Remove_Player instead of
    /// removing the player locally right away.
    /// </summary>
    void OnClientDisconnected(ushort id) {
        var player = players.Where(p => p.id == id).FirstOrDefault();

        if (player == null) {
            Debug.Log("Remove: player not found or not connected properly yet " + id);
            return;
        }

        Master_RemovePlayer(player);
    }

    void OnNewConnection(IGameEvent e) {
    }

    /// <summary>
    /// Writes the player count, then for each player the id, nick, account, team byte and packed
    /// properties; OnMessageFromServer reads in exactly this order. For example, team 3 is sent as
    /// byte 3, while a team of 256 would wrap to 0.
    /// </summary>
    public void Master_SyncAllPlayers(ushort syncToPlayerID) {
        if (!Net.IsServer)
            return;

        var temp = Pump.temp;
        temp.Clear();
        temp.WriteInt(players.Count);

        foreach (var player in players) {
            temp.WriteUShort(player.id);
            temp.WriteStringUTF8(player.nick);
            temp.WriteStringUTF8(player.props["account"] as string);
            temp.WriteByte((byte)(int)player.props["team"]);

            player.props.Pack(temp);

            Net.Log("Master_SyncAllPlayers  " + player.id + " to " + syncToPlayerID);
        }

        GameServer.instance.Send(Net.Events.All_Players, temp.Pack(), syncToPlayerID, Net.SendFlags.Reliable | Net.SendFlags.Secure);

        // For a single target, every player's properties are also resent to that target alone.
        if (syncToPlayerID != Net.All) {
            foreach (var player in players) {
                player.props.Master_SyncProps(syncToPlayerID);
            }
        }
    }

    /// <summary>
    /// Builds the Add_Player payload from the shared buffer: key, id, nick, account and team byte.
    /// </summary>
    public byte[] GetAddPlayerData(int key, string nick, ushort id, string account, int team) {
        var temp = Pump.temp;
        temp.Clear();
        temp.WriteInt(key); // key is needed when bots are created and we need to know irc-id <-> net-id mapping
        temp.WriteUShort(id);
        temp.WriteStringUTF8(nick);
        temp.WriteStringUTF8(account);
        temp.WriteByte((byte)team);

        return temp.Pack();
    }

    public void Master_AddPlayer(int key, string nick, ushort id, string account, int team) {
        Debug.Log("Master_AddPlayer to all for " + nick + ":" + id);

        var data = GetAddPlayerData(key, nick, id, account, team);

        GameServer.instance.Send(Net.Events.Add_Player, data, Net.SendFlags.Reliable | Net.SendFlags.Secure | Net.SendFlags.Self);
    }

    public void Master_RemovePlayer(ushort id) {
        Master_RemovePlayer(GetPlayerByID(id));
    }

    /// <summary>
    /// Does nothing on a client or for a null player; GetPlayerByID returns null for unknown IDs,
    /// so an unknown ID is ignored.
    /// </summary>
    public void Master_RemovePlayer(Player p) {
        if (!Net.IsServer || p == null)
            return;

        var temp = Pump.temp;
        temp.Clear();

        temp.WriteUShort(p.id);

        GameServer.instance.Send(Net.Events.Remove_Player, temp.Pack(), Net.SendFlags.Reliable | Net.SendFlags.Secure | Net.SendFlags.Self);
    }

    /// <summary>
    /// RemovePlayer takes the player out of the list, so removing index 0 again and again empties
    /// it and ends the loop.
    /// </summary>
    public void Clear() {
        while (players.Count > 0) {
            RemovePlayer(players[0]);
        }
    }

    /// <summary>
    /// The checks run in order: the fixed dev account string first, then a local player or
    /// localhost client for Admin, otherwise Regular.
    /// </summary>
    void Master_SetSeclev(Player p, string account) {
        if (!Net.IsServer)
            return;

        p.props["account"] = account;

        if (account == "DEV_ACCOUNT_ID") {
            // dev account
            p.props["seclev"] = Player.Seclev.Dev;
            Debug.Log("A dev joined the server " + p.nick);
        } else if (p.IsLocal() || GameServer.instance.IsClientLocalhost(p.client)) {
            p.props["seclev"] = Player.Seclev.Admin;
            Debug.Log("A local admin joined the server " + p.nick);
        } else {
            p.props["seclev"] = Player.Seclev.Regular;
        }
    }

    /// <summary>
    /// An All_Players payload is read from Pump.temp, and AddPlayer unpacks each player's
    /// properties from the same buffer, which moves the read position on to the next entry.
    /// </summary>
    void OnMessageFromServer(Net.Events eventCode, byte[] data) {
        if (eventCode == Net.Events.All_Players) {
            Pump.temp.Unpack(data, data.Length);
            var count = Pump.temp.ReadInt();

            Net.Log("All players " + count);

            for (int i = 0; i < count; i++) {
                var id = Pump.temp.ReadUShort();
                var nick = Pump.temp.ReadStringUTF8();
                var account = Pump.temp.ReadStringUTF8();
                var team = Pump.temp.ReadByte();

                Net.Log("All_Players id " + id + " nick " + nick + " count " + i + "/" + count);

                AddPlayer(new ConnectionProps(id, nick, account), team, (Net.IsClient && id == GameClient.instance.cl.ID) ? Player.Type.Local : Player.Type.Remote, Pump.temp);
            }
        } else if (eventCode == Net.Events.Remove_Player) {
            Pump.temp.Unpack(data, data.Length);
            var id = Pump.temp.ReadUShort();

            Net.Log("Remove_Player " + id);

            // A player that is not found gives a null Player in the event, and RemovePlayer
            // returns at once on null.
            var player = GetPlayerByPropertyId(id);

            EventAggregator.Publish(EventAggregator.Events.Player_Removed, new GlobalPlayerEvent(this.gameObject, player));

        }
    }

    /// <summary>
    /// Only a change of the "team" property is handled; any other property change is ignored.
    /// </summary>
    void OnPropertiesChanged(IGameEvent e) {
        var ev = e as GlobalPropertiesEvent;
        if (ev.Property == "team") {
            var player = GetPlayerByPropertyId(ev.Props.Id);
            if (player == null) {
                Debug.LogWarning("OnPropertiesChanged: Player not found for property " + ev.Props.Id);
                return;
            }

            EventAggregator.Publish(EventAggregator.Events.Player_Team, new GlobalPlayerEvent(this.gameObject, player)); // should update before PreAutoKill

            // update the team rules
            if (teams == null) {
                // Teams may be unset if no Teams existed at Awake, so it is looked up again on the
                // GameObject tagged Rules.
                var rules = GameObject.FindGameObjectWithTag("Rules");
                if (rules)
                    teams = rules.GetComponent<Teams>();
            }

            if (teams) {
                var newTeam = (int)ev.Value;

                if (teams.Exists(newTeam)) {
                    if (Map.GetSceneName() != Global.LimboScene) {
                        // The chat line is skipped in the limbo scene and for bots, and the Count
                        // check keeps the list index in range.
                        if (!player.IsBot() && newTeam < teams.teams.Count)
                            GameChat.ChatOrLog(player.nick + " changed team to " + teams.teams[newTeam].name, Color.yellow, null);
                    }
                } else {
                    Debug.LogWarning("Wrong team set " + newTeam + " for player " + player.nick);
                }

                // Any team change destroys the player's current controlled object through
                // StandardObject.
                if (player.controlled) {
                    // kill player if he changed his team
                    player.controlled.GetComponent<StandardObject>().Master_DeathAndDestroy();
                }
            }

        }
    }

    public List<Player> GetBots() {
        return players.Where(p => p.IsBot()).ToList();
    }

    /// <summary>
    /// These queries count a player as alive when a controlled object exists and its StandardObject
    /// is not Dead; the controlled object must carry a StandardObject.
    /// </summary>
    public List<Player> GetAlive() {
        return players.Where(p => p.controlled && !p.controlled.GetComponent<StandardObject>().Dead).ToList();
    }

    public List<Player> GetAliveBots() {
        return players.Where(p => p.controlled && !p.controlled.GetComponent<StandardObject>().Dead && p.IsBot()).ToList();
    }

    public List<Player> GetAliveTeam(int team) {
        return players.Where(p => p.controlled && !p.controlled.GetComponent<StandardObject>().Dead && (int)p.props["team"] == team).ToList();
    }
}

/// <summary>
/// The netId default of INVALID_ID asks SpawnOnNetwork for a fresh ID, and the ownerId default of
/// Net.All leaves the spawned object without an owner.
/// </summary>
public class InstantiateParams {
    public ushort netId = NetworkObject.INVALID_ID;
    public ushort ownerId = Net.All;
    public string prefabName;

    public Vector3 pos;
    public Vector3 rot;
    public Vector3 scale;
    public byte[] createData;

    /// <summary>
    /// preSendInit runs before the create data is captured and sent, so changes it makes reach
    /// clients; postSendInit runs after sending.
    /// </summary>
    public Action<GameObject> preSendInit;
    public Action<GameObject> postSendInit;
}
