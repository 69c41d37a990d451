/*
 * Deactivates this object each time it is enabled while the family filter setting is on.
 */
using UnityEngine;

public class FamilyFriendlyObject : MonoBehaviour {
    private void OnEnable() {
        if (GameSettings.instance.FamilyFilter) {
            gameObject.SetActive(false);
        }
    }
}
