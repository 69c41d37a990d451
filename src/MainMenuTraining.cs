/*
 * Backs the training panel. Two static fields keep the chosen option (0 tutorial, 1 bot match) and
 * the bot difficulty across panel reloads. Start copies those statics into the toggles and slider
 * before adding listeners, so restoring the UI does not run the change handlers. The difficulty
 * label is refreshed explicitly instead. AsyncStart initializes the game, starts a server,
 * connects locally and loads the given rules and level.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class MainMenuTraining : MonoBehaviour
{
	public static int BotDifficulty;

	public static int TrainingOption = 1;

	public Toggle tutorialToggle;

	public Toggle botMatchToggle;

	public Slider difficultySlider;

	private MainMenuAuth mainMenuAuth;

	private GamesCycle cycle;

	public MainMenuStart mainMenuStart;

	private void Start()
	{
		mainMenuAuth = UnityEngine.Object.FindObjectOfType<MainMenuAuth>();
		cycle = UnityEngine.Object.FindObjectOfType<GamesCycle>();
		difficultySlider.value = BotDifficulty;
		OnDifficultyChanged();
		// Both toggles are cleared first. An option other than 0 or 1 leaves both off.
		tutorialToggle.isOn = (botMatchToggle.isOn = false);
		if (TrainingOption == 0)
		{
			tutorialToggle.isOn = true;
		}
		else if (TrainingOption == 1)
		{
			botMatchToggle.isOn = true;
		}
		tutorialToggle.onValueChanged.AddListener(delegate
		{
			OnOptionChanged();
		});
		botMatchToggle.onValueChanged.AddListener(delegate
		{
			OnOptionChanged();
		});
		difficultySlider.onValueChanged.AddListener(delegate
		{
			OnDifficultyChanged();
		});
	}

	private void OnOptionChanged()
	{
		// If both toggles are off, the stored option keeps its previous value.
		if (tutorialToggle.isOn)
		{
			TrainingOption = 0;
		}
		else if (botMatchToggle.isOn)
		{
			TrainingOption = 1;
		}
	}

	private void OnDifficultyChanged()
	{
		BotDifficulty = Mathf.RoundToInt(difficultySlider.value);
		string text = "EASY";
		// 1 shows MEDIUM and 2 shows HARD. 0 or any other value shows EASY. The label is written
		// on the slider handle's text.
		switch (BotDifficulty)
		{
		case 1:
			text = "MEDIUM";
			break;
		case 2:
			text = "HARD";
			break;
		}
		difficultySlider.handleRect.GetComponentInChildren<Text>().text = text;
	}

	public void OnPlayClicked()
	{
		base.gameObject.SetActive(true);
	}

	public IEnumerator AsyncStart(string rules, string level)
	{
		UberAudio.AudioManager.Instance.Play("Game:Start");
		// Short pauses between steps let a frame pass before the next heavy step.
		yield return new WaitForSeconds(0.1f);
		mainMenuStart.InitializeGame();
		Popup.instance.Show("Starting server...");
		yield return new WaitForSeconds(0.1f);
		GameServer.instance.StartServer();
		yield return new WaitForSeconds(0.1f);
		GameClient.instance.LocalConnect();
		Popup.instance.ClearPopup();
		// Falls back to a scene lookup when Start has not yet set cycle.
		if (cycle == null)
		{
			cycle = UnityEngine.Object.FindObjectOfType<GamesCycle>();
		}
		cycle.Master_LoadGame(rules, level);
	}

	private void StartTraining()
	{
		Bots.instance.difficulty = BotDifficulty;
		cycle.Master_LoadLimbo();
	}

	private void StartTutorial()
	{
		cycle.Master_LoadGame("SL", Global.TutorialScene);
	}
}
