using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game as the program does, in a fresh engine and a fresh user folder.</summary>
static class Run {
    public static void Start(string scene = "MainMenu", params string[] args) {
        string home = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Engine.Reset();
        Program.Boot(args);
        SceneManager.LoadScene(scene);
        Frames(2);
        // Every level of a fixed seed, as its settings may give it, so that a test meets the same ground each run.
        if (Prefabs.instance) {
            foreach (Transform level in Prefabs.instance.objects.Values) {
                var settings = level.GetComponent<MapSettings>();
                if (settings && settings.seed == 0) settings.seed = 7;
            }
        }
    }

    public static void Frames(int count) {
        for (int i = 0; i < count; i++) {
            Engine.Step();
        }
    }

    /// <summary>
    /// Steps frames until the condition holds, at most the given number, or longer while the sockets'
    /// threads may still be on their way: up to ten seconds, a millisecond a frame.
    /// </summary>
    public static bool Until(Func<bool> condition, int maxFrames = 600) {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < maxFrames || clock.Elapsed.TotalSeconds < 10; i++) {
            if (condition()) {
                return true;
            }
            Engine.Step();
            if (i >= maxFrames) {
                System.Threading.Thread.Sleep(1);
            }
        }
        return condition();
    }
}
