/*
 * Shows the game server list on the main menu. Each time the screen is shown it asks PlayFab for
 * current games, one request at a time and only after login. It then rebuilds a scrollable list
 * with a clickable header row and one row per game, and pings every server, writing the times into
 * each game's "Ping" tag and row. Header cells re-sort the stored games and rebuild the rows. Each
 * row keeps a reference to its GameInfo, so clicks, quick join and ping results can find the game
 * or row again.
 */
using System.Collections;
using System.Collections.Generic;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Net;
using System.Linq;
using System;

public class MainMenuGamesList : MonoBehaviour
{
    public ScrollableList gamesList;
    public Text roomsStatusText;

    MainMenuAuth mainMenuAuth;

    public MainMenuPlayer mainMenuPlayer;
    public MainMenuJoin mainMenuJoin;

    /// <summary>
    /// Holds the column last sorted, or that name with "+" after a second click on it; the sort
    /// methods compare it to pick the direction.
    /// </summary>
    string lastSortClicked;
    public List<GameInfo> games;

    /// <summary>
    /// Set while a PlayFab request is in flight so refresh clicks don't send another; both the
    /// result and the error callback clear it.
    /// </summary>
    bool retreiving;

    void Awake()
    {
        roomsStatusText.text = "Retrieving list of game servers...";
    }

    [Beebyte.Obfuscator.SkipRename]
    public void OnMainMenuScreenShow()
    {
        // These must be found before RefreshGames, which calls mainMenuAuth.ShowLogin when not
        // logged in.
        mainMenuAuth = FindObjectOfType<MainMenuAuth>();
        mainMenuJoin = FindObjectOfType<MainMenuJoin>();

        RefreshGames(); //Lists get refreshed every time showed..
    }
    
    public void SetRoomsStatus(int gamesCount, int playersCount)
    {
        // The text comes from the counts PlayFab reports, not from the length of the games list;
        // Helper.GetPluralText supplies the word forms.
        if (gamesCount == 0)
            roomsStatusText.text = "No games found.";
        else
            roomsStatusText.text = playersCount + " " + Helper.GetPluralText("player", playersCount) + " in " + gamesCount + " " + Helper.GetPluralText("game", gamesCount);

        Debug.Log(roomsStatusText.text);
    }

    [Beebyte.Obfuscator.SkipRename]
    public void SortByRegion()
    {
        // Repeated clicks on one column alternate. From null: first click sorts ascending and
        // stores "Region"; second matches "Region", sorts descending and stores "Region+"; third
        // no longer matches, so it sorts ascending and stores "Region" again.
        AddList(lastSortClicked == "Region" ? games.OrderByDescending(si => si.Region).ToList() : games.OrderBy(si => si.Region).ToList());
        ClickSort("Region");
    }

    [Beebyte.Obfuscator.SkipRename]
    public void SortByName()
    {
        AddList(lastSortClicked == "Name" ? games.OrderByDescending(si => si.Tags["Name"]).ToList() : games.OrderBy(si => si.Tags["Name"]).ToList());
        ClickSort("Name");
    }

