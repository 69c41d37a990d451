// Stand-in for MattsCreations' ColorPicker: stand-in, holds the picked colour and its source texture and
// raises Event when a pick is reported; draws nothing.
using UnityEngine;
using UnityEngine.Events;

namespace MattsCreations {
    public class ColorPicker : MonoBehaviour {
        // The object of the picker the player used last.
        public static GameObject lastSelectedPicker;

        public Color Result = Color.white;
        public Texture2D TextureSource;
        public UnityEvent Event = new UnityEvent();
    }
}
