/*
 * Event carrying its sender plus a player set at construction; the player has no public setter.
 */
using UnityEngine;

public class GlobalDieEvent : BaseGameEvent
{
    public Player DamagePlayer { get; private set; }

    public GlobalDieEvent(GameObject sender, Player damagePlayer) : base(sender)
    {
        DamagePlayer = damagePlayer;
    }

    private GlobalDieEvent() { }
}
