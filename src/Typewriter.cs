/*
 * Each time the object is enabled, it replaces "%name%" with the player name and reveals the
 * TextMeshPro text one character per step. Once the full text is shown, it disables itself.
 */
using UnityEngine;
using TMPro;

public class Typewriter : MonoBehaviour {
	public TMP_Text text;
	public float characterSecs = 0.045f;
	public float nextCharacterSecs = 1;

	string fullText;
	string initialText;
	int carret;
	float lastCarretUpdate;

	void Awake () {
		initialText = text.text;
	}

	void OnEnable() {
		fullText = initialText;
		fullText = fullText.Replace("%name%", MainMenuPlayer.PlayerName);
		text.text = "";
		carret = 0;
		lastCarretUpdate = Time.time;
	}

	// Update is called once per frame
	void Update () {
		if(Time.time - lastCarretUpdate > nextCharacterSecs) {
			// The first step shows an empty string, and each later step adds one character.
			text.text = fullText.Substring(0, carret++);
			lastCarretUpdate = Time.time;
			if(carret<fullText.Length) {
				if(text.text.Length>0) {
					char last = fullText[text.text.Length - 1];
					// The delay before the next character depends on the last character shown.
					// With characterSecs at 0.045, a period pauses 0.45 s and a comma 0.225 s.
					if(last==' ') nextCharacterSecs = characterSecs*1.0f;
					else if(last=='.') nextCharacterSecs = characterSecs*10.0f;
					else if(last==',') nextCharacterSecs = characterSecs*5.0f;
					else nextCharacterSecs = characterSecs;
				}
			} else {
				text.text = fullText;
				this.enabled = false;
			}
		}
	}
}
