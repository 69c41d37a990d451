using UnityEngine;

public class DesignerOnlySprite : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        SpriteRenderer sprite = GetComponentInChildren<SpriteRenderer>();
        // Sprites marked this way only show while the designer is running.
        if (sprite && DesignerControl.instance == null)
        {
            sprite.enabled = false;
        }
    }
}
