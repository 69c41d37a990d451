// Stand-in for the Unity engine's screen resolution record (UnityEngine.Resolution): stand-in, holds values.
namespace UnityEngine {
    public struct Resolution {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => string.Format("{0} x {1} @ {2}Hz", width, height, refreshRate);
    }
}
