/*
 * Reads and writes a small text file holding the game version and two site addresses. It also
 * compares version strings and downloads files through coroutines, handing each result to a
 * callback. The file has one item per line: version, update site, bot site, and the save adds the
 * Unity version. Awake loads the file first, so values read from it replace whatever was set
 * before.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using DarkRift;

public class Update : MonoBehaviour
{
    public string versionFile = "version.txt";
    public string updateWebsite;
    public string botWebsite;
    [HideInInspector]
    public string fetchedVersion;
    [HideInInspector]
    public bool isTest;

    Lobby lobby;

    void Awake()
    {
        LoadUpdateFile();
        isTest = Global.Test;
        lobby = GetComponent<Lobby>();
    }

    void Start()
    {
        if (!Global.Security_Checks)
            Debug.LogWarning("************ SECURITY CHECKS OFF ************");
    }

    public void SaveUpdateFile()
    {
        File.WriteAllText(versionFile, SystemFunctions.GetVersion() + "\n" + updateWebsite + "\n" + botWebsite + "\n" + Application.unityVersion);
    }

    public void LoadUpdateFile()
    {
        if (File.Exists(versionFile))
        {
            StreamReader reader = new StreamReader(versionFile);
            // Only the first three lines are read; the Unity version written by the save is
            // ignored.
            fetchedVersion = reader.ReadLine();
            updateWebsite = reader.ReadLine();
            botWebsite = reader.ReadLine();
            reader.Close();
        }
    }

    public void CheckLobby(Action callback, Action error)
    {
        // With no bot site the error callback is called at once, in the same frame.
        if (!String.IsNullOrEmpty(botWebsite))
            StartCoroutine(lobby.GetGamesFile(botWebsite + "/games.json", callback, error));
        else
            error();
    }

    public void ExitAndOpenBrowser()
    {
        Helper.OpenURL(updateWebsite);
        MainMenuGeneral.ExitGame();
    }

    public int CompareVersion(string Version1, string Version2)
    {
        Regex r = new Regex(@"([\d]+)");
        MatchCollection v1 = r.Matches(Version1);
        MatchCollection v2 = r.Matches(Version2);

        // Only the first three numbers are compared, and only as many as the shorter string has.
        // For example, "1.2.10" against "1.2.9" gives 1, while "1.2" against "1.2.5" gives 0.
        int parts = Math.Min(3, Math.Min(v1.Count, v2.Count));

        for (int i = 0; i < parts; ++i)
        {
            if (Convert.ToInt32(v1[i].Value) > Convert.ToInt32(v2[i].Value))
                return 1;
            else if (Convert.ToInt32(v1[i].Value) < Convert.ToInt32(v2[i].Value))
                return -1;
        }

        return 0;
    }

    public void GetTextFromWWW(string website, Action<string> callback)
    {
        Debug.Log("Downloading file: " + website);
        StartCoroutine(GetFile(website, callback, null));
    }

    public void GetDataFromWWW(string website, Action<byte[]> callback)
    {
        Debug.Log("Downloading file: " + website);
        StartCoroutine(GetFile(website, null, callback));
    }

    IEnumerator GetFile(string website, Action<string> textCallback, Action<byte[]> dataCallback)
    {
        UnityWebRequest www = null;

        try
        {
            www = UnityWebRequest.Get(website);
        }
        catch (Exception exc)
        {
            Debug.LogError("URL: " + website + " ERROR: " + exc.Message);
        }

        // If the request cannot be created, the error is logged and neither callback is called.
        if (www == null)
            yield break;

        yield return www.SendWebRequest();

        // Failed requests only log a warning, so the caller's callback never runs for them.
        if (www.isNetworkError || www.isHttpError)
        {
            Debug.LogWarning(website + " : " + www.error);
        }
        else
        {
            //Binary method
            if (dataCallback != null)
                dataCallback(www.downloadHandler.data);

            //Text method
            if (textCallback != null)
                textCallback(www.downloadHandler.text);
        }
    }
}
