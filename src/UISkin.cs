/*
 * Recolors a UI hierarchy once, at Start. Every Image color, and every Button, Scrollbar, Toggle,
 * Slider and InputField color state, that matches an entry's pattern color receives that entry's
 * new RGB while keeping its own alpha. TraverseHierarchy visits this object and then each child
 * depth-first, calling ChangeColors on each one. Entries are applied in array order on each
 * object, so a later entry can match a color an earlier entry just produced: with A→B followed by
 * B→C, an A color ends up as C.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class UISkin : MonoBehaviour
{
    [Serializable]
    public class ChangeColor {
        /// <summary>
        /// The color to look for, compared with existing colors through IsEqualRGB using a
        /// tolerance argument of 0.02.
        /// </summary>
        public Color patternColor;
        /// <summary>
        /// Supplies only the RGB values; through AssignRGB, the alpha stays that of the color being
        /// replaced.
        /// </summary>
        public Color newColor;
    }
    /// <summary>
    /// Written into the ColorBlock of every Button, Scrollbar, Toggle, Slider and InputField
    /// visited, whether or not any of its colors matched.
    /// </summary>
    public float fadeDuration = 0.1f;
    public Button test;
    /// <summary>
    /// When set, on every machine where Net.IsServer is false, the highlighted color of Buttons,
    /// Toggles, Sliders and InputFields is made equal to their normal color, so hovering shows no
    /// change.
    /// </summary>
    public bool disableHighlightOnClients;
    public ChangeColor[] changeColors;

    void Start ()
    {
        TraverseHierarchy(this.transform);
        foreach(var c in changeColors) {
            // After recoloring, each pattern is replaced by its new color, so the entries then
            // describe the colors now on screen.
            c.patternColor = c.newColor;
        }
    }

    // change colors
    void ChangeColors(Transform obj)
    {
        foreach ( ChangeColor c in changeColors ) {
            foreach ( Image g in obj.GetComponents<Image>() ) {
                if ( g.color.IsEqualRGB(c.patternColor, 0.02f) ) {
                    // An Image takes the new RGB and keeps its own alpha.
                    g.color = AssignRGB( g.color, c.newColor );
                }
            }
            foreach ( Button g in obj.GetComponents<Button>() ) {
                // ColorBlock is a struct, so the getter returns a copy. Edits go into that copy
                // and take effect only when it is assigned back below.
                ColorBlock colors = g.colors;
                // The five states are each tested against the unmodified block, so any combination
                // of them can match the same pattern.
                if ( g.colors.normalColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.normalColor = AssignRGB(colors.normalColor, c.newColor );
                }
                if ( g.colors.pressedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.pressedColor = AssignRGB(colors.pressedColor, c.newColor );
                }
                if ( g.colors.highlightedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.highlightedColor = AssignRGB(colors.highlightedColor, c.newColor );
                }
                if ( g.colors.disabledColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.disabledColor = AssignRGB(colors.disabledColor, c.newColor );
                }
                if ( g.colors.selectedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.selectedColor = AssignRGB(colors.selectedColor, c.newColor );
                }
                colors.fadeDuration = fadeDuration;
                // This runs after recoloring, so the highlight copies the already updated normal
                // color.
                if(disableHighlightOnClients && Net.IsServer == false) {
                    colors.highlightedColor = colors.normalColor;
                }
                // Without this assignment, every change made to the copy above would be lost.
                g.colors = colors;
            }
            // Same per-state recoloring and fade duration as for Buttons, applied to Scrollbars.
            foreach ( Scrollbar g in obj.GetComponents<Scrollbar>() ) {
                ColorBlock colors = g.colors;
                if ( g.colors.normalColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.normalColor = AssignRGB(colors.normalColor, c.newColor );
                }
                if ( g.colors.pressedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.pressedColor = AssignRGB(colors.pressedColor, c.newColor );
                }
                if ( g.colors.highlightedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.highlightedColor = AssignRGB(colors.highlightedColor, c.newColor );
                }
                if ( g.colors.disabledColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.disabledColor = AssignRGB(colors.disabledColor, c.newColor );
                }
                if ( g.colors.selectedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.selectedColor = AssignRGB(colors.selectedColor, c.newColor );
                }
                colors.fadeDuration = fadeDuration;
                g.colors = colors;
            }
            // Same steps as for Buttons, including the client highlight rule, applied to Toggles.
            foreach ( Toggle g in obj.GetComponents<Toggle>() ) {
                ColorBlock colors = g.colors;
                if ( g.colors.normalColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.normalColor = AssignRGB(colors.normalColor, c.newColor );
                }
                if ( g.colors.pressedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.pressedColor = AssignRGB(colors.pressedColor, c.newColor );
                }
                if ( g.colors.highlightedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.highlightedColor = AssignRGB(colors.highlightedColor, c.newColor );
                }
                if ( g.colors.disabledColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.disabledColor = AssignRGB(colors.disabledColor, c.newColor );
                }
                if ( g.colors.selectedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.selectedColor = AssignRGB(colors.selectedColor, c.newColor );
                }
                colors.fadeDuration = fadeDuration;
                if(disableHighlightOnClients && Net.IsServer == false) {
                    colors.highlightedColor = colors.normalColor;
                }
                g.colors = colors;
            }
            // Same steps as for Buttons, including the client highlight rule, applied to Sliders.
            foreach ( Slider g in obj.GetComponents<Slider>() ) {
                ColorBlock colors = g.colors;
                if ( g.colors.normalColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.normalColor = AssignRGB(colors.normalColor, c.newColor );
                }
                if ( g.colors.pressedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.pressedColor = AssignRGB(colors.pressedColor, c.newColor );
                }
                if ( g.colors.highlightedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.highlightedColor = AssignRGB(colors.highlightedColor, c.newColor );
                }
                if ( g.colors.disabledColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.disabledColor = AssignRGB(colors.disabledColor, c.newColor );
                }
                if ( g.colors.selectedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.selectedColor = AssignRGB(colors.selectedColor, c.newColor );
                }
                colors.fadeDuration = fadeDuration;
                if(disableHighlightOnClients && Net.IsServer == false) {
                    colors.highlightedColor = colors.normalColor;
                }
                g.colors = colors;
            }
            // Same steps as for Buttons, including the client highlight rule, applied to
            // InputFields.
            foreach ( InputField g in obj.GetComponents<InputField>() ) {
                ColorBlock colors = g.colors;
                if ( g.colors.normalColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.normalColor = AssignRGB(colors.normalColor, c.newColor );
                }
                if ( g.colors.pressedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.pressedColor = AssignRGB(colors.pressedColor, c.newColor );
                }
                if ( g.colors.highlightedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.highlightedColor = AssignRGB(colors.highlightedColor, c.newColor );
                }
                if ( g.colors.disabledColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.disabledColor = AssignRGB(colors.disabledColor, c.newColor );
                }
                if ( g.colors.selectedColor.IsEqualRGB( c.patternColor, 0.02f) ) {
                    colors.selectedColor = AssignRGB(colors.selectedColor, c.newColor );
                }
                colors.fadeDuration = fadeDuration;
                if(disableHighlightOnClients && Net.IsServer == false) {
                    colors.highlightedColor = colors.normalColor;
                }
                g.colors = colors;
            }
        }
    }

    // recursively do this for all child objects.
    void TraverseHierarchy(Transform root)
    {
        // Each node is recolored before any of its children.
        ChangeColors(root);

        // For each child transform, traverse its hierarchy and do the same.
        // This will not run at all if no transform children are present on this transform.
        foreach(Transform child in root) {
            // The recursion goes as deep as the hierarchy does.
            TraverseHierarchy(child);
        }
    }

    public Color AssignRGB(Color a, Color b) {
        // Starting from b and copying a's alpha gives b's RGB with a's alpha; the r, g and b lines
        // keep b's values. For example, a = (1, 1, 1, 0.5) and b = (0.2, 0.4, 0.6, 1) give (0.2,
        // 0.4, 0.6, 0.5).
        Color result = b;
        result.a = a.a;
        result.r = b.r;
        result.g = b.g;
        result.b = b.b;
        return result;
    }
}
