// Stand-in for the Unity engine's UI layout transforms (RectTransform, RectTransformUtility, RectOffset, Canvas,
// CanvasGroup, CanvasRenderer): replacement for the rect geometry (computed from anchors, size and the parent),
// stand-in for the rest (holds values, draws nothing).

namespace UnityEngine {
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    // A UI object's transform: the GameObject's Transform is a RectTransform (public parameterless ctor, so
    // `new GameObject(name, typeof(RectTransform))` or AddComponent<RectTransform>() can make it).
    public class RectTransform : Transform {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100, 100);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public RectTransform() {}

        RectTransform ParentRect => parent as RectTransform;

        // The parent's rect, in the parent's local space (none for a root).
        Rect ParentSpace() {
            RectTransform p = ParentRect;
            return p != null ? p.rect : new Rect(0, 0, 0, 0);
        }

        public Rect rect {
            get {
                Canvas c = ParentRect == null ? GetComponent<Canvas>() : null;
                if (c != null && c.renderMode != RenderMode.WorldSpace) {
                    // A root screen-space canvas covers the screen.
                    Vector2 s = new Vector2(Screen.width, Screen.height) / c.scaleFactor;
                    return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
                }
                Rect pr = ParentSpace();
                Vector2 size = new Vector2(pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x,
                                           pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // The point of the parent's rect the anchored position is measured from.
        Vector2 AnchorReference() {
            Rect pr = ParentSpace();
            Vector2 a = new Vector2(Mathf.LerpUnclamped(anchorMin.x, anchorMax.x, pivot.x),
                                    Mathf.LerpUnclamped(anchorMin.y, anchorMax.y, pivot.y));
            return new Vector2(pr.x + pr.width * a.x, pr.y + pr.height * a.y);
        }

        public Vector2 anchoredPosition {
            get { Vector3 l = localPosition; return new Vector2(l.x, l.y) - AnchorReference(); }
            set { Vector2 r = AnchorReference(); localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
        }

        public void GetLocalCorners(Vector3[] corners) {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0);
            corners[1] = new Vector3(r.xMin, r.yMax, 0);
            corners[2] = new Vector3(r.xMax, r.yMax, 0);
            corners[3] = new Vector3(r.xMax, r.yMin, 0);
        }

        public void GetWorldCorners(Vector3[] corners) {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
    }

    public static class RectTransformUtility {
        // Ray through a screen point: from the camera, or straight into the screen for an overlay canvas.
        static Ray ScreenRay(Camera cam, Vector2 screenPoint) {
            if (cam != null) return cam.ScreenPointToRay(screenPoint);
            return new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint) {
            worldPoint = Vector3.zero;
            Ray ray = ScreenRay(cam, screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float t = Vector3.Dot(rect.position - ray.origin, normal) / denom;
            worldPoint = ray.origin + ray.direction * t;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint) {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
    }

    public class RectOffset {
        public int left, right, top, bottom;
    }

    public class Canvas : Behaviour {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float scaleFactor = 1f;

        public static void ForceUpdateCanvases() {}
    }

    public class CanvasGroup : Behaviour {
        public float alpha = 1f;
    }

    public class CanvasRenderer : Component {}
}
