using UnityEngine;

/// <summary>
/// The colour and textures one renderer of a model shows, kept in a property block so parts can
/// share a material and still differ in colour.
/// </summary>
public class ColorMaterial : MonoBehaviour {
    Renderer _render;
    Color color = Color.white;
    Texture main;
    Texture normal;
    MaterialPropertyBlock block;

    public Renderer render {
        get {
            if (_render == null) {
                _render = GetComponent<Renderer>();
            }
            return _render;
        }
    }

    public Color Color {
        get { return color; }
        set { color = value; Apply(); }
    }

    public Texture mainTexture {
        get { return main; }
        set { main = value; Apply(); }
    }

    public Texture normalTexture {
        get { return normal; }
        set { normal = value; Apply(); }
    }

    /// <summary>
    /// Writes the part's colour and textures into a property block.
    /// </summary>
    public static void SetPropertyBlock(MaterialPropertyBlock props, ColorMaterial cm) {
        props.SetColor("_Color", cm.color);
        if (cm.main) {
            props.SetTexture("_MainTex", cm.main);
        }
        if (cm.normal) {
            props.SetTexture("_BumpMap", cm.normal);
        }
    }

    void Apply() {
        if (render == null) {
            return;
        }
        if (block == null) {
            block = new MaterialPropertyBlock();
        }
        render.GetPropertyBlock(block);
        SetPropertyBlock(block, this);
        render.SetPropertyBlock(block);
    }
}
