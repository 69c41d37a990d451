/*
 * Boots the game on its default scene, then checks that the main menu is active, the prefab cache
 * holds a Soldier entry, and the config file exists.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class StartTests {
    [Fact]
    public void MainMenuLoadsCachesAndWritesItsSettings() {
        Run.Start();

        Assert.Equal("MainMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.NotNull(Prefabs.instance);
        Assert.True(Prefabs.instance.objects.ContainsKey("Soldier"));
        Assert.True(File.Exists(Helper.GetFilenameInDataPath(Object.FindObjectOfType<ConfigManager>().ConfigFileName)));
    }
}
