using UnityEngine;

/// <summary>
/// Camera effect that renders the glowing objects (GlowObject) into the glow buffer. Nothing is drawn
/// in this build; GraphicSettings switches it with the glow setting.
/// </summary>
public class GlowPrePass : MonoBehaviour {
}
