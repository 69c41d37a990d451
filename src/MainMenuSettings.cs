/*
 * Opens the settings UI by finding a GameMenuSettings in the scene and calling Show. It does
 * nothing when none exists.
 */
using Beebyte.Obfuscator;
using UnityEngine;

public class MainMenuSettings : MonoBehaviour
{
	[SkipRename]
	public void SettingsClicked()
	{
		GameMenuSettings gameMenuSettings = UnityEngine.Object.FindObjectOfType<GameMenuSettings>();
		if ((bool)gameMenuSettings)
		{
			gameMenuSettings.Show();
		}
	}
}
