// Stand-in-only driver of the Unity engine stand-in (UnityEngine.Engine): replacement for the engine's player
// loop: boot, scene registry, frames, lifecycle messages, coroutines, Invoke, Destroy, Instantiate, object registry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine {
    public static class Engine {
        public static bool quitRequested;
        public static int frameCount => Time.frames;
        /// <summary>Game time one frame advances (Time.deltaTime at timeScale 1).</summary>
        public static float deltaTime = 1f / 60f;

        internal static string[] args = new string[0];
        internal static int mainThread = -1;
        internal static readonly List<(string name, Action build)> scenes = new List<(string, Action)>();
        [ThreadStatic] internal static GameObject constructing;
        internal static int noScene, deferDepth;
        internal static SceneData loadingScene;
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        static readonly List<Component> deferred = new List<Component>();
        static readonly Dictionary<Type, List<Component>> buckets = new Dictionary<Type, List<Component>>();
        static readonly Dictionary<Type, List<Component>[]> bucketCache = new Dictionary<Type, List<Component>[]>();
        static readonly List<Component> active = new List<Component>();
        static Component[] activeSnap;
        static readonly List<Component> startQueue = new List<Component>();
        static readonly List<(Object obj, double due)> pendingDestroys = new List<(Object, double)>();
        static readonly List<Coroutine> cos = new List<Coroutine>();
        static int fixedSteps;
        static bool booted;
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // ---- boot, scenes, frames ----
        public static void Boot(string[] args) {
            Engine.args = args ?? new string[0];
            mainThread = Environment.CurrentManagedThreadId;
            if (booted) return;   // as in the engine, the [RuntimeInitializeOnLoadMethod] methods run once per process
            booted = true;
            var found = new List<(int rank, MethodInfo m)>();
            foreach (var t in GameAssemblies().SelectMany(TypesOf))
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a != null && m.GetParameters().Length == 0) found.Add((Rank(a.loadType), m));
                }
            foreach (var (_, m) in found.OrderBy(f => f.rank)) CallWith(null, m, null);
        }
        /// <summary>
        /// AfterSceneLoad, Unity's default load type, gets the last rank, so Boot runs those
        /// methods in the same pass as all the others, with no scene loaded in between, whereas
        /// Unity runs them only after the first scene has loaded.
        /// </summary>
        static int Rank(RuntimeInitializeLoadType t) => t switch {
            RuntimeInitializeLoadType.SubsystemRegistration => 0, RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
            RuntimeInitializeLoadType.BeforeSplashScreen => 2, RuntimeInitializeLoadType.BeforeSceneLoad => 3, _ => 4
        };

        public static void RegisterScene(string name, Action build) {
            int i = scenes.FindIndex(s => s.name == name);
            if (i >= 0) scenes[i] = (name, build); else scenes.Add((name, build));
        }

        public static void Step() => Frame(deltaTime);

        /// <summary>Runs frames paced to the wall clock until Application.Quit; the start's own work runs between frames.</summary>
        public static void Run(Action betweenFrames = null) {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double next = 0;
            while (!quitRequested) {
                // Each frame is handed a fixed step (from targetFrameRate, else deltaTime) rather
                // than the measured length of the frame, so game time moves by the same amount
                // even when a frame runs late, unlike Unity, whose deltaTime follows the real
                // frame time.
                float step = Application.targetFrameRate > 0 ? 1f / Application.targetFrameRate : deltaTime;
                Frame(step);
                next += step;
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
                else if (wait < -0.25) next = clock.Elapsed.TotalSeconds;
                betweenFrames?.Invoke();
            }
            DestroyAll();
        }

        public static void Reset() {
            DestroyAll();
            buckets.Clear(); bucketCache.Clear(); active.Clear(); activeSnap = null; startQueue.Clear(); deferred.Clear();
            pendingDestroys.Clear(); cos.Clear(); invokes.Clear();
            noScene = deferDepth = fixedSteps = 0; loadingScene = null; quitRequested = false;
            SceneManager.ResetState(); Time.ResetState(); Input.ResetState(); Resources.ResetState();
        }

        static void DestroyAll() {
            foreach (var s in SceneManager.AllScenes().ToList()) foreach (var r in s.roots.ToArray()) DestroyGO(r.go);
        }

        static void Frame(float step) {
            mainThread = Environment.CurrentManagedThreadId;
            Time.Advance(step);
            RunStarts();
            while (Time.timeScale > 0f && Time.ft + Time.fixedDeltaTime <= Time.t + 1e-6) {
                Time.ft += Time.fixedDeltaTime;
                fixedSteps++;
                Time.inFixed = true;
                try {
                    Broadcast(m => m.fixedUpdate);
                    try { Physics2D.Simulate(Time.fixedDeltaTime); } catch (Exception e) { Debug.LogException(e); }
                    RunCos(0);
                } finally { Time.inFixed = false; }
            }
            RunStarts();
            Broadcast(m => m.update);
            RunCos(1);
            RunInvokes();
            Broadcast(m => m.lateUpdate);
            RunCos(2);
            RunDestroys();
            SceneManager.ProcessLoads();
        }

        static void RunStarts() {
            while (startQueue.Count > 0) {
                var list = startQueue.ToArray();
                startQueue.Clear();
                foreach (var c in list) {
                    c.queued = false;
                    if (c.destroyed || c.started || !c.live) continue;
                    c.started = true;
                    if (CallWith(c, Msgs(c.GetType()).start, null) is IEnumerator e && c is MonoBehaviour mb) StartCo(mb, e, null, null);
                }
            }
        }

        static void Broadcast(Func<MsgSet, MethodInfo> pick) {
            activeSnap ??= active.ToArray();
            foreach (var c in activeSnap) {
                if (!c.live || !c.started || c.destroyed) continue;
                var m = pick(Msgs(c.GetType()));
                if (m != null) CallWith(c, m, null);
            }
        }

        internal static void QuitMessages() {
            foreach (var c in active.ToArray()) CallWith(c, Msgs(c.GetType()).quit, null);
        }

        // ---- object registry ----
        internal static SceneData CurrentScene() => noScene > 0 ? null : loadingScene ?? SceneManager.active;

        /// <summary>Every live (not destroyed) component of type T on objects in a scene (not prefabs), active or not.</summary>
        internal static IEnumerable<T> Live<T>() {
            foreach (var list in Buckets(typeof(T)))
                for (int i = 0; i < list.Count; i++) if (!list[i].destroyed && list[i] is T t) yield return t;
        }
        static List<Component>[] Buckets(Type t) {
            if (!bucketCache.TryGetValue(t, out var a))
                bucketCache[t] = a = buckets.Where(kv => t.IsAssignableFrom(kv.Key)).Select(kv => kv.Value).ToArray();
            return a;
        }
        static void Register(Component c) {
            if (!buckets.TryGetValue(c.GetType(), out var l)) { buckets[c.GetType()] = l = new List<Component>(); bucketCache.Clear(); }
            l.Add(c);
        }
        static void Unregister(Component c) { if (buckets.TryGetValue(c.GetType(), out var l)) RemoveRef(l, c); }
        internal static void RemoveRef<T>(List<T> list, T item) where T : class {
            if (list == null) return;
            int i = list.FindLastIndex(x => ReferenceEquals(x, item));
            if (i >= 0) list.RemoveAt(i);
        }

        internal static IEnumerable<GameObject> SceneObjects(bool includeInactive) {
            foreach (var s in SceneManager.AllScenes().ToList())
                foreach (var r in s.roots.ToArray()) foreach (var g in r.go.Tree(includeInactive)) yield return g;
        }

        internal static IEnumerable<Object> FindActive(Type type) {
            if (type == typeof(GameObject)) return SceneObjects(false);
            IEnumerable<Object> comps = Buckets(type == typeof(Object) ? typeof(Component) : type).SelectMany(l => l.ToArray())
                .Where(c => !c.destroyed && c.go.sceneData != null && c.go.activeInHierarchy);
            return type == typeof(Object) ? SceneObjects(false).Concat(comps) : comps;
        }

        // ---- components and lifecycle ----
        internal static Component AddComp(GameObject go, Type type, bool require) {
            if (go.destroyed || go.dying) return null;
            if (type == null || type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) {
                Debug.LogError("AddComponent: cannot add component of type " + type);
                return null;
            }
            if (require)
                foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                    foreach (var rt in r.Types) if (!rt.IsAbstract && go.GetComponent(rt) is null) AddComp(go, rt, true);
            bool isTr = typeof(Transform).IsAssignableFrom(type);
            if (isTr && go.tr is not null && !type.IsSubclassOf(go.tr.GetType())) return go.tr;
            var prev = constructing;
            constructing = go;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
            finally { constructing = prev; }
            c.go = go;
            if (!isTr) go.comps.Add(c);
            else if (go.tr is null) { go.tr = (Transform)c; go.comps.Insert(0, c); }
            else ReplaceTransform(go, (Transform)c);
            if (go.sceneData != null) Register(c);
            Refresh(c);
            return c;
        }

        static void ReplaceTransform(GameObject go, Transform n) {
            var o = go.tr;
            n.lp = o.lp; n.lr = o.lr; n.ls = o.ls; n.par = o.par;
            var sib = o.par?.kids ?? go.sceneData?.roots;
            int i = sib?.FindIndex(x => ReferenceEquals(x, o)) ?? -1;
            if (i >= 0) sib[i] = n;
            foreach (var k in o.kids) { k.par = n; n.kids.Add(k); }
            o.kids.Clear();
            go.comps[0] = n; go.tr = n;
            Unregister(o); o.destroyed = true;
        }

        internal static void Refresh(Component c) {
            if (deferDepth > 0) { deferred.Add(c); return; }
            var go = c.go;
            if (c.destroyed || c.dying || go is null) return;
            bool run = go.sceneData != null && go.activeInHierarchy;
            var m = Msgs(c.GetType());
            if (run && !c.awoken) {
                c.awoken = true;
                CallWith(c, m.awake, null);
                if (c.destroyed || c.dying) return;
                run = go.sceneData != null && go.activeInHierarchy;
            }
            bool en = run && (c is not Behaviour b || b.isEnabled);
            if (en && !c.live) {
                c.live = true;
                if (m.ticks) { active.Add(c); activeSnap = null; if (!c.started && !c.queued) { c.queued = true; startQueue.Add(c); } }
                CallWith(c, m.onEnable, null);
            } else if (!en && c.live) {
                Disable(c);
            }
            if (!run && c is MonoBehaviour mb) StopCos(mb, _ => true);
        }

        static void Disable(Component c) {
            var m = Msgs(c.GetType());
            c.live = false;
            if (m.ticks) { RemoveRef(active, c); activeSnap = null; }
            CallWith(c, m.onDisable, null);
        }

        internal static void RefreshTree(GameObject go) {
            foreach (var g in go.Tree(true).ToList()) foreach (var c in g.comps.ToArray()) Refresh(c);
        }

        internal static void Flush() {
            if (deferDepth > 0) return;
            while (deferred.Count > 0) {
                var list = deferred.ToArray();
                deferred.Clear();
                foreach (var c in list) Refresh(c);
            }
        }

        internal static void Reparent(Transform t, Transform p, bool stays) {
            if (ReferenceEquals(t.par, p)) return;
            if (p is not null && p.IsChildOf(t)) { Debug.LogError("Cannot make a transform a child of itself or of its children."); return; }
            Vector3 wp = t.position, ws = t.lossyScale;
            Quaternion wr = t.rotation;
            var go = t.go;
            if (t.par is not null) RemoveRef(t.par.kids, t); else RemoveRef(go.sceneData?.roots, t);
            t.par = p;
            if (p is null) go.sceneData?.roots.Add(t);
            else { p.kids.Add(t); if (!ReferenceEquals(p.go.sceneData, go.sceneData)) SetScene(t, p.go.sceneData); }
            if (stays) {
                t.position = wp; t.rotation = wr;
                var ps = p?.lossyScale ?? Vector3.one;
                t.ls = new Vector3(Transform.Div(ws.x, ps.x), Transform.Div(ws.y, ps.y), Transform.Div(ws.z, ps.z));
            }
            RefreshTree(go);
        }

        static void SetScene(Transform t, SceneData s) {
            foreach (var g in t.go.Tree(true).ToList()) {
                var old = g.sceneData;
                g.sceneData = s;
                if (old == null && s != null) foreach (var c in g.comps) Register(c);
                else if (old != null && s == null) foreach (var c in g.comps) Unregister(c);
            }
        }

        internal static void KeepOnLoad(Object target) {
            var g = target as GameObject ?? (target as Component)?.go;
            // For an object that is not a root, this moves its whole root tree into the
            // don't-destroy scene with no warning, whereas Unity applies DontDestroyOnLoad only to
            // root objects and logs a warning otherwise.
            if (g is null || g.sceneData is null) return;
            var r = g.tr.root;
            var ddol = SceneManager.Ddol;
            if (ReferenceEquals(r.go.sceneData, ddol)) return;
            RemoveRef(r.go.sceneData.roots, r);
            ddol.roots.Add(r);
            SetScene(r, ddol);
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object obj, float t) {
            if (obj is null || obj.destroyed) return;
            pendingDestroys.Add((obj, Time.t + t));
        }

        static void RunDestroys() {
            while (true) {
                var due = pendingDestroys.Where(p => p.due <= Time.t + 1e-6).ToList();
                if (due.Count == 0) return;
                pendingDestroys.RemoveAll(p => p.due <= Time.t + 1e-6);
                foreach (var p in due) DestroyNow(p.obj);
            }
        }

        internal static void DestroyNow(Object o) {
            switch (o) {
                case null: return;
                case GameObject g: DestroyGO(g); return;
                case Transform t:
                    if (!t.destroyed) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    return;
                case Component c: DestroyComp(c); return;
                default: o.destroyed = true; return;
            }
        }

        static void DestroyComp(Component c) {
            if (c.destroyed || c.dying) return;
            c.dying = true;
            var m = Msgs(c.GetType());
            if (c.live) Disable(c);
            if (c.awoken) CallWith(c, m.onDestroy, null);
            Kill(c);
            RemoveRef(c.go.comps, c);
        }

        static void Kill(Component c) {
            Unregister(c);
            c.destroyed = true;
            if (c is MonoBehaviour mb) StopCos(mb, _ => true);
        }

        static void DestroyGO(GameObject go) {
            if (go.destroyed || go.dying) return;
            var all = go.Tree(true).ToList();
            foreach (var g in all) { g.dying = true; foreach (var c in g.comps) c.dying = true; }
            foreach (var g in all)
                foreach (var c in g.comps.ToArray())
                    if (c.live) Disable(c);
            foreach (var g in all) foreach (var c in g.comps.ToArray()) if (c.awoken) CallWith(c, Msgs(c.GetType()).onDestroy, null);
            var t = go.tr;
            if (t.par is not null) RemoveRef(t.par.kids, t); else RemoveRef(go.sceneData?.roots, t);
            foreach (var g in all) { foreach (var c in g.comps) Kill(c); g.destroyed = true; }
        }

        // ---- messages ----
        internal sealed class MsgSet {
            public MethodInfo awake, onEnable, start, update, fixedUpdate, lateUpdate, onDisable, onDestroy, quit;
            public bool ticks => update != null || fixedUpdate != null || lateUpdate != null || quit != null || start != null;
        }
        static readonly Dictionary<Type, MsgSet> msgSets = new Dictionary<Type, MsgSet>();
        static readonly Dictionary<(Type, string), MethodInfo> msgByName = new Dictionary<(Type, string), MethodInfo>();

        internal static MsgSet Msgs(Type t) {
            if (!msgSets.TryGetValue(t, out var s))
                msgSets[t] = s = new MsgSet {
                    awake = Find0(t, "Awake"), onEnable = Find0(t, "OnEnable"), start = Find0(t, "Start"), update = Find0(t, "Update"),
                    fixedUpdate = Find0(t, "FixedUpdate"), lateUpdate = Find0(t, "LateUpdate"), onDisable = Find0(t, "OnDisable"),
                    onDestroy = Find0(t, "OnDestroy"), quit = Find0(t, "OnApplicationQuit")
                };
            return s;
        }
        static MethodInfo Find0(Type t, string name) {
            for (; t != null && t != typeof(Object); t = t.BaseType) {
                var m = t.GetMethod(name, All, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
        /// <summary>An instance method of that name with 0 or 1 parameter, private ones too (cached per type).</summary>
        internal static MethodInfo FindMessage(Type type, string name) {
            if (msgByName.TryGetValue((type, name), out var r)) return r;
            for (var t = type; t != null && t != typeof(Object) && r == null; t = t.BaseType)
                r = t.GetMethods(All).FirstOrDefault(m => m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1);
            return msgByName[(type, name)] = r;
        }

        internal static object CallWith(object target, MethodInfo m, object arg) {
            if (m == null) return null;
            try { return m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target as Object); }
            catch (Exception e) { Debug.LogException(e, target as Object); }
            return null;
        }

        internal static void Send(IEnumerable<GameObject> gos, string name, object value, SendMessageOptions options) {
            bool any = false;
            foreach (var g in gos.ToList())
                foreach (var c in g.comps.ToArray()) {
                    if (c.destroyed || c is not MonoBehaviour) continue;
                    var m = FindMessage(c.GetType(), name);
                    if (m == null) continue;
                    any = true;
                    CallWith(c, m, value);
                }
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + name + " has no receiver!");
        }

        internal static void Raise(Delegate d, params object[] a) {
            if (d == null) return;
            foreach (var h in d.GetInvocationList()) {
                try { h.DynamicInvoke(a); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        // ---- coroutines and Invoke ----
        internal static Coroutine StartCo(MonoBehaviour owner, IEnumerator routine, Coroutine parent, string method) {
            if (routine == null) return null;
            if (owner is null || owner.destroyed || owner.go is null || !owner.go.activeInHierarchy) {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner?.name + "' is inactive!", owner);
                return null;
            }
            var c = new Coroutine { owner = owner, routine = routine, parent = parent, method = method };
            cos.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c) {
            if (c.done) return;
            bool more;
            try { more = c.routine.MoveNext(); } catch (Exception e) { Debug.LogException(e, c.owner); more = false; }
            if (c.done) return;
            if (!more) { Finish(c); return; }
            var y = c.routine.Current;
            c.wait = y; c.yieldFrame = Time.frames; c.yieldFixed = fixedSteps;
            if (y is WaitForSeconds w) c.until = Time.t + w.seconds;
            else if (y is IEnumerator e) c.wait = StartCo(c.owner, e, c, null);
            else if (y is Coroutine co && co.parent == null) co.parent = c;
            if (c.wait is Coroutine child && child.done) Advance(c);
        }

        static void Finish(Coroutine c) {
            c.done = true;
            var p = c.parent;
            if (p != null && !p.done && ReferenceEquals(p.wait, c)) Advance(p);
        }

        static bool Ready(Coroutine c, int phase) => c.wait switch {
            WaitForFixedUpdate _ => phase == 0 && fixedSteps > c.yieldFixed,
            WaitForEndOfFrame _ => phase == 2,
            Coroutine co => phase == 1 && co.done,
            AsyncOperation op => phase == 1 && op.isDone,
            WaitForSeconds _ => phase == 1 && Time.frames > c.yieldFrame && Time.t + 1e-6 >= c.until,
            _ => phase == 1 && Time.frames > c.yieldFrame
        };

        static void RunCos(int phase) {
            if (cos.Count == 0) return;
            foreach (var c in cos.ToArray()) {
                if (c.done) continue;
                if (c.owner.destroyed) { c.done = true; continue; }
                if (Ready(c, phase)) Advance(c);
            }
            cos.RemoveAll(c => c.done);
        }

        internal static void StopCos(MonoBehaviour mb, Func<Coroutine, bool> which) {
            foreach (var c in cos) if (ReferenceEquals(c.owner, mb) && which(c)) c.done = true;
        }

        internal sealed class Invocation { public MonoBehaviour owner; public string method; public double due; public float rate; }

        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float rate) =>
            invokes.Add(new Invocation { owner = mb, method = method, due = Time.t + time, rate = rate });

        static void RunInvokes() {
            foreach (var i in invokes.ToArray()) {
                if (i.owner.destroyed) { invokes.Remove(i); continue; }
                if (Time.t + 1e-6 < i.due || !invokes.Contains(i)) continue;
                if (i.rate > 0f) i.due += i.rate; else invokes.Remove(i);
                var m = FindMessage(i.owner.GetType(), i.method);
                if (m == null) Debug.LogError("Trying to Invoke method: " + i.owner.GetType().Name + "." + i.method + " couldn't be called.");
                else CallWith(i.owner, m, null);
            }
        }

        // ---- Instantiate ----
        internal static Object Clone(Object orig, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot) {
            if (!orig) throw new ArgumentException("The Object you want to instantiate is null.");
            var src = orig as GameObject ?? (orig as Component)?.go;
            if (src is null) { var a = orig.CopyAsset(); a.name = orig.name + "(Clone)"; return a; }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component s, Component d)>();
            GameObject root;
            deferDepth++;
            try {
                root = CloneTree(src, null, CurrentScene(), map, pairs);
                foreach (var (s, d) in pairs)
                    foreach (var f in Fields(s.GetType(), true)) f.SetValue(d, CopyValue(f.GetValue(s), map, 0));
                root.name = src.name + "(Clone)";
                Transform t = root.tr, st = src.tr;
                if (pos.HasValue) {
                    if (parent is not null) Reparent(t, parent, false);
                    t.position = pos.Value; t.rotation = rot.Value;
                } else {
                    if (parent is null || worldStays) { t.lp = st.position; t.lr = st.rotation; if (parent is not null) t.ls = st.lossyScale; }
                    if (parent is not null) Reparent(t, parent, worldStays);
                }
                foreach (var (_, d) in pairs) deferred.Add(d);
            } finally { deferDepth--; }
            Flush();
            return orig is GameObject ? root : map.TryGetValue(orig, out var r) ? r : null;
        }

        static GameObject CloneTree(GameObject src, Transform parent, SceneData scene, Dictionary<Object, Object> map, List<(Component, Component)> pairs) {
            var g = new GameObject(src.name, scene, src.tr.GetType()) { tag = src.tag, layer = src.layer, selfActive = src.selfActive };
            Transform t = g.tr, st = src.tr;
            t.lp = st.lp; t.lr = st.lr; t.ls = st.ls;
            map[src] = g; map[st] = t; pairs.Add((st, t));
            if (parent is not null) { RemoveRef(scene?.roots, t); t.par = parent; parent.kids.Add(t); }
            foreach (var c in src.comps.ToArray()) {
                if (c is Transform || c.destroyed) continue;
                var n = AddComp(g, c.GetType(), false);
                if (n is null) continue;
                if (c is Behaviour b) ((Behaviour)n).isEnabled = b.isEnabled;
                map[c] = n; pairs.Add((c, n));
            }
            foreach (var k in st.kids.ToArray()) CloneTree(k.go, t, scene, map, pairs);
            return g;
        }

        static readonly Dictionary<(Type, bool), FieldInfo[]> fieldCache = new Dictionary<(Type, bool), FieldInfo[]>();
        static readonly Dictionary<Type, bool> plainStructs = new Dictionary<Type, bool>();

        /// <summary>Fields Instantiate copies: serialized ones (as the engine), every field of stand-in components.</summary>
        static FieldInfo[] Fields(Type type, bool component) {
            if (fieldCache.TryGetValue((type, component), out var r)) return r;
            var l = new List<FieldInfo>();
            for (var b = type; b != null && b != typeof(object) && b != typeof(ValueType) && b != typeof(Object) && b != typeof(Component)
                    && b != typeof(Behaviour) && b != typeof(MonoBehaviour) && b != typeof(Transform); b = b.BaseType) {
                bool stub = component && b.Assembly == typeof(Object).Assembly;
                foreach (var f in b.GetFields(All))
                    if (!f.IsStatic && (stub ? !f.IsLiteral : IsSerialized(f) && UnitySerializable(f.FieldType))) l.Add(f);
            }
            return fieldCache[(type, component)] = l.ToArray();
        }

        /// <summary>
        /// A private field marked only [SerializeReference] fails this test and is not copied by
        /// Instantiate here, while Unity serializes such a field and so copies it.
        /// </summary>
        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsLiteral && !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        static bool UnitySerializable(Type t) {
            // Any value type passes this test, so a field of a custom struct without
            // [Serializable] is copied by Instantiate here, while Unity serializes custom structs
            // only when they carry that attribute.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && UnitySerializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return UnitySerializable(t.GetGenericArguments()[0]);
            return t.IsClass && !t.IsAbstract && !t.IsGenericType && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t)
                && (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        static bool PlainStruct(Type t) {
            if (plainStructs.TryGetValue(t, out var p)) return p;
            plainStructs[t] = true;
            return plainStructs[t] = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .All(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType.IsValueType && PlainStruct(f.FieldType));
        }

        internal static object CopyValue(object v, Dictionary<Object, Object> map, int depth) {
            if (v is null) return null;
            if (v is Object o) return map != null && map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal || v is Delegate || depth > 8) return v;
            if (v is Array a) {
                if (a.Rank != 1 || t.GetElementType().IsPrimitive) return a.Clone();
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
                var n = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) n.Add(CopyValue(e, map, depth + 1));
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {
                var n = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in (IDictionary)v) n[CopyValue(e.Key, map, depth + 1)] = CopyValue(e.Value, map, depth + 1);
                return n;
            }
            if (t.IsValueType ? PlainStruct(t) : (t.Attributes & TypeAttributes.Serializable) == 0) return v;
            var copy = t.IsValueType ? v : New(t);
            foreach (var f in Fields(t, false)) f.SetValue(copy, CopyValue(f.GetValue(v), map, depth + 1));
            return copy;
        }

        internal static object New(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        // ---- types of the game ----
        static Dictionary<string, Type> componentTypes;

        internal static IEnumerable<Assembly> GameAssemblies() {
            try { if (File.Exists(Path.Combine(AppContext.BaseDirectory, "Game.dll"))) Assembly.Load("Game"); } catch (Exception) { }
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !IsSystem(a.GetName().Name))
                .OrderBy(a => a.GetName().Name == "Game" ? 0 : 1).ToList();
        }
        static bool IsSystem(string n) => n.StartsWith("System") || n.StartsWith("Microsoft") || n.StartsWith("Newtonsoft") || n.StartsWith("xunit")
            || n.StartsWith("testhost") || n.StartsWith("IniParser") || n.StartsWith("JetBrains") || n == "netstandard" || n == "mscorlib";
        static IEnumerable<Type> TypesOf(Assembly a) {
            try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>A component type by simple or full name, in any loaded assembly (the game's first).</summary>
        internal static Type FindComponentType(string name) {
            for (int pass = 0; pass < 2; pass++) {
                if (componentTypes == null || pass == 1) {
                    componentTypes = new Dictionary<string, Type>();
                    foreach (var t in GameAssemblies().SelectMany(TypesOf).Where(t => typeof(Component).IsAssignableFrom(t))) {
                        componentTypes.TryAdd(t.FullName, t);
                        componentTypes.TryAdd(t.Name, t);
                    }
                }
                if (componentTypes.TryGetValue(name, out var r)) return r;
            }
            return null;
        }
    }
}
