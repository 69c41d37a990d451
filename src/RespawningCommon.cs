/*
 * Schedules respawns and picks respawn positions for a game mode that must first assign the static
 * setup. A death goes through StandardOnDied, which records where and when the body fell, detaches
 * the controls and then either requests a spawn from the Respawning component or shows the
 * weaponry screen first; joins go through StandardOnJoined and a delayed join coroutine.
 * SpawnPlayer sets Player.waitingForSpawn and NullControls clears it, so one death yields one
 * Respawn request. The position helpers filter waypoints by map barriers and reachability, then
 * cast ground-layer rays from alive players to prefer points nobody can see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MEC;
using UnityEngine;

public static class RespawningCommon
{
    /// <summary>
    /// Must be assigned before the spawn and timing methods run, since they read respawning, teams,
    /// showWeaponry and GetRespawnTime from it without null checks.
    /// </summary>
    public static Setup setup;

    public struct Setup
    {
        public Respawning respawning;
        public Teams teams;
        public bool showWeaponry;
        /// <summary>
        /// Invoked on each death and again in GetTimeRemaining, so the respawn time may differ
        /// between calls.
        /// </summary>
        public Func<float> GetRespawnTime;
    }

    public static void SpawnPlayer(Player player, float secs)
    {
        // Blocks a second Respawn request while one is pending; in this code the flag is cleared
        // again by NullControls.
        if (player.waitingForSpawn)
            return;

        player.waitingForSpawn = true;

        int team = (int)player.props["team"];

        ShowRespawnText(player, secs);

        // The team index wraps over the configured teams, so team 3 with 2 teams uses the prefab
        // of teams[1].
        setup.respawning.Respawn(setup.teams.teams[team % setup.teams.teams.Count].playerPrefab, team, player.id, secs);
    }

    public static void PlayerJoin(Player player, float delaySecs)
    {
        Timing.RunCoroutine(Delayed_PlayerJoin(player, delaySecs), Segment.FixedUpdate);
    }

    public static void PlayerSpawnWithWeaponry(Player player, float weaponryAfterSecs, float delaySecs)
    {
        Timing.RunCoroutine(Delayed_PlayerSpawnWithWeaponry(player, weaponryAfterSecs, delaySecs), Segment.FixedUpdate);
    }

    public static void NullControls(Controls controls, float delay = 0.1f)
    {
        controls.player.waitingForSpawn = false;
        // The wait is half the respawn delay but at least 0.1 s: a 6 s delay unassigns the
        // controls after 3 s, and a 0.1 s delay after 0.1 s.
        Timing.RunCoroutine(Delayed_ControlsNull(controls, Mathf.Max(0.1f, delay * 0.5f)), Segment.FixedUpdate);
    }

    public static void StandardOnDied(Player player)
    {
        // Stores the body position raised by the collider's half-height.
        // GetCloseNonVisibleWaypointRespawn reads it later as its search origin, and timeOnDeath
        // feeds GetTimeRemaining.
        player.positionOnDeath = (Vector2)(player.controlled.transform.position + new Vector3(0, player.controlled.GetComponent<Collider2D>().bounds.extents.y, 0));
        player.timeOnDeath = Time.time;

        float secs = setup.GetRespawnTime();

        NullControls(player.controlled, secs);

        // Local players see weaponry after half the delay but not before 3 s, so 10 s gives 5 s.
        // Bots, and everyone when weaponry is off, respawn directly. A player that is neither
        // local nor a bot gets nothing scheduled here while weaponry is in use.
        if (player.IsLocal() && UsesWeaponry())
            PlayerSpawnWithWeaponry(player, Mathf.Max(3, secs / 2), secs);
        else if (player.IsBot() || !UsesWeaponry())
            SpawnPlayer(player, secs);
    }

    public static void StandardOnJoined(Player player, float joinDelaySecs)
    {
        // On the local host the bots are joined as well, and a call with no player joins only the
        // bots.
        if (Net.IsLocalhost || player == null)
            SpawnBots(joinDelaySecs);

        if (player)
            PlayerJoin(player, joinDelaySecs);
    }

    public static float GetTimeRemaining(Player player)
    {
        // A pending Respawn entry wins; otherwise the remaining time is estimated from the
        // recorded death time.
        var res = setup.respawning.GetActiveRespawn(player);
        if (res != null)
            return res.GetTimeRemaining();

        // A player who has never died has timeOnDeath 0 and waits nothing.
        if (player.timeOnDeath <= 0)
            return 0;

        // For example, a 5 s respawn time and a death 2 s ago gives 3 s.
        return setup.GetRespawnTime() - Mathf.Max(0, Time.time - player.timeOnDeath);
    }

    private static void SpawnBots(float delay)
    {
        foreach (Player bot in Players.instance.GetBots())
            PlayerJoin(bot, delay);
    }

    private static void ShowRespawnText(Player player, float secs)
    {
        // Waits of 1 s or less show no countdown, and only the local player's HUD shows it.
        if (secs > 1 && HUD.instance && player.IsLocal())
            HUD.instance.Powerup("Respawn in...", secs);
    }

    private static IEnumerator<float> Delayed_PlayerJoin(Player player, float delaySecs)
    {
        ShowRespawnText(player, delaySecs);
        yield return Timing.WaitForSeconds(delaySecs);

        // A local player with weaponry on waits here until the screen closes and is not spawned by
        // this coroutine; bots and players without weaponry spawn after the delay.
        if (player.IsLocal() && UsesWeaponry())
        {
            Weaponry.instance.Show();
            while (Weaponry.showing)
                yield return Timing.WaitForOneFrame;
        }

        if (!UsesWeaponry() || player.IsBot())
            SpawnPlayer(player, 0.1f);
    }

    private static IEnumerator<float> Delayed_PlayerSpawnWithWeaponry(Player player, float weaponryAfterSecs, float delaySecs)
    {
        ShowRespawnText(player, delaySecs);
        // Clamps the first wait so both waits add up to delaySecs: with weaponryAfterSecs 3 and
        // delaySecs 2, it waits 2 s, shows the screen and waits 0 s more.
        weaponryAfterSecs = Mathf.Min(weaponryAfterSecs, delaySecs);
        yield return Timing.WaitForSeconds(weaponryAfterSecs);

        // With no HUD the screen is not shown, but the spawn below still waits on
        // Weaponry.showing.
        if (player.IsLocal() && Weaponry.instance && !Global.NoHUD)
            Weaponry.instance.Show();

        yield return Timing.WaitForSeconds(delaySecs - weaponryAfterSecs);

        while (Weaponry.showing)
            yield return Timing.WaitForOneFrame;

        SpawnPlayer(player, 0.1f);
    }

    private static IEnumerator<float> Delayed_ControlsNull(Controls controls, float waitSecs)
    {
        yield return Timing.WaitForSeconds(waitSecs);

        // The controls may have been destroyed during the wait, and Unity's null check skips them
        // then.
        if (controls)
            controls.Master_AssignPlayer(null);
    }

    private static bool UsesWeaponry()
    {
        // Uses Unity's object-to-bool test, so a destroyed Weaponry instance counts as off.
        return setup.showWeaponry && Weaponry.instance;
    }

    public static Vector2 GetNonVisibleWaypointRespawn(string prefabName, Player player, int team)
    {
        // Only grounded waypoints between the barrier targets are considered; the map center is
        // the fallback.
        List<Waypoint> waypoints = GetWaypointsWithinBarriers(0, 0, true);
        if (waypoints.Count == 0)
            return Map.instance.bounds.center;

        return GetRandomWaypointNonVisible(waypoints, Players.instance.GetAlive());
    }

    public static Vector2 GetTeamWaypointRespawn(string prefabName, Player player, int team)
    {
        List<Waypoint> waypoints = GetWaypointsWithinBarriers(0, 0, true);
        if (waypoints.Count == 0)
            return Map.instance.bounds.center;

        // Team 0 takes waypoints in the leftmost quarter of the map width, and any other team the
        // rightmost quarter: with center x 0 and extents.x 100, team 0 needs x < -50 and the
        // others need x > 50.
        List<Waypoint> targets = waypoints.Where(w => (w.transform.position.x < Map.instance.bounds.center.x - Map.instance.bounds.extents.x / 2 && team == 0) ||
                                                       (w.transform.position.x > Map.instance.bounds.center.x + Map.instance.bounds.extents.x / 2 && team != 0)).ToList();
        if (targets.Count == 0)
            return Map.instance.bounds.center;

        return targets[Maths.Random(targets.Count)].transform.position;
    }

    public static Vector2 GetCloseNonVisibleWaypointRespawn(string prefabName, Player player, int team)
    {
        //get all waypoints
        WaypointManager waypointManager = WaypointManager.instance;

        if (waypointManager.waypoints.Count == 0)
            return Vector2.zero;

        //alive players
        var players = Players.instance.GetAlive();

        //no other player is alive
        if (players.Count == 0)
            return GetRandomWaypoint();

        //no position of the killed player, choose a random player's position temporary as the killed player position
        if (player.positionOnDeath.sqrMagnitude < 0.01f)
        {
            // A near-zero death position is treated as unset and replaced by a random alive
            // player's position.
            player.positionOnDeath = players[Maths.Random(players.Count)].transform.position;

            //everyone is at the same place, maybe. pick center of the map
            if (player.positionOnDeath.sqrMagnitude < 0.01f)
                player.positionOnDeath = Map.instance.bounds.center;
        }

        // Starts 10 units above the death point with random jitter, then shifts by 0.7 of a screen
        // width: rightward when left of the map center, leftward otherwise.
        Vector2 startPos = player.positionOnDeath + Maths.GetRandomVector(Vector2.one * 5) + new Vector2(0, 10);
        if (startPos.x < Map.instance.bounds.center.x)
            startPos.x += GameCamera.worldScreenWidth * 0.7f;
        else
            startPos.x -= GameCamera.worldScreenWidth * 0.7f;

        // The counter is static and shared, so it must be reset before each search, or an earlier
        // walk would shorten this one.
        recurseCounter = 0;
        return SeekNonVisibleWaypoint(waypointManager.waypoints, WaypointManager.instance.FindClosestWaypointFromList(startPos, GetWaypointsWithinBarriers(0, 0, true), false), players);
    }

    public static Vector2 SeekNonVisibleWaypoint(List<Waypoint> ways, Waypoint point, List<Player> players)
    {
        recurseCounter++;

        // After 15 steps, or with no start waypoint, it falls back to random hidden picks.
        if (recurseCounter > 15 || point == null)
            return GetRandomWaypointNonVisible(ways, players);

        // A visible point hands off to a randomly chosen connected waypoint, so this becomes a
        // random walk that stops at the first hidden point.
        if (DoesSomebodySeePoint(point.GetGroundPos() + adjustment, players))
        {
            var conns = new List<Waypoint.Connection>(point.connections.Count);
            foreach (var conn in point.connections)
                conns.Add(conn);

            if (conns.Count == 0)
                return GetRandomWaypointNonVisible(ways, players);

            return SeekNonVisibleWaypoint(ways, conns[Maths.Random(conns.Count)].waypoint, players);
        }

        return point.GetGroundPos() + adjustment;
    }

    public static bool DoesSomebodySeePoint(Vector2 point, List<Player> players)
    {
        // A player sees the point when no ground-layer collider lies between the player's body and
        // the point. An empty player list gives false.
        foreach (var player in players)
        {
            // The direction starts at the controlled body, where the ray is cast from.
            var dir = point - player.controlled.transform.position.AsVector2();
            // The returned value is used as the ray length, so ground lying beyond the point is
            // not counted.
            var dist = Maths.Normalize(ref dir);

            //let's check if any player can see this point
            if (Physics2D.RaycastNonAlloc(player.controlled.transform.position, dir, PhysUtils.colResults, dist, Map.instance.groundLayer) == 0)
                return true;
        }

        return false;
    }

    public static Vector2 GetRandomWaypoint()
    {
        List<Waypoint> waypoints = GetWaypointsWithinBarriers();
        // Ignores visibility and may include airborne waypoints, because the default arguments do
        // not require ground.
        return GetWaypointPoint(waypoints[Maths.Random(waypoints.Count)]);
    }

    public static Vector2 GetWaypointPoint(Waypoint way)
    {
        return way.GetGroundPos() + adjustment;
    }

    public static Vector2 GetRandomWaypointNonVisible(List<Waypoint> ways, List<Player> controllers)
    {
        // Makes up to 10 random tries, testing visibility at the waypoint's transform but
        // returning its ground position; after 10 visible picks it returns any waypoint.
        for (int t = 0; t < 10; ++t)
        {
			Waypoint way = ways[Maths.Random(ways.Count)];
			if (!DoesSomebodySeePoint(way.transform.position, controllers))
				return way.GetGroundPos() + adjustment;
        }
		
        return GetRandomWaypoint();
    }

    public static List<Waypoint> GetWaypointsWithinBarriers(float leftOffset = 0, float rightOffset = 0, bool onground = false)
    {
        WaypointManager waypointManager = WaypointManager.instance;
        MapBarriers barriers = Map.instance.GetComponent<MapBarriers>();
        // Fewer than two barriers count as no barriers at all, which also turns off the barrier
        // filter in the enclosure check.
        if (barriers.barriers.Count < 2)
            barriers = null;

        List<Waypoint> targets = new List<Waypoint>();
        // Without two barrier targets, every active, non-enclosed waypoint is kept and the offsets
        // and onground flag are ignored.
        if (barriers == null || barriers.targets.Count < 2)
        {
            foreach (Waypoint waypoint in waypointManager.waypoints)
            {
                if (waypoint.gameObject.activeSelf && !IsWaypointEnclosed(waypoint, barriers))
                    targets.Add(waypoint);
            }
        }
        else
        {
            foreach (Waypoint waypoint in waypointManager.waypoints)
            {
                // X must lie strictly between the first and second target, each moved by its
                // offset.
                if (waypoint.gameObject.activeSelf &&
                    waypoint.transform.position.x > barriers.targets[0].x + leftOffset &&
                    waypoint.transform.position.x < barriers.targets[1].x + rightOffset &&
                    (!onground || waypoint.p.grounded) &&
                    !IsWaypointEnclosed(waypoint, barriers))
                {
                    targets.Add(waypoint);
                }
            }
        }

        return targets;
    }

    public static Vector2 GetRespawnObjectRespawn(string prefabName, Player player, int team)
    {
        //just put it in the center of the map
        return Map.instance.bounds.center;
    }

    //This does depth-first searching, and sees if it'll reach another area
    //If it does, then the waypoint isn't a dead-end
    public static bool IsWaypointEnclosed(Waypoint waypoint, MapBarriers barriers)
    {
        List<Waypoint> traversed = new List<Waypoint>();
        // A waypoint is enclosed when a search through active connections inside the barriers
        // cannot reach more than 10 distinct waypoints.
        return !_DoesItReachNumberOfConnections(waypoint, traversed, 10, barriers);
    }

    private static bool _DoesItReachNumberOfConnections(Waypoint waypoint, List<Waypoint> traversed, int minimum, MapBarriers barriers)
    {
        // On maps with 10 or fewer waypoints, every waypoint counts as open.
        if (WaypointManager.instance.waypoints.Count <= minimum)
            return true;

        traversed.Add(waypoint);

        // The traversed list is shared across branches, so this counts every waypoint visited so
        // far rather than path depth; the 11th distinct waypoint ends the search with true.
        if (traversed.Count > minimum)
            return true;

        foreach (var connection in waypoint.connections)
        {
            if (connection.waypoint.gameObject.activeSelf && !traversed.Contains(connection.waypoint))
            {
                if (barriers == null || barriers.IsPointWithin(connection.waypoint.transform.position))
                {
                    if (_DoesItReachNumberOfConnections(connection.waypoint, traversed, minimum, barriers))
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// One unit above a waypoint's ground position; it is added to the spawn points returned here.
    /// </summary>
    private static Vector2 adjustment = new Vector2(0, 1);
    /// <summary>
    /// Step count of the current SeekNonVisibleWaypoint walk, reset by
    /// GetCloseNonVisibleWaypointRespawn.
    /// </summary>
    private static int recurseCounter;
}
