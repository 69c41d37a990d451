using UnityEngine;

/// <summary>
/// A slider range for a setting (from, to) and the hard limits a value may take (min, max).
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Field)]
public class CustomRangeAttribute : PropertyAttribute {
    public readonly float from;
    public readonly float to;
    public readonly float min;
    public readonly float max;

    public CustomRangeAttribute(float from, float to, float min, float max) {
        this.from = from;
        this.to = to;
        this.min = min;
        this.max = max;
    }
}
