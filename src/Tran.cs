using UnityEngine;

/// <summary>
/// A local transform as plain values: an offset or a stored pose.
/// </summary>
[System.Serializable]
public struct Tran {
    public Vector3 position;
    public Quaternion rotation;
    public Vector3 angles;
    public Vector3 scale;

    public Tran() {
        position = angles = Vector3.zero;
        rotation = Quaternion.identity;
        scale = Vector3.one;
    }
}
