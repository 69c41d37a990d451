using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Global message bus. Listeners are called in the order they were added; most handlers are not
/// removed when their object is destroyed, so they check `this == null` themselves. While publish
/// is false (a level change is under way) nothing is delivered.
/// </summary>
public static class EventAggregator {
    // One name per event: the name its publisher uses.
    public enum Events {
        // players (Players, NewConnection, GamesCycle)
        NET_PlayerConnecting,           // a client connected, before it is greeted
        NET_GlobalPlayerConnection,     // Add_Player arrived: create the player
        Player_Joined,
        Player_Left,
        Player_Removed,
        Player_Team,
        OnGlobalPlayerAdded,            // a player (or the local one) finished loading the level
        OnRulesReloaded,                // the Rules object of the new level is up
        RULES_PLAYED,
        GlobalPropertyChangeEvent,
        // bodies
        Assign,
        Unassign,
        BotAssigned,
        // objects
        StandardObjectCreated,
        StandardObjectDestroyed,
        OnBulletCreated,
        RegisterPacker,                 // a network object got its id
        GLOBAL_CONSTRUCT_CREATED,
        GLOBAL_CONSTRUCT_DESTROYED,
        GlobalTriggered,
        // combat
        GlobalDie,
        HitEvent,
        Impact,
        OnUseWeapon,
        WeaponSelect,
        // items and flags
        ItemPicked,
        ItemDropped,
        FlagPicked,
        GlobalFlagCapturedEvent,
        GlobalFlagReturnedEvent,
        BASE_STATE_CHANGED,
        // match (payload null)
        MatchWaiting,
        MatchWarmup,
        MatchStart,
        MatchEnd,
        // camera (GameCamera publishes them)
        CameraCreated,
        CameraTargetChanged,
    }

    public static bool publish = true;

    static readonly Dictionary<Events, List<Delegate>> listeners = new Dictionary<Events, List<Delegate>>();

    public static void AddListener(Events e, Action<IGameEvent> handler) {
        Add(e, handler);
    }

    public static void RemoveListener(Events e, Action<IGameEvent> handler) {
        Remove(e, handler);
    }

    public static void AddListener<TEvent, TEnum>(TEnum e, Action<TEvent> handler) where TEvent : IGameEvent where TEnum : Enum {
        Add((Events)(object)e, handler);
    }

    public static void RemoveListener<TEvent, TEnum>(TEnum e, Action<TEvent> handler) where TEvent : IGameEvent where TEnum : Enum {
        Remove((Events)(object)e, handler);
    }

    public static void Publish(Events e, IGameEvent ev) {
        if (!publish || !listeners.TryGetValue(e, out var list)) {
            return;
        }
        // A copy, since handlers may add or remove listeners while the event is delivered.
        foreach (var d in list.ToArray()) {
            try {
                if (d is Action<IGameEvent> a) {
                    a(ev);
                } else {
                    d.DynamicInvoke(ev);
                }
            } catch (Exception ex) {
                Debug.LogException(ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex);
            }
        }
    }

    static void Add(Events e, Delegate handler) {
        if (handler == null) {
            return;
        }
        if (!listeners.TryGetValue(e, out var list)) {
            listeners[e] = list = new List<Delegate>();
        }
        list.Add(handler);
    }

    static void Remove(Events e, Delegate handler) {
        if (listeners.TryGetValue(e, out var list)) {
            list.Remove(handler);
        }
    }
}
