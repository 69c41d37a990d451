// Stand-in for CodeStage Anti-Cheat Toolkit's saved preferences (CodeStage.AntiCheat.Storage): stand-in. The game
// only imports the namespace (Global.cs) and uses nothing from it; this minimal ObscuredPrefs stores plainly
// through PlayerPrefs.
using UnityEngine;

namespace CodeStage.AntiCheat.Storage {
    public static class ObscuredPrefs {
        public static int GetInt(string key, int defaultValue = 0) { return PlayerPrefs.GetInt(key, defaultValue); }
        public static void SetInt(string key, int value) { PlayerPrefs.SetInt(key, value); }
        public static float GetFloat(string key, float defaultValue = 0f) { return PlayerPrefs.GetFloat(key, defaultValue); }
        public static void SetFloat(string key, float value) { PlayerPrefs.SetFloat(key, value); }
        public static string GetString(string key, string defaultValue = "") { return PlayerPrefs.GetString(key, defaultValue); }
        public static void SetString(string key, string value) { PlayerPrefs.SetString(key, value); }
    }
}
