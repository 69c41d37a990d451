/*
 * Records, announces and reports kicks in a networked Unity game. On the server, Master_Kick
 * stores a timed kick under an address or account string, packs reason, code, player id and
 * duration into Pump.temp2, sends them reliably and disconnects the targeted player. On clients,
 * OnMessageFromServer reads those four fields back in the same order, builds a reason text, logs
 * it to chat when the player is known, and for the local or an unknown player returns to the main
 * menu to show it in a popup. IsKicked and GetRemainingKickedTime measure stored kicks against the
 * real-time clock.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Kicking : MonoBehaviour {
    /// <summary>
    /// Sent as a single byte, so each member's position is its wire value and reordering changes
    /// what clients read.
    /// </summary>
    public enum Reason : byte {
        BadAuth,
        KickedByMaster,
        Cheating,
        Kicked,
        MaxPlayers,
        BadInit,
    }
    public enum By : byte {
        Master,
        Server,
    }

    /// <summary>
    /// Both times are seconds on Time.realtimeSinceStartup.
    /// </summary>
    public struct KickData {
        public float timeOfKick;
        public float kickDuration;
        public Reason kickReason;
    }

    public static Kicking instance;

    public Dictionary<string, KickData> kicked;

    private void Awake() {
        // Set only when this is the sole Kicking found; with two or more present, this one leaves
        // instance as it was.
        if (FindObjectsOfType<Kicking>().Length == 1) {
            instance = this;
        }
        kicked = new Dictionary<string, KickData>();
    }
    private void Start() {
        // Needs GameClient.instance to exist by Start.
        GameClient.instance.Messaged.AddListener(OnMessageFromServer);
    }
    private void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }

    public void Master_Kick(string id, Reason reason, byte code, float secs, ushort senderId = ushort.MaxValue) {
        if (!Net.IsServer) {
            return;
        }
        // A zero or negative duration or an empty id is not stored, and a kick still running is
        // neither extended nor replaced; an expired one is overwritten.
        if (secs > 0 && !string.IsNullOrEmpty(id) && !IsKicked(id)) {
            kicked[id] = new KickData {
                timeOfKick = Time.realtimeSinceStartup,
                kickDuration = secs,
                kickReason = reason
            };
        }
        // Field order must match the reads in OnMessageFromServer.
        Pump.temp2.Clear();
        Pump.temp2.WriteByte((byte)reason);
        Pump.temp2.WriteByte(code);
        Pump.temp2.WriteUShort(senderId);
        Pump.temp2.WriteShortFloat(secs);
        // ushort.MaxValue marks "no target player": the message goes out through the overload
        // without a target and nobody is disconnected.
        if (senderId != ushort.MaxValue) {
            GameServer.instance.Send(Net.Events.Kick, Pump.temp2.Pack(), senderId, Net.SendFlags.Reliable);
        }
        else {
            GameServer.instance.Send(Net.Events.Kick, Pump.temp2.Pack(), Net.SendFlags.Reliable);
        }
        if (senderId != ushort.MaxValue) {
            GameServer.instance.Disconnect(senderId);
        }
    }
    public void Master_Kick(Player player, Reason reason, byte code, float secs = 0) {
        if (!Net.IsServer) {
            return;
        }
        if (player == null) {
            Debug.LogWarning("Master_Kick: player not found");
            return;
        }
        // Kept under the address that a new connection is checked by (NewConnection.Ban), as the handshake's kicks are.
        Master_Kick(player.client != null ? player.client.RemoteEndPoints.First().Address.ToString() : (string)player.props["account"], reason, code, secs, player.id);
    }

    public bool IsKicked(string id) {
        if (kicked != null && kicked.ContainsKey(id)) {
            KickData kick = kicked[id];
            // Example: kicked at 100 for 60 seconds, true at 159.9 and false from 160 on; expired
            // entries stay in the dictionary.
            if (Time.realtimeSinceStartup - kick.timeOfKick < kick.kickDuration) {
                return true;
            }
        }
        return false;
    }
    public float GetRemainingKickedTime(string id) {
        if(kicked != null && kicked.ContainsKey(id)) {
            KickData kick = kicked[id];
            // Goes negative once the kick has expired, e.g. -10 at 170 for the kick above.
            return kick.kickDuration - (Time.realtimeSinceStartup - kick.timeOfKick);
        }
        return 0;
    }
    public string GetKickMessageByReason(Reason reason, int code, float duration, Player player) {
        string playerName = "";
        if (player == null || player.IsLocal()) {
            playerName = "you";
        }
        else {
            playerName = player.nick;
        }
        string codeStr = "(code: " + code + ")";
        // Example: 125 seconds gives "2:05".
        string durationStr = "Remaining: " + string.Format("{0}:{1:00}", Mathf.Floor(duration / 60), duration % 60) + " minutes";
        // Cheating has no case and yields the empty string.
        switch (reason) {
            case Reason.BadAuth:
                return "Bad Auth. Can't join " + codeStr + "\n" + durationStr;
            case Reason.KickedByMaster:
                return "Master kicked " + playerName;
            case Reason.Kicked:
                return "You got kicked from this game\n" + durationStr;
            case Reason.MaxPlayers:
                return "Server has reached max players";
            case Reason.BadInit:
                return "Wrong level initialized";
        }
        return "";
    }
    /// <summary>
    /// BadAuth and Kicked texts address the kicked player directly, so they are kept from the
    /// public.
    /// </summary>
    public bool ShowMessagePublicly(Reason reason) {
        switch (reason) {
            case Reason.BadAuth:
            case Reason.Kicked:
                return false;
        }
        return true;
    }
    public static bool IsPlayerKicked(Player player) {
        return player && player.kicked;
    }
    public static bool IsPlayerKicked(ushort playerId) {
        // An unknown id, or no Players instance, counts as not kicked.
        if (Players.instance) {
            Player player = Players.instance.GetPlayerByID(playerId);
            if (player) {
                return player.kicked;
            }
        }
        return false;
    }

    private IEnumerator ShowPopup(string msg) {
        if (GameMenu.instance) {
            GameMenu.instance.ExitToMenu();
        }
        // The return reloads the menu, whose loading replaces and then clears any popup: the reason waits
        // until the menu is back and its loading popups are gone.
        do {
            // Polls every 0.15 seconds until the main menu scene is loaded and no popup is open.
            yield return new WaitForSeconds(0.15f);
        } while (Map.GetSceneName() != Global.MainMenuScene || Popup.instance.IsOpen());
        if (Popup.instance) {
            Popup.instance.ShowOK(msg);
        }
    }

    private void OnMessageFromServer(Net.Events eventCode, byte[] data) {
        switch (eventCode) {
            case Net.Events.Kick:
                Pump.temp.Unpack(data, data.Length);
                byte kickReason = Pump.temp.ReadByte();
                byte code = Pump.temp.ReadByte();
                ushort playerId = Pump.temp.ReadUShort();
                float duration = Pump.temp.ReadShortFloat();
                // An id that matches no player, such as ushort.MaxValue, gives null and is treated
                // like the local player below.
                Player player = Players.instance.GetPlayerByID(playerId);
                string playerKickMessage = GetKickMessageByReason((Reason)kickReason, code, duration, player);
                if (player) {
                    GameChat.ChatOrLog(playerKickMessage, Global.MasterMessageColor);
                }
                if (player == null || player.IsLocal()) {
                    if (duration > 0) {
                        // Appends a second duration line for positive durations, in the same
                        // minutes:seconds form.
                        playerKickMessage += "\nDuration: " + string.Format("{0}:{1:00}", Mathf.Floor(duration / 60), duration % 60) + " minutes";
                    }
                    StartCoroutine(ShowPopup(playerKickMessage));
                }
                break;
        }
    }
}