    [Beebyte.Obfuscator.SkipRename]
    public void SortByLevel()
    {
        AddList(lastSortClicked == "Level" ? games.OrderByDescending(si => si.Tags["Level"]).ToList() : games.OrderBy(si => si.Tags["Level"]).ToList());
        ClickSort("Level");
    }
    [Beebyte.Obfuscator.SkipRename]
    public void SortByGamemode()
    {
        AddList(lastSortClicked == "Gamemode" ? games.OrderByDescending(si => si.Tags["Rules"]).ToList() : games.OrderBy(si => si.Tags["Rules"]).ToList());
        ClickSort("Gamemode");
    }
    [Beebyte.Obfuscator.SkipRename]
    public void SortByModifiers()
    {
        AddList(lastSortClicked == "Modifiers" ? games.OrderByDescending(si => si.Tags["Modifiers"]).ToList() : games.OrderBy(si => si.Tags["Modifiers"]).ToList());
        ClickSort("Modifiers");
    }
    [Beebyte.Obfuscator.SkipRename]
    public void SortByMods()
    {
        AddList(lastSortClicked == "Mods" ? games.OrderByDescending(si => si.Tags["Mods"]).ToList() : games.OrderBy(si => si.Tags["Mods"]).ToList());
        ClickSort("Mods");
    }
    [Beebyte.Obfuscator.SkipRename]
    public void SortByPlayers()
    {
        // Players starts descending, so the fullest games come first on the first click, and flips
        // on the next.
        AddList(lastSortClicked == "Players" ? games.OrderBy(si => si.PlayerUserIds.Count).ToList() : games.OrderByDescending(si => si.PlayerUserIds.Count).ToList());
        ClickSort("Players");
    }
    [Beebyte.Obfuscator.SkipRename]
    public void SortByPing()
    {
        // Ping starts descending and flips on the next click, like Players.
        AddList(lastSortClicked == "Ping" ? games.OrderBy(si => si.Tags["Ping"]).ToList() : games.OrderByDescending(si => si.Tags["Ping"]).ToList());
        ClickSort("Ping");
    }

    /// <summary>
    /// The sort methods pass a new sorted copy, so games keeps its server order and the row-to-game
    /// references stay valid.
    /// </summary>
    void AddList(List<GameInfo> list)
    {
        gamesList.Clear();

        // The first row added after Clear becomes the header; the game rows follow in the order of
        // the list.
        SetupTopBar(gamesList.Add());
        foreach (var item in list)
        {
            SetGameItemTexts(gamesList.Add(), item);
            Debug.Log(item.Tags["Name"] + " " + GetGameIP(item));
        }
    }

    void ClickSort(string name)
    {
        // A second click on the same column stores the name with "+", so a third click counts as a
        // new column and sorts ascending again.
        if(lastSortClicked == name)
        {
            lastSortClicked = name + "+";
        }
        else
        {
            lastSortClicked = name;
        }
    }

    /// <summary>
    /// Returns early on a null row. Otherwise every tag read below must exist in game.Tags, because
    /// the dictionary indexer throws on a missing key.
    /// </summary>
    public static void SetGameItemTexts(GameObject gameItem, GameInfo game)
    {
        if (gameItem == null)
            return;

        gameItem.transform.Find("Region").gameObject.GetComponentInChildren<Text>().text = game.Region.ToString();
        gameItem.transform.Find("Name").gameObject.GetComponentInChildren<Text>().text = game.Tags["Name"];
        // Shows the current player count against the MaxPlayers tag, e.g. 3 players and a tag of
        // "8" give "3/8".
        gameItem.transform.Find("Players").gameObject.GetComponentInChildren<Text>().text = game.PlayerUserIds.Count + "/" + game.Tags["MaxPlayers"];
        gameItem.transform.Find("Gamemode").gameObject.GetComponentInChildren<Text>().text = game.Tags["Rules"];
        gameItem.transform.Find("Modifiers").gameObject.GetComponentInChildren<Text>().text = game.Tags["Modifiers"];
        gameItem.transform.Find("Mods").gameObject.GetComponentInChildren<Text>().text = game.Tags["Mods"];
        gameItem.transform.Find("Level").gameObject.GetComponentInChildren<Text>().text = game.Tags["Level"];
        gameItem.transform.Find("Ping").gameObject.GetComponentInChildren<Text>().text = game.Tags["Ping"];

        // Stores the GameInfo on the row; FindGameItemInList and OnGameItemClick rely on it to map
        // rows back to games by reference.
        TagObject tag = gameItem.GetComponent<TagObject>();
        if (tag == null)
            tag = gameItem.AddComponent<TagObject>();
        tag.tagObject = game;
    }

    /// <summary>
    /// Scans the rows for one tagged with this exact GameInfo instance; returns null when no row
    /// has it, such as the header row.
    /// </summary>
    public GameObject FindGameItemInList(GameInfo game)
    {
        foreach(RectTransform item in gamesList.items)
        {
            TagObject tag = item.GetComponent<TagObject>();
            if (tag && tag.tagObject == game)
                return item.gameObject;
        }
        return null;
    }

