// Stand-in for CodeStage Anti-Cheat Toolkit's saved preferences (CodeStage.AntiCheat.Storage): stand-in. The game
// only imports the namespace (ObjectSerializer.cs) and uses nothing from it; an empty ObscuredPrefs keeps the namespace.

namespace CodeStage.AntiCheat.Storage {
    public static class ObscuredPrefs { }
}
