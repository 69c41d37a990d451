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
        Engine.RegisterScene(Global.LevelPrefix + Global.TutorialScene, Tutorial);
        Engine.RegisterScene(Global.LevelPrefix + Global.LimboScene, Limbo);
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
        bool ui = owner.transform is RectTransform;
        if (type == typeof(GameObject)) return ui ? UI(owner, name).gameObject : Child(owner, name);
        if (type == typeof(Transform)) return ui ? UI(owner, name) : Child(owner, name).transform;
        if (type == typeof(RectTransform)) return UI(owner, name);
        if (type == typeof(TMPro.TMP_Text)) type = typeof(TMPro.TextMeshProUGUI);
        bool engine = type.Assembly == typeof(GameObject).Assembly;
        if (typeof(Component).IsAssignableFrom(type)) {
            if (!engine || type.IsAbstract || Array.IndexOf(unbound, type) >= 0) return null;
            var go = ui || type.Namespace != null && (type.Namespace.StartsWith("UnityEngine.UI") || type.Namespace == "TMPro") ? UI(owner, name).gameObject : Child(owner, name);
            var c = go.GetComponent(type) ?? go.AddComponent(type);
            if (c is Selectable) Label(c);
            return c;
        }
        if (type.IsClass && !typeof(UnityEngine.Object).IsAssignableFrom(type) && type.IsSerializable
            && type.GetConstructor(Type.EmptyTypes) != null && !typeof(Delegate).IsAssignableFrom(type))
            return Activator.CreateInstance(type);
        return null;
    }

    /// <summary>A widget's own texts: its label, and a slider's handle or an input's placeholder and text.</summary>
    static void Label(Component c) {
        Widget<Image>(c.gameObject, "Background");
        var text = Widget<Text>(c.gameObject, "Text");
        if (c is Slider s) Widget<Text>((s.handleRect = UI(c.gameObject, "Handle")).gameObject, "Text");
        if (c is InputField i) { i.textComponent = text; i.placeholder = Widget<Text>(c.gameObject, "Placeholder"); }
        if (c is Dropdown d) d.captionText = text;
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
        Add<GameCamera>(Child(cam, "GameCamera")).enabled = false;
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

        // The client first: a local connection is complete on its side before the server reports it.
        var client = Child(game, "Client");
        Add<DarkRift.Client.Unity.UnityClient>(client, false);
        Add<GameClient>(client);
        var server = Child(game, "Server");
        Add<DarkRift.Server.Unity.UnityServer>(server, false);
        Add<GameServer>(server);

        var settings = Child(game, "Settings");
        var cycle = Add<GamesCycle>(settings);
        cycle.cycle = new List<GamesCycle.Game> {
            new GamesCycle.Game { rules = "CaptureTheFlag", level = "ctf_cobra" },
            new GamesCycle.Game { rules = "CaptureTheFlag", level = "ctf_ash" },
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
        Add<Leaderboards>(services);
        Add<DiscordIntegration>(services);
        Add<Screenshot>(services);
        var update = Add<Update>(services);
        update.versionFile = Path.Combine(Application.dataPath, "version.txt");
        Add<Lobby>(services).games = new List<Lobby.Game>();   // serialized though hidden: an empty list
        Add<SimplePatchToolUnity.SelfPatching>(services);
        Add<DedicatedServerConfig>(services);
        Add<DedicatedServerRegister>(services);

        var client2 = Child(game, "ClientSettings");
        var holder = Child(client2, "Holder");
        var clientSettings = Add<ClientSettings>(client2);
        clientSettings.clientSettingsHolder = holder;
        clientSettings.objectsList = new List<Transform> { holder.transform };
        Add<GameSettings>(holder);
        Add<GraphicSettings>(holder);
        Add<CameraSettings>(holder);
        Add<EmoticonSettings>(holder);
        Add<Physics2DSettings>(holder);
        Add<GameplaySettings>(holder);
        var input = holder.AddComponent<InputSettings>();
        input.userData = Add<RewiredInputDataStore>(Child(client2, "Rewired"));
        input.prefs = new FilePrefs();   // serialized though hidden, so never null
        // Rewired's control mapper, its canvas hidden until the Input setting opens it.
        Canvas("Canvas", Add<Rewired.UI.ControlMapper.ControlMapper>(input.userData.gameObject).gameObject);
        Wire(input);

        var ui = Canvas("UI", game);
        Add<EventSystem>(Child(ui, "EventSystem"), false);
        Popup(ui);
        var menu = UI(ui, "GameMenu").gameObject;
        var gm = Add<GameMenu>(menu);
        gm.showMenu = new UnityEngine.Events.UnityEvent();   // hidden but serialized, so never null
        gm.hideMenu = new UnityEngine.Events.UnityEvent();
        // The menu's buttons, as its inspector binds them.
        gm.suicideButton.onClick.AddListener(gm.OnSuicide);
        gm.teamButton.onClick.AddListener(gm.OnTeamClicked);
        Widget<Button>(gm.mainMenu, "Exit").onClick.AddListener(gm.ExitToMenu);
        Widget<Button>(gm.adminMenu, "ChangeMap").onClick.AddListener(gm.OnChangeMapClicked);
        Widget<Button>(gm.adminMenu, "RestartMap").onClick.AddListener(gm.OnRestartMapClicked);
        Widget<Button>(gm.adminMenu, "Kick").onClick.AddListener(gm.OnKickClicked);   // the player picked in playersDropdown
        Widget<Button>(gm.adminMenu, "SaveConstruction").onClick.AddListener(gm.SaveConstruction);
        Widget<Button>(gm.adminMenu, "LoadConstruction").onClick.AddListener(gm.LoadConstruction);
        var chatInput = Widget<InputField>(Widget<Image>(menu, "ChatInput").gameObject, "Input");
        Label(chatInput);
        chatInput.characterLimit = 128;
        var chat = menu.AddComponent<GameChat>();
        chat.input = chatInput;
        Wire(chat);
        Add<VerticalLayoutGroup>(chat.mainChat.gameObject, false);
        chat.chatItem.AddComponent<Text>();   // a chat line's text (GameChat.AddChat)
        Add<Help>(menu);
        var hud = Canvas("HUD", ui);
        var h = hud.AddComponent<HUD>();
        h.keyIndicator = Add<UIFollow>(UI(hud, "KeyIndicator").gameObject);
        // The status line and the item preview each in a group of its own, which the HUD shows and hides whole.
        var status = UI(hud, "Status").gameObject;
        h.status = Widget<TMPro.TextMeshProUGUI>(status, "status");
        h.statusShadow = UI(status, "statusShadow");
        h.itemText = Widget<Text>(UI(hud, "Item").gameObject, "itemText");
        Wire(h);
        var board = Add<Scoreboard>(Canvas("Scoreboard", ui));
        for (int t = 0; t < 2; t++) {   // a column per team, its hidden row template with the texts a row fills
            var panel = Widget<Image>(board.mainPanel, "Team" + t).rectTransform;
            var entry = Widget<Image>(panel.gameObject, "Entry").rectTransform;
            foreach (var n in new[] { "IndexText", "ScoreText", "KillsText", "DeathsText", "PingText" }) Widget<Text>(entry.gameObject, n);
            Widget<TMPro.TextMeshProUGUI>(entry.gameObject, "NameText");
            board.teamPanels.Add(new TeamPanel { teamNum = t, scoreboard = board, panel = panel, playerEntry = entry, playerEntries = new List<RectTransform>() });
        }
        Add<KillStatus>(UI(ui, "KillStatus").gameObject).killCam = Add<Camera>(Child(ui, "KillCam"), false);   // renders the killer into the banner
        var inGame = Canvas("InGameUI").AddComponent<InGameUI>();   // a root canvas of its own, kept over loads: it places its buttons by its root's rect
        inGame.buttonPrefab = Resources.Load<GameObject>("InGameButton");
        Wire(inGame);
        UnityEngine.Object.DontDestroyOnLoad(inGame.gameObject);
        Activate(inGame.gameObject);
        Add<Gif>(UI(ui, "Gif").gameObject);   // its status and preview panels
        var cursor = UI(ui, "Cursor").gameObject;
        Add<LineRenderer>(cursor, false).positionCount = 2;   // the sniper line's two ends
        Add<GameCursor>(cursor).crosshair = Add<bl_UCrosshair>(UI(ui, "Crosshair").gameObject, false);
        Add<GameMenuSettings>(UI(ui, "GameMenuSettings").gameObject);
        var radial = Add<RadialMenu>(UI(ui, "RadialMenu").gameObject);
        radial.ring = Add<MeshRenderer>(Child(radial.gameObject, "Ring"), false);
        Add<WeaponsMenu>(UI(ui, "WeaponsMenu").gameObject);
        return game;
    }

    static void Popup(GameObject ui) {
        var p = Add<Popup>(UI(ui, "Popup").gameObject);
        foreach (var b in new[] { p.popupOKButton, p.popupYESButton, p.popupNOButton }) b.transform.SetParent(p.popupWindow.transform, false);
        foreach (var b in new Selectable[] { p.inputOKButton, p.inputBackButton, p.input }) b.transform.SetParent(p.inputWindow.transform, false);
        // Its buttons' listeners, as the inspector binds them.
        p.popupOKButton.onClick.AddListener(p.OnPopupOK);
        p.popupYESButton.onClick.AddListener(p.OnPopupYES);
        p.popupNOButton.onClick.AddListener(p.OnPopupNO);
        p.inputOKButton.onClick.AddListener(p.OnInputOK);
        p.inputBackButton.onClick.AddListener(p.OnInputBack);
    }

    static GameObject MainCamera(string name) {
        var cam = Obj(name, tag: "MainCamera");
        cam.AddComponent<Camera>();
        cam.AddComponent<AudioListener>();
        return cam;
    }

    static GameObject Menu(Camera main) {
        var menu = Canvas("Menu");
        var screens = menu.AddComponent<MainMenuScreens>();
        screens.animator = menu.AddComponent<Animator>();
        menu.AddComponent<MenuClipEvents>();
        Wire(screens);
        var home = Child(menu, "HomeCamera").AddComponent<Camera>();
        home.gameObject.name = Global.HomeMenuScreen;
        // The intro clicks the second screen's button (MainMenuIntro.TitleIn); the home screen is the one the menu opens on.
        screens.screens = new[] { Screen(menu, "Start", null), Screen(menu, Global.HomeMenuScreen, home), Screen(menu, "Player", null),
            Screen(menu, "Settings", null), Screen(menu, "Leaderboards", null, true), Screen(menu, "Exit", null), Screen(menu, "Servers", null) };
        screens.exitButton = screens.screens[5].button;
        // The intro plays when the home screen shows (it hears OnMainMenuScreenShow as the screen's child).
        Add<MainMenuIntro>(UI(screens.screens[1].screen, "Intro").gameObject);
        var boards = Add<MainMenuLeaderboards>(screens.screens[4].screen, false);
        boards.matchesWonLeaderboard = List(boards.gameObject, "MatchesWon");
        boards.killsLeaderboard = List(boards.gameObject, "Kills");

        var dedicated = Child(menu, "Dedicated");
        Add<DedicatedServerMainMenu>(dedicated);
        var auth = Child(dedicated, "Auth");
        var mainMenuAuth = Add<MainMenuAuth>(auth);

        var player = Child(auth, "Player");
        var gostek = MenuGostek(player);
        var mp = Add<MainMenuPlayer>(player, false);
        mp.gostek = gostek;
        mp.onlyPatrons = true;   // the bodies past the first are for patrons (MainMenuPlayer's pledge tiers)
        foreach (var f in typeof(MainMenuPlayer).GetFields())
            if (f.FieldType == typeof(MattsCreations.ColorPicker)) f.SetValue(mp, ColorPicker(player, f.Name));
        Wire(mp);
        // The size sliders work in percent of the sizes ScaleCharacter allows (0.5 to 1.5).
        foreach (var s in new[] { mp.headSizeSlider, mp.armsSizeSlider, mp.chestSizeSlider, mp.legsSizeSlider }) { s.minValue = 50; s.maxValue = 150; }
        Add<MainMenuGostek>(player).gostek = gostek;

        var general = Child(auth, "General");
        var mg = Add<MainMenuGeneral>(general);
        mg.mainMenuPlayer = mp;
        var join = Child(general, "Join");
        Add<MainMenuJoin>(join).mainMenuPlayer = mp;
        var direct = Add<DirectJoinMenu>(Child(join, "DirectJoin"));
        direct.joinButton.onClick.AddListener(direct.Join);
        CustomBattle(Child(join, "CustomBattle"));
        var news = Child(general, "News").AddComponent<MainMenuNews>();
        news.newsLink = new Uri(Path.Combine(Application.dataPath, "news.txt")).AbsoluteUri;   // the news shipped with the program
        news.news = List(news.gameObject, "news");
        Widget<TMPro.TextMeshProUGUI>(news.news.item.gameObject, "Caption");   // a news line's text
        Wire(news);
        mp.pledgeWebsite = news.patronLink;   // Become a Patron! opens the patron page the news panel links to
        foreach (var (name, click) in new (string, UnityEngine.Events.UnityAction)[] { ("Discord", news.DiscordClick), ("Newsletter", news.NewsletterClick),
                ("Twitter", news.TwitterClick), ("Patron", news.PatronClick), ("Youtube", news.YoutubeClick), ("Steam", news.SteamClick),
                ("Support", news.SupportClick), ("Version", news.VersionClick), ("Terms", news.TermsClick) })
            Widget<Button>(news.gameObject, name).onClick.AddListener(click);

        // The host screen is the Start screen: its fields and the button that starts the game.
        var start = Add<MainMenuStart>(screens.screens[0].screen);
        start.maxPlayersSlider.maxValue = byte.MaxValue;   // the slider holds GameServer.MaxPlayers (a byte)
        Widget<Button>(start.gameObject, "Host").onClick.AddListener(start.StartGame);
        start.mainMenuPlayer = mp;
        start.mainMenuGeneral = mg;
        Add<MainMenuStartFromParam>(Child(auth, "StartFromParam")).mainMenuStart = start;
        // The games list is the Servers screen (the screen's show refreshes it): a header and a row a game.
        var games = Add<MainMenuGamesList>(screens.screens[6].screen);
        games.mainMenuPlayer = mp;
        games.mainMenuJoin = join.GetComponent<MainMenuJoin>();
        games.gamesList = List(games.gameObject, "Games");
        var row = games.gamesList.item.gameObject;
        row.AddComponent<Image>();
        foreach (var column in new[] { "Region", "Name", "Players", "Gamemode", "Modifiers", "Mods", "Level", "Ping" })
            Widget<Text>(UI(row, column).gameObject, "Text").text = column;   // the header keeps the column names
        Call(row, games, "OnGameItemClick");   // the row clicked joins its game
        Widget<Button>(games.gameObject, "Refresh").onClick.AddListener(games.OnRefreshClick);
        Widget<Button>(games.gameObject, "QuickJoin").onClick.AddListener(games.QuickJoin);
        var training = Add<MainMenuTraining>(Child(auth, "Training"));
        training.mainMenuStart = start;
        training.difficultySlider.maxValue = 2;   // EASY, MEDIUM, HARD
        // The training screen's and the designer's buttons, as the inspector binds them (a local game first, as Play does).
        var local = join.GetComponent<MainMenuJoin>();
        Widget<Button>(training.gameObject, "Tutorial").onClick.AddListener(() => local.StartGame((Action)Delegate.CreateDelegate(typeof(Action), training, "StartTutorial")));
        Widget<Button>(training.gameObject, "BotMatch").onClick.AddListener(() => local.StartGame((Action)Delegate.CreateDelegate(typeof(Action), training, "StartTraining")));
        Widget<Button>(screens.screens[1].screen, "LevelDesigner").onClick.AddListener(mg.OnLevelDesignerClicked);
        // The home screen's buttons: quick play, direct join and sign-in.
        Widget<Button>(screens.screens[1].screen, "Play").onClick.AddListener(mg.Play);
        Widget<Button>(screens.screens[1].screen, "Direct Join").onClick.AddListener(direct.Show);
        Widget<Button>(screens.screens[1].screen, "Login").onClick.AddListener(mainMenuAuth.ShowLogin);
        var settings = Add<MainMenuSettings>(screens.screens[3].screen);
        Widget<Button>(settings.gameObject, "Game").onClick.AddListener(settings.SettingsClicked);
        Widget<Button>(screens.screens[5].screen, "Quit").onClick.AddListener(mg.OnExitGame);
        var login = Add<LoginMenu>(Child(auth, "Login"));
        login.termsFileName = "terms";
        // The login window's UI events, as its inspector binds them.
        login.loginButton.onClick.AddListener(login.OnClickedLogin);
        login.forgotButton.onClick.AddListener(login.OnForgotClicked);
        login.createAccountButton.onClick.AddListener(login.OnCreateNewAccountClicked);
        Widget<Button>(login.loginWindow, "New Account").onClick.AddListener(login.OnNewAccountClicked);
        login.rememberToggle.onValueChanged.AddListener(on => login.OnRememberMeToggled());
        foreach (var i in new[] { login.emailInput, login.passwordInput }) i.onValueChanged.AddListener(t => login.EnableLoginButtonIfCredentials());
        foreach (var i in new[] { login.newEmailInput, login.newPasswordInput, login.newRepeatInput }) i.onValueChanged.AddListener(t => login.EnableCreateAccountButtonIfCredentials());
        mg.loginMenu = login;
        mg.mainMenuStart = start;
        mg.mainMenuGamesList = games;
        mg.mainMenuTraining = training;
        mg.disabledInDemo = new[] { screens.screens[6].button.gameObject };   // the servers are for the full version
        return menu;
    }

    /// <summary>A screen and its button, named as the screen (the menu finds a clicked screen by its button's name).</summary>
    static MainMenuScreens.Screen Screen(GameObject menu, string name, Camera camera, bool requiresLogin = false) {
        var button = Widget<Button>(menu, name);
        Label(button);
        return new MainMenuScreens.Screen { name = name, button = button, screen = UI(menu, name + "Screen").gameObject, camera = camera, requiresLogin = requiresLogin, playerAnimatorTrigger = "" };
    }

    /// <summary>The soldier shown in the menu: its appearance with a model holding the variations and sizes.</summary>
    static GostekAppearance MenuGostek(GameObject parent) {
        var go = Child(parent, "Gostek");
        var model = Child(go, "Model");
        Add<Animator>(model, false);   // its "Start" trigger plays when the menu opens (MainMenuPlayer.StartAnimations)
        var variations = Add<ModelVariations>(model);
        variations.heads = new[] { Child(model, "Head0"), Child(model, "Head1") };
        variations.bodies = new GameObject[6];
        for (int i = 0; i < 6; i++) variations.bodies[i] = Child(model, "Body" + i);
        Add<ScaleCharacter>(model);
        var a = Add<GostekAppearance>(go);
        a.modelContainer = go.transform;
        a.prefabs = new[] { "Gostek" };
        // The colour slots of the Soldier prefab, skin first.
        a.colors = new List<CustomColor>();
        foreach (var part in new[] { "skin", "hair", "hat", "chest", "pelvis", "upperarm", "forearm", "hand", "thigh", "calf", "foot", "jets" })
            a.colors.Add(new CustomColor { name = part, color = Color.white });
        return a;
    }

    /// <summary>A colour picker whose group holds its "Viewer" image (MainMenuPlayer looks it up two levels up), which shows the pick.</summary>
    static MattsCreations.ColorPicker ColorPicker(GameObject parent, string name) {
        var group = UI(parent, name).gameObject;
        var viewer = Widget<Image>(group, "Viewer");
        var holder = UI(group, "Holder").gameObject;
        var picker = Add<MattsCreations.ColorPicker>(UI(holder, "Picker").gameObject, false);
        picker.Viewer = viewer;
        return picker;
    }

    static void CustomBattle(GameObject go) {
        var cb = Add<CustomBattleSettings>(go);
        // Each menu toggle holds its list: a picked item's list parent names the menu (OnChoiceClicked).
        cb.rulesList = List(Widget<Toggle>(cb.menu, "Rules").gameObject, "List");
        cb.levelsButton = Widget<Toggle>(cb.menu, "Levels");
        cb.levelsList = List(cb.levelsButton.gameObject, "List");
        cb.objectsList = List(Widget<Toggle>(cb.menu, "Objects").gameObject, "List");
        cb.inspector = Add<RuntimeInspectorNamespace.RuntimeInspector>(Child(Child(go, "InspectorHolder"), "Inspector"), false);
        var bots = go.AddComponent<CustomBattleBots>();
        bots.difficulty = new[] { Widget<Toggle>(go, "Easy"), Widget<Toggle>(go, "Medium"), Widget<Toggle>(go, "Hard") };
        bots.teamPanels = new[] { TeamPanel(go, "Team 1"), TeamPanel(go, "Team 2") };
        Wire(bots);
    }

    /// <summary>A team of the custom battle's bots panel: its add button and its list of draggable players.</summary>
    static GameObject TeamPanel(GameObject parent, string name) {
        var panel = Widget<Image>(parent, name).gameObject;
        Add<CustomBattleTeam>(panel);
        Label(Widget<Button>(panel, "Add"));
        var list = List(panel, "Players");
        var drag = Add<DraggableItem>(list.item.gameObject);
        drag.list = list;   // a player added here plays on this panel's team
        if (drag.OnRemoved == null) drag.OnRemoved = new DraggableItemEvent();
        return panel;
    }

    /// <summary>
    /// A list whose item template holds the icon, description, toggle and label its users look up. The template is
    /// kept switched on in a hidden holder, so that a row cloned from it is alive when ScrollableList.Add fills its
    /// texts (the engine finds none under an inactive object); the list component is left unchecked, since its Start
    /// would switch the template off.
    /// </summary>
    static ScrollableList List(GameObject parent, string name) {
        var l = Add<ScrollableList>(UI(parent, name).gameObject);
        l.enabled = false;
        var templates = UI(l.gameObject, "Templates").gameObject;
        templates.SetActive(false);
        var item = l.item.gameObject;
        item.transform.SetParent(templates.transform, false);
        Label(item.AddComponent<Toggle>());
        Widget<Image>(item, "Item Icon");
        Widget<Text>(item, "Item Description");
        Label(Widget<Button>(UI(item, "Config").gameObject, "Button"));
        return l;
    }

    // ---------------------------------------------------------------- levels

    /// <summary>
    /// A level scene: the map root (Map, its voxels, terrain, constructs, waypoints and temp holders) that
    /// MapSettings.ApplyTo fills from the level prefab, and the game camera.
    /// </summary>
    static void Level() {
        var root = Obj("Map", tag: "Map");
        var map = Add<Map>(root, false);
        map.groundLayer = Mask(Ground);
        map.climbableLayer = Mask(Ground);
        map.special = new GameObject[0];
        map.particlesTemp = Child(root, "particlesTemp").transform;
        map.constructTemp = Child(root, "constructTemp").transform;
        map.bulletsTemp = Child(root, "bulletsTemp").transform;
        map.generated = Child(root, "generated").transform;
        map.generated.gameObject.AddComponent<MapAlign>().mirrorChildren = true;   // the generators' objects (bases) get their team 1 copies
        map.generatedBg = Child(root, "generatedBg").transform;
        Add<MapObjects>(root).objects = new MapObjects.Object[0];
        Add<MapBoundsHandling>(root);
        Add<Impact>(root);   // the impact effects objects share (Impact.Start)
        var barriers = Add<MapBarriers>(root);
        barriers.barrierPrefab.SetActive(false);
        var voxels = Obj("Voxels", root, layer: Ground);
        voxels.AddComponent<MapAlign>().mirrorSelf = true;   // a mirrored level's second half of ground
        var terrain = Add<TerrainGenerator>(Child(root, "Terrain"));
        Add<VoxelMap3D>(voxels).terrain = terrain;
        var construct = Child(root, "Construct");
        Add<ConstructManager>(construct);
        Add<ConstructSync>(construct);   // ConstructManager.sync: the join sync (GameServer.SyncWhenTheyLoaded)
        var way = Child(root, "Waypoints");
        Add<WaypointManager>(way);
        var gen = Add<GenerateWaypoints>(way);
        gen.walkableLayer = gen.nonPassableLayer = gen.climbableLayer = Mask(Ground);

        var cam = MainCamera("Game Camera");
        Add<GameCamera>(Child(cam, "GameCamera"));
        Activate(root, cam);
    }

    /// <summary>The tutorial's level (its level data names this scene): a level with the tutorial's flow screens, which its rules (SL) open.</summary>
    static void Tutorial() {
        Level();
        var flow = Canvas("Tutorial");
        var holder = UI(flow, "Screens");
        foreach (var (name, next, back) in new[] { ("Title", "Controls", ""), ("Controls", "", "Title") }) {
            var f = Flow<FlowScreen>(holder, name, next, back);
            f.skippable = f.confirmable = true;
        }
        flow.AddComponent<FlowScreens>().screensHolder = holder;
        Activate(flow);
    }

    /// <summary>A flow screen of a holder, its views bound, going on to the next screen and back to the previous one.</summary>
    static T Flow<T>(RectTransform holder, string name, string next, string back) where T : FlowScreen {
        var screen = UI(holder.gameObject, name).gameObject;
        screen.AddComponent<Animator>();
        var f = Add<T>(screen);
        f.backable = back != "";
        f.nextScreen = next;
        f.backScreen = back;
        // Hidden but serialized, so never null.
        f.BeginTransitionStarted = new UnityEngine.Events.UnityEvent();
        f.BeginTransitionEnded = new UnityEngine.Events.UnityEvent();
        f.EndTransitionEnded = new UnityEngine.Events.UnityEvent();
        return f;
    }

    /// <summary>
    /// The lobby's level (Training's bot match, rules Limbo): a level with the lobby's flow screens, which open on the
    /// game's choice (game modes and levels, as the demo's custom battle offers them), then the teams of a team mode.
    /// </summary>
    static void Limbo() {
        Level();
        var flow = Canvas("Lobby");
        var holder = UI(flow, "Screens");
        var select = Flow<SelectGame>(holder, "SelectGame", "", "");
        foreach (var (rules, team) in new[] { ("CaptureTheFlag", true), ("OneManArmy", false) })
            select.allGamemodes.Add(new SelectGame.Item { name = rules, description = new TextAsset(""), teams = team });
        foreach (var level in new[] { "ctf_cobra", "oma_jarhead" })
            select.allLevels.Add(new SelectGame.Item { name = level, description = new TextAsset("") });
        select.gamemodes = Choices(select, "gamemodes", "OnGamemodeClicked");
        select.levels = Choices(select, "levels", "OnLevelClicked");
        select.modifiersList = Choices(select, "modifiersList", "OnModifierClicked");
        select.OK.onClick.AddListener(select.OnOKClicked);
        var teams = Flow<SelectTwoTeamPlayers>(holder, "TwoTeams", "", "SelectGame");
        teams.selectGame = select;
        teams.team1Players = TeamList(teams.gameObject, "Team 1");
        teams.team2Players = TeamList(teams.gameObject, "Team 2");
        teams.addBot1Button.onClick.AddListener(teams.OnAddBot1Clicked);
        teams.addBot2Button.onClick.AddListener(teams.OnAddBot2Clicked);
        Widget<Button>(teams.gameObject, "OK").onClick.AddListener(teams.OnOKClicked);
        Widget<Button>(teams.gameObject, "Back").onClick.AddListener(teams.OnBackClicked);
        flow.AddComponent<FlowScreens>().screensHolder = holder;
        flow.AddComponent<Streamline>().startScreen = select.name;   // opens the first screen, as the tutorial's rules do theirs
        Activate(flow);
    }

    /// <summary>A list of the game's choice whose items' toggles call the screen's handler.</summary>
    static ScrollableList Choices(SelectGame screen, string name, string handler) {
        var list = List(screen.gameObject, name);
        Call(list.item.gameObject, screen, handler);
        return list;
    }

    /// <summary>A list item template's toggle bound to a handler, as the inspector binds it (see ItemCall).</summary>
    static void Call(GameObject item, MonoBehaviour target, string handler) {
        var call = item.AddComponent<ItemCall>();
        call.target = target;
        call.handler = handler;
    }

    /// <summary>A team's list of players, whose rows the host drags to the other team.</summary>
    static ScrollableList TeamList(GameObject screen, string name) {
        var list = List(UI(screen, name).gameObject, "Players");
        Add<DraggableItem>(list.item.gameObject);
        return list;
    }

    /// <summary>The level designer: a level scene whose tools edit the live map instead of starting a match.</summary>
    static void Designer() {
        // The map itself is the level scene's Map-tagged root, which DesignerControl imports additively.
        var cam = MainCamera("Designer Camera");
        cam.transform.position = new Vector3(192f, 48f, -300f);   // looking at the map from the front
        cam.AddComponent<RuntimeGizmos.TransformGizmo>();
        Add<DesignerCamera>(Child(cam, "DesignerCamera"));
        var sun = Obj("Sun", tag: "Sun");
        sun.AddComponent<Light>();
        // The live settings the tools edit and the file saves: a level prefab's parts.
        var settings = Obj("MapSettings");
        var ms = settings.AddComponent<MapSettings>();
        settings.AddComponent<MapObjects>().objects = new MapObjects.Object[0];
        settings.AddComponent<VoxelMap3D>();
        settings.AddComponent<MapBoundsHandling>();
        settings.AddComponent<TerrainGenerator>();

        var tools = Canvas("Designer");
        var control = tools.AddComponent<DesignerControl>();
        control.mapSettings = ms;
        Wire(control);
        var toolbar = Add<DesignerToolbar>(tools);
        foreach (var b in new[] { toolbar.fileButton, toolbar.generatorButton, toolbar.terrainButton, toolbar.tilesButton, toolbar.prefabsButton, toolbar.playButton })
            b.targetGraphic = b.transform.Find("Background").GetComponent<Image>();
        control.mapSettingsInspector.transform.SetParent(toolbar.inspectorPanel.transform, false);
        Add<DesignerFile>(toolbar.filePanel).mapSettings = ms;
        Add<DesignerTiles>(tools);
        Add<DesignerTerrain>(tools).mapSettings = ms;
        Add<DesignerDraw>(tools);
        var prefabs = toolbar.prefabsPanel.AddComponent<DesignerPrefabs>();
        prefabs.prefabs = new[] { Resources.Load<GameObject>("MedkitDrop"), Resources.Load<GameObject>("GrenadesDrop") };
        prefabs.choices = List(toolbar.prefabsPanel, "choices");
        Wire(prefabs);
        var play = Child(tools, "Play");
        Add<Teams>(play);
        Add<Respawning>(play);
        play.AddComponent<DesignerRespawn>().camPrefab = Resources.Load<GameObject>("GameCamera");
        Activate(cam, sun, settings, tools);
    }
}

/// <summary>
/// The menu animator's clip event (an asset in the original): the clip the "Click Menu Button" trigger plays calls
/// SubtitleOut on the menu, which swaps the screen.
/// </summary>
class MenuClipEvents : MonoBehaviour {
    void LateUpdate() {
        var animator = GetComponent<Animator>();
        if (!animator.GetBool("Click Menu Button")) return;
        animator.ResetTrigger("Click Menu Button");
        SendMessage("SubtitleOut");
    }
}

/// <summary>
/// A list item template's inspector call (a persistent listener in the original, which each clone of the template
/// keeps, where a listener added at run time is not): the item's toggle calls the named handler of its screen, with
/// the toggle's state where the handler takes it.
/// </summary>
class ItemCall : MonoBehaviour {
    public MonoBehaviour target;
    public string handler;

    void Awake() {
        var method = target.GetType().GetMethod(handler);
        GetComponent<Toggle>().onValueChanged.AddListener(on => method.Invoke(target, method.GetParameters().Length == 0 ? null : new object[] { on }));
    }
}