    void SetupTopBar(GameObject item)
    {
        // Disabling the Toggle and Image keeps the header from being selected or drawn as a game
        // row.
        item.GetComponent<Toggle>().enabled = false;
        item.GetComponent<Image>().enabled = false;

        // Each header cell gets a Button wired to its column's sort method; the sort methods
        // rebuild the list, which creates a new header each time.
        item.transform.Find("Region").gameObject.AddComponent<Button>().onClick.AddListener(SortByRegion);
        item.transform.Find("Name").gameObject.AddComponent<Button>().onClick.AddListener(SortByName);
        item.transform.Find("Players").gameObject.AddComponent<Button>().onClick.AddListener(SortByPlayers);
        item.transform.Find("Gamemode").gameObject.AddComponent<Button>().onClick.AddListener(SortByGamemode);
        item.transform.Find("Modifiers").gameObject.AddComponent<Button>().onClick.AddListener(SortByModifiers);
        item.transform.Find("Mods").gameObject.AddComponent<Button>().onClick.AddListener(SortByMods);
        item.transform.Find("Level").gameObject.AddComponent<Button>().onClick.AddListener(SortByLevel);
        item.transform.Find("Ping").gameObject.AddComponent<Button>().onClick.AddListener(SortByPing);

        item.transform.Find("Region").gameObject.GetComponentInChildren<Text>().fontStyle = FontStyle.BoldAndItalic;
        item.transform.Find("Name").gameObject.GetComponentInChildren<Text>().fontStyle = FontStyle.BoldAndItalic;
        item.transform.Find("Players").gameObject.GetComponentInChildren<Text>().fontStyle = FontStyle.BoldAndItalic;
        item.transform.Find("Gamemode").gameObject.GetComponentInChildren<Text>().fontStyle = FontStyle.BoldAndItalic;
        item.transform.Find("Modifiers").gameObject.GetComponentInChildren<Text>().fontStyle = FontStyle.BoldAndItalic;
        item.transform.Find("Mods").gameObject.GetComponentInChildren<Text>().fontStyle = FontStyle.BoldAndItalic;
        item.transform.Find("Level").gameObject.GetComponentInChildren<Text>().fontStyle = FontStyle.BoldAndItalic;
        item.transform.Find("Ping").gameObject.GetComponentInChildren<Text>().fontStyle = FontStyle.BoldAndItalic;
    }

    void RefreshGames()
    {
        // Not logged in sends the player to the login screen instead of querying PlayFab.
        if (!Net.IsAuthenticated)
        {
            Debug.Log("CheckLobby: Not logged in");
            mainMenuAuth.ShowLogin();
            return;
        }

        if (retreiving) 
            return;

        GetCurrentGames();
    }

    void GetCurrentGames()
    {
        // The flag is set before the call so it stays set until GotCurrentGames or OnPlayFabError
        // runs.
        retreiving = true;
        PlayFab.PlayFabClientAPI.GetCurrentGames(CurrentGames(), GotCurrentGames, OnPlayFabError);
    }

    /// <summary>The request for the games the list shows.</summary>
    public static CurrentGamesRequest CurrentGames()
    {
        // Asks for games in the Singapore region under build version "default", narrowed by the
        // tag filter below.
        return new CurrentGamesRequest()
        {
                BuildVersion = "default",
                GameMode = null,
                Region = Region.Singapore,
                TagFilter = new CollectionFilter()
                {
                    Includes = new List<Container_Dictionary_String_String>()
                    {
                        new Container_Dictionary_String_String()
                        {
                            // Only servers whose "Build" tag equals this client's version are
                            // listed; Excludes is left empty.
                            Data = new Dictionary<string, string>()
                            {
                                { "Build", SystemFunctions.GetVersion() }
                            }
                        }
                    },
                    Excludes = new List<Container_Dictionary_String_String>()
                }
            };
    }

