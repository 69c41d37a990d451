// Stand-in for the UCrosshair asset (bl_UCrosshair): stand-in, holds the chosen crosshair, colour, aim and
// scale settings and the hit marker's alpha; draws nothing.
using UnityEngine;

public class bl_UCrosshair : MonoBehaviour {
    public static bl_UCrosshair Instance;

    public Transform[] crosshairs = new Transform[0];
    public CanvasGroup m_HitAlpha;
    public int currentCross;
    public Color color = Color.white;
    public float ScaleLerp = 5f;
    public float AimScaleModifier = 1f;
    public bool fired;

    // The current crosshair's object (this object when it has none of its own).
    public Transform GetCrosshair {
        get { return currentCross >= 0 && currentCross < crosshairs.Length && crosshairs[currentCross] ? crosshairs[currentCross] : transform; }
    }

    void Awake() {
        Instance = this;
        if (!m_HitAlpha) m_HitAlpha = gameObject.AddComponent<CanvasGroup>();
        m_HitAlpha.alpha = 0f;
    }

    void OnDestroy() {
        if (Instance == this) Instance = null;
    }

    public void Change(int id) { currentCross = id; }
    public void SetColor(Color c) { color = c; }
    public void OnAim(bool aim) { }
    public void OnFire() { fired = true; }
    public void OnHit() { m_HitAlpha.alpha = 1f; }

    public void Reset() {
        fired = false;
        AimScaleModifier = 1f;
    }
}
