// Stand-in for Unity Standard Assets' legacy image effects and Cinematic Effects: stand-in, components
// that hold their settings and enabled state; nothing is rendered.
using System;
using UnityEngine;

namespace UnityStandardAssets.ImageEffects {
    public class VignetteAndChromaticAberration : MonoBehaviour {
        public float intensity;
        public float blur;
        public float chromaticAberration;
    }

    /// <summary>
    /// Empty here, unlike the package's image effects of these names, which carry their own
    /// settings fields and render the camera image in OnRenderImage.
    /// </summary>
    public class DepthOfField : MonoBehaviour { }
    public class Antialiasing : MonoBehaviour { }
    public class Bloom : MonoBehaviour { }
    public class ContrastEnhance : MonoBehaviour { }
}

namespace UnityStandardAssets.CinematicEffects {
    public class DepthOfField : MonoBehaviour {
        [Serializable]
        public struct FocusSettings {
            public float nearBlurRadius;
            public float farBlurRadius;
        }

        public FocusSettings focus;
    }

    public class TonemappingColorGrading : MonoBehaviour {
        [Serializable]
        public struct BasicsSettings {
            public float saturation;
        }

        [Serializable]
        public struct ColorGradingSettings {
            public BasicsSettings basics;
        }

        public ColorGradingSettings colorGrading = new ColorGradingSettings { basics = new BasicsSettings { saturation = 1f } };
    }

    public class AmbientOcclusion : MonoBehaviour { }
    public class Bloom : MonoBehaviour { }
}
