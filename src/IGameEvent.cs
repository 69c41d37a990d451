using UnityEngine;

/// <summary>
/// A game event as it travels over the aggregator; Sender is the object that raised it.
/// </summary>
public interface IGameEvent {
    GameObject Sender { get; }
}
