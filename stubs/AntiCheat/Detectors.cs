// Stand-in for CodeStage Anti-Cheat Toolkit's detectors (CodeStage.AntiCheat.Detectors): stand-in, a detector
// component only registers itself as Instance while it lives; it detects nothing and never fires.
using UnityEngine;

namespace CodeStage.AntiCheat.Detectors {
    public class InjectionDetector : MonoBehaviour {
        public static InjectionDetector Instance { get; private set; }
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }
    }

    public class SpeedHackDetector : MonoBehaviour {
        public static SpeedHackDetector Instance { get; private set; }
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }
    }

    public class ObscuredCheatingDetector : MonoBehaviour {
        public static ObscuredCheatingDetector Instance { get; private set; }
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
