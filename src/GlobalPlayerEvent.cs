using UnityEngine;

/// <summary>
/// Carries the player a join, leave, team change, removal or level load is about.
/// </summary>
public class GlobalPlayerEvent : BaseGameEvent {
    public Player Player { get; private set; }

    public GlobalPlayerEvent(GameObject sender, Player player) : base(sender) {
        Player = player;
    }
}
