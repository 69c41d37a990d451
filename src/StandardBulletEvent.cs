/*
 * Defines a UnityEvent that carries a Weapon, and a game event that pairs a sender with the Weapon
 * it concerns.
 */
using UnityEngine;
using UnityEngine.Events;

[System.Serializable]
public class WeaponEvent : UnityEvent<Weapon>
{
}

public class GlobalWeaponEvent : BaseGameEvent
{
    public Weapon weapon { get; private set; }

    public GlobalWeaponEvent(GameObject sender, ref Weapon wep) : base (sender)
    {
        weapon = wep;
    }

    private GlobalWeaponEvent() { }
}
