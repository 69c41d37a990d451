using UnityEngine;

/// <summary>
/// Camera effect that blends the glow buffer of GlowPrePass over the picture. Nothing is drawn in this
/// build; GraphicSettings switches it with the glow setting.
/// </summary>
public class GlowComposite : MonoBehaviour {
}
