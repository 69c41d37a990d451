using UnityEngine;

/// <summary>
/// Destroys its object SecondsToDie after it starts.
/// </summary>
public class DieTimer : MonoBehaviour {
    public float SecondsToDie;

    void Start() {
        Destroy(gameObject, SecondsToDie);
    }
}
