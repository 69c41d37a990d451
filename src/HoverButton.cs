/*
 * Shows the button's child text only while the pointer is over it. Buttons under the same parent
 * act like a radio group: a click turns off the indicator on every HoverButton there, then turns
 * on its own.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class HoverButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Image indicator;
    Button button;
    Text text;
    HoverButton[] hoverButtonFamily;

    private void Awake()
    {
        text = GetComponentInChildren<Text>();
        text.enabled = false;

        button = GetComponent<Button>();
        ColorBlock cb = button.colors;
        // Highlight and selected colours are set to normal, so the text is the only hover cue.
        cb.highlightedColor = cb.normalColor;
        cb.selectedColor = cb.normalColor;
        button.colors = cb;

        if (indicator)
        {
            indicator.gameObject.SetActive(false);
        }

        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    private void Start()
    {
        // Gathered once at Start, including this button; buttons added later aren't part of the
        // group.
        hoverButtonFamily = transform.parent.GetComponentsInChildren<HoverButton>();
    }

    public void SetIndicator(bool on)
    {
        if (indicator)
        {
            indicator.gameObject.SetActive(on);
        }
    }

    void OnClick()
    {
        foreach (HoverButton hb in hoverButtonFamily)
        {
            hb.SetIndicator(false);
        }

        SetIndicator(true);
    }

    [Beebyte.Obfuscator.SkipRenameAttribute]
    public void OnPointerEnter(PointerEventData eventData)
    {
        text.enabled = true;
    }

    [Beebyte.Obfuscator.SkipRenameAttribute]
    public void OnPointerExit(PointerEventData pointerEventData)
    {
        text.enabled = false;
    }
}
