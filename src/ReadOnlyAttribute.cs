using UnityEngine;

/// <summary>
/// Marks a field shown but not editable in the inspector.
/// </summary>
public class ReadOnlyAttribute : PropertyAttribute {
}
