// Stand-in for the RuntimeInspector asset (RuntimeInspector, UISkin, SkinUtils): stand-in, keeps the
// inspected object and the skin; draws nothing.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RuntimeInspectorNamespace {
    public delegate void ComponentFilterDelegate(GameObject gameObject, List<Component> components);

    public class RuntimeInspector : MonoBehaviour {
        public ComponentFilterDelegate ComponentFilter;
        public object InspectedObject { get; private set; }

        /// <summary>
        /// Only stores the object, unlike the asset, which draws its fields; ComponentFilter is
        /// never called here.
        /// </summary>
        public void Inspect(object obj) {
            InspectedObject = obj;
        }

        public void StopInspect() {
            InspectedObject = null;
        }
    }

    public class UISkin : ScriptableObject {
        public int LineHeight = 30;
        public Color TextColor = Color.black;
        public Color InputFieldNormalBackgroundColor = Color.white;
        public Color ToggleCheckmarkColor = Color.black;
    }

    public static class SkinUtils {
        public static void SetSkinInputFieldText(Text text, UISkin skin) {
            if (text && skin) text.color = skin.TextColor;
        }
    }
}
