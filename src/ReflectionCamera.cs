using UnityEngine;

/// <summary>
/// Camera that renders the water reflections. Nothing is drawn in this build; GraphicSettings switches
/// it with the reflections setting.
/// </summary>
public class ReflectionCamera : MonoBehaviour {
}
