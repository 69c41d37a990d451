/*
 * Shares the local player's appearance with newcomers. It subscribes to Player_Joined on Awake and
 * unsubscribes on OnDestroy. Each time a remote player joins, it copies the menu's model, body and
 * head choices, the per-part colors and the limb sizes into that player's props dictionary under
 * fixed string keys. Colors are stored as hex strings and sizes as their raw values.
 */
using UnityEngine;

public class LocalPlayer : MonoBehaviour {
    private Authenticator auth;
    private void Awake() {
        auth = GetComponent<Authenticator>();
        EventAggregator.AddListener(EventAggregator.Events.Player_Joined, OnPlayerJoin);
    }
    private void OnDestroy() {
        EventAggregator.RemoveListener(EventAggregator.Events.Player_Joined, OnPlayerJoin);
    }
    private void OnPlayerJoin(IGameEvent e) {
        // Unity's overloaded equality reports a destroyed component as null, so this stops a late
        // event from touching a dead object.
        if (this == null) {
            return;
        }
        // Assumes the Player_Joined event is a GlobalPlayerEvent; any other type makes the cast
        // yield null.
        Player player = (e as GlobalPlayerEvent).Player;
        if (player.type == Player.Type.Remote) {    // the new player is remote, send my character props
            player.props["model"] = MainMenuPlayer.PlayerModel;
            player.props["body"] = MainMenuPlayer.PlayerBody;
            player.props["head"] = MainMenuPlayer.PlayerHead;
            player.props["skin color"] = MainMenuPlayer.SkinColor.ToHex();
            player.props["hair color"] = MainMenuPlayer.HairColor.ToHex();
            player.props["hat color"] = MainMenuPlayer.HatColor.ToHex();
            player.props["chest color"] = MainMenuPlayer.ChestColor.ToHex();
            player.props["pelvis color"] = MainMenuPlayer.PelvisColor.ToHex();
            player.props["upperarm color"] = MainMenuPlayer.UpperarmColor.ToHex();
            player.props["forearm color"] = MainMenuPlayer.ForearmColor.ToHex();
            player.props["hand color"] = MainMenuPlayer.HandColor.ToHex();
            player.props["thigh color"] = MainMenuPlayer.ThighColor.ToHex();
            player.props["calf color"] = MainMenuPlayer.CalfColor.ToHex();
            player.props["foot color"] = MainMenuPlayer.FootColor.ToHex();
            player.props["jets color"] = MainMenuPlayer.JetsColor.ToHex();
            player.props["arms size"] = MainMenuPlayer.ArmsSize;
            player.props["head size"] = MainMenuPlayer.HeadSize;
            player.props["chest size"] = MainMenuPlayer.ChestSize;
            player.props["legs size"] = MainMenuPlayer.LegsSize;
        }
    }
}
