using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Small extension methods over engine and system types.
/// </summary>
public static class Extensions {
    public static bool AlmostEquals(this float a, float b, float epsilon = 1e-6f) {
        return Mathf.Abs(a - b) <= epsilon;
    }

    public static bool AlmostEquals(Vector2 a, Vector2 b, float epsilon) {
        return Mathf.Abs(a.x - b.x) <= epsilon && Mathf.Abs(a.y - b.y) <= epsilon;
    }

    public static bool IsWithin(this float value, float min, float max) {
        return value >= min && value <= max;
    }

    /// <summary>
    /// Inclusive at both ends.
    /// </summary>
    public static bool IsBetween(this int value, int min, int max) {
        return value >= min && value <= max;
    }

    public static bool IsNullOrEmpty<T>(this List<T> list) {
        return list == null || list.Count == 0;
    }

    public static T[] SubArray<T>(this T[] data, int index, int length) {
        T[] result = new T[length];
        Array.Copy(data, index, result, 0, length);
        return result;
    }

    /// <summary>
    /// The direction's angle in degrees counter-clockwise from the x axis: up is 90.
    /// </summary>
    public static float Angle(this Vector2 v) {
        return Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
    }

    public static Vector3 RotatePointAroundPivot(this Vector3 point, Vector3 pivot, Vector3 angles) {
        return Maths.RotatePointAroundPivot(point, pivot, angles);
    }

    /// <summary>
    /// The child of that name at any depth, searched breadth first; null if none.
    /// </summary>
    public static Transform FindDeepChild(this Transform parent, string name) {
        var queue = new Queue<Transform>();
        queue.Enqueue(parent);
        while (queue.Count > 0) {
            var t = queue.Dequeue();
            if (t != parent && t.name == name) {
                return t;
            }
            for (int i = 0; i < t.childCount; i++) {
                queue.Enqueue(t.GetChild(i));
            }
        }
        return null;
    }

    public static GameObject GetChildOfName(this GameObject go, string name) {
        var t = go.transform.FindDeepChild(name);
        return t ? t.gameObject : null;
    }

    /// <summary>
    /// The object of that name under parent, inactive ones included.
    /// </summary>
    public static GameObject FindObject(GameObject parent, string name) {
        foreach (var t in parent.GetComponentsInChildren<Transform>(true)) {
            if (t.name == name) {
                return t.gameObject;
            }
        }
        return null;
    }

    public static T[] FindObjectsOfType<T>(GameObject go) where T : UnityEngine.Object {
        return UnityEngine.Object.FindObjectsOfType<T>();
    }

    public static Bounds GetRenderBounds(this GameObject go) {
        return Helper.GetRenderBounds(go);
    }

    /// <summary>
    /// The rect's corners in world space, as a Rect.
    /// </summary>
    public static Rect GetWorldRect(this RectTransform rt) {
        var corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        return new Rect(corners[0], corners[2] - corners[0]);
    }

    public static bool HasParam(this Animator animator, string name) {
        foreach (var p in animator.parameters) {
            if (p.name == name) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Stops the body: no linear or angular velocity.
    /// </summary>
    public static void Reset(this Rigidbody2D body) {
        body.velocity = Vector2.zero;
        body.angularVelocity = 0f;
    }

    /// <summary>
    /// Pushes the body away from the explosion with the force falling off to nothing at radius;
    /// uplift adds to the upward part of the direction.
    /// </summary>
    public static void AddExplosionForce2D(this Rigidbody2D body, Vector2 position, float radius, float force, float uplift) {
        Vector2 dir = body.position - position;
        float distance = dir.magnitude;
        if (distance > radius || radius <= 0f) {
            return;
        }
        dir = distance > 1e-5f ? dir / distance : Vector2.up;
        dir.y += uplift;
        body.AddForce(dir.normalized * force * (1f - distance / radius), ForceMode2D.Impulse);
    }

    /// <summary>
    /// Adds a component of original's type to destination (or takes the one there) and copies the
    /// field values over when copyFields is set.
    /// </summary>
    public static T CopyComponent<T>(this T original, GameObject destination, bool copyFields) where T : Component {
        var type = original.GetType();
        var copy = destination.GetComponent(type) ?? destination.AddComponent(type);
        if (copyFields) {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
                    f.SetValue(copy, f.GetValue(original));
                }
            }
        }
        return copy as T;
    }

    /// <summary>
    /// Adds the component named by its type name.
    /// </summary>
    public static Component AddComponentExt(this GameObject go, string typeName) {
        var type = Type.GetType(typeName);
        if (type == null) {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) {
                try {
                    type = a.GetTypes().FirstOrDefault(t => (t.Name == typeName || t.FullName == typeName) && typeof(Component).IsAssignableFrom(t));
                } catch (ReflectionTypeLoadException) {
                }
                if (type != null) {
                    break;
                }
            }
        }
        return type == null ? null : go.AddComponent(type);
    }

    /// <summary>
    /// Each word starting with a capital, e.g. "big crate" gives "Big Crate".
    /// </summary>
    public static string ToTitleCase(this string text) {
        return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text);
    }

    public static string ToStringFull(this Serialization.DictObject obj) {
        if (obj == null) {
            return "null";
        }
        return "{" + string.Join(", ", obj.Select(kv => kv.Key + ": " + kv.Value)) + "}";
    }
}
