using System;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;

/// <summary>
/// A start with "-join region/name" or "-create region/name" (or the game's URI): the parameters
/// are read at start into the auth component, and acted on once signed in. A join joins the game
/// of that name listed in that region; a create opens the host screen with that name.
/// </summary>
public class MainMenuStartFromParam : MonoBehaviour
{
	private MainMenuAuth mainMenuAuth;

	public MainMenuStart mainMenuStart;

	private void Start()
	{
		mainMenuAuth = UnityEngine.Object.FindObjectOfType<MainMenuAuth>();
		if (UriScheme.AppStartedFromUri() || UriScheme.AppStartedWithParams())
		{
			mainMenuAuth.startupParams = UriScheme.GetStartupParameters();
		}
		Authenticator.instance.OnAuthenticated.AddListener(OnAuthenticated);
	}

	private void OnDestroy()
	{
		if ((bool)Authenticator.instance)
		{
			Authenticator.instance.OnAuthenticated.RemoveListener(OnAuthenticated);
		}
	}

	private void OnAuthenticated()
	{
		UriScheme.StartParams startParams = mainMenuAuth.startupParams;
		if (!startParams.valid)
		{
			return;
		}
		if (startParams.create)
		{
			// As MainMenuStart.StartGame shows it; the typed name goes through the field's own check.
			mainMenuStart.gameObject.SetActive(true);
			mainMenuStart.gameNameInput.text = startParams.gamename;
		}
		else
		{
			JoinListedGame(startParams);
		}
	}

	/// <summary>
	/// Asks for the games the games list shows (its screen stays as it is) and joins the game
	/// whose name and region match, as a click on its row would. The region is compared as the
	/// list shows it, in any case ("singapore" or "Singapore").
	/// </summary>
	private void JoinListedGame(UriScheme.StartParams startParams)
	{
		MainMenuGamesList gamesList = UnityEngine.Object.FindObjectOfType<MainMenuGeneral>().mainMenuGamesList;   // its screen may be hidden
		PlayFabClientAPI.GetCurrentGames(MainMenuGamesList.CurrentGames(), result =>
		{
			GameInfo game = result.Games.Find(g => g.Tags["Name"] == startParams.gamename &&
				string.Equals(g.Region.ToString(), startParams.region, StringComparison.OrdinalIgnoreCase));
			if (game == null)
			{
				Debug.LogWarning("Game to join not listed: " + startParams.region + "/" + startParams.gamename);
				return;
			}
			gamesList.Join(game);
		}, gamesList.OnPlayFabError);
	}
}
