// The program's start: the engine's part and no more. It sets the command line, runs the game's
// [RuntimeInitializeOnLoadMethod] methods, registers the scene builders of Scenes.cs, loads the first
// scene and runs the frame loop, paced to the wall clock, until the game calls Application.Quit.
// Ctrl+C and a termination signal quit the game as closing its window does: Application.Quit, between
// frames, so the game's OnApplicationQuit and OnDestroy (its saving) run.
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program {
    static volatile bool signalled;

    public static int Main(string[] args) {
        Boot(args);
        SceneManager.LoadScene(Global.MainMenuScene);
        using (PosixSignalRegistration.Create(PosixSignal.SIGINT, Signalled))
        using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, Signalled)) {
            Engine.Run(() => { if (signalled) Application.Quit(); });
        }
        return 0;
    }

    /// <summary>The first signal asks the game to quit; a second one, while it does, ends the program at once.</summary>
    static void Signalled(PosixSignalContext context) {
        context.Cancel = !signalled;
        signalled = true;
    }

    /// <summary>What the engine does before its first scene; tests start the game through it too.</summary>
    public static void Boot(string[] args) {
        System.Reflection.Assembly.Load("Game");   // the game's scripts, as the engine loads them
        System.IO.Directory.SetCurrentDirectory(Application.dataPath);   // a player runs in its own folder
        Engine.Boot(args);
        Scenes.Register();
    }
}
