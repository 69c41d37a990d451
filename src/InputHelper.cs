using Rewired;
using UnityEngine;

/// <summary>
/// Input actions ("Chat", "Drop", "Emotes" …) of the first player, and the keys bound to them.
/// </summary>
public static class InputHelper {
    static Rewired.Player First {
        get { return ReInput.players.GetPlayer(0); }
    }

    public static bool GetButtonDown(string action) {
        return First != null && First.GetButtonDown(action);
    }

    public static bool GetButtonUp(string action) {
        return First != null && First.GetButtonUp(action);
    }

    /// <summary>
    /// The key bound to the action; KeyCode.None when there is none.
    /// </summary>
    public static KeyCode GetActionKey(string action) {
        var binding = ReInput.keyMap[action];
        return binding != null ? binding.positive : KeyCode.None;
    }

    /// <summary>
    /// The key as a short label, e.g. "F", "1", "Shift"; "" when nothing is bound.
    /// </summary>
    public static string GetActionKeyCodeString(string action) {
        KeyCode key = GetActionKey(action);
        if (key == KeyCode.None) {
            return "";
        }
        string name = key.ToString();
        if (name.StartsWith("Alpha")) {
            return name.Substring(5);
        }
        if (name.StartsWith("Left") || name.StartsWith("Right")) {
            return name.Substring(name.StartsWith("Left") ? 4 : 5);
        }
        return name;
    }
}
