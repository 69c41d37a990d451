/*
 * Rotates through a list of games (rules name, level name, modifier names) read from cycle.json
 * and drives level changes for both server and clients. On the server, Master_LoadNext or
 * Master_LoadFirst takes the next entry, builds a MapSettings object from the level prefab, stores
 * its serialized bytes in Map.RawMapSettings and loads its scene through a MEC coroutine. When a
 * single-mode scene load finishes, LoadSceneAfterVerified loads the rules. The server then sends a
 * LoadLevel packet holding the game, seed and raw settings, and clients rebuild those settings,
 * load the same scene and reply with LevelLoaded. Pump.temp is a shared packet buffer that every
 * sender clears and every receiver unpacks before use.
 */
using UnityEngine.SceneManagement;
using UnityEngine;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine.Events;
using System.Linq;
using System;
using System.IO;
using MEC;
using ZionBandwidthOptimizer.BitPacking;


[DisallowMultipleComponent]
public class GamesCycle : ObjectSerializer
{
    /// <summary>
    /// Set in Awake only when this is the sole GamesCycle in the scene, and cleared in OnDestroy
    /// only if it still points here.
    /// </summary>
    public static GamesCycle instance;
    /// <summary>
    /// Rotation list whose first entry is played next; NextCycle moves that entry to the end. Awake
    /// empties it on anything but a dedicated server, and clients refill it from the server's join
    /// sync packet.
    /// </summary>
    public List<Game> cycle = new List<Game>();
    public string cycleFile;

    /// <summary>
    /// Game currently loading or playing; replaced by Master_LoadGame, NextCycle and incoming
    /// LoadLevel packets.
    /// </summary>
    [HideInInspector]
    public Game game;
    /// <summary>
    /// Modifiers component on the same GameObject, fetched in Awake and used to apply the current
    /// game's modifier names to objects.
    /// </summary>
    Modifiers modifiers;
    /// <summary>
    /// Set true when a client starts loading a level received from the server, and back to false
    /// once LoadSceneAfterVerified runs for the new scene.
    /// </summary>
    public static bool ChangingLevel;

    /// <summary>
    /// Settings rebuilt from the server's bytes; kept alive across the scene switch by
    /// DontDestroyOnLoad.
    /// </summary>
    public MapSettings recdMapSettings;

    /// <summary>
    /// One cycle entry; the JsonProperty names are the keys used in cycle.json, and the list
    /// initializer leaves an empty list when an entry has no Modifiers key.
    /// </summary>
    [System.Serializable]
    public class Game
    {
        [JsonProperty("Rules")]
        public string rules;
        [JsonProperty("Level")]
        public string level;
        [JsonProperty("Modifiers")]
        public List<string> modifiers = new List<string>();
    }
    /// <summary>
    /// Runs again before every save, and before a load whenever the file name is empty, so these
    /// serializer settings are always in place first.
    /// </summary>
    public override void Init()
    {
        e.objectsFile = Helper.GetFilenameInDataPath("cycle.json");
        e.headerComment = "GAMES CYCLE";
        e.networkEvent = Net.Events.GamesCycle;
        e.client = true;
    }
    private void Awake()
    {
        // If more than one GamesCycle exists at this point, instance is left as it was.
        if (FindObjectsOfType<GamesCycle>().Length == 1)
        {
            instance = this;
        }
        modifiers = GetComponent<Modifiers>();
        // Writes a file on first run so the load below has something to read.
        if (!File.Exists(Helper.GetFilenameInDataPath("cycle.json")))
        {
            SaveObjectsToFile();
        }
        LoadObjectsFromFile();
        
        SceneManager.sceneLoaded += OnSceneLoaded;

        RandomizeSeed();

        if (cycle == null)
        {
            Debug.LogError("Cycle is null");
        }

        // Only a dedicated server keeps the file's list. Other hosts start with an empty cycle, so
        // Master_LoadNext repeats the current game, while clients wait for the server's list.
        if (cycle != null
            && !Net.IsDedicated)
        {
            cycle.Clear();
        }
    }
    protected override void Start()
    {
        // Both handlers are registered on every instance; each one checks the network role itself.
        GameClient.instance.Messaged.AddListener(OnMessageFromServer);
        GameServer.instance.Messaged.AddListener(OnMessageFromClient);
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (instance == this)
        {
            instance = null;
        }
        SceneManager.sceneLoaded -= this.OnSceneLoaded;
    }

