using UnityEngine;

/// <summary>
/// The tutorial's reminders (NagType). End stops them once the tutorial is done.
/// </summary>
public class Nagger : MonoBehaviour {
    [HideInInspector]
    public bool ended;

    public void End() {
        ended = true;
        StopAllCoroutines();
    }
}
