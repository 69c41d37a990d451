/*
 * Shows a dismissible banner with a link button. Show fills the texts, activates the object and,
 * after the delay, sets the animator's "visible" flag. Clicking opens the stored URL and hides the
 * banner, and the dismiss button only hides it.
 */
using MEC;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MenuBanner : MonoBehaviour
{
	public Animator anim;

	public Button button;

	public Text buttonText;

	public Text text;

	public Button dismiss;

	private string url;

	private void Awake()
	{
		button.onClick.AddListener(OnClick);
		dismiss.onClick.AddListener(Hide);
	}

	public void Show(string buttonText, string descriptionText, string buttonURL, float delay = 0f)
	{
		this.buttonText.text = buttonText;
		text.text = descriptionText;
		url = buttonURL;
		gameObject.SetActive(true);
		Timing.RunCoroutine(DelayedShow(delay));
	}

	private IEnumerator<float> DelayedShow(float delay)
	{
		yield return Timing.WaitForSeconds(delay);
		// The check covers the banner being destroyed while the delay ran.
		if (this != null && anim)
		{
			anim.SetBool("visible", true);
		}
	}

	public void Hide()
	{
		anim.SetBool("visible", false);
	}

	private void OnClick()
	{
		Helper.OpenURL(url);
		Hide();
	}
}
