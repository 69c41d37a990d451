/*
 * Plays the menu track and lets F5 step through the game tracks. Each F5 press stops whatever
 * music is playing, or, if none is playing, starts the next entry of GameMusic and posts its name
 * to chat. PlayMenuMusic restarts music only when the menu track is not already playing, and
 * destroying the player stops all music.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using UberAudio;

public class MusicPlayer : MonoBehaviour
{

	public static MusicPlayer instance;

	public string MenuMusic = "Music:MainMenu";
	public string[] GameMusic;

	/// <summary>
	/// Starts at -1 so the first press plays GameMusic[0]; with three tracks, presses give 0, 1, 2,
	/// 0.
	/// </summary>
	int index = -1;
	
	void Awake()
	{
		// only one instance in a scene
		if (FindObjectsOfType<MusicPlayer>().Length == 1)
		{
			instance = this;
		}

		SceneManager.sceneLoaded += this.OnSceneLoaded;
	}
	
	void OnDestroy()
	{
		// release
		if (instance == this)
		{
			instance = null;
		}
		AudioManager.Instance.StopAllMusic();
	}

	void Update()
	{
		if (Input.GetKeyDown(KeyCode.F5))
		{
			if (AudioManager.Instance.MusicEmitter)
			{
				AudioManager.Instance.StopCurrentMusic();
			}
			else
			{
				index++;
				if (index >= GameMusic.Length)
				{
					index = 0;
				}
				AudioManager.Instance.PlayMusic(GameMusic[index]);
				AudioManager.Instance.MusicEmitter.SetVolume(GameSettings.instance.MusicVolume);
                GameChat.ChatOrLog("Playing... " + GameMusic[index].Replace("Music:Game:", ""), Color.gray);
			}
		}
	}

	public void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
	}

	public void PlayMenuMusic()
	{
		// The check reads the emitter object's name, so a menu track already playing is left
		// untouched instead of restarting.
		if (AudioManager.Instance.MusicEmitter == null || !AudioManager.Instance.MusicEmitter.gameObject.name.Contains(MenuMusic))
		{
			AudioManager.Instance.StopAllMusic();
			if (GameSettings.instance.MenuMusic)
			{
				AudioManager.Instance.PlayMusic(MenuMusic);
				AudioManager.Instance.MusicEmitter.SetVolume(GameSettings.instance.MusicVolume);
			}
		}
	}
}
