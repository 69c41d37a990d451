/*
 * A serializable UnityEvent that passes a RadialMenu to inspector-assigned listeners.
 */
using UnityEngine.Events;

[System.Serializable]
public class RadialMenuEvent : UnityEvent<RadialMenu> { }
