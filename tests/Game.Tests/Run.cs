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
    }

    public static void Frames(int count) {
        for (int i = 0; i < count; i++) {
            Engine.Step();
        }
    }

    /// <summary>Steps frames until the condition holds, at most the given number.</summary>
    public static bool Until(Func<bool> condition, int maxFrames = 600) {
        for (int i = 0; i < maxFrames; i++) {
            if (condition()) {
                return true;
            }
            Engine.Step();
        }
        return condition();
    }
}
