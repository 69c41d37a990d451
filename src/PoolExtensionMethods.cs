using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// An object pool for short-lived copies of prefabs (bullets, effects). PoolDestroy deactivates a
/// pooled copy instead of destroying it; PoolInstantiate hands an inactive copy out again, with
/// every [PoolRestoreValue] field set back to the prefab's value. Awake and Start do not run again
/// for a reused copy, OnEnable does. With PoolEnabled off both fall back to Instantiate/Destroy.
/// </summary>
public static class PoolExtensionMethods {
    public static bool PoolEnabled = true;

    static readonly Dictionary<GameObject, Stack<GameObject>> free = new Dictionary<GameObject, Stack<GameObject>>();
    static readonly Dictionary<GameObject, GameObject> prefabOf = new Dictionary<GameObject, GameObject>();
    static readonly Dictionary<GameObject, int> uses = new Dictionary<GameObject, int>();
    static readonly Dictionary<System.Type, FieldInfo[]> restoreFields = new Dictionary<System.Type, FieldInfo[]>();
    static PoolRoot root;

    public static GameObject PoolInstantiate(this Component c, GameObject prefab, Vector3 position, Quaternion rotation, Transform parent = null) {
        return PoolInstantiate<GameObject>(c, prefab, position, rotation, parent);
    }

    public static T PoolInstantiate<T>(this Component c, GameObject prefab, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object {
        if (prefab == null) {
            return null;
        }
        if (!PoolEnabled) {
            return Object.Instantiate(prefab, position, rotation, parent) as T;
        }

        GameObject go = Take(prefab);
        if (go == null) {
            go = Object.Instantiate(prefab, position, rotation, parent);
            prefabOf[go] = prefab;
            uses[go] = 0;
        } else {
            uses[go]++;
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            go.transform.rotation = rotation;
            go.transform.localScale = prefab.transform.localScale;
            Restore(prefab, go);
            go.SetActive(true);
        }
        return go as T;
    }

    /// <summary>
    /// Gives a pooled copy back after delay seconds; anything else is destroyed as usual.
    /// </summary>
    public static void PoolDestroy(this Component c, GameObject go, float delay = 0f) {
        if (go == null) {
            return;
        }
        if (!PoolEnabled || !prefabOf.ContainsKey(go)) {
            Object.Destroy(go, delay);
            return;
        }
        if (delay <= 0f) {
            Release(go);
        } else {
            GetRoot().StartCoroutine(ReleaseLater(go, uses[go], delay));
        }
    }

    static IEnumerator ReleaseLater(GameObject go, int use, float delay) {
        yield return new WaitForSeconds(delay);
        // Skipped when the copy was destroyed or already handed out again meanwhile.
        if (go != null && uses.TryGetValue(go, out int now) && now == use) {
            Release(go);
        }
    }

    static void Release(GameObject go) {
        if (!go.activeSelf && go.transform.parent == GetRoot().transform) {
            return;
        }
        go.SetActive(false);
        go.transform.SetParent(GetRoot().transform, false);
        var prefab = prefabOf[go];
        if (!free.TryGetValue(prefab, out var stack)) {
            free[prefab] = stack = new Stack<GameObject>();
        }
        stack.Push(go);
    }

    static GameObject Take(GameObject prefab) {
        if (!free.TryGetValue(prefab, out var stack)) {
            return null;
        }
        while (stack.Count > 0) {
            var go = stack.Pop();
            if (go != null) {
                return go;
            }
        }
        return null;
    }

    /// <summary>
    /// Copies the marked fields of each prefab component onto the copy's component at the same
    /// place (the hierarchies match, so the component lists line up).
    /// </summary>
    static void Restore(GameObject prefab, GameObject go) {
        var from = prefab.GetComponentsInChildren<MonoBehaviour>(true);
        var to = go.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < from.Length && i < to.Length; i++) {
            if (from[i] == null || to[i] == null || from[i].GetType() != to[i].GetType()) {
                continue;
            }
            foreach (var f in RestoreFields(from[i].GetType())) {
                f.SetValue(to[i], f.GetValue(from[i]));
            }
        }
    }

    static FieldInfo[] RestoreFields(System.Type type) {
        if (!restoreFields.TryGetValue(type, out var fields)) {
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
                    if (f.IsDefined(typeof(PoolRestoreValueAttribute), true)) {
                        list.Add(f);
                    }
                }
            }
            restoreFields[type] = fields = list.ToArray();
        }
        return fields;
    }

    static PoolRoot GetRoot() {
        if (root == null) {
            var go = new GameObject("Pool");
            Object.DontDestroyOnLoad(go);
            root = go.AddComponent<PoolRoot>();
        }
        return root;
    }
}

/// <summary>
/// Holds the inactive pooled copies over scene loads and runs the delayed releases.
/// </summary>
public class PoolRoot : MonoBehaviour {
}
