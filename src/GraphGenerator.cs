using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws the last values fed to it as a line graph into its image, with the newest label.
/// </summary>
public class GraphGenerator : MonoBehaviour {
    public RawImage image;
    public Text label;
    public int width = 128;
    public int height = 64;
    public Color lineColor = Color.green;
    [HideInInspector]
    public bool canStart;

    readonly List<int> values = new List<int>();
    Texture2D texture;

    void Start() {
        texture = new Texture2D(width, height);
        if (image) {
            image.texture = texture;
        }
        canStart = true;
    }

    public void Feed(string text, int value) {
        if (label) {
            label.text = text;
        }
        values.Add(value);
        if (values.Count > width) {
            values.RemoveAt(0);
        }
        if (!texture) {
            return;
        }
        // Scaled to the largest value shown, one column a value.
        int max = 1;
        foreach (int v in values) {
            max = Mathf.Max(max, v);
        }
        var pixels = new Color32[width * height];
        for (int x = 0; x < values.Count; x++) {
            int y = Mathf.Clamp(values[x] * (height - 1) / max, 0, height - 1);
            pixels[y * width + x] = lineColor;
        }
        texture.SetPixels32(pixels);
        texture.Apply();
    }
}
