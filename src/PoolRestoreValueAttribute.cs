using System;

/// <summary>
/// A field that gets its prefab value back when a pooled object is reused (PoolExtensionMethods).
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class PoolRestoreValueAttribute : Attribute {
}
