/*
 * Event types for player assignment: a global event carrying the Player and Controls involved, and
 * a serializable UnityEvent with a Player argument for per-object listeners.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

public class GlobalAssignPlayerEvent : BaseGameEvent {
    public Player Player { get; private set; }
    public Controls Controls { get; private set; }

    public GlobalAssignPlayerEvent(GameObject sender, Player player, Controls controls) : base(sender) {
        this.Player = player;
        this.Controls = controls;
    }

    private GlobalAssignPlayerEvent() {
    }
}

[Serializable]
public class PlayerEvent : UnityEvent<Player> { }