    /// <summary>
    /// Server only. Limbo mode takes priority. An empty cycle repeats the current game, or falls
    /// back to the current Rules object and scene. Otherwise the next entry is loaded.
    /// </summary>
    public void Master_LoadNext()
    {
        if (!Net.IsServer)
        {
            return;
        }

        if (Global.Use_Limbo)
        {
            Master_LoadLimbo();
            return;
        }

        if (cycle.IsNullOrEmpty())
        {
            Debug.Log("Game Cycle empty; repeating");

            if (game != null
                && !string.IsNullOrEmpty(game.rules)
                && !string.IsNullOrEmpty(game.level))
            {
                Master_LoadGame(game.rules, game.level, game.modifiers);
                return;
            }

            // Uses the name of the object tagged "Rules" in the current scene as the rules name.
            Master_LoadGame(GameObject.FindGameObjectWithTag("Rules").name, Map.GetSceneName(), null);
            return;
        }

        NextCycle();

        if (String.IsNullOrEmpty(game.level))
        {
            Debug.LogError("Game Cycle has an undefined map");
            return;
        }

        // A cycle level named "Exit" sends a localhost player back to the menu instead of loading
        // a scene.
        if (Net.IsLocalhost && GameMenu.instance && game.level == "Exit")
        {
            GameMenu.instance.ExitToMenu();
            return;
        }

        Master_LoadGame(game);
    }
    /// <summary>
    /// Level is always required. Rules may be empty only when the level is listed in
    /// Global.OfflineScenes, as Master_LoadTutorial does by passing "". Null modifiers become an
    /// empty list so later code can count them.
    /// </summary>
    public void Master_LoadGame(string rules, string level, List<string> modifiers = null)
    {
        if (!Net.IsServer)
        {
            Debug.LogError("Can't load game - server not started");
            return;
        }

        // Example: rules "" with Global.TutorialScene passes if that scene is in OfflineScenes;
        // rules "" with any other level is rejected.
        if ((string.IsNullOrEmpty(rules)
            && !new List<string>(Global.OfflineScenes).Contains(level))
            || string.IsNullOrEmpty(level))
        {
            Debug.LogError("Master_LoadGame: Null paramater");
            return;
        }

        if (modifiers == null)
        {
            modifiers = new List<string>();
        }

        game = new Game
        {
            level = level,
            rules = rules,
            modifiers = modifiers
        };

        Master_LoadGame(game);

    }
    public void Master_LoadLimbo()
    {
        Master_LoadGame("Limbo", Global.LimboScene, null);
    }
    public void Master_LoadTutorial()
    {
        Master_LoadGame("", Global.TutorialScene, null);
    }
    /// <summary>
    /// Unlike Master_LoadNext, an empty cycle here only logs an error and loads nothing.
    /// </summary>
    public void Master_LoadFirst()
    {
        if (cycle.IsNullOrEmpty())
        {
            Debug.LogError("Game cycle empty! - check cycle.json");
            return;
        }
        NextCycle();
        if (game == null)
        {
            Debug.LogError("Game null! - check cycle.json");
            return;
        }
        Master_LoadGame(game.rules, game.level, game.modifiers);
    }
    /// <summary>
    /// Builds the level from its prefab by name and loads its scene. If no prefab exists under that
    /// name, a popup is shown and the game returns to the menu when a GameMenu is present.
    /// </summary>
    private void Master_LoadGame(Game game)
    {
        // The load coroutine runs in the FixedUpdate segment, and Unity does not call FixedUpdate
        // while timeScale is 0.
        Time.timeScale = 1f;
        MapSettings mapSettings = CreateMapSettingsFromName(game.level);
        if (mapSettings)
        {
            mapSettings.gameObject.tag = "Map";
            Timing.RunCoroutine(LoadAsyncSceneFromSettings(mapSettings), Segment.FixedUpdate);
        }
        else
        {
            Popup.instance.ShowOK("Level '" + game.level + "' not found");
            if (GameMenu.instance)
            {
                GameMenu.instance.ExitToMenu();
            }
        }
    }
    /// <summary>
    /// Client side of a LoadLevel packet. Event publishing is switched off and every running MEC
    /// coroutine is stopped before the scene load starts; LoadSceneAfterVerified turns publishing
    /// back on.
    /// </summary>
    void Client_LoadGameFromRaw(byte[] raw)
    {
        recdMapSettings = CreateObjectFromBytes(raw).GetComponent<MapSettings>();
        if (recdMapSettings)
        {
            DontDestroyOnLoad(recdMapSettings.gameObject);
            Time.timeScale = 1f;
            ChangingLevel = true;
            EventAggregator.publish = false;
            Timing.KillCoroutines();
            Debug.Log("EVENTS OFF");
            Timing.RunCoroutine(LoadAsyncSceneFromSettings(recdMapSettings), Segment.FixedUpdate);
        }
        else
        {
            Popup.instance.ShowOK("Couldn't load level " + raw);
            if (GameMenu.instance)
            {
                GameMenu.instance.ExitToMenu();
            }
        }
    }
    /// <summary>
    /// Reports the loaded level name to the server, which compares it with its own level in
    /// OnMessageFromClient.
    /// </summary>
    private void Client_LevelLoaded(Game game)
    {
        Net.Log("Client loaded " + game.level);
        Pump.temp.Clear();
        Pump.temp.WriteStringASCII(game.level);
        GameClient.instance.Send(Net.Events.LevelLoaded, Pump.temp.Pack(), Net.SendFlags.Reliable | Net.SendFlags.Secure);
    }
    /// <summary>
    /// Looks the level up by exact name in Prefabs.instance.objects and returns null if absent. The
    /// clone is activated, kept across the load and given LevelSettings modifiers before the server
    /// serializes it. As a result, the bytes sent to clients already include those modifiers.
    /// </summary>
    private MapSettings CreateMapSettingsFromName(string name)
    {
        if (!Prefabs.instance.objects.ContainsKey(name))
        {
            return null;
        }
        GameObject go = Instantiate(Prefabs.instance.objects[name]).gameObject;
        go.SetActive(true);
        DontDestroyOnLoad(go);
        LevelSettings.instance.ApplyModifiersToObject(go, name);
        MapSettings mapSettings = go.GetComponent<MapSettings>();
        if (Net.IsServer)
        {
            Map.RawMapSettings = WriteToBytes(mapSettings.gameObject);
        }
        return mapSettings;
    }
    
