/*
 * Boots a dedicated server from the main menu: once external authentication succeeds, it either
 * loads the first map of the cycle directly or, with the patcher enabled, first runs the
 * self-patcher and waits for it to finish. Authentication failures are passed on to MainMenuAuth.
 */
using MEC;
using PlayFab;
using PlayFab.ClientModels;
using SimplePatchToolUnity;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.SocialPlatforms.Impl;

public class DedicatedServerMainMenu : MonoBehaviour
{
    private Authenticator auth;
    private MainMenuAuth mainMenuAuth;

    private SelfPatching patcher;

    private Steam steam;

    private DedicatedServerRegister register;

    private GamesCycle cycle;

    private void Awake()
    {
        if (!Net.IsDedicated)
        {
            this.enabled = false;
        }
    }

    private void Start()
    {
        auth = Authenticator.instance;
        mainMenuAuth = GetComponentInChildren<MainMenuAuth>();
        patcher = FindObjectOfType<SelfPatching>();
        register = FindObjectOfType<DedicatedServerRegister>();
        steam = Steam.instance;
        cycle = FindObjectOfType<GamesCycle>();

        Debug.Log("Authenticating dedicated server...");

        // The final delegate logs in to PlayFab with a custom ID taken from
        // Authenticator.GetUniqueIdentifier, and CreateAccount lets the first login register that
        // account.
        auth.ExternalAuthenticate(OnDedicatedAuthenticated, OnAuthenticateFailure, Authenticator.LogError,
            () =>
            {
                string uid = Authenticator.GetUniqueIdentifier();
                PlayFabClientAPI.LoginWithCustomID(new LoginWithCustomIDRequest()
                {
                    CreateAccount = true,
                    CustomId = uid,
                    TitleId = PlayFabSettings.TitleId

                }, auth.OnPlayFabSuccess, auth.OnPlayFabError);
            }
        );
    }

    private void OnDedicatedAuthenticated()
    {
        Debug.Log("Authenticated server");
        if (Global.Use_Patcher)
        {
            Debug.Log("Waiting for patcher...");
            Timing.RunCoroutine(WaitForPatcher(), Segment.FixedUpdate);
        }
        else
        {
            LoadGame();
        }
    }

    /// <summary>
    /// Runs on MEC's FixedUpdate segment and polls allDone once per frame, so the map cycle starts
    /// only after patching reports completion; if it never does, the server stays in the menu.
    /// </summary>
    IEnumerator<float> WaitForPatcher()
    {
        patcher.StartPatcher();
        while (!patcher.allDone)
        {
            yield return Timing.WaitForOneFrame;
        }
        LoadGame();
    }

    void LoadGame()
    {
        Debug.Log("[Server] Starting map cycle");

        cycle.Master_LoadFirst();
    }

    public void OnAuthenticateFailure(string error)
    {
        mainMenuAuth.OnAuthenticateFailure(error);
    }
}
