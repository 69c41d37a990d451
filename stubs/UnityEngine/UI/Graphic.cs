// Stand-in for Unity's UI graphics (UnityEngine.UI: Graphic, MaskableGraphic, Text, Image, RawImage): stand-in,
// holds what the game sets and draws nothing; Text estimates its preferred width from its text and font size.
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    public abstract class Graphic : UIBehaviour {
        Color m_Color = Color.white;
        public bool raycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public abstract class MaskableGraphic : Graphic {}

    public class Text : MaskableGraphic {
        string m_Text = "";
        public int fontSize = 14;
        public FontStyle fontStyle;

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }

        // No font metrics here: about half an em per character on the longest line.
        public float preferredWidth {
            get {
                int longest = 0;
                foreach (string line in m_Text.Split('\n')) longest = Mathf.Max(longest, line.Length);
                return longest * fontSize * 0.5f;
            }
        }
    }

    public class Image : MaskableGraphic {
        public Sprite sprite;
    }

    public class RawImage : MaskableGraphic {
        public Texture texture;
    }
}