    /// <summary>
    /// Shows a loading popup and disables the current Rules object. It then clears the map and
    /// stops sounds, reseeds on the server and resets player flags, and finally loads the scene and
    /// waits frame by frame until it is done.
    /// </summary>
    private IEnumerator<float> LoadAsyncSceneFromSettings(MapSettings mapSettings)
    {
        // Example: "Forest(Clone)" becomes "Forest", so the popup and later lookups see the prefab
        // name.
        mapSettings.name = mapSettings.name.Replace("(Clone)", "");

        Popup.instance.Show("Loading... " + mapSettings.name);

        yield return Timing.WaitForOneFrame;


        string sceneName = mapSettings.GetSceneName();

        Scene rulesScene = SceneManager.GetSceneByName(sceneName);
        GameObject rules = GameObject.FindGameObjectWithTag("Rules");

        if (rules)
        {
            rules.SetActive(false);
        }

        if (Map.instance)
        {
            Map.instance.Clear();
        }

        UberAudio.AudioManager.Instance.StopAllSounds();

        yield return Timing.WaitForOneFrame;

        // Each level gets a fresh seed before loading; Master_SendLevel later sends this seed to
        // clients.
        if (Net.IsServer)
        {
            RandomizeSeed();
        }

        if (Players.instance)
        {
            foreach (Player player in Players.instance.players)
            {
                // Players count as not loaded until LoadSceneAfterVerified or WaitForPlayerToJoin
                // sets levelLoaded again.
                player.waitingForSpawn = false;
                player.levelLoaded = false;
            }
        }

        // Default mode is Single, so completion triggers OnSceneLoaded with LoadSceneMode.Single.
        var asyncLoad = SceneManager.LoadSceneAsync(sceneName);
        if (asyncLoad != null)
        {
            asyncLoad.allowSceneActivation = true;
            while (!asyncLoad.isDone)
            {
                yield return Timing.WaitForOneFrame;
            }
        }
    }

    /// <summary>
    /// Seeds Unity's generator from the current second plus millisecond (0 to 1058). Random.Range's
    /// upper bound is exclusive for ints, so the seed lies between 1 and int.MaxValue - 1.
    /// </summary>
    void RandomizeSeed()
    {
        UnityEngine.Random.InitState(DateTime.Now.Second + DateTime.Now.Millisecond);
        Map.RandomSeed = UnityEngine.Random.Range(1, int.MaxValue);
        Debug.Log("GameCycle: New seed " + Map.RandomSeed + " [system second " + DateTime.Now.Second + DateTime.Now.Millisecond + "]");
    }

