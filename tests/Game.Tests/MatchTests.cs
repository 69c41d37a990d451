using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;
using static Run;
using Object = UnityEngine.Object;

/// <summary>In a quick-play match: ground, movement, shooting, kills, camera, emotes, network state, bots, modes.</summary>
public class MatchTests {
    static T Find<T>() where T : Object => Object.FindObjectOfType<T>();

    /// <summary>Quick play from the main menu on a free loopback port, then a weapon of the weaponry (the first); the local soldier.</summary>
    static Controls StartMatch(bool enemies = false, KeyCode weapon = KeyCode.Alpha1) {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        GameServer.Address = "127.0.0.1";
        GameServer.Port = (ushort)((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Run.Start();
        Global.TutorialDone = enemies;   // the INI value One Man Army waits for before it sends enemies
        Find<MainMenuGeneral>().Play();
        Assert.True(Run.Until(() => Weaponry.showing));
        Run.Frames(40);
        Press(weapon);
        Input.SetMouseButton(1, true);   // a right click closes the weaponry with the choice
        Run.Frames(2);
        Input.SetMouseButton(1, false);
        var local = Players.instance.GetLocalPlayer();
        Assert.True(Run.Until(() => local.controlled));
        return local.controlled;
    }

    /// <summary>Puts the bot the distance beside the soldier, on the side where One Man Army's barriers leave room.</summary>
    static void PutBeside(Component bot, Component soldier, float distance) {
        Vector2 beside = (Vector2)soldier.transform.position + new Vector2(distance, 0.5f);
        if (!Map.instance.GetComponent<MapBarriers>().IsPointWithin(beside + new Vector2(3f, 0f)))
            beside.x -= 2f * distance;
        bot.transform.position = beside;
        bot.GetComponent<Rigidbody2D>().position = beside;
    }

    static void Aim(Component at) => Input.SetMousePosition(Camera.main.WorldToScreenPoint(at.transform.position));

    /// <summary>The height of the ground under a point (the chunks' colliders).</summary>
    static float GroundUnder(Vector2 point) =>
        Physics2D.Raycast(point, Vector2.down, 200f, Map.instance.groundLayer).point.y;

    /// <summary>How far a body's feet are above the ground under its width (it may stand on a step's edge).</summary>
    static float AboveGround(Collider2D feet) {
        Bounds b = feet.bounds;
        return b.min.y - Mathf.Max(GroundUnder(new Vector2(b.min.x + 0.05f, b.center.y)), GroundUnder(new Vector2(b.max.x - 0.05f, b.center.y)));
    }

    [Fact]
    public void SoldierStandsOnTheGeneratedGroundAndAKeyMovesIt() {
        var soldier = StartMatch();
        var body = soldier.GetComponent<Rigidbody2D>();
        var feet = soldier.GetComponent<Collider2D>();
        Run.Frames(150);
        Vector2 rest = body.position;
        Run.Frames(60);
        Assert.Equal(rest, body.position);
        Assert.InRange(AboveGround(feet), -0.5f, 0.15f);   // a round bottom on a step's edge hangs below its top

        // The "Move" action's keys, to the right and if a step of a whole tile stops that, to the left, and
        // out of a pit with "Jump" held too.
        foreach (var keys in new[] { new[] { KeyCode.D }, new[] { KeyCode.A }, new[] { KeyCode.D, KeyCode.W } }) {
            foreach (var key in keys) Input.SetKey(key, true);
            Run.Frames(30);
            foreach (var key in keys) Input.SetKey(key, false);
            Run.Frames(120);
            if (Mathf.Abs(body.position.x - rest.x) > 1f)
                break;
        }
        Assert.True(Mathf.Abs(body.position.x - rest.x) > 1f, body.position + " from " + rest);
        Assert.InRange(AboveGround(feet), -0.5f, 0.4f);   // at rest, tilted as the ground under it
    }

    /// <summary>The ground's shape: every chunk's collider paths in world space.</summary>
    static string Ground() => string.Join(";", Map.instance.voxels.chunks.OrderBy(c => c.Key.x).ThenBy(c => c.Key.y).Select(c => {
        var col = c.Value.GetComponent<PolygonCollider2D>();
        return string.Join(" ", Enumerable.Range(0, col.pathCount).SelectMany(col.GetPath).Select(p => (Vector2)c.Value.transform.TransformPoint(p)));
    }));

    [Fact]
    public void TheSameSeedGivesTheSameGroundAndTheCameraFollowsTheLocalSoldier() {
        var soldier = StartMatch();
        Input.SetMousePosition(new Vector3(Screen.width / 2, Screen.height / 2));   // aiming at the view's centre: no lead
        Run.Frames(120);
        var camera = GameCamera.instance;
        Assert.Same(soldier, camera.Target);
        Vector3 seen = Camera.main.WorldToViewportPoint(soldier.transform.position);
        Assert.InRange(seen.x, 0.05f, 0.95f);   // off the centre only where the view keeps inside the map
        Assert.InRange(seen.y, 0.3f, 0.7f);
        soldier.GetComponent<Rigidbody2D>().position = Map.instance.bounds.center + Vector3.up * 20f;   // taken to the map's middle
        Run.Frames(120);
        seen = Camera.main.WorldToViewportPoint(soldier.transform.position);
        Assert.Equal(0.5f, seen.x, 1);
        Assert.InRange(seen.y, 0.2f, 0.8f);   // low in the view only where the map's bottom is near

        int seed = Map.RandomSeed;
        string ground = Ground();
        Assert.Contains(",", ground);
        Map.instance.Generate(seed + 1);
        Assert.NotEqual(ground, Ground());
        Map.instance.Generate(seed);
        Assert.Equal(ground, Ground());
    }

    [Fact]
    public void TheEmotesMenuOpensAndAClickShowsTheEmoteOverTheSoldier() {
        var soldier = StartMatch();
        var emoticon = soldier.GetComponentInChildren<PlayerEmoticon>();
        Run.Frames(200);   // the spawn-time bubble has faded
        Assert.False(emoticon.IsShowing());

        Input.SetMousePosition(new Vector3(Screen.width / 2, Screen.height / 2 + 200));   // the top item
        Input.SetKey(KeyCode.V, true);   // the "Emotes" action
        Run.Frames(2);
        Assert.True(RadialMenu.instance.IsActive());
        Assert.Equal(24, RadialMenu.instance.actions.Count);
        Input.SetKey(KeyCode.V, false);   // released over an item: it is clicked
        Run.Frames(10);
        Assert.False(RadialMenu.instance.IsActive());
        Assert.True(emoticon.IsEmoticon(0));
    }

    [Fact]
    public void BulletsKillABotAndTheKillReachesTheScoreboardTheCounterAndTheRespawner() {
        var soldier = StartMatch(enemies: true);
        var match = Find<Match>();
        Assert.True(Run.Until(() => match.state == MatchState.InProgress && Players.instance.GetAliveBots().Count > 0, 1200));
        var enemy = Players.instance.GetAliveBots()[0];
        var bot = enemy.controlled;
        var standard = bot.GetComponent<StandardObject>();
        PutBeside(bot, soldier, 5f);

        float full = standard.Health;
        Input.SetMouseButton(0, true);
        Assert.True(Run.Until(() => { Aim(bot); return standard.Health < full; }, 120));
        float first = full - standard.Health, last = standard.Health;
        var hits = new System.Collections.Generic.List<float>();   // the health each later hit takes
        Assert.True(Run.Until(() => {
            Aim(bot);
            if (standard.Health < last) { hits.Add(last - standard.Health); last = standard.Health; }
            return standard.Dead;
        }, 600));
        Input.SetMouseButton(0, false);
        Assert.All(hits, h => Assert.Equal(first, h, 3));   // a bullet fired again from the pool hits once

        Assert.Equal(1, (int)soldier.player.props["kills"]);
        Assert.Equal(1, (int)enemy.props["deaths"]);
        Run.Frames(40);   // the scoreboard refreshes its rows twice a second
        var row = Scoreboard.instance.teamPanels[0].playerEntries[0];
        Assert.Equal("1", row.Find("KillsText").GetComponent<UnityEngine.UI.Text>().text);
        Assert.True(Run.Until(() => enemy.controlled && enemy.controlled != bot, 900));   // the bot is back
        Assert.False(enemy.controlled.GetComponent<StandardObject>().Dead);
    }

    /// <summary>Frames paced a little so a server program keeps up, until the condition holds (20 s at most).</summary>
    static bool Paced(Func<bool> condition) {
        var clock = Stopwatch.StartNew();
        return Run.Until(() => { Thread.Sleep(3); return condition() || clock.Elapsed.TotalSeconds > 20; }, int.MaxValue) && condition();
    }

    [Fact]
    public void TheStateThisClientPumpsComesBackFromTheServerWithTheSameValues() {
        using (var server = new DedicatedServer("127.0.0.1", "")) {
            Run.Start();
            Find<LoginMenu>().OnGuestClicked();
            Assert.True(Paced(() => Authenticator.IsAuthenticated));
            var join = Find<DirectJoinMenu>();
            join.Show();
            join.addressInput.text = "127.0.0.1";
            join.portInput.text = server.port.ToString();
            join.Join();
            Assert.True(Paced(() => Players.instance.GetLocalPlayer() && Players.instance.GetLocalPlayer().controlled), server.Log);   // Capture the Flag spawns with its loadout
            var local = Players.instance.GetLocalPlayer();

            // The client packs its aim into its pumped state; the server unpacks it onto its copy of this
            // soldier, packs that copy's state again and relays it to every client, this one too.
            var pump = local.controlled.GetComponent<ControlsPump>();
            Input.SetMousePosition(new Vector3(Screen.width * 0.7f, Screen.height * 0.6f));
            Func<Vector2> aim = () => (Vector2)local.controlled.input.aimWorld - (Vector2)local.controlled.transform.position;
            Assert.True(Paced(() => pump.targetAimDelta != Vector2.zero && (pump.targetAimDelta - aim()).magnitude < 0.3f),
                pump.targetAimDelta + " sent " + aim());
            Assert.True(local.ping > 0);   // the state's number came back: the round trip's time
        }
    }

    [Fact]
    public void BotsFillTheMatchMoveAndShootTheSoldier() {
        var soldier = StartMatch(enemies: true);
        var health = soldier.GetComponent<StandardObject>();
        Assert.True(Run.Until(() => Players.instance.GetAliveBots().Count > 0, 1200));
        Assert.True(Run.Until(() => Players.instance.GetBots().Count == Global.FillBotsCount, 600));   // One Man Army's wave
        // Its wave may have come in beyond One Man Army's barrier: it is put in the soldier's stage, six steps away.
        var bot = Players.instance.GetAliveBots()[0].controlled;
        Vector2 near = (Vector2)soldier.transform.position + new Vector2(6f, 1f);
        if (!Map.instance.GetComponent<MapBarriers>().IsPointWithin(near + new Vector2(3f, 0f)))
            near.x -= 12f;
        var brain = bot.GetComponent<GostekBot>().brain;
        brain.dontShoot = true;   // a bot that holds its fire still moves
        bot.transform.position = near;
        bot.GetComponent<Rigidbody2D>().position = near;
        Assert.True(Run.Until(() => !bot || ((Vector2)bot.transform.position - near).magnitude > 2f, 1800));
        brain.dontShoot = false;
        Assert.True(Run.Until(() => health.Health < 1f   // hit, or at least shot at
            || Object.FindObjectsOfType<StandardBullet>().Any(b => b.damagePlayer && b.damagePlayer.IsBot()), 3600));
    }

    [Fact]
    public void TheMatchGoesFromWarmupToPlayAndAWinEndsItIntoTheNextGame() {
        StartMatch();
        var match = Find<Match>();
        Assert.Equal(MatchState.WaitingForPlayers, match.state);   // one player; the enemies come once the tutorial is done
        Global.TutorialDone = true;
        Assert.True(Run.Until(() => match.state == MatchState.Warmup, 600));
        Assert.True(Run.Until(() => match.state == MatchState.InProgress, 400));   // five seconds of warmup
        Input.SetKey(KeyCode.RightShift, true);   // One Man Army's shortcut to a won round
        Press(KeyCode.J);
        Input.SetKey(KeyCode.RightShift, false);
        Assert.True(Run.Until(() => match.state == MatchState.Ended, 10));
        // After the end's five seconds, the next game of this mode's cycle: back to the menu.
        Assert.True(Run.Until(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == Global.MainMenuScene, 600));
    }

    /// <summary>A drop the server puts on the network where a soldier stands, as its spawners do.</summary>
    static void DropAt(string prefab, Component at) =>
        Prefabs.instance.Master_InstantiateOnNetwork(new InstantiateParams { prefabName = prefab, pos = at.transform.position, ownerId = 65535 });

    [Fact]
    public void AMedkitTouchedHealsTheSoldier() {
        var soldier = StartMatch();
        var standard = soldier.GetComponent<StandardObject>();
        Run.Frames(60);
        float before = standard.Health;
        DropAt("MedkitDrop", soldier);
        var kit = GameObject.Find("MedkitDrop");
        PutBeside(kit.transform, soldier, 3f);   // dropped a few steps away, above the ground
        float height = kit.transform.position.y;
        Run.Frames(120);
        Assert.InRange(kit.transform.position.y, height - 0.5f, height + 0.5f);   // it floats where it was dropped
        Input.SetKey(kit.transform.position.x > soldier.transform.position.x ? KeyCode.D : KeyCode.A, true);   // walked onto
        Assert.True(Run.Until(() => standard.Health > before, 120));
        Input.SetKey(KeyCode.D, false);
        Input.SetKey(KeyCode.A, false);
        Assert.Equal(2f * standard.defaultHealth, (float)standard.Health);   // up to twice the default, the kit's maximum
        Assert.Null(GameObject.Find("MedkitDrop"));   // used up
    }

    [Fact]
    public void PickedUpGrenadesGoOffAndTheirExplosionHurtsABot() {
        var soldier = StartMatch(enemies: true);
        var grenades = soldier.GetComponent<GostekGrenade>();
        Assert.Equal(0, (int)grenades.grenadesAmount);
        DropAt("GrenadesDrop", soldier);
        Assert.True(Run.Until(() => grenades.grenadesAmount > 0, 60));

        Assert.True(Run.Until(() => Players.instance.GetAliveBots().Count > 0, 1200));
        var bot = Players.instance.GetAliveBots()[0].controlled;
        var standard = bot.GetComponent<StandardObject>();
        PutBeside(bot, soldier, 2f);
        float full = standard.Health;
        int had = grenades.grenadesAmount;
        Input.SetKey(KeyCode.E, true);   // the "Item" action: a grenade taken, its pin out, held to aim
        Assert.True(Run.Until(() => grenades.IsThrowingGrenade() && grenades.grenade, 60));
        // Held past its fuse, it goes off in the hand, beside the bot.
        Assert.True(Run.Until(() => standard.Health < full, 300));
        Assert.False(grenades.grenade);   // gone off
        Input.SetKey(KeyCode.E, false);
        Assert.Equal(had - 1, (int)grenades.grenadesAmount);
    }

    [Fact]
    public void AWeaponWalkedOntoIsPickedUpWithTheDropKey() {
        var soldier = StartMatch();
        Run.Frames(60);
        DropAt("AK-74", soldier);
        var gun = GameObject.Find("AK-74").GetComponent<Item>();
        PutBeside(gun, soldier, 2.5f);
        Run.Frames(60);   // lying on the ground
        Input.SetKey(gun.transform.position.x > soldier.transform.position.x ? KeyCode.D : KeyCode.A, true);
        Assert.True(Run.Until(() => soldier.GetComponent<GostekPickup>().stayingOnItem == gun.gameObject, 90));
        Input.SetKey(KeyCode.D, false);
        Input.SetKey(KeyCode.A, false);
        Press(KeyCode.F);   // the "Drop" action, over an item, takes it
        Assert.Same(soldier.GetComponent<ItemPickup>(), gun.holder);
        Assert.Same(gun, soldier.GetComponent<GostekWeapon>().weapon.item);
    }

    [Fact]
    public void TheChosenPrimaryFiresTheOtherWeaponWaitsOnTheBackAndQSwitchesThem() {
        var soldier = StartMatch(weapon: KeyCode.Alpha3);   // the Minigun; One Man Army adds its first primary
        var weapons = soldier.GetComponent<GostekWeapon>();
        var back = soldier.GetComponent<ItemPickup>().slots.First(s => s.slotType == ItemSlotType.Back);
        Assert.True(Run.Until(() => weapons.weapon && back.item, 60));
        Assert.Equal("Minigun", weapons.weapon.name);
        Assert.Equal("MP5", back.item.name);
        Run.Frames(30);
        int ammo = weapons.weapon.ammo;
        Input.SetMouseButton(0, true);
        Assert.True(Run.Until(() => weapons.weapon.ammo < ammo, 60));
        Input.SetMouseButton(0, false);

        Press(KeyCode.Q);   // the "Change" action
        Assert.True(Run.Until(() => weapons.weapon && weapons.weapon.name == "MP5", 60));
        Assert.Equal("Minigun", back.item.name);
    }

    [Fact]
    public void WithEmptyHandsAClickPunchesABot() {
        var soldier = StartMatch(enemies: true);
        var match = Find<Match>();
        Assert.True(Run.Until(() => match.state == MatchState.InProgress && Players.instance.GetAliveBots().Count > 0, 1200));
        Press(KeyCode.F);   // the weapon in hand dropped
        Assert.Null(soldier.GetComponent<GostekWeapon>().weapon);
        var bot = Players.instance.GetAliveBots()[0].controlled;
        var standard = bot.GetComponent<StandardObject>();
        PutBeside(bot, soldier, 1.2f);
        float full = standard.Health;
        Aim(bot);
        Input.SetMouseButton(0, true);
        Assert.True(Run.Until(() => { Aim(bot); return standard.Health < full; }, 60));
        Input.SetMouseButton(0, false);
        Assert.Equal(full - 0.25f, (float)standard.Health, 3);   // the soldier's punch
    }

    [Fact]
    public void WithEmptyHandsAClickedWeaponIsGrabbedCarriedAtTheAimAndDroppedWithARightClick() {
        var soldier = StartMatch();
        Run.Frames(60);
        Press(KeyCode.F);   // empty hands
        DropAt("AK-74", soldier);
        var gun = GameObject.Find("AK-74").GetComponent<Rigidbody2D>();
        PutBeside(gun, soldier, 4f);
        Run.Frames(60);   // lying on the ground
        Assert.True(Run.Until(() => { Aim(gun); return soldier.GetComponent<GostekUse>().CanUse(); }, 60));
        Input.SetMouseButton(0, true);
        Run.Frames(2);
        Input.SetMouseButton(0, false);
        var button = InGameUI.instance.buttons.Single().button;   // shown over the weapon: a click on it grabs
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(button.gameObject);
        button.onClick.Invoke();
        var grab = soldier.GetComponent<GostekGrab>();
        Assert.True(Run.Until(grab.IsGrabbing, 120));   // a dash to it, then the grab

        // Carried where the soldier aims, below his middle as well as above, until let go with the "Jets" action.
        foreach (var aim in new[] { new Vector3(2f, 0.5f), new Vector3(1f, 3f) }) {
            for (int i = 0; i < 90; i++) {
                Input.SetMousePosition(Camera.main.WorldToScreenPoint(soldier.transform.position + aim));
                Run.Frames(1);
            }
            Assert.Same(gun, grab.GetGrabbedBody());
            Assert.InRange(((Vector2)(gun.transform.position - soldier.transform.position - aim)).magnitude, 0f, 1f);
        }
        Input.SetMouseButton(1, true);
        Run.Frames(2);
        Input.SetMouseButton(1, false);
        Assert.True(Run.Until(() => !grab.IsGrabbing(), 120));
        Assert.Null(gun.transform.parent);
    }

    [Fact]
    public void TheHudShowsTheSoldiersHealthAmmoAndJetsAsTheyChange() {
        var soldier = StartMatch();
        var hud = HUD.instance;
        var weapon = soldier.GetComponent<GostekWeapon>().weapon;
        Run.Frames(60);
        Assert.True(hud.isActiveAndEnabled && hud.health.enabled && hud.ammo.enabled && hud.jets.enabled);
        Assert.Equal("100", hud.health.text);
        Assert.Equal(weapon.GetAmmoCount().ToString(), hud.ammo.text);
        Assert.Equal("100", hud.jets.text);

        DropAt("MedkitDrop", soldier);   // health up to twice the default
        Input.SetMouseButton(0, true);   // a shot or more
        Input.SetMouseButton(1, true);   // jets
        Run.Frames(20);
        Input.SetMouseButton(0, false);
        Input.SetMouseButton(1, false);
        Run.Frames(1);
        Assert.Equal("200", hud.health.text);
        Assert.NotEqual(weapon.clipCount.ToString(), hud.ammo.text);
        Assert.Equal(weapon.GetAmmoCount().ToString(), hud.ammo.text);
        Assert.Equal(Mathf.CeilToInt(soldier.GetComponent<GostekMovement>().jetsAmount * 100).ToString(), hud.jets.text);
        Assert.NotEqual("100", hud.jets.text);
    }

    static UnityEngine.UI.Button MenuButton(GameObject panel, string name) => panel.transform.Find(name).GetComponent<UnityEngine.UI.Button>();

    [Fact]
    public void ExitReturnsToTheMenuAndTheNextMatchStartsWithTheGameMenuClosed() {
        StartMatch();
        MenuClick(m => MenuButton(m.mainMenu, "Exit"));
        Assert.True(Run.Until(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == Global.MainMenuScene && Find<MainMenuGeneral>(), 600));
        Assert.False(GameMenu.instance.IsVisible());
        Run.Frames(10);
        Find<MainMenuGeneral>().Play();
        Assert.True(Run.Until(() => Weaponry.showing, 900));
        Assert.False(GameMenu.instance.IsVisible());
        Assert.True(GameMenu.instance.IsFocusOnGame());
    }

    [Fact]
    public void RestartMapLoadsTheSameGameAgain() {
        var soldier = StartMatch();
        var match = Find<Match>();
        string level = Map.instance.mapSettingsName;
        MenuClick(m => MenuButton(m.adminMenu, "RestartMap"));
        Assert.True(Run.Until(() => !match && Find<Match>() && Weaponry.showing, 900));   // the game's start again
        Assert.Equal(level, Map.instance.mapSettingsName);
        Assert.Equal("OneManArmy", Find<Match>().name);
        Assert.False(soldier);
    }

    [Fact]
    public void ASavedConstructLoadsBackOnTheSameGround() {
        var soldier = StartMatch();
        Run.Frames(150);
        Prefabs.instance.Master_InstantiateOnNetwork(new InstantiateParams { prefabName = "MedkitDrop", pos = soldier.transform.position + new Vector3(6f, 3f), ownerId = 65535 });
        string ground = Ground();
        MenuClick(m => MenuButton(m.adminMenu, "SaveConstruction"));   // the local game paused while the menu is open
        Vector3 kit = GameObject.Find("MedkitDrop").transform.position;
        Assert.True(System.IO.File.Exists("construct.json"));
        Map.instance.Generate(Map.RandomSeed + 1);   // other ground meanwhile (a new game's)
        MenuButton(GameMenu.instance.adminMenu, "LoadConstruction").onClick.Invoke();
        Assert.Equal(ground, Ground());
        Assert.Equal(0f, (kit - GameObject.Find("MedkitDrop").transform.position).magnitude, 2);
    }

    [Fact]
    public void F3WritesTheLastSecondsAsAGifFile() {
        StartMatch();
        Run.Frames(120);
        Press(KeyCode.F3);
        string folder = Helper.GetDataPath() + "Gifs";
        Assert.True(Run.Until(() => System.IO.Directory.Exists(folder) && System.IO.Directory.GetFiles(folder, "*.gif").Length == 1, 60));
        byte[] gif = System.IO.File.ReadAllBytes(System.IO.Directory.GetFiles(folder)[0]);
        Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(gif, 0, 6));
        Assert.Equal(Gif.Width, BitConverter.ToUInt16(gif, 6));
        Assert.Equal(Gif.Height, BitConverter.ToUInt16(gif, 8));
        Assert.Equal(0x3B, gif[gif.Length - 1]);
    }

    [Fact]
    public void AnInWorldButtonShowsItsLabelAndIconAndTakesAClick() {
        var soldier = StartMatch();
        bool clicked = false;
        var button = InGameUI.instance.AddButton(soldier.transform, Vector2.up, "Grab button", "Grab", () => clicked = true, null);
        Run.Frames(2);
        Assert.Equal("Grab", button.button.GetComponentInChildren<UnityEngine.UI.Text>().text);
        Assert.True(button.button.transform.Find("Icon").GetComponent<UnityEngine.UI.Image>().enabled);
        Assert.True(button.button.gameObject.activeInHierarchy);
        button.button.onClick.Invoke();
        Assert.True(clicked);
        Assert.True(InGameUI.instance.RemoveButton(button));
    }
}
