/*
 * Static networking helpers shared across client and server code. They hold the message codes,
 * cloud event codes and send flags, and answer state questions such as whether this process is a
 * server, client, both, dedicated or started outside the menu. They also give the local player's
 * ping and a debug logger. NetStats keeps per-second traffic counters that are rolled over by
 * calling Update.
 */
using System.Collections.Generic;
using UnityEngine;
using ByteBuffer = System.Collections.Generic.List<byte>;

[Beebyte.Obfuscator.SkipRenameAttribute]
public static class Net {
    /// <summary>
    /// 65535 equals ushort.MaxValue, which NetworkRPC passes as the sender or excluded id when no
    /// specific player is meant.
    /// </summary>
    public const ushort All = 65535;    // all players, or no owner
    public enum Events : ushort {   // reads in reverse order to process in given order
        None,
        Spawn,
        Destroy,
        PlayerProperty,
        RPC,
        MatchParams,
        SwitchState,
        WeaponChoice,
        GamesCycle,
        LoadLevel,
        LevelLoaded,
        Rules,
        Objects,
        Levels,
        Modifiers,
        CoreSettings,
        Chat,
        ChatStart,
        ChatEnd,
        Greet,
        GreetReply,
        Security,
        SecurityReply,
        Security2,
        Security2Reply,
        Caches,
        ConfirmData,
        Add_Player,
        Remove_Player,
        All_Players,
        Emoticon,
        Message,
        Kick,
        Suicide,
        Hit,
        Limbo_Select,
        Limbo_Screen,
        Limbo_Back,
        Construct_SyncAll,
        Rules_Params,
        Rules_Success,
        Pump_State,
        Spawn_All,
        TeamResource,
        Ping,
        Rcon,
        Reserved    // bottom of pile, bad message handling
    }
    public enum CloudEvents : byte {    // for datacenters
        None,
        Score_At_End,
        Killed
    }
    /// <summary>
    /// The flags combine bitwise, so Reliable | Secure gives 3.
    /// </summary>
    [System.Flags]
    public enum SendFlags {
        None = 0,
        Reliable = 1 << 0,
        Secure = 1 << 1,        // client only
        Self = 1 << 2,          // server only
    }
    public static bool IsServer {
        get {
            // Unity's bool conversion also rejects a destroyed instance, not only a missing one.
            return GameServer.instance && GameServer.instance.IsLoaded();
        }
    }
    public static bool IsClient {
        get {
            return GameClient.instance && GameClient.instance.IsConnected();
        }
    }
    public static bool IsOnline {
        get {
            return IsServer || IsClient;
        }
    }
    public static bool IsLocalhost {
        get {
            // True when one process hosts the server and is connected to it as a client.
            return IsServer && IsClient;
        }
    }
    public static bool IsAuthenticated {
        get {
            return Authenticator.IsAuthenticated;
        }
    }
    public static bool IsEditor {
        get {
            // True when the first loaded scene is unknown or is not a menu scene, meaning the game
            // was started from some other scene.
            return string.IsNullOrEmpty(Persistent.firstSceneLoaded) || !Persistent.firstSceneLoaded.Contains("Menu");
        }
    }
    public static int Ping {
        get {
            // Returns 0 until a Players instance and a local player both exist.
            if (!Players.instance || !Players.instance.GetLocalPlayer()) {
                return 0;
            }
            return Players.instance.GetLocalPlayer().ping;
        }
    }
    public static bool IsDedicated {
        get {
            // Application.isBatchMode is true for headless runs, so Dedicated here means running
            // without graphics.
            return Application.isBatchMode;
        }
    }
    public static bool IsDedicatedNotInEditor {
        get {
            return IsDedicated && !Application.isEditor;
        }
    }
    public static bool IsDedicatedInEditor {
        get {
            return IsDedicated && Application.isEditor;
        }
    }

    public static void Log(string str) {
        if (Global.NetDebug) {
            // Dedicated runs prefix a timestamp; other runs log the text unchanged.
            Debug.Log((IsDedicated ? Helper.GetLogTime() + ": " : "") + str);
        }
    }
}

/// <summary>
/// Accumulators count the current second, and the Sec fields keep the totals of the last finished
/// second. Because it is a struct, Update must be called on the stored field and not on a copy, or
/// the rollover is lost.
/// </summary>
public struct NetStats {
    public int sentBytes;
    public int sentPackets;
    public int recdBytes;
    public int recdPackets;
    public int sentSecBytes;
    public int sentSecPackets;
    public int recdSecBytes;
    public int recdSecPackets;
    private float lastStatsUpdate;
    public void Update() {
        // lastStatsUpdate starts at 0, so the first call at least one second after startup rolls
        // over at once. If 3000 bytes were sent since the last rollover, sentSecBytes becomes 3000
        // and sentBytes restarts from 0.
        if (Time.realtimeSinceStartup - lastStatsUpdate >= 1) {
            sentSecBytes = sentBytes;
            sentBytes = 0;
            sentSecPackets = sentPackets;
            sentPackets = 0;
            recdSecBytes = recdBytes;
            recdBytes = 0;
            recdSecPackets = recdPackets;
            recdPackets = 0;
            lastStatsUpdate = Time.realtimeSinceStartup;
        }
    }
}
