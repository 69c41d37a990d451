// Stand-in for the Unity engine's GameObject: replacement, components, activation, tags, layers, scenes,
// Find/FindGameObjectWithTag and messages by name.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine {
    public sealed class GameObject : Object {
        internal readonly List<Component> comps = new List<Component>();
        internal Transform tr;
        internal bool selfActive = true, dying;
        internal SceneData sceneData;
        /// <summary>
        /// Any string can be assigned as a tag in this stub, unlike Unity, which throws for a tag
        /// that is not defined.
        /// </summary>
        public string tag = "Untagged";
        public int layer;
        public bool isStatic;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Engine.CurrentScene(), typeof(Transform)) { }
        public GameObject(string name, params Type[] components) : this(name) {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, SceneData scene, Type transformType) {
            this.name = name;
            sceneData = scene;
            Engine.AddComp(this, transformType, false);
            scene?.roots.Add(tr);
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public Scene scene => new Scene(sceneData);
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && (tr.par is null || tr.par.go.activeInHierarchy);

        public void SetActive(bool value) {
            if (selfActive == value) return;
            selfActive = value;
            Engine.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)Engine.AddComp(this, typeof(T), true);
        public Component AddComponent(Type componentType) => Engine.AddComp(this, componentType, true);

        public T GetComponent<T>() { foreach (var c in comps) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in comps) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public Component GetComponent(string type) {
            foreach (var c in comps) if (!c.destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }
        public T[] GetComponents<T>() => comps.Where(c => !c.destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => comps.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();

        internal IEnumerable<GameObject> Tree(bool includeInactive) {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var k in tr.kids.ToArray()) foreach (var g in k.go.Tree(includeInactive)) yield return g;
        }
        internal IEnumerable<GameObject> Parents(bool includeInactive) {
            for (var t = tr; t is not null; t = t.par) if (includeInactive || t.go.activeInHierarchy) yield return t.go;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        // The object asked is searched whatever its state, its children only while active (the game's
        // chat lines read their Text from a clone before activating it).
        public T GetComponentInChildren<T>(bool includeInactive) {
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var g in Tree(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) =>
            GetComponent(type) ?? Tree(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c is not null);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() {
            foreach (var g in Parents(false)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component GetComponentInParent(Type type) =>
            Parents(false).Select(g => g.GetComponent(type)).FirstOrDefault(c => c is not null);
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Parents(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) =>
            Engine.Send(new[] { this }, methodName, value, options);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) =>
            Engine.Send(Parents(true), methodName, value, options);
        public void SendMessageUpwards(string methodName, SendMessageOptions options) => SendMessageUpwards(methodName, null, options);

        public static GameObject Find(string name) {
            if (name == null) return null;
            if (!name.Contains('/')) return Engine.SceneObjects(false).FirstOrDefault(g => g.name == name);
            bool rooted = name.StartsWith("/");
            var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
            foreach (var g in Engine.SceneObjects(false)) {
                if (g.name != parts[0] || (rooted && g.tr.par is not null)) continue;
                var t = parts.Length > 1 ? g.tr.Find(parts[1]) : g.tr;
                if (t is not null && t.go.activeInHierarchy) return t.go;
            }
            return null;
        }
        /// <summary>
        /// A tag that is not defined gives null in this stub, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => Engine.SceneObjects(false).FirstOrDefault(g => g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.SceneObjects(false).Where(g => g.tag == tag).ToArray();
    }
}
