// Stand-in for Unity's UI layout components (UnityEngine.UI: LayoutGroup, HorizontalOrVerticalLayoutGroup,
// VerticalLayoutGroup, CanvasScaler): stand-in, holds values and lays out nothing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    public abstract class LayoutGroup : UIBehaviour {
        public RectOffset padding = new RectOffset();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup {
        public float spacing;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup {}

    public class CanvasScaler : UIBehaviour {
        public Vector2 referenceResolution = new Vector2(800, 600);
    }
}
