// Stand-in for MattsCreations' ColorPicker: stand-in, holds the picked colour and its source texture; a pick shows the
// colour in the picker's viewer swatch and raises Event; draws nothing.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MattsCreations {
    public class ColorPicker : MonoBehaviour {
        // The object of the picker the player used last.
        public static GameObject lastSelectedPicker;

        public Color Result = Color.white;
        public Texture2D TextureSource;
        public UnityEvent Event = new UnityEvent();
        // The swatch that shows the picked colour.
        public Image Viewer;

        /// <summary>The player's click on a colour of the picker (stand-in only, as the input stand-in's setter presses keys).</summary>
        public void Pick(Color color) {
            Result = color;
            lastSelectedPicker = gameObject;
            if (Viewer) Viewer.color = color;
            Event.Invoke();
        }
    }
}
