/*
 * Contract that ClientSettings drives: Create runs before the file loads, and Apply runs on full
 * scene loads.
 */
using UnityEngine;

public abstract class ClientSettingsComponent : MonoBehaviour
{
    public abstract void Create();
    public abstract void Apply();
}
