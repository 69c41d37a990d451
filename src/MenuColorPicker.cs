/*
 * Toggles a colour-picker panel on click. After the pointer leaves, it hides the panel once
 * waitTilHideSecs have passed, unless the pointer has come back.
 */
using System.Collections;
using MattsCreations;
using UnityEngine;
using UnityEngine.EventSystems;

[DisallowMultipleComponent]
public class MenuColorPicker : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerDownHandler
{
	public ColorPicker picker;

	public RectTransform background;

	public RectTransform label;

	public float waitTilHideSecs = 0.35f;

	private bool hovering;

	private void Start()
	{
		background.gameObject.SetActive(false);
	}

	[Beebyte.Obfuscator.SkipRename]
	public void OnPointerEnter(PointerEventData eventData)
	{
		hovering = true;
	}

	[Beebyte.Obfuscator.SkipRename]
	public void OnPointerExit(PointerEventData pointerEventData)
	{
		// The hide is delayed, and the hovering flag read at the end of the wait cancels it when
		// the pointer has re-entered.
		StartCoroutine("Hide");
		hovering = false;
	}

	[Beebyte.Obfuscator.SkipRename]
	public void OnPointerDown(PointerEventData e)
	{
		if (!background.gameObject.activeInHierarchy)
		{
			background.gameObject.SetActive(true);
			// Moving this object last among its siblings draws it above them, so the opened panel
			// is not covered.
			transform.SetAsLastSibling();
		}
		else
		{
			background.gameObject.SetActive(false);
		}
	}

	private IEnumerator Hide()
	{
		yield return new WaitForSeconds(waitTilHideSecs);
		if (!hovering)
		{
			background.gameObject.SetActive(false);
		}
	}
}
