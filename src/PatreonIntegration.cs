using System;
using UnityEngine;

/// <summary>
/// Signs the player in to the patron service and fills Patreon.instance with the pledge. There is no
/// patron service here: Connect finds no pledge, so patron-only bodies stay locked.
/// </summary>
public class PatreonIntegration : MonoBehaviour {
    public static string patronsLink = "";

    string token;

    public bool HasToken() {
        return !string.IsNullOrEmpty(token);
    }

    public void Connect(bool useToken, Action onDone) {
        Debug.Log("Patreon: no patron service reached, no pledge");
        if (onDone != null) {
            onDone();
        }
    }
}
