using UnityEngine;

/// <summary>
/// The plain event: only the object that raised it.
/// </summary>
public class BaseGameEvent : IGameEvent {
    public GameObject Sender { get; private set; }

    public BaseGameEvent(GameObject sender) {
        Sender = sender;
    }

    protected BaseGameEvent() { }
}