    /// <summary>
    /// Example: [A, B, C] sets game to A and leaves [B, C, A]. A null or empty list leaves game
    /// unchanged.
    /// </summary>
    private void NextCycle()
    {
        if (cycle != null && cycle.Count > 0)
        {
            game = cycle[0];
            cycle.RemoveAt(0);
            cycle.Add(game);
        }
    }
    /// <summary>
    /// Additive loads are ignored; only a full scene replacement starts the post-load steps.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode == LoadSceneMode.Single)
        {
            Timing.RunCoroutine(LoadSceneAfterVerified(scene, mode));
        }
    }


    /// <summary>
    /// Resets the popup, packet buffer and level-change flags, then stops for offline scenes. A
    /// client first waits for its local player and returns to the menu after MaxWaitForServerSecs.
    /// Afterwards the rules load, the server broadcasts the level and a client reports it loaded.
    /// </summary>
    IEnumerator<float> LoadSceneAfterVerified(Scene scene, LoadSceneMode mode)
    {
        Debug.Log("New Scene Loaded: " + scene.name);

        if (Popup.instance)
        {
            Popup.instance.ClearPopup();
        }

        Pump.instance.Clear();

        ChangingLevel = false;

        EventAggregator.publish = true;
        Debug.Log("EVENTS ON");

        if (Helper.IsStringInArray(scene.name, Global.OfflineScenes))
        {
            Debug.Log("Special scene: not creating rules");
            yield break;
        }

        if (Net.IsClient)
        {
            // Removes duplicate Rules objects on clients.
            Persistent.DestroyExcess("Rules", 0);

            //Wait for player verification
            Debug.Log("Waiting for connection verification...");
            if (HUD.instance)
            {
                HUD.instance.Powerup("Connecting...", GameClient.MaxWaitForServerSecs);
            }

            float timePassed = Time.time;
            while (Net.IsClient && Players.instance && Players.instance.GetLocalPlayer() == null)
            {
                if (Time.time - timePassed > GameClient.MaxWaitForServerSecs)
                {
                    Debug.LogWarning("Timed out while waiting for server. Returning to menu.");
                    GameMenu.instance.ExitToMenu();
                    yield break;
                }
                yield return Timing.WaitForOneFrame;
            }
        }

        if (HUD.instance)
        {
            HUD.instance.PowerupCancel();
        }

        // Without a Players manager there is nothing to verify or announce, so rules are not
        // loaded.
        if (Players.instance == null)
        {
            yield break;
        }

        Debug.Log("Scene loaded after verification");

        //Load a game from the cycle dependent on scene loaded
        if (game == null || string.IsNullOrEmpty(game.level))
        {
            // Covers a scene loaded without a chosen game by taking the next cycle entry.
            NextCycle();
        }

        //Load rules
        if (game != null && !string.IsNullOrEmpty(game.rules))
        {
            // RulesSettings on the same GameObject loads the rules by name.
            GetComponent<RulesSettings>().LoadRules(game.rules);

            string modString = "Active modifiers: ";
            for (int i = 0; i < game.modifiers.Count; i++)
            {
                string key = game.modifiers[i];
                // Unknown names are logged and left out of the summary, but they stay in
                // game.modifiers.
                if (!modifiers.modifiers.ContainsKey(key))
                {
                    Debug.LogWarning("Modifier not found: " + key);
                    continue;
                }
                modString += key + ((i < game.modifiers.Count - 1) ? ", " : "");
            }
            Debug.Log(modString);
        }

        if (Net.IsServer)
        {
            // Sent with the default playerId, unlike a call that passes a specific player.
            Master_SendLevel(game);
        }
        else if (Net.IsClient)
        {
            Client_LevelLoaded(game);
        }

        if (Players.instance && Players.instance.GetLocalPlayer())
        {
            Players.instance.GetLocalPlayer().levelLoaded = true;
        }

        GameObject rul = GameObject.FindGameObjectWithTag("Rules");
        if (rul)
        {
            Global.DebugLog("New rules " + rul);
            // These publish because EventAggregator.publish was set true earlier in this
            // coroutine.
            EventAggregator.Publish(EventAggregator.Events.OnRulesReloaded, new BaseGameEvent(rul));
            EventAggregator.Publish(EventAggregator.Events.OnGlobalPlayerAdded, new GlobalPlayerEvent(gameObject, Players.instance.GetLocalPlayer()));
        }
        else
        {
            Debug.LogError("Rules not loaded : something went wrong");
        }
    }
    

    //OBJECT SERIALIZER
    public override void SaveObjectsToFile()
    {
        // Init comes first so the file path and header are set; ShouldSave can veto the write.
        Init();
        if (!ShouldSave()) return;

        SaveCustomToFile(cycle);
    }
    public override void LoadObjectsFromFile()
    {
        if (string.IsNullOrEmpty(e.objectsFile))
        {
            Init();
        }
        // With modifiers disabled, the load is skipped and cycle keeps its current contents.
        if (!Global.Use_Modifiers)
        {
            return;
        }

        // A null result is logged as an error by Awake.
        cycle = (List<Game>)LoadCustomFromFile(typeof(List<Game>));
    }

    //MODIFIERS
    public void ApplyModifiers(GameObject go)
    {
        if (game == null || game.modifiers.Count == 0)
        {
            return;
        }
        // Generic "Object" modifiers may create components; the prefab-specific pass after it only
        // changes components that already exist.
        modifiers.ApplyModifiersToObject(go, "Object", game.modifiers);
        modifiers.ApplyModifiersToObject(go, Prefabs.GetName(go.gameObject), game.modifiers, createComponents: false);
    }
    public void ApplyModifiersToAll()
    {
        if (game == null || game.modifiers.Count == 0)
        {
            return;
        }
        // Covers every Transform that FindObjectsOfType returns, so the cost grows with scene
        // size.
        foreach (Transform t in FindObjectsOfType<Transform>())
        {
            modifiers.ApplyModifiersToObject(t.gameObject, "Object", game.modifiers);
            modifiers.ApplyModifiersToObject(t.gameObject, Prefabs.GetName(t.gameObject), game.modifiers, createComponents: false);
        }
    }

    //NETWORK EVENT - THE MEAT OF THE SCRIPT
    public override void OnReceiveObjects()
    {
    }

    /// <summary>
    /// Wire format: level, rules, modifier count, then each modifier. ReceiveGame reads the same
    /// fields in the same order, so the two must change together.
    /// </summary>
    void SendGame(Game game, BitPacker packer)
    {
        packer.WriteStringASCII(game.level);
        packer.WriteStringASCII(game.rules);
        packer.WriteInt(game.modifiers.Count);
        foreach (string mod in game.modifiers)
        {
            packer.WriteStringASCII(mod);
        }
    }


    /// <summary>
    /// Before sending, 'game' must be initialized - should have 'level', 'rules' and 'modifiers'
    /// </summary>
    public void Master_SendLevel(Game game, ushort playerId = ushort.MaxValue)
    {
        if (!Net.IsServer)
        {
            return;
        }
        // Packet layout is the game, then the seed, then the size-prefixed raw settings, matching
        // the LoadLevel branch of OnMessageFromServer.
        Net.Log("Master sending " + game.level + " (seed " + Map.RandomSeed + ")");
        Pump.temp.Clear();
        SendGame(game, Pump.temp);

        //Write level info
        Pump.temp.WriteInt(Map.RandomSeed);
        // Filled by CreateMapSettingsFromName on the server.
        Pump.temp.WriteBytesWithSize(Map.RawMapSettings);

        GameServer.instance.Send(Net.Events.LoadLevel, Pump.temp.Pack(), playerId, Net.SendFlags.Reliable | Net.SendFlags.Secure);
    }

    /// <summary>
    /// Join sync packet: cycle count, each game, then server name and public address as UTF-8,
    /// matching the e.networkEvent branch of OnMessageFromServer.
    /// </summary>
    public override bool Master_SyncObjects(ushort playerId)
    {
        if (!Net.IsServer)
        {
            return false;
        }

        //Building packet to send for join sync - cycles
        Pump.temp.Clear();
        Pump.temp.WriteInt(cycle.Count);
        for (int i = 0; i < cycle.Count; i++)
        {
            Game game = cycle[i];
            SendGame(game, Pump.temp);
        }
        //We also send the server name & public ip
        Pump.temp.WriteStringUTF8(GameServer.Name);
        Pump.temp.WriteStringUTF8(DedicatedServerRegister.PublicAddress);

        //Send packet
        Master_SendObjs(Pump.temp.Pack(), playerId);
        return true;
    }

    //Receive a game information (level, rules, modifiers)
    private Game ReceiveGame(BitPacker packer)
    {
        // Reads one game in SendGame's field order.
        Game g = new Game
        {
            level = packer.ReadStringASCII(),
            rules = packer.ReadStringASCII()
        };
        Debug.Log("ReceiveGame: " + g.level + " " + g.rules);
        int modCount = packer.ReadInt();
        Debug.Log("  cycle modifiers received (count " + modCount + ")");

        for (int m = 0; m < modCount; m++)
        {
            string mod = packer.ReadStringASCII();
            Debug.Log("    " + mod);
            g.modifiers.Add(mod);
        }

        return g;
    }

    /// <summary>
    /// Polls for the sender's player every 0.2 seconds, adding one Time.deltaTime to the counter
    /// per poll until it reaches MaxWaitForServerSecs. If the player is found, it is marked loaded
    /// and announced.
    /// </summary>
    IEnumerator<float> WaitForPlayerToJoin(ushort senderId)
    {
        Player player = Players.instance.GetPlayerByID(senderId);
        float time = 0;
        while (player == null && time < GameClient.MaxWaitForServerSecs)
        {
            player = Players.instance.GetPlayerByID(senderId);
            time += Time.deltaTime;
            yield return Timing.WaitForSeconds(0.2f);
        }
        if (player)
        {
            player.levelLoaded = true;
            Debug.Log("Level loaded for " + player.nick);
            EventAggregator.Publish(EventAggregator.Events.OnGlobalPlayerAdded, new GlobalPlayerEvent(gameObject, player));
        }
        else
        {
            Debug.LogWarning("WaitForPlayerToJoin: Player didn't eventually join " + senderId);
        }
    }

    private void OnMessageFromServer(Net.Events eventCode, byte[] data)
    {
        // A host receives its own broadcasts here too, so the server returns early and leaves its
        // state untouched.
        if (Net.IsServer)
        {
            //We only care about events from the server
            return;
        }

        if (eventCode == e.networkEvent)
        {
            Pump.temp.Unpack(data, data.Length);
            // The server's list replaces the local cycle entirely.
            cycle.Clear();
            int cycleCount = Pump.temp.ReadInt();
            Debug.Log("Games cycle received (count " + cycleCount + ")");
            for (int i = 0; i < cycleCount; i++)
            {
                cycle.Add(ReceiveGame(Pump.temp));
                Debug.Log("  " + cycle[i].level + " / " + cycle[i].rules);
            }

            //Read server name
            //Read server ip
            GameServer.Name = Pump.temp.ReadStringUTF8();
            DedicatedServerRegister.PublicAddress = Pump.temp.ReadStringUTF8();
        }
        else if (eventCode == Net.Events.LoadLevel)
        {
            Pump.temp.Unpack(data, data.Length);
            game = ReceiveGame(Pump.temp);
            Map.RandomSeed = Pump.temp.ReadInt();
            byte[] raw = Pump.temp.ReadBytesWithSize();
            // Without settings bytes the client cannot build the level, so it disconnects.
            if (raw == null)
            {
                Popup.instance.ShowOK("Error occured while joining game. ReceiveGame level null.\nPlease contact support if this problem persistes.");
                GameClient.instance.Disconnect();
                return;
            }
            // Integer division: 2500 bytes logs as "2kb".
            Debug.Log("Received MAP SEED " + Map.RandomSeed + " and settings " + raw.Length / 1000 + "kb");
            Client_LoadGameFromRaw(raw);
        }
    }

    private void OnMessageFromClient(Net.Events eventCode, byte[] data, ushort senderId)
    {
        //Master receives this when a client finally gets his level loaded
        if (eventCode == Net.Events.LevelLoaded)
        {
            Pump.temp.Unpack(data, data.Length);
            string loadedLID = Pump.temp.ReadStringASCII();
            string currentLID = Map.GetLevelName();
            Global.DebugLog("Client LevelLoaded  " + Map.GetLevelName(loadedLID) + " (this level " + currentLID + ")");
            // Level names are compared case-insensitively. A match waits for the player object,
            // and a mismatch kicks the client with BadInit.
            if (Map.GetLevelName(loadedLID).ToLower() == Map.GetLevelName().ToLower())
            {
                Timing.RunCoroutine(WaitForPlayerToJoin(senderId), Segment.FixedUpdate);
            }
            else
            {
                Debug.LogWarning("Client loaded a different level " + currentLID);
                Kicking.instance.Master_Kick("l", Kicking.Reason.BadInit, 0, 0, senderId);
            }
        }
    }
}
