// Stand-in for TextMeshPro (TMPro: TMP_Text, TextMeshProUGUI, TMP_FontAsset, FontStyles, VertexGradient):
// stand-in, holds the text and its look; draws nothing.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro {
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public struct VertexGradient {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
    }

    public class TMP_FontAsset : ScriptableObject {}

    public abstract class TMP_Text : MaskableGraphic {
        string m_text = "";
        public TMP_FontAsset font;
        public FontStyles fontStyle;
        public VertexGradient colorGradient = new VertexGradient(Color.white);

        /// <summary>
        /// Only stores the string; TextMeshPro would also lay out and redraw the text mesh.
        /// </summary>
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
    }

    public class TextMeshProUGUI : TMP_Text {}
}
