using DarkRift.Server;
using UnityEngine;

/// <summary>
/// One connected player (or bot), on its own child of Players next to its SyncedProperties.
/// controlled is the body it plays, null while dead or waiting.
/// </summary>
[DisallowMultipleComponent]
public class Player : MonoBehaviour {
    public enum Type {
        Local,
        Remote,
        Bot,
    }

    // Stored boxed in props["seclev"]; Regular is an ordinary player.
    public enum Seclev {
        None,
        Regular,
        Admin,
        Dev,
    }

    public ushort id;
    public string nick;
    public Type type;
    // The server's connection to this player; null on clients and for bots.
    public IClient client;
    public Controls controlled;
    public int ping;
    public float joinTime;
    public bool kicked;
    public bool levelLoaded;
    public bool waitingForSpawn;
    public Vector2 positionOnDeath;
    public float timeOnDeath;
    public float lastKillTime;
    public int recentKillCount;

    // Kept once found, as a reference the player holds: a player that has left (destroyed) still
    // answers with its properties to code that kept it, such as a join or respawn under way, whose
    // queued respawn Respawning then drops.
    SyncedProperties _props;
    public SyncedProperties props {
        get {
            if (_props is null) {
                _props = GetComponent<SyncedProperties>();
            }
            return _props;
        }
    }

    void Awake() {
        joinTime = Time.time;
    }

    public bool IsLocal() {
        return type == Type.Local;
    }

    public bool IsBot() {
        return type == Type.Bot;
    }

    /// <summary>
    /// The colour of a body part as the "part color" property holds it, e.g. GetColor("jets").
    /// </summary>
    public Color GetColor(string part) {
        return ColorExtensions.HexToColor((int)props[part + " color"]);
    }

    /// <summary>
    /// Creates the synced properties in a fixed order, which Pack and Unpack rely on. Game state
    /// belongs to the server; looks and weapon choice to the player itself (a bot's id is 50000 or
    /// more, so the server owns all of a bot's properties).
    /// </summary>
    public void CreateProperties(int team) {
        var p = props;
        p.type = type;
        p.Id = id;

        p.Create("team", team);
        p.Create("score", 0);
        p.Create("kills", 0);
        p.Create("deaths", 0);
        p.Create("seclev", Seclev.None);
        p.Create("account", "");

        p.Create("weapon", "", id);
        p.Create("weapon2", "", id);
        p.Create("model", Global.defaultPlayerModel, id);
        p.Create("head", Global.defaultPlayerHead, id);
        p.Create("body", Global.defaultPlayerBody, id);
        p.Create("skin color", Global.defaultSkinColor.ToHex(), id);
        p.Create("hair color", Global.defaultHairColor.ToHex(), id);
        p.Create("hat color", Global.defaultHatColor.ToHex(), id);
        p.Create("chest color", Global.defaultChestColor.ToHex(), id);
        p.Create("pelvis color", Global.defaultPantsColor.ToHex(), id);
        p.Create("upperarm color", Global.defaultUpperarmColor.ToHex(), id);
        p.Create("forearm color", Global.defaultForearmColor.ToHex(), id);
        p.Create("hand color", Global.defaultHandColor.ToHex(), id);
        p.Create("thigh color", Global.defaultThighColor.ToHex(), id);
        p.Create("calf color", Global.defaultCalfColor.ToHex(), id);
        p.Create("foot color", Global.defaultFootColor.ToHex(), id);
        p.Create("jets color", Global.defaultJetsColor.ToHex(), id);
        p.Create("head size", 1f, id);
        p.Create("arms size", 1f, id);
        p.Create("chest size", 1f, id);
        p.Create("legs size", 1f, id);
    }
}
