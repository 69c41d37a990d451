using Rewired;
using Rewired.Data;
using UnityEngine;

/// <summary>
/// Keeps the input key map in the game's FilePrefs (the "Prefs" of the input settings), so key
/// bindings changed in the control mapper are saved with the client settings.
/// </summary>
public class RewiredInputDataStore : UserDataStore {
    const string KeyMapKey = "KeyMap";

    [HideInInspector]
    public FilePrefs prefs;

    public override void Load() {
        if (prefs != null) {
            ReInput.keyMap.FromJson(prefs.GetString(KeyMapKey));
        }
    }

    /// <summary>
    /// Stores the key map and writes the client settings file at once.
    /// </summary>
    public override void Save() {
        if (prefs == null) {
            Debug.LogWarning("RewiredInputDataStore: no prefs to save the key map in");
            return;
        }
        prefs.SetString(KeyMapKey, ReInput.keyMap.ToJson());
        var settings = FindObjectOfType<ClientSettings>();
        if (settings) {
            settings.SaveObjectsToFile();
        }
    }
}
