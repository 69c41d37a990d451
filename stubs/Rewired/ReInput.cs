// Stand-in for the Rewired input system (Rewired: ReInput, Player, PlayerManagerHelper): stand-in. Actions are read
// from UnityEngine.Input through a key map from action name to keys (positive/negative for axes, or an input axis),
// which the control mapper can change and the game's data store saves. KeyMap is stand-in only.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

namespace Rewired {
    public static class ReInput {
        static Data.UserDataStore store;

        public static PlayerManagerHelper players { get; } = new PlayerManagerHelper();
        public static KeyMap keyMap { get; } = new KeyMap();

        // The game's data store in the scene, if any.
        public static Data.UserDataStore userDataStore {
            get { return store ? store : (store = Object.FindObjectOfType<Data.UserDataStore>()); }
        }
    }

    public class PlayerManagerHelper {
        /// <summary>
        /// Only Player0 and the system player exist here, and the list never changes; in Rewired
        /// the players come from the Input Manager's configuration.
        /// </summary>
        readonly List<Player> all = new List<Player> { new Player(0, "Player0") };

        public Player SystemPlayer { get; } = new Player(9999999, "SYSTEM");

        public Player GetPlayer(int playerId) {
            return playerId == SystemPlayer.id ? SystemPlayer : all.Find(p => p.id == playerId);
        }

        public Player GetPlayer(string name) {
            return name == SystemPlayer.name ? SystemPlayer : all.Find(p => p.name == name);
        }
    }

    public class Player {
        public readonly int id;
        public readonly string name;

        internal Player(int id, string name) {
            this.id = id;
            this.name = name;
        }

        public bool GetButton(string action) { return Key(action, 0); }
        public bool GetButtonDown(string action) { return Key(action, 1); }
        public bool GetButtonUp(string action) { return Key(action, 2); }

        public float GetAxis(string action) {
            KeyMap.Binding b = ReInput.keyMap[action];
            if (b == null) return 0f;
            if (!string.IsNullOrEmpty(b.axis)) return Input.GetAxis(b.axis);
            // Keys give exactly 1, 0 or -1 here, with both keys held giving 0, and the value jumps
            // with no smoothing. Rewired shapes keyboard axes through the player's input behavior
            // settings.
            return (Held(b.positive, 0) ? 1f : 0f) - (Held(b.negative, 0) ? 1f : 0f);
        }

        // state 0 held, 1 pressed this frame, 2 released this frame.
        static bool Key(string action, int state) {
            KeyMap.Binding b = ReInput.keyMap[action];
            return b != null && Held(b.positive, state);
        }

        static bool Held(KeyCode key, int state) {
            if (key == KeyCode.None) return false;
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) {
                int button = key - KeyCode.Mouse0;
                return state == 0 ? Input.GetMouseButton(button) : state == 1 ? Input.GetMouseButtonDown(button) : Input.GetMouseButtonUp(button);
            }
            return state == 0 ? Input.GetKey(key) : state == 1 ? Input.GetKeyDown(key) : Input.GetKeyUp(key);
        }
    }

    // Stand-in only: the map from action name to keys, shared by all players.
    public class KeyMap {
        public class Binding {
            [JsonConverter(typeof(StringEnumConverter))] public KeyCode positive;
            [JsonConverter(typeof(StringEnumConverter))] public KeyCode negative;
            public string axis;
        }

        readonly Dictionary<string, Binding> bindings = new Dictionary<string, Binding>();

        public KeyMap() { Reset(); }

        public Binding this[string action] {
            get { return action != null && bindings.TryGetValue(action, out Binding b) ? b : null; }
        }

        public IEnumerable<string> actions { get { return bindings.Keys; } }

        public void Bind(string action, KeyCode positive, KeyCode negative = KeyCode.None) {
            bindings[action] = new Binding { positive = positive, negative = negative };
        }

        public void BindAxis(string action, string axis) {
            bindings[action] = new Binding { axis = axis };
        }

        // The usual keys.
        public void Reset() {
            bindings.Clear();
            Bind("Move", KeyCode.D, KeyCode.A);
            Bind("Move Vertical", KeyCode.W, KeyCode.S);
            BindAxis("Zoom", "Mouse ScrollWheel");
            Bind("Jump", KeyCode.W);
            Bind("Crouch", KeyCode.S);
            Bind("Fire1", KeyCode.Mouse0);
            Bind("Jets", KeyCode.Mouse1);
            Bind("Reload", KeyCode.R);
            Bind("Change", KeyCode.Q);
            Bind("Drop", KeyCode.F);
            Bind("Item", KeyCode.E);
            Bind("Superman", KeyCode.LeftShift);
            Bind("Chat", KeyCode.T);
            Bind("Emotes", KeyCode.V);
            Bind("Scoreboard", KeyCode.Tab);
        }

        public string ToJson() {
            return JsonConvert.SerializeObject(bindings, Formatting.Indented);
        }

        // Takes the bindings found in the text; other actions keep theirs. Unreadable text changes nothing.
        public void FromJson(string json) {
            if (string.IsNullOrEmpty(json)) return;
            Dictionary<string, Binding> read;
            try {
                read = JsonConvert.DeserializeObject<Dictionary<string, Binding>>(json);
            } catch (JsonException) {
                return;
            }
            if (read == null) return;
            foreach (KeyValuePair<string, Binding> b in read)
                if (b.Value != null) bindings[b.Key] = b.Value;
        }
    }
}
