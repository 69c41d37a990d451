/*
 * Drives the game from its main menu into the level designer and checks the results of each tool
 * by simulating button clicks, mouse and keyboard input. The tests advance frames with Run.Frames
 * and wait for conditions with Run.Until. They check tiles, chunk colliders, the terrain curve,
 * saved files, popups and the active scene. OpenDesigner must run before the helpers that read
 * Map.instance or Camera.main, since those exist only once the designer has loaded. Input state is
 * static and set by the tests, so each press is released again before the test goes on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class DesignerTests {
    /// <summary>
    /// Calls the button's onClick listeners directly, not through pointer events; a name with no
    /// matching object fails with a NullReferenceException on GetComponent.
    /// </summary>
    static void Click(string name) => GameObject.Find(name).GetComponent<Button>().onClick.Invoke();

    /// <summary>The menu's Level Designer button, "yes" in the popup, and the designer with its generated map.</summary>
    static DesignerControl OpenDesigner() {
        MainMenuScreens.lastScreen = null;   // a new process opens on the home screen
        Run.Start();
        Assert.True(Run.Until(() => !Popup.instance.popupWindow.activeSelf, 60));   // the menu done loading
        Click("LevelDesigner");
        System.Threading.Thread.Sleep(250);   // the popup ignores an answer in its first 0.2 s
        Popup.instance.popupYESButton.onClick.Invoke();
        // Waits up to 300 checks until the map exists, has built chunks and the loading popup has
        // closed.
        Assert.True(Run.Until(() => Map.instance && Map.instance.voxels.chunks.Count > 0 && !Popup.instance.popupWindow.activeSelf, 300));
        return DesignerControl.instance;
    }

    /// <summary>Holds the left mouse button over a world point for a frame, then lets go.</summary>
    static void MouseAt(Vector3 world) {
        // The world point goes through the main camera to screen space; the press lasts one frame
        // and the release one more, so a tool sees both the down and the up.
        Input.SetMousePosition(Camera.main.WorldToScreenPoint(world));
        Input.SetMouseButton(0, true);
        Run.Frames(1);
        Input.SetMouseButton(0, false);
        Run.Frames(1);
    }

    /// <summary>A point well inside a tile (the tools pick the nearest tile, the chunk by floor).</summary>
    static Vector3 Tile(int x, int y) {
        // The 0.2 offset keeps the point off tile borders; e.g. tile world position (5, 7) with
        // scale (2, 2) gives (10.4, 14.4) before the local position is added.
        var v = Map.instance.voxels;
        return (Vector3)Vector2.Scale(v.GetTileWorldPos(x, y) + new Vector2(0.2f, 0.2f), v.transform.localScale) + v.transform.localPosition;
    }

    /// <summary>
    /// A copy, so a snapshot taken before an edit is not changed by it and can be compared after.
    /// </summary>
    static int[,] Tiles() => (int[,])Map.instance.voxels.tilemap.tiles.Clone();

    [Fact]
    public void LevelDesignerOpensFromTheMenuWithAGeneratedMap() {
        OpenDesigner();
        Assert.Equal("level_Designer", SceneManager.GetActiveScene().name);
        // Every chunk must exist, and at least one must have a collider outline.
        Assert.Equal(8 * 3, Map.instance.voxels.chunks.Count);
        Assert.True(Map.instance.voxels.chunks.Values.Any(c => c.GetComponent<PolygonCollider2D>().pathCount > 0));
        Assert.Equal(5, Object.FindObjectOfType<DesignerDraw>().boundsLine.positionCount);   // the map's outline drawn
    }

    [Fact]
    public void SeedButtonRegeneratesTheMapFromANewSeed() {
        var control = OpenDesigner();
        var tiles = Tiles();
        Click("seedButton");
        // The seed button must give the map a new seed matching the control's, and the popup must
        // close.
        Assert.True(Run.Until(() => Map.RandomSeed == control.seed && !Popup.instance.popupWindow.activeSelf, 30));
        Assert.NotEqual(1, control.seed);
        Assert.NotEqual(tiles, Tiles());
    }

    [Fact]
    public void DesignerCameraPansWithTheRightButtonAndZoomsWithTheWheel() {
        OpenDesigner();
        var cam = Camera.main;
        var from = cam.transform.position;
        // Dragging 20 pixels left with the right button held must move the camera to the right.
        Input.SetMousePosition(new Vector3(500, 500));
        Input.SetMouseButton(1, true);
        Run.Frames(1);
        Input.SetMousePosition(new Vector3(480, 500));
        Run.Frames(1);
        Input.SetMouseButton(1, false);
        Assert.True(cam.transform.position.x > from.x);
        float fov = cam.fieldOfView;
        // A positive scroll value for three frames must narrow the field of view.
        Input.SetAxis("Mouse ScrollWheel", 1f);
        Run.Frames(3);
        Input.SetAxis("Mouse ScrollWheel", 0f);
        Assert.True(cam.fieldOfView < fov);
    }

    [Fact]
    public void TilesToolPaintsAnEmptyTileAndErasesAFilledOne() {
        OpenDesigner();
        Click("tilesButton");
        var voxels = Map.instance.voxels;
        // The highest filled row in column 5; every row above it is empty, so top + 3 is an empty
        // tile to paint. Last throws if the column has no filled tile.
        int top = Enumerable.Range(0, voxels.tilemap.height).Last(y => voxels.tilemap.tiles[5, y] > 0);
        MouseAt(Tile(5, top + 3));
        Assert.Equal(1, voxels.tilemap.tiles[5, top + 3]);
        MouseAt(Tile(5, top));
        Assert.Equal(0, voxels.tilemap.tiles[5, top]);
    }

    [Fact]
    public void PaintingATileOnAChunkEdgeRebuildsTheNeighbourChunk() {
        OpenDesigner();
        Click("tilesButton");
        var voxels = Map.instance.voxels;
        var rebuilt = new List<Vector3Int>();
        // Records each rebuilt chunk's origin; the listener stays on the event for the rest of
        // this test.
        voxels.OnChunkGenerated.AddListener(c => rebuilt.Add(c.worldPos));
        MouseAt(Tile(16, 20));
        // Tile x 16 is the first column of the chunk at 16, so its own chunk rebuilds first and
        // then the left neighbour at 0.
        Assert.Equal(new[] { new Vector3Int(16, 16, 0), new Vector3Int(0, 16, 0) }, rebuilt);
        rebuilt.Clear();
        MouseAt(Tile(40, 20));   // inside a chunk: only that one
        Assert.Equal(new[] { new Vector3Int(32, 16, 0) }, rebuilt);
    }

    [Fact]
    public void TerrainToolRaisesTheCurveUnderTheMouseAndRebuildsTheGround() {
        var control = OpenDesigner();
        Click("terrainButton");
        var terrain = Map.instance.terrain;
        var before = Map.instance.voxels.chunks[Vector3Int.zero].GetComponent<PolygonCollider2D>().GetPath(0)[0];
        MouseAt(new Vector3(10f, 60f, 0f));
        // The expected height is derived from the mouse height; e.g. with scale y 1 and steepnessm
        // 1 it is 60 × 1.75 = 105, checked to 2 decimal places.
        Assert.Equal(60f * 1.75f / terrain.transform.localScale.y / terrain.steepnessm, terrain.lengthAddCurve.keys[0].value, 2);
        // The edited curve must also be copied into the generator settings' terrain curve.
        Assert.Equal(terrain.lengthAddCurve.keys.Select(k => k.value), control.mapSettings.GetComponent<TerrainGenerator>().terrainCurve.Select(k => k.y));
        // The first collider point of the chunk at the origin must move, showing the ground was
        // rebuilt.
        Assert.NotEqual(before, Map.instance.voxels.chunks[Vector3Int.zero].GetComponent<PolygonCollider2D>().GetPath(0)[0]);
    }

    /// <summary>The medkit chosen in the prefabs panel and dropped with a click.</summary>
    static void PlaceMedkit() {
        Click("prefabsButton");
        Run.Frames(1);
        var choice = GameObject.Find("MedkitDrop").GetComponent<Toggle>();
        // The toggle is selected and switched on before the click at (50, 80) places it.
        choice.Select();
        choice.isOn = true;
        MouseAt(new Vector3(50f, 80f, 0f));
    }

    [Fact]
    public void PrefabsToolPlacesTheChosenPrefabOnTheMap() {
        OpenDesigner();
        PlaceMedkit();
        // Single also asserts that exactly one placed object exists.
        var placed = Object.FindObjectsOfType<DesignerDraggable>().Single();
        Assert.Equal("medkitdrop", placed.name);
        Assert.Same(Map.instance.generated, placed.transform.parent);
        Assert.True(placed.transform.Find("draggable").GetComponent<BoxCollider2D>().isTrigger);   // what the tool picks it by
    }

    [Fact]
    public void SavedLevelLoadsBackWithTheSameTilesCurveAndObjects() {
        var control = OpenDesigner();
        // The file is deleted in finally, so a failed assertion leaves no saved level behind.
        string file = Helper.GetFilenameInBasePath(LevelSettings.levelsPath + "designer_test.json");
        try {
            control.mapSettings.generate = false;   // as set in the generator's inspector
            Click("tilesButton");
            MouseAt(Tile(7, 40));
            var tiles = Tiles();
            var curve = Map.instance.terrain.lengthAddCurve.keys;
            PlaceMedkit();
            Click("fileButton");
            Run.Frames(1);
            Click("saveButton");
            // Answers the name prompt, after which the file must exist.
            Run.Answer("designer_test");
            Assert.True(File.Exists(file));

            Click("newButton");
            Run.Frames(3);
            Click("loadButton");   // in the same session
            Run.Answer("designer_test");
            // Loading is done once the painted tile at (7, 40) is back.
            Assert.True(Run.Until(() => Map.instance.voxels.tilemap.tiles[7, 40] == 1, 60));
            Assert.Equal(tiles, Tiles());
            // Curve values are compared within 1e-3, not exactly.
            Assert.Equal(curve.Select(k => k.value), Map.instance.terrain.lengthAddCurve.keys.Select(k => k.value), (a, b) => Mathf.Abs(a - b) < 1e-3f);
            var placed = Object.FindObjectsOfType<DesignerDraggable>();   // with its mirrored copy on a mirrored map
            Assert.NotEmpty(placed);
            Assert.All(placed, d => Assert.Equal("medkitdrop", d.name));
        } finally {
            File.Delete(file);
        }
    }

    [Fact]
    public void NewLevelEmptiesTheTilesAndFlattensTheCurve() {
        var control = OpenDesigner();
        control.mapSettings.generate = false;   // as set in the generator's inspector
        Click("terrainButton");
        MouseAt(new Vector3(10f, 60f, 0f));
        Click("fileButton");
        Run.Frames(1);
        Click("newButton");
        Run.Frames(3);
        // Cast flattens the 2D tile array so every tile is checked.
        Assert.All(Map.instance.voxels.tilemap.tiles.Cast<int>(), t => Assert.Equal(0, t));
        Assert.All(Map.instance.terrain.lengthAddCurve.keys, k => Assert.Equal(0f, k.value));
    }

    [Fact]
    public void ImportedPolygonMapBecomesShapesWithColliders() {
        OpenDesigner();
        Click("fileButton");
        Run.Frames(1);
        Click("importPMSButton");
        // The import prompt opens prefilled with this map name.
        Assert.Equal("ctf_ash", Popup.instance.input.text);
        Run.Answer("ctf_ash");
        var shapes = Object.FindObjectsOfType<ProtoShape2D>();
        // The imported map gives three shapes, each a three-point collider.
        Assert.Equal(3, shapes.Length);
        Assert.All(shapes, s => Assert.Equal(3, s.GetComponent<PolygonCollider2D>().points.Length));
    }

    [Fact]
    public void UnknownLevelOrPolygonMapIsReportedAndTheMapKept() {
        OpenDesigner();
        var tiles = Tiles();
        Click("fileButton");
        Run.Frames(1);
        Click("loadButton");
        Run.Answer("no_such_level");
        // A missing level shows this message, and the tiles stay as they were.
        Assert.Equal("Level no_such_level not found", Popup.instance.popupText.text);
        Assert.Equal(tiles, Tiles());
        Click("importPMSButton");
        Run.Answer("no_such_map");
        Assert.Equal("PMS file Levels/no_such_map.pms not found", Popup.instance.popupText.text);
        Assert.Empty(Object.FindObjectsOfType<ProtoShape2D>());
    }

    [Fact]
    public void PlayButtonSwapsTheDesignerCameraForAGameCameraAndBack() {
        OpenDesigner();
        Click("playButton");
        Run.Frames(1);
        // Play must create a game camera and disable the designer camera; a second click reverses
        // both.
        Assert.True(GameCamera.instance);
        Assert.False(Object.FindObjectOfType<DesignerCamera>().enabled);
        Click("playButton");
        Run.Frames(1);
        Assert.False(GameCamera.instance);
        Assert.True(Object.FindObjectOfType<DesignerCamera>().enabled);
    }

    [Fact]
    public void ExitButtonReturnsToTheMenu() {
        OpenDesigner();
        Click("fileButton");
        Run.Frames(1);
        Click("exitButton");
        Assert.True(Run.Until(() => SceneManager.GetActiveScene().name == "MainMenu", 60));
    }

    [Fact]
    public void SameSeedGivesTheSameGround() {
        OpenDesigner();
        var map = Map.instance;
        // Generating twice with seed 5 must give equal tiles and the same collider points in the
        // same order; seed 6 must give other tiles.
        map.Generate(5);
        var tiles = Tiles();
        var paths = map.voxels.chunks.Values.SelectMany(c => Enumerable.Range(0, c.GetComponent<PolygonCollider2D>().pathCount).Select(i => c.GetComponent<PolygonCollider2D>().GetPath(i))).SelectMany(p => p).ToArray();
        map.Generate(5);
        Assert.Equal(tiles, Tiles());
        Assert.Equal(paths, map.voxels.chunks.Values.SelectMany(c => Enumerable.Range(0, c.GetComponent<PolygonCollider2D>().pathCount).Select(i => c.GetComponent<PolygonCollider2D>().GetPath(i))).SelectMany(p => p).ToArray());
        map.Generate(6);
        Assert.NotEqual(tiles, Tiles());
    }

    [Fact]
    public void TutorialStartsFromTheTrainingScreenAndStepsThroughItsScreens() {
        // Starts from the home screen, as OpenDesigner does, but goes to the tutorial instead.
        MainMenuScreens.lastScreen = null;
        Run.Start();
        Click("Tutorial");
        // A local server and client over loopback: give the sockets real time.
        FlowScreen Screen(string name) => Object.FindObjectOfType<FlowScreens>()?.GetScreen(name);
        // Each check sleeps 3 ms, up to 1500 checks, until the Title screen is active.
        Assert.True(Run.Until(() => { System.Threading.Thread.Sleep(3); return Screen("Title") && Screen("Title").gameObject.activeSelf; }, 1500));
        Assert.Equal("Streamline", Map.instance.levelName);
        // The tutorial must turn off the HUD, chat and admin menu.
        Assert.True(HUD.disableHUD && GameChat.disableChat && GameMenu.instance.disableAdminMenu);
        Run.Frames(30);
        // Holding Return for one frame must move the flow from Title to Controls.
        Input.SetKey(KeyCode.Return, true);
        Run.Frames(1);
        Input.SetKey(KeyCode.Return, false);
        Assert.True(Run.Until(() => Screen("Controls").gameObject.activeSelf && !Screen("Title").gameObject.activeSelf, 200));
    }
}
