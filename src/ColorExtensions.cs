using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Colours as 0xRRGGBB numbers (the player colour properties hold them so) and colour compares.
/// </summary>
public static class ColorExtensions {
    public static Color HexToColor(int hex) {
        return new Color(((hex >> 16) & 0xff) / 255f, ((hex >> 8) & 0xff) / 255f, (hex & 0xff) / 255f, 1f);
    }

    public static int ToHex(this Color c) {
        return (Channel(c.r) << 16) | (Channel(c.g) << 8) | Channel(c.b);
    }

    /// <summary>
    /// "RRGGBB", which Convert.ToInt32(text, 16) reads back.
    /// </summary>
    public static string ToHexString(this Color c) {
        return c.ToHex().ToString("X6");
    }

    static int Channel(float v) {
        return Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
    }

    public static bool IsEqual(this Color a, Color b, float accuracy) {
        return a.IsEqualRGB(b, accuracy) && Mathf.Abs(a.a - b.a) <= accuracy;
    }

    public static bool IsEqualRGB(this Color a, Color b, float accuracy) {
        return Mathf.Abs(a.r - b.r) <= accuracy && Mathf.Abs(a.g - b.g) <= accuracy && Mathf.Abs(a.b - b.b) <= accuracy;
    }

    /// <summary>
    /// The distance between two colours in RGB.
    /// </summary>
    public static float ColorDiff(this Color a, Color b) {
        float r = a.r - b.r, g = a.g - b.g, bl = a.b - b.b;
        return Mathf.Sqrt(r * r + g * g + bl * bl);
    }

    /// <summary>
    /// The colour of the list nearest to c in RGB; c itself when the list is empty.
    /// </summary>
    public static Color GetClosestColorRGB(List<Color> colors, Color c) {
        Color best = c;
        float bestDiff = float.MaxValue;
        foreach (var col in colors) {
            float diff = col.ColorDiff(c);
            if (diff < bestDiff) {
                bestDiff = diff;
                best = col;
            }
        }
        return best;
    }

    public static void SetAlpha(this SpriteRenderer r, float alpha) {
        var c = r.color;
        c.a = alpha;
        r.color = c;
    }

    public static void SetAlpha(this Graphic g, float alpha) {
        var c = g.color;
        c.a = alpha;
        g.color = c;
    }

    public static void SetAlpha(this TMP_Text t, float alpha) {
        var c = t.color;
        c.a = alpha;
        t.color = c;
    }
}
