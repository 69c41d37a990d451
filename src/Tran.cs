using UnityEngine;

/// <summary>
/// A local transform as plain values: an offset or a stored pose.
/// </summary>
[System.Serializable]
public class Tran {
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    public Vector3 angles;
    public Vector3 scale = Vector3.one;
}
