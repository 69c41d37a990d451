/*
 * On enable, deactivates the object on a dedicated server, below the quality level, or without the
 * Desktop flag. It then always calls FracturedObject.LimitEffects.
 */
using UnityEngine;

public class QualityControl : MonoBehaviour
{
    public int level;
    public Platform platform = Platform.Desktop | Platform.Web | Platform.Mobile;
    public bool limitEffects;

    [System.Flags]
    public enum Platform
    {
        Desktop = 1<<0,
        Web = 1<<1,
        Mobile = 1<<2,
    }

    private void OnEnable()
    {
        int q = QualitySettings.GetQualityLevel();
        // With level 2 and a current quality of 1, the object is hidden.
        if (Net.IsDedicated || q < level)
        {
            gameObject.SetActive(false);
        }
        if((platform & Platform.Desktop) != Platform.Desktop)
        {
            gameObject.SetActive(false);
        }

        FracturedObject.LimitEffects();
    }
}
