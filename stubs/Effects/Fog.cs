// Stand-in for the Colorful Fog and Volumetric Fog & Mist assets: stand-in, components that hold their
// enabled state; no fog is rendered.
using UnityEngine;

public class ColorfulFog : MonoBehaviour { }

namespace VolumetricFogAndMist {
    public class VolumetricFog : MonoBehaviour { }
    public class VolumetricFogPreT : MonoBehaviour { }
}
