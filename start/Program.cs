// The program's start: the engine's part and no more. It sets the command line, runs the game's
// [RuntimeInitializeOnLoadMethod] methods, registers the scene builders of Scenes.cs, loads the first
// scene and runs the frame loop, paced to the wall clock, until the game calls Application.Quit.
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program {
    public static int Main(string[] args) {
        Boot(args);
        SceneManager.LoadScene(Global.MainMenuScene);
        Engine.Run();
        return 0;
    }

    /// <summary>What the engine does before its first scene; tests start the game through it too.</summary>
    public static void Boot(string[] args) {
        System.Reflection.Assembly.Load("Game");   // the game's scripts, as the engine loads them
        System.IO.Directory.SetCurrentDirectory(Application.dataPath);   // a player runs in its own folder
        Engine.Boot(args);
        Scenes.Register();
    }
}
