// Stand-in for the Unity engine's Input, Cursor, Screen and Event: stand-in, idle input that only the
// stand-in-only setters change (for the start and tests); a screen of fixed size.
using System.Collections.Generic;

namespace UnityEngine {
    public static class Input {
        static readonly Dictionary<int, (bool down, int frame)> keys = new Dictionary<int, (bool, int)>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta => new Vector2(0f, GetAxis("Mouse ScrollWheel"));

        static bool Held(int k) => keys.TryGetValue(k, out var s) && s.down;
        static bool Changed(int k, bool down) => keys.TryGetValue(k, out var s) && s.down == down && s.frame == Time.frames - 1;
        static int Mouse(int button) => (int)KeyCode.Mouse0 + button;

        public static bool GetKey(KeyCode key) => Held((int)key);
        public static bool GetKeyDown(KeyCode key) => Changed((int)key, true);
        public static bool GetKeyUp(KeyCode key) => Changed((int)key, false);
        public static bool GetMouseButton(int button) => Held(Mouse(button));
        public static bool GetMouseButtonDown(int button) => Changed(Mouse(button), true);
        public static bool GetMouseButtonUp(int button) => Changed(Mouse(button), false);
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var v) ? v : 0f;
        /// <summary>A virtual button is held while its axis (set with SetAxis) is not zero.</summary>
        public static bool GetButton(string buttonName) => GetAxis(buttonName) != 0f;

        // ---- stand-in-only setters: GetKeyDown/Up are true only in the frame after the change ----
        public static void SetKey(KeyCode key, bool down) => Set((int)key, down);
        public static void SetMouseButton(int button, bool down) => Set(Mouse(button), down);
        public static void SetAxis(string name, float value) => axes[name] = value;
        public static void SetMousePosition(Vector3 position) => mousePosition = position;
        static void Set(int k, bool down) { if (Held(k) != down) keys[k] = (down, Time.frames); }

        internal static void ResetState() {
            keys.Clear(); axes.Clear(); mousePosition = Vector3.zero;
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class Screen {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate = 0) {
            Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode;
        }
    }

    public enum EventType {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
        DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12
    }

    public class Event {
        static Event current_;
        public EventType type = EventType.Layout;
        public Vector2 mousePosition;
        /// <summary>The GUI event: the mouse position in GUI coordinates (y down from the top).</summary>
        public static Event current {
            get {
                current_ ??= new Event();
                current_.mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                return current_;
            }
            set => current_ = value;
        }
        public void Use() => type = EventType.Used;
    }
}
