// The game's scenes (engine assets in the original, not shipped): stand-in, one builder per scene name the game
// loads. Each builder creates the objects that scene holds, with the components and the inspector values their
// code reads, and nothing more (like a layout with just the views it binds). Registration order = build index.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Scenes {
    // The game's physics layers (src/Layer.cs).
    static readonly string[] layers = { "Gostek", "Ground", "Items", "Bullets", "Dead", "PropDeath", "Attachment", "Buildable", "Waypoints", "BackPlatform" };
    public const int Gostek = 8, Ground = 9, Items = 10, Bullets = 11, Dead = 12, BackPlatform = 17;

    public static void Register() {
        for (int i = 0; i < layers.Length; i++) LayerMask.SetLayerName(8 + i, layers[i]);
        Engine.RegisterScene(Global.MainMenuScene, MainMenu);
        Engine.RegisterScene(Global.LevelPrefix + "canyon", Level);
        Engine.RegisterScene(Global.LevelPrefix + "Designer", Designer);
        Engine.RegisterScene(Global.TutorialScene, Level);
        Engine.RegisterScene(Global.LimboScene, Level);
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>A new object, inactive until its scene is built (as the engine wakes a scene's objects together).</summary>
    static GameObject Obj(string name, GameObject parent = null, string tag = null, int layer = 0, bool active = true) {
        var go = new GameObject(name);
        if (parent) go.transform.SetParent(parent.transform, false);
        else go.SetActive(false);
        if (!active) go.SetActive(false);
        if (tag != null) go.tag = tag;
        go.layer = layer;
        return go;
    }

    static GameObject Child(GameObject parent, string name) => Obj(name, parent);

    /// <summary>A component with its views bound (see Wire).</summary>
    static T Add<T>(GameObject go, bool wire = true) where T : Component {
        var c = go.AddComponent<T>();
        if (wire) Wire(c);
        return c;
    }

    static readonly Type[] unbound = { typeof(Camera), typeof(AudioListener), typeof(EventSystem), typeof(UberAudio.AudioManager), typeof(ProtoShape2D) };

    /// <summary>
    /// What the inspector leaves in a component's serialized fields: each unset view (a GameObject or an engine
    /// widget/holder component) gets a child object of its own named after the field; unset arrays, lists,
    /// strings and plain serializable values get empty ones. References to the game's own components are set by
    /// the builders.
    /// </summary>
    static void Wire(Component c) {
        for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType) {
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                if ((!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) || f.IsNotSerialized || f.IsInitOnly
                    || f.GetCustomAttribute<HideInInspector>() != null || f.GetValue(c) != null) continue;
                var v = MakeView(c.gameObject, f.Name, f.FieldType);
                if (v != null) f.SetValue(c, v);
            }
        }
    }

    static object MakeView(GameObject owner, string name, Type type) {
        if (type == typeof(string)) return "";
        if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
        if (type == typeof(GameObject)) return Child(owner, name);
        if (type == typeof(Transform)) return Child(owner, name).transform;
        if (type == typeof(RectTransform)) return UI(owner, name);
        if (type == typeof(TMPro.TMP_Text)) type = typeof(TMPro.TextMeshProUGUI);
        bool engine = type.Assembly == typeof(GameObject).Assembly;
        if (typeof(Component).IsAssignableFrom(type)) {
            if (!engine || type.IsAbstract || Array.IndexOf(unbound, type) >= 0) return null;
            var go = typeof(Behaviour).IsAssignableFrom(type) && type.Namespace != null && type.Namespace.StartsWith("UnityEngine.UI") ? UI(owner, name).gameObject : Child(owner, name);
            return go.GetComponent(type) ?? go.AddComponent(type);
        }
        if (engine && type.IsClass && !typeof(UnityEngine.Object).IsAssignableFrom(type) && type.GetCustomAttribute<SerializableAttribute>() != null
            && type.GetConstructor(Type.EmptyTypes) != null && !typeof(Delegate).IsAssignableFrom(type))
            return Activator.CreateInstance(type);
        return null;
    }

    static RectTransform UI(GameObject parent, string name) {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return (RectTransform)go.transform;
    }

    static T Widget<T>(GameObject parent, string name) where T : Component {
        var go = UI(parent, name).gameObject;
        return go.AddComponent<T>();
    }

    static GameObject Canvas(string name, GameObject parent = null) {
        var go = parent ? UI(parent, name).gameObject : new GameObject(name, typeof(RectTransform));
        if (!parent) go.SetActive(false);
        go.AddComponent<Canvas>();
        go.AddComponent<CanvasScaler>();
        return go;
    }

    static LayerMask Mask(params int[] l) { int m = 0; foreach (int i in l) m |= 1 << i; return m; }

    /// <summary>Wakes the built roots in order, as a loaded scene's objects come alive.</summary>
    static void Activate(params GameObject[] roots) { foreach (var r in roots) if (r) r.SetActive(true); }

    // ---------------------------------------------------------------- MainMenu

    static void MainMenu() {
        // The managers' root keeps itself over scene loads (Persistent): a return to the menu finds it alive.
        GameObject game = UnityEngine.Object.FindObjectOfType<Persistent>() ? null : Managers();
        GameObject cam = MainCamera("Main Camera");
        GameObject menu = Menu(cam.GetComponent<Camera>());
        Activate(game, cam, menu);
    }

    static GameObject Managers() {
        var game = Obj("Game");
        Add<Persistent>(game);

        var config = Child(game, "Config");
        Add<ConfigManager>(config).ConfigFileName = "config.ini";
        Add<AotTypeEnforcer>(config);
        Add<ConsoleUnity>(config);

        var caches = Child(game, "Caches");
        Add<Caches>(caches).cachesAsset = Resources.Load<TextAsset>("caches");
        Add<Prefabs>(caches);

        var server = Child(game, "Server");
        Add<DarkRift.Server.Unity.UnityServer>(server, false);
        Add<GameServer>(server);
        var client = Child(game, "Client");
        Add<DarkRift.Client.Unity.UnityClient>(client, false);
        Add<GameClient>(client);

        var settings = Child(game, "Settings");
        var cycle = Add<GamesCycle>(settings);
        cycle.cycle = new List<GamesCycle.Game> {
            new GamesCycle.Game { rules = "OneManArmy", level = "oma_jarhead" },
            new GamesCycle.Game { rules = "CaptureTheFlag", level = "ctf_cobra" },
        };
        Add<Modifiers>(settings);
        Add<ObjectSettings>(settings);
        Add<RulesSettings>(settings);
        Add<LevelSettings>(settings).customLevelsHolder = Child(settings, "CustomLevels").transform;
        var session = Child(settings, "Session");
        Add<Authenticator>(session);
        Add<Kicking>(session);
        Add<NewConnection>(session);
        Add<LocalPlayer>(session);

        var net = Child(game, "Net");
        Add<FamilyFriendly>(net).fileWithWords = "badwords";
        Add<Players>(net);
        Add<Pump>(net);
        Add<NetworkRPC>(net);
        Add<Rcon>(net);
        Add<Bots>(net);

        var services = Child(game, "Services");
        Add<UberAudio.AudioManager>(services, false);
        Add<MusicPlayer>(services);
        Add<Steam>(services);
        Add<PatreonIntegration>(services);
        Add<DiscordIntegration>(services);
        Add<Screenshot>(services);
        var update = Add<Update>(services);
        update.versionFile = Path.Combine(Application.dataPath, "version.txt");
        Add<Lobby>(services);
        Add<SimplePatchToolUnity.SelfPatching>(services);
        Add<DedicatedServerConfig>(services);
        Add<DedicatedServerRegister>(services);

        var client2 = Child(game, "ClientSettings");
        var holder = Child(client2, "Holder");
        Add<ClientSettings>(client2).clientSettingsHolder = holder;
        Add<GameSettings>(holder);
        Add<GraphicSettings>(holder);
        Add<CameraSettings>(holder);
        Add<EmoticonSettings>(holder);
        Add<Physics2DSettings>(holder);
        Add<GameplaySettings>(holder);
        Add<InputSettings>(holder);

        var ui = Canvas("UI", game);
        Add<EventSystem>(Child(ui, "EventSystem"), false);
        Popup(ui);
        var menu = UI(ui, "GameMenu").gameObject;
        Add<GameMenu>(menu);
        var chat = Add<GameChat>(menu);
        Add<VerticalLayoutGroup>(chat.mainChat.gameObject, false);
        Widget<Text>(chat.input.gameObject, "Placeholder");
        Add<Help>(menu);
        Add<HUD>(Canvas("HUD", ui));
        Add<Scoreboard>(Canvas("Scoreboard", ui));
        Add<KillStatus>(UI(ui, "KillStatus").gameObject);
        Add<InGameUI>(UI(ui, "InGameUI").gameObject);
        var cursor = UI(ui, "Cursor").gameObject;
        Add<LineRenderer>(cursor, false);
        Add<GameCursor>(cursor).crosshair = Add<bl_UCrosshair>(UI(ui, "Crosshair").gameObject, false);
        Add<GameMenuSettings>(UI(ui, "GameMenuSettings").gameObject);
        var radial = Add<RadialMenu>(UI(ui, "RadialMenu").gameObject);
        radial.ring = Add<MeshRenderer>(Child(radial.gameObject, "Ring"), false);
        var weaponry = UI(ui, "Weaponry").gameObject;
        Add<Animator>(weaponry, false);
        Add<Weaponry>(weaponry);
        Add<WeaponsMenu>(UI(ui, "WeaponsMenu").gameObject);
        return game;
    }

    static void Popup(GameObject ui) {
        var p = Add<Popup>(UI(ui, "Popup").gameObject);
        foreach (var b in new[] { p.popupOKButton, p.popupYESButton, p.popupNOButton }) b.transform.SetParent(p.popupWindow.transform, false);
    }

    static GameObject MainCamera(string name) {
        var cam = Obj(name, tag: "MainCamera");
        cam.AddComponent<Camera>();
        cam.AddComponent<AudioListener>();
        return cam;
    }

    static GameObject Menu(Camera main) {
        var menu = Canvas("Menu");
        var screens = Add<MainMenuScreens>(menu);
        var home = Child(menu, "HomeCamera").AddComponent<Camera>();
        home.gameObject.name = Global.HomeMenuScreen;
        screens.screens = new[] { new MainMenuScreens.Screen { name = Global.HomeMenuScreen, button = Widget<Button>(menu, "HomeButton"), screen = Child(menu, "HomeScreen"), camera = home } };
        Add<MainMenuIntro>(menu);

        var dedicated = Child(menu, "Dedicated");
        Add<DedicatedServerMainMenu>(dedicated);
        var auth = Child(dedicated, "Auth");
        Add<MainMenuAuth>(auth);

        var player = Child(auth, "Player");
        var gostek = MenuGostek(player);
        var mp = Add<MainMenuPlayer>(player, false);
        mp.gostek = gostek;
        foreach (var f in typeof(MainMenuPlayer).GetFields())
            if (f.FieldType == typeof(MattsCreations.ColorPicker)) f.SetValue(mp, ColorPicker(player, f.Name));
        Wire(mp);
        Add<MainMenuGostek>(player).gostek = gostek;

        var general = Child(auth, "General");
        var mg = Add<MainMenuGeneral>(general);
        mg.mainMenuPlayer = mp;
        var join = Child(general, "Join");
        Add<MainMenuJoin>(join).mainMenuPlayer = mp;
        Add<DirectJoinMenu>(Child(join, "DirectJoin"));
        CustomBattle(Child(join, "CustomBattle"));
        Add<MainMenuNews>(Child(general, "News")).newsLink = "";   // no run reaches past this machine

        var start = Add<MainMenuStart>(Child(auth, "Start"));
        start.mainMenuPlayer = mp;
        start.mainMenuGeneral = mg;
        Add<MainMenuStartFromParam>(Child(auth, "StartFromParam"));
        var games = Add<MainMenuGamesList>(Child(auth, "GamesList"));
        games.mainMenuPlayer = mp;
        games.mainMenuJoin = join.GetComponent<MainMenuJoin>();
        var training = Add<MainMenuTraining>(Child(auth, "Training"));
        training.mainMenuStart = start;
        Add<MainMenuSettings>(Child(auth, "Settings"));
        var login = Add<LoginMenu>(Child(auth, "Login"));
        login.termsFileName = "terms";
        mg.loginMenu = login;
        mg.mainMenuStart = start;
        mg.mainMenuGamesList = games;
        mg.mainMenuTraining = training;
        return menu;
    }

    /// <summary>The soldier shown in the menu: its appearance with a model holding the variations and sizes.</summary>
    static GostekAppearance MenuGostek(GameObject parent) {
        var go = Child(parent, "Gostek");
        var model = Child(go, "Model");
        Add<ModelVariations>(model);
        Add<ScaleCharacter>(model);
        var a = Add<GostekAppearance>(go);
        a.modelContainer = go.transform;
        a.prefabs = new[] { "Gostek" };
        a.colors = new List<CustomColor> { new CustomColor { name = "skin", color = Global.defaultSkinColor } };
        return a;
    }

    /// <summary>A colour picker whose group holds its "Viewer" image (MainMenuPlayer looks it up two levels up).</summary>
    static MattsCreations.ColorPicker ColorPicker(GameObject parent, string name) {
        var group = UI(parent, name).gameObject;
        Widget<Image>(group, "Viewer");
        var holder = UI(group, "Holder").gameObject;
        return Add<MattsCreations.ColorPicker>(UI(holder, "Picker").gameObject, false);
    }

    static void CustomBattle(GameObject go) {
        var cb = Add<CustomBattleSettings>(go);
        foreach (var n in new[] { "Rules", "Levels", "Objects" }) Widget<Toggle>(cb.menu, n);
        cb.levelsButton = cb.menu.transform.Find("Levels").GetComponent<Toggle>();
        cb.inspector = Add<RuntimeInspectorNamespace.RuntimeInspector>(Child(Child(go, "InspectorHolder"), "Inspector"), false);
        foreach (var f in typeof(CustomBattleSettings).GetFields())
            if (f.FieldType == typeof(ScrollableList)) f.SetValue(cb, List(go, f.Name));
        Add<CustomBattleBots>(go);
    }

    static ScrollableList List(GameObject parent, string name) {
        var l = Add<ScrollableList>(UI(parent, name).gameObject);
        l.item.gameObject.SetActive(false);
        return l;
    }

    // ---------------------------------------------------------------- levels

    /// <summary>
    /// A level scene: the map root (Map, its voxels, terrain, constructs, waypoints and temp holders) that
    /// MapSettings.ApplyTo fills from the level prefab, and the game camera.
    /// </summary>
    static void Level() {
        var root = Obj("Map");
        var map = Add<Map>(root, false);
        map.groundLayer = Mask(Ground);
        map.climbableLayer = Mask(Ground);
        map.special = new GameObject[0];
        map.particlesTemp = Child(root, "particlesTemp").transform;
        map.constructTemp = Child(root, "constructTemp").transform;
        map.bulletsTemp = Child(root, "bulletsTemp").transform;
        map.generated = Child(root, "generated").transform;
        map.generatedBg = Child(root, "generatedBg").transform;
        Add<MapObjects>(root).objects = new MapObjects.Object[0];
        Add<MapBoundsHandling>(root);
        var barriers = Add<MapBarriers>(root);
        barriers.barrierPrefab.SetActive(false);
        var voxels = Obj("Voxels", root, layer: Ground);
        var terrain = Add<TerrainGenerator>(Child(root, "Terrain"));
        Add<VoxelMap3D>(voxels).terrain = terrain;
        Add<ConstructManager>(Child(root, "Construct"));
        var way = Child(root, "Waypoints");
        Add<WaypointManager>(way);
        var gen = Add<GenerateWaypoints>(way);
        gen.walkableLayer = gen.nonPassableLayer = gen.climbableLayer = Mask(Ground);

        var cam = MainCamera("Game Camera");
        Add<GameCamera>(Child(cam, "GameCamera"));
        Activate(root, cam);
    }

    /// <summary>The level designer: a level scene whose tools edit the live map instead of starting a match.</summary>
    static void Designer() {
        Level();
        var tools = Canvas("Designer");
        Add<DesignerControl>(tools);
        Add<DesignerToolbar>(tools);
        Add<DesignerFile>(tools);
        Activate(tools);
    }
}
