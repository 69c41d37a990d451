// Stand-in for the Unity engine's Camera: replacement for the point conversions (world, viewport and screen, for
// perspective and orthographic cameras, from the camera's Transform), stand-in for the rest (renders nothing).

namespace UnityEngine {
    public class Camera : Behaviour {
        public bool orthographic;
        public float orthographicSize = 5f;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public RenderTexture targetTexture;
        public Rect rect = new Rect(0, 0, 1, 1);

        // The first enabled camera tagged "MainCamera".
        public static Camera main {
            get {
                foreach (Camera c in Engine.Live<Camera>())
                    if (c.enabled && c.gameObject.activeInHierarchy && c.tag == "MainCamera") return c;
                return null;
            }
        }

        int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect => new Rect(rect.x * TargetWidth, rect.y * TargetHeight, rect.width * TargetWidth, rect.height * TargetHeight);
        public int pixelWidth => Mathf.RoundToInt(rect.width * TargetWidth);
        public int pixelHeight => Mathf.RoundToInt(rect.height * TargetHeight);
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        /// <summary>
        /// Renders nothing, where Unity draws the camera's view into its target.
        /// </summary>
        public void Render() {}

        // Half extents of the view at distance 1 (perspective) or in world units (orthographic).
        Vector2 HalfView(float z) {
            float h = orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(h * aspect, h);
        }

        public Vector3 WorldToViewportPoint(Vector3 position) {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector2 half = HalfView(l.z);
            if (half.x == 0f || half.y == 0f) return new Vector3(0.5f, 0.5f, l.z);
            return new Vector3(0.5f + 0.5f * l.x / half.x, 0.5f + 0.5f * l.y / half.y, l.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position) {
            Vector2 half = HalfView(position.z);
            Vector3 l = new Vector3((position.x * 2f - 1f) * half.x, (position.y * 2f - 1f) * half.y, position.z);
            return transform.position + transform.rotation * l;
        }

        public Vector3 ViewportToScreenPoint(Vector3 position) {
            Rect p = pixelRect;
            return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position) {
            Rect p = pixelRect;
            return new Vector3(p.width != 0 ? (position.x - p.x) / p.width : 0f, p.height != 0 ? (position.y - p.y) / p.height : 0f, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        public Ray ViewportPointToRay(Vector3 position) {
            Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 dir = orthographic ? transform.rotation * Vector3.forward : origin - transform.position;
            return new Ray(origin, dir);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
    }
}