    private void GotCurrentGames(CurrentGamesResult result)
    {
        retreiving = false;

        // The stored list is replaced on every result, and all later sorting, joining and pinging
        // works on it.
        games = result.Games;

        AddList(games);

        SetRoomsStatus(result.GameCount, result.PlayerCount);

        // Rows are built before pinging so SetPing can find and update each row's Ping cell.
        PingAll();
    }

    public void OnPlayFabError(PlayFabError obj)
    {
        retreiving = false;

        Authenticator.OnStaticPlayFabError(obj);
    }

    [Beebyte.Obfuscator.SkipRename]
    public void OnGameItemClick()
    {
        foreach(RectTransform item in gamesList.items)
        {
            // Joins whichever row the EventSystem has as selected when the click arrives.
            if (EventSystem.current.currentSelectedGameObject == item.gameObject)
            {
                Join(item.GetComponent<TagObject>().tagObject as GameInfo);
            }
        }
    }

    public void Join(GameInfo game)
    {
        if (game == null)
            return;

        // Uses the IPv4 address when there is one, else IPv6; ServerPort is read through Value and
        // narrowed to ushort.
        mainMenuJoin.JoinGame(IPAddress.Parse(GetGameIP(game)), (ushort)game.ServerPort.Value);
    }

    [Beebyte.Obfuscator.SkipRename]
    public void QuickJoin()
    {
        if (!Net.IsAuthenticated)
        {
            Debug.Log("JoinRandom: Not logged in");
            mainMenuAuth.ShowLogin();
            return;
        }

        // With no list yet, or an empty one, quick join does nothing.
        if (games == null || games.Count == 0)
        {
            return;
        }

        // Takes games in order of the Ping tag and joins the first with at least one player; if
        // none have players, nothing is joined.
        foreach (var item in games.OrderBy(si => si.Tags["Ping"]).ToList())
        {
            if (item.PlayerUserIds.Count > 0)
            {
                Join(item);
                return;
            }
        }
    }

    [Beebyte.Obfuscator.SkipRename]
    public void OnRefreshClick()
    {
        RefreshGames();
    }

    public string GetGameIP(GameInfo game)
    {
        // IPv4 wins whenever it is non-empty; Ping and Join both use this choice.
        if (!string.IsNullOrEmpty(game.ServerIPV4Address))
        {
            return game.ServerIPV4Address;
        }
        return game.ServerIPV6Address;
    }

    public void PingAll()
    {
        foreach(GameInfo game in games)
        {
            // Each game shows 9999 until its ping returns; a reply slower than five seconds leaves
            // that value in place.
            SetPing(game, 9999);

            MEC.Timing.RunCoroutine(Ping(GetGameIP(game)));
        }
    }

    IEnumerator<float> Ping(string address)
    {
        Debug.Log("Pinging " + address);
        float begin = Time.realtimeSinceStartup;
        UnityEngine.Ping p = new UnityEngine.Ping(address);

        // Waits in real time, not game time, and gives up after five seconds without reporting a
        // result.
        while (!p.isDone && Time.realtimeSinceStartup - begin < 5f)
        {
            yield return float.NegativeInfinity;
        }

        // Only a finished ping is reported, so a timeout leaves the earlier 9999.
        if (p.isDone)
        {
            PingFinished(address, p.time);
        }
    }

    void PingFinished(string address, float time)
    {
        Debug.Log("Got ping " + address + " time " + time + "ms");

        foreach(GameInfo game in games)
        {
            // Every game on the same host gets the time, matched against both addresses, as pings
            // are keyed by address rather than by game.
            if (game.ServerIPV4Address == address || game.ServerIPV6Address == address)
                SetPing(game, Mathf.RoundToInt(time));
        }
    }

    void SetPing(GameInfo g, int ping)
    {
        g.Tags["Ping"] = Mathf.RoundToInt(ping).ToString();

        // A game with no row, for example after the list was rebuilt, only gets its tag updated.
        GameObject i = FindGameItemInList(g);

        if (i)
            i.transform.Find("Ping").gameObject.GetComponentInChildren<Text>().text = g.Tags["Ping"];
    }
}
