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

    /// <summary>A key held for some frames, then let go.</summary>
    public static void Press(KeyCode key, int frames = 2) {
        Input.SetKey(key, true);
        Frames(frames);
        Input.SetKey(key, false);
        Frames(1);
    }

    /// <summary>The in-game menu opened by Esc, and a click on one of its buttons.</summary>
    public static void MenuClick(Func<GameMenu, UnityEngine.UI.Button> button) {
        Frames(30);   // Esc again only after the double-key delay
        Press(KeyCode.Escape);
        Assert.True(GameMenu.instance.IsVisible());
        button(GameMenu.instance).onClick.Invoke();
        Frames(2);
    }

    /// <summary>A name typed into the popup's input and confirmed (after the popup's guard time).</summary>
    public static void Answer(string text) {
        Frames(15);
        System.Threading.Thread.Sleep(250);
        Popup.instance.input.text = text;
        Popup.instance.inputOKButton.onClick.Invoke();
        Frames(5);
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
