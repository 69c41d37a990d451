/*
 * Starts or joins games from the menu. StartGame runs a local server and connects to it before
 * running the given callback. JoinGame connects to a remote address. Both first call
 * InitializeGame, which sets player properties and loads the settings files. The launching flag
 * blocks repeat joins until a connection result or a disconnect clears it.
 */
using DarkRift.Client.Unity;
using MEC;
using System;
using System.Collections.Generic;
using System.Net;
using UberAudio;
using UnityEngine;
using UnityEngine.Events;

public class MainMenuJoin : MonoBehaviour
{
	[NonSerialized]
	public bool launching = false;

	public MainMenuPlayer mainMenuPlayer;
	private NewConnection newConnection;

    private void Start()
    {
		GameClient.instance.DisconnectedFromServer.AddListener(OnDisconnectedFromServer);
	}

	private void OnDestroy()
	{
		// This is checked before unsubscribing because the client instance may already be gone
		// when the menu is destroyed.
		if (GameClient.instance && GameClient.instance.DisconnectedFromServer != null)
		{
			GameClient.instance.DisconnectedFromServer.RemoveListener(OnDisconnectedFromServer);
		}
	}

	public void InitializeGame(bool loadChecksums)
	{
		newConnection = FindObjectOfType<NewConnection>();

		if (loadChecksums)
		{
			newConnection.CalcChecksums();
		}

		// Default properties are filled in before reading the player name. The display name is
		// pushed only for a logged-in player.
		mainMenuPlayer.DefaultPropertiesIfNotAvailable();
		if (Authenticator.IsAuthenticated)
		{
			Authenticator.ChangeDisplayName(MainMenuPlayer.GetPlayerName(MainMenuPlayer.PlayerName));
		}

		FindObjectOfType<Modifiers>().LoadObjectsFromFile();
		FindObjectOfType<GamesCycle>().LoadObjectsFromFile();
		FindObjectOfType<ObjectSettings>().LoadObjectsFromFile();
		FindObjectOfType<RulesSettings>().LoadObjectsFromFile();
	}

	public void StartGame(Action callback)
	{
		// StartGame checks launching but does not set it.
		if (launching)
		{
			return;
		}

		Timing.RunCoroutine(StartAsync(callback));
	}

	public void JoinGame(IPAddress address, ushort port)
	{
		if (launching)
		{
			return;
		}

		launching = true;
		Timing.RunCoroutine(JoinAsync(address, port), Segment.FixedUpdate);
	}

	private void OnConnectionComplete(string e)
	{
		Popup.instance.ClearPopup();

		if (e != null)
		{
			// Called from ConnectInBackground with null on success or an error message. The popup
			// is cleared either way, and launching is released for the next attempt.
			Popup.instance.ShowOK("Connection Error\n" + e ?? "");
		}

		launching = false;
	}

	private void OnDisconnectedFromServer(System.Exception e)
	{
		Debug.Log("Disconnected from server");
		// Only a disconnect with a non-empty message shows an error, via OnConnectionComplete.
		// launching is released in all cases.
		if (e != null && !string.IsNullOrEmpty(e.Message))
		{
			OnConnectionComplete(e.Message);			
		}

		launching = false;
	}

	private IEnumerator<float> StartAsync(Action callback)
	{
		AudioManager.Instance.Play("Game:Start");

		Popup.instance.Show("Initializing...", MainMenuAuth.HandleConnectPopUp);
		yield return Timing.WaitForSeconds(0.05f);

		InitializeGame(false);

		Popup.instance.Show("Starting game...", MainMenuAuth.HandleConnectPopUp);

		// Any queued game cycle is emptied before the local server starts. The callback then
		// decides which game to load.
		if (GamesCycle.instance.cycle != null)
		{
			GamesCycle.instance.cycle.Clear();
		}
		yield return Timing.WaitForSeconds(0.1f);

		GameServer.instance.StartServer();
		yield return Timing.WaitForSeconds(0.1f);

		// The server is started before the client connects locally, with a 0.1 s step between
		// them.
		GameClient.instance.LocalConnect();

		Popup.instance.ClearPopup();
		callback();
	}

	private IEnumerator<float> JoinAsync(IPAddress address, ushort port)
	{
		// In MEC, yielding negative infinity waits for the next step of the coroutine's segment.
		// Here that segment is FixedUpdate.
		yield return float.NegativeInfinity;
		Popup.instance.Show("Initializing...", MainMenuAuth.HandleConnectPopUp);
		yield return Timing.WaitForSeconds(0.05f);

		// Checksums are calculated for joins outside the editor, but never for local games.
		InitializeGame(!Application.isEditor);

		yield return float.NegativeInfinity;
		// Any local server is stopped before connecting out.
		GameServer.instance.StopServer();

		Popup.instance.Show("Connecting to... " + address + ":" + port, MainMenuAuth.HandleConnectPopUp);
		yield return Timing.WaitForSeconds(0.05f);

		GameServer.instance.StopServer();

		GameClient.instance.ConnectInBackground(address, port, OnConnectionComplete);
	}
}
