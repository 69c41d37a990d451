// Stand-in for the ProtoShape 2D asset: stand-in, holds the shape's points and settings and gives its
// points to the object's PolygonCollider2D on UpdateMesh; no mesh is built or drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum PS2DType { Simple, Polygon }
public enum PS2DColliderType { None, Custom }
public enum PS2DFillType { Color, Custom }

[Serializable]
public class PS2DPoint {
    public Vector2 position;
    public string name;

    public PS2DPoint(Vector2 position, string name) {
        this.position = position;
        this.name = name;
    }
}

public class ProtoShape2D : MonoBehaviour {
    public PS2DType type;
    public PS2DColliderType colliderType;
    public PS2DFillType fillType;
    public List<PS2DPoint> points = new List<PS2DPoint>();
    public Color color1 = Color.white;
    public Color color2 = Color.white;
    public float gradientRotation;
    public float cMeshOffset;
    public float cMeshDepth;
    public Material customMaterial;

    // Copies the points (local space) into the PolygonCollider2D on this object, if any.
    public void UpdateMesh() {
        var col = GetComponent<PolygonCollider2D>();
        if (!col || points.Count < 3) return;
        var path = new Vector2[points.Count];
        for (int i = 0; i < path.Length; i++) path[i] = points[i].position;
        col.points = path;
    }

    public void UpdateMaterialSettings() { }

    public void SetCustomMaterial(Material material) {
        customMaterial = material;
    }
}
