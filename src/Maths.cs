using UnityEngine;

/// <summary>
/// Maths helpers. The random functions draw from one seeded generator (InitRandom), so a map
/// generated from the same seed comes out the same on every peer; randomCount counts the draws
/// to check that.
/// </summary>
public static class Maths {
    static System.Random random = new System.Random();
    public static int randomCount;

    public static void InitRandom(int seed) {
        random = new System.Random(seed);
        randomCount = 0;
    }

    /// <summary>
    /// An int in [0, max).
    /// </summary>
    public static int Random(int max) {
        randomCount++;
        return max <= 0 ? 0 : random.Next(max);
    }

    /// <summary>
    /// A float in [0, max).
    /// </summary>
    public static float Random(float max) {
        randomCount++;
        return (float)random.NextDouble() * max;
    }

    /// <summary>
    /// An int in [min, max), as UnityEngine.Random.Range; min when max is not above it.
    /// </summary>
    public static int RandomRange(int min, int max) {
        return max <= min ? min : min + Random(max - min);
    }

    public static float RandomRange(float min, float max) {
        return min + Random(1f) * (max - min);
    }

    /// <summary>
    /// Each component random within ±range.
    /// </summary>
    public static Vector3 GetRandomVector(Vector3 range) {
        return new Vector3(RandomRange(-range.x, range.x), RandomRange(-range.y, range.y), RandomRange(-range.z, range.z));
    }

    public static Vector2 GetRandomVector(Vector2 range) {
        return new Vector2(RandomRange(-range.x, range.x), RandomRange(-range.y, range.y));
    }

    /// <summary>
    /// Normalizes v in place and returns its former length (a near-zero vector becomes zero).
    /// </summary>
    public static float Normalize(ref Vector2 v) {
        float length = v.magnitude;
        v = length > 1e-5f ? v / length : Vector2.zero;
        return length;
    }

    public static float Normalize(ref Vector3 v) {
        float length = v.magnitude;
        v = length > 1e-5f ? v / length : Vector3.zero;
        return length;
    }

    /// <summary>
    /// The direction's angle in degrees clockwise from up, in [0, 360): right is 90.
    /// </summary>
    public static float Angle(Vector2 v) {
        float a = SignedAngle(v);
        return a < 0 ? a + 360f : a;
    }

    public static float Angle(Vector3 v) {
        return Angle(new Vector2(v.x, v.y));
    }

    /// <summary>
    /// The same angle in (-180, 180]: right is 90, left -90.
    /// </summary>
    public static float SignedAngle(Vector2 v) {
        return Mathf.Atan2(v.x, v.y) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// An angle brought into [-180, 180], the range the "rot" value is packed in.
    /// </summary>
    public static float ClampRotation(float angle) {
        angle %= 360f;
        if (angle > 180f) {
            angle -= 360f;
        } else if (angle < -180f) {
            angle += 360f;
        }
        return angle;
    }

    /// <summary>
    /// v turned counter-clockwise by degrees.
    /// </summary>
    public static Vector2 RotateVector(Vector2 v, float degrees) {
        float rad = degrees * Mathf.Deg2Rad;
        float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
        return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
    }

    public static Vector3 RotatePointAroundPivot(Vector3 point, Vector3 pivot, Vector3 angles) {
        return Quaternion.Euler(angles) * (point - pivot) + pivot;
    }

    public static bool IsNearlyEqual(float a, float b, float epsilon) {
        return Mathf.Abs(a - b) <= epsilon;
    }

    public static bool IsWithin(float value, float min, float max) {
        return value >= min && value <= max;
    }

    public static bool IsWithin(int value, int min, int max) {
        return value >= min && value <= max;
    }

    /// <summary>
    /// True when two circles (centres compared in x and y) touch or overlap.
    /// </summary>
    public static bool CirclesCollide(Vector2 a, Vector3 b, float radiusA, float radiusB) {
        float r = radiusA + radiusB;
        return (a - new Vector2(b.x, b.y)).sqrMagnitude <= r * r;
    }
}
