// Stand-in for the Unity engine's lights, render and quality settings, immediate-mode GUI and gizmos (Light,
// LightShadows, RenderSettings, Projector, QualitySettings, Graphics, UnityEngine.Rendering.GraphicsTier, GUI,
// GUIStyle, GUIStyleState, Font, FontStyle, TextAnchor, Gizmos): stand-in, holds values and draws nothing.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering {
    public enum GraphicsTier { Tier1, Tier2, Tier3 }
}

namespace UnityEngine {
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour {
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
    }

    public static class RenderSettings {
        public static Light sun;
    }

    public class Projector : Behaviour {
        public int ignoreLayers;
    }

    public static class QualitySettings {
        // The engine's six default levels, "Very Low" (0) to "Ultra" (5).
        static int level = 5;
        public static int vSyncCount = 1;
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { level = Mathf.Clamp(index, 0, 5); }
        internal static void ResetState() => level = 5;
    }

    public static class Graphics {
        public static GraphicsTier activeTier = GraphicsTier.Tier3;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Font : Object {}

    public class GUIStyleState {
        public Color textColor = Color.black;
    }

    public class GUIStyle {
        public GUIStyleState normal = new GUIStyleState();
        public TextAnchor alignment;
    }

    public static class GUI {
        public static Color color = Color.white;
        public static void Label(Rect position, string text) {}
        public static string TextArea(Rect position, string text) => text;
    }

    public static class Gizmos {
        public static Color color = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) {}
        public static void DrawSphere(Vector3 center, float radius) {}
        public static void DrawWireSphere(Vector3 center, float radius) {}
        public static void DrawIcon(Vector3 center, string name, bool allowScaling) {}
    }
}
