// Stand-in for GraphicDNA's Drawing2D: stand-in, the drawing and viewport calls do nothing;
// world points are mapped to canvas (GUI) points through the main camera.
using UnityEngine;

namespace GraphicDNA {
    public static class Drawing2D {
        public static void SetViewport(Vector2 position, float width, float height, bool flipY = false) { }

        public static void ClearViewport() { }

        // The rect's world-space area (rotation ignored).
        public static Rect GetWorldRect(this RectTransform rt) {
            Rect r = rt.rect;
            Vector3 s = rt.lossyScale;
            Vector3 p = rt.position;
            return new Rect(p.x + r.x * s.x, p.y + r.y * s.y, r.width * s.x, r.height * s.y);
        }

        // A world point in GUI coordinates (pixels, y down).
        public static Vector2 WorldToCanvas(Vector3 world, RectTransform canvas) {
            Camera cam = Camera.main;
            if (!cam) return Vector2.zero;
            Vector3 p = cam.WorldToScreenPoint(world);
            return new Vector2(p.x, Screen.height - p.y);
        }

        public static void DrawLine(Vector2 from, Vector2 to, Color color, float width = 1f) { }
        public static void DrawPoint(Vector2 position, Color color, float size) { }
        public static void DrawCircle(Vector2 center, float radius, int segments, Color color, float width = 1f) { }
        public static void DrawDashedArc(Vector2 center, float radius, int segments, float startAngle, float arcAngle,
            Color color, float width, float dashLength) { }
        public static void DrawDashedArrow(Vector2 from, Vector2 to, Color color, float width, float dashLength,
            float headSize, float gapLength) { }
        public static void DrawGUIText(string text, Vector2 position, int fontSize, Color color) { }
    }
}
