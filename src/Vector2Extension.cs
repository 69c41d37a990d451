using UnityEngine;

/// <summary>
/// Vector helpers: turning a 2D vector and moving between 2D and 3D.
/// </summary>
public static class Vector2Extension {
    /// <summary>
    /// v turned counter-clockwise by degrees.
    /// </summary>
    public static Vector2 Rotate(this Vector2 v, float degrees) {
        return Maths.RotateVector(v, degrees);
    }

    public static Vector2 AsVector2(this Vector3 v) {
        return new Vector2(v.x, v.y);
    }

    public static Vector3 AsVector3(this Vector2 v) {
        return new Vector3(v.x, v.y, 0f);
    }
}
