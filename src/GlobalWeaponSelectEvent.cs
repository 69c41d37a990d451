/*
 * Event that carries the player who selected a weapon and that weapon's name, with the sender
 * passed to the base event.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class GlobalWeaponSelectEvent : BaseGameEvent {
    public Player Player { get; private set; }

    public string Weapon { get; private set; }

    public GlobalWeaponSelectEvent(GameObject sender, Player player, string weapon) : base(sender) {
        Player = player;
        Weapon = weapon;
    }

    private GlobalWeaponSelectEvent() {}
}
