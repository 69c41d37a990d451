/*
 * Server-browser data for the menu. Regions are downloaded as JSON into a list, and the games list
 * is rebuilt after a download succeeds. Each game is then pinged through MEC coroutines, and the
 * results are written back into the shared games list. pingsDirty is cleared when a ping round
 * starts and set again as each reply arrives, so a caller can poll it to see when ping values have
 * changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using MEC;

public class Lobby : MonoBehaviour {
    [Serializable]
    public class Region {
        public string code;
        public string address;
        public int masterPeerCount;
        public int peerCount;
        public int gameCount;
    }
    [Serializable]
    public class Game {
        public string name;
        public string region;
        public int playerCount;
        public int maxPlayers;
        public string address;
        public ushort port;
        public string level;
        public string gamemode;
        public string modifiers;
        public string mod;
        public int ping;
    }

    [HideInInspector]
    public List<Region> regions;
    [HideInInspector]
    public List<Game> games;

    private bool gettingRegionsFiles;
    private bool gettingGamesFile;

    [HideInInspector]
    public bool pingsDirty;

    /// <summary>
    /// Return region found by name or NULL
    /// </summary>
    public Region GetRegionByName(string name) {
        name = name.ToLower();
        foreach (var region in regions) {
            if (region.code.ToLower() == name) {
                return region;
            }
        }
        return null;
    }

    /// <summary>
    /// Loads a file that has all existing master regions in JSON format
    /// </summary>
    public IEnumerator GetRegionsFile(string url) {
        // The flag is set for the whole download and cleared after it, whether the request failed
        // or succeeded.
        if (gettingRegionsFiles) {
            yield return null;
        }
        gettingRegionsFiles = true;
        Global.DebugLog("Getting regions file from ..." + url);
        UnityWebRequest www = UnityWebRequest.Get(url);
        yield return www.SendWebRequest();
        if (www.isNetworkError || www.isHttpError) {
            Debug.LogWarning(www.error);
        }
        else {
            string str = www.downloadHandler.text;
            // An empty body leaves the previous regions list untouched.
            if (!string.IsNullOrEmpty(str)) {
                regions = JsonHelper.FromJson<Region>(str).ToList();
                Global.DebugLog("Found " + regions.Count + " regions");
            }
        }
        gettingRegionsFiles = false;
    }

    /// <summary>
    /// Requests the games file, then fills the games list with the known servers and pings them
    /// </summary>
    public IEnumerator GetGamesFile(string url, Action callback, Action errorCallback) {
        if (gettingGamesFile) {
            yield return null;
        }
        gettingGamesFile = true;
        Global.DebugLog("Getting games file from... " + url);
        UnityWebRequest www = UnityWebRequest.Get(url);
        yield return www.SendWebRequest();
        if (www.isNetworkError || www.isHttpError) {
            errorCallback();
            Debug.LogWarning(www.error);
        }
        else {
            games = new List<Game>();
            Game testGame = new Game {
                region = "EU",
                name = "Dev Testing Grounds",
                level = "Jarhead",
                address = "203.0.113.10",
                port = 4296,
                playerCount = 0
            };
            games.Add(testGame);
            if (Global.Debug) {
                Game localGame = new Game {
                    region = "EU",
                    name = "Localhost",
                    level = "Jarhead",
                    address = "127.0.0.1",
                    port = 4296,
                    playerCount = 0
                };
                games.Add(localGame);
            }
            PingAll();
        }
        if (callback != null) {
            callback();
        }
        gettingGamesFile = false;
    }

    /// <summary>
    /// Each game gets 9999 as a placeholder, so servers that never answer keep sorting as the
    /// slowest. One ping coroutine is started per game.
    /// </summary>
    public void PingAll() {
        pingsDirty = false;
        foreach (var game in games) {
            game.ping = 9999;
            Timing.RunCoroutine(Ping(game.address));
        }
    }
    /// <summary>
    /// Polls the ping once per frame. It gives up after 5 seconds of real time without reporting
    /// anything, which leaves the 9999 placeholder in place.
    /// </summary>
    private IEnumerator<float> Ping(string address) {
        float begin = Time.realtimeSinceStartup;
        Ping p = new Ping(address);
        while (!p.isDone && Time.realtimeSinceStartup - begin < 5) {
            yield return float.NegativeInfinity;
        }
        if (p.isDone) {
            PingFinished(address, p.time);
        }
    }
    /// <summary>
    /// Every game sharing the address is updated, so two entries on one host both receive the same
    /// reply.
    /// </summary>
    private void PingFinished(string address, float time) {
        foreach (var game in games) {
            if (game.address == address) {
                game.ping = Mathf.RoundToInt(time);
                pingsDirty = true;
            }
        }
    }
}
