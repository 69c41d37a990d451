// Stand-in for the Unity engine's scene management (UnityEngine.SceneManagement): replacement, scenes are built
// by the builders registered with Engine.RegisterScene; single loads destroy what is not kept, async loads finish later.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement {
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData {
        static int handles;
        public readonly int handle = ++handles;
        public string name;
        public readonly List<Transform> roots = new List<Transform>();
    }

    public struct Scene : IEquatable<Scene> {
        internal readonly SceneData d;
        internal Scene(SceneData d) { this.d = d; }
        public string name => d?.name;
        public int handle => d?.handle ?? 0;
        public bool IsValid() => d != null;
        public bool Equals(Scene other) => ReferenceEquals(d, other.d);
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.Equals(b);
        public static bool operator !=(Scene a, Scene b) => !a.Equals(b);
    }

    public static class SceneManager {
        sealed class Load { public string name; public int index; public LoadSceneMode mode; public AsyncOperation op; public int frame; }
        static readonly List<SceneData> loaded = new List<SceneData>();
        static readonly List<Load> pending = new List<Load>();
        internal static SceneData active, Ddol;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager() => ResetState();
        internal static void ResetState() {
            loaded.Clear(); pending.Clear();
            active = new SceneData { name = "" };
            loaded.Add(active);
            Ddol = new SceneData { name = "DontDestroyOnLoad" };
        }
        internal static IEnumerable<SceneData> AllScenes() => loaded.Append(Ddol);

        public static int sceneCountInBuildSettings => Engine.scenes.Count;
        public static Scene GetActiveScene() => new Scene(active);
        /// <summary>
        /// Only an exact scene name matches here, and only among loaded scenes; Unity's
        /// GetSceneByName also accepts the scene's path.
        /// </summary>
        public static Scene GetSceneByName(string name) => new Scene(loaded.FirstOrDefault(s => s.name == name));

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(Index(sceneName), mode, null);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Queue(sceneBuildIndex, mode, null);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) =>
            Queue(Index(sceneName), mode, new AsyncOperation());
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) =>
            Queue(sceneBuildIndex, mode, new AsyncOperation());

        static int Index(string name) {
            name = Path.GetFileNameWithoutExtension(name ?? "");
            int i = Engine.scenes.FindIndex(s => s.name == name);
            return i >= 0 ? i : Engine.scenes.FindIndex(s => string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase));
        }

        static AsyncOperation Queue(int index, LoadSceneMode mode, AsyncOperation op) {
            if (index < 0 || index >= Engine.scenes.Count) {
                Debug.LogError("Scene (build index " + index + ") couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            pending.Add(new Load { name = Engine.scenes[index].name, index = index, mode = mode, op = op, frame = Time.frames });
            return op;
        }

        /// <summary>End of frame: loads queued by LoadScene now, async ones from the next frame on, once allowed to activate;
        /// a load queued while loading waits for the next frame.</summary>
        internal static void ProcessLoads() {
            for (int n = pending.Count; n > 0 && pending.Count > 0; n--) {
                var l = pending[0];
                if (l.op != null) {
                    if (Time.frames <= l.frame) return;
                    // Progress jumps straight to 0.9 while activation is held back, with no
                    // gradual values before it as Unity reports.
                    if (!l.op.allowSceneActivation) { l.op.progress = 0.9f; return; }
                }
                pending.RemoveAt(0);
                Perform(l);
                l.op?.Finish();
            }
        }

        static void Perform(Load l) {
            var sd = new SceneData { name = l.name };
            if (l.mode == LoadSceneMode.Single) {
                var gone = loaded.ToList();
                foreach (var s in gone) { foreach (var r in s.roots.ToArray()) Object.DestroyImmediate(r.gameObject); }
                loaded.Clear();
                Time.sinceLoad = 0;
                active = sd;
            }
            loaded.Add(sd);
            Engine.loadingScene = sd;
            Engine.deferDepth++;
            try { Engine.scenes[l.index].build?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { Engine.deferDepth--; Engine.loadingScene = null; }
            Engine.Flush();
            Engine.Raise(sceneLoaded, new Scene(sd), l.mode);
        }
    }

    public static class SceneUtility {
        /// <summary>
        /// Paths are always made under Assets/Scenes from the registered name, whereas Unity
        /// returns the path stored in the build settings.
        /// </summary>
        internal static string PathOf(string name) => "Assets/Scenes/" + name + ".unity";
        public static string GetScenePathByBuildIndex(int buildIndex) =>
            buildIndex >= 0 && buildIndex < Engine.scenes.Count ? PathOf(Engine.scenes[buildIndex].name) : "";
    }
}
