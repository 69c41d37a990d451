// Stand-in for Unity's UI selectables (UnityEngine.UI: Selectable, ColorBlock, Button, Toggle, Slider, Scrollbar):
// replacement for their values, events and keyboard navigation (the nearest selectable in a direction), draws
// nothing. A test clicks with button.onClick.Invoke().
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    public struct ColorBlock {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;

        public static ColorBlock defaultColorBlock => new ColorBlock {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler {
        public bool interactable = true;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic;
        Selectable owner;

        // A clone shares its original's events and lists until its first use; then it gets its own (the
        // engine does not copy listeners added at run time).
        protected void Own() { if (!ReferenceEquals(owner, this)) { owner = this; OwnState(); } }
        protected virtual void OwnState() {}

        public virtual void Select() {
            EventSystem es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        public virtual void OnSelect(BaseEventData eventData) {}
        public virtual void OnDeselect(BaseEventData eventData) {}

        public Selectable FindSelectableOnUp() => FindSelectable(Vector3.up);
        public Selectable FindSelectableOnDown() => FindSelectable(Vector3.down);

        // The engine's automatic navigation: the active interactable selectable ahead in that direction that
        // scores best on (distance along the direction) / (squared distance).
        Selectable FindSelectable(Vector3 localDir) {
            Vector3 dir = transform.rotation * localDir;
            // Distance is measured from this selectable's centre, whereas Unity measures from the
            // point on the edge of its rect that faces the direction, so close or overlapping
            // neighbours can rank differently. Unity also follows each selectable's navigation
            // mode, explicit links included. This stub has no navigation setting, so up and down
            // always use this automatic search.
            Vector3 from = Center(this);
            Selectable best = null;
            float bestScore = 0f;
            foreach (Selectable s in Engine.Live<Selectable>()) {
                if (s == this || !s.interactable || !s.enabled || !s.gameObject.activeInHierarchy) continue;
                Vector3 v = Center(s) - from;
                float dot = Vector3.Dot(dir, v);
                if (dot <= 0f) continue;
                float score = dot / v.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = s; }
            }
            return best;
        }

        static Vector3 Center(Selectable s) {
            RectTransform rt = s.transform as RectTransform;
            return rt != null ? rt.TransformPoint(rt.rect.center) : s.transform.position;
        }
    }

    public class Button : Selectable {
        public class ButtonClickedEvent : UnityEvent {}
        ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get { Own(); return m_OnClick; } set { Own(); m_OnClick = value; } }
        protected override void OwnState() { m_OnClick = new ButtonClickedEvent(); }
    }

    public class Toggle : Selectable {
        public class ToggleEvent : UnityEvent<bool> {}
        ToggleEvent m_OnValueChanged = new ToggleEvent();
        public ToggleEvent onValueChanged { get { Own(); return m_OnValueChanged; } set { Own(); m_OnValueChanged = value; } }
        protected override void OwnState() { m_OnValueChanged = new ToggleEvent(); }
        bool m_IsOn;

        public bool isOn {
            get => m_IsOn;
            set { if (m_IsOn == value) return; m_IsOn = value; onValueChanged.Invoke(value); }
        }
    }

    public class Slider : Selectable {
        public class SliderEvent : UnityEvent<float> {}
        SliderEvent m_OnValueChanged = new SliderEvent();
        public SliderEvent onValueChanged { get { Own(); return m_OnValueChanged; } set { Own(); m_OnValueChanged = value; } }
        protected override void OwnState() { m_OnValueChanged = new SliderEvent(); }
        public RectTransform handleRect;
        float m_MinValue, m_MaxValue = 1f, m_Value;

        // As in the engine: a new range re-clamps the value (announcing a change).
        public float minValue { get => m_MinValue; set { if (m_MinValue != value) { m_MinValue = value; this.value = m_Value; } } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue != value) { m_MaxValue = value; this.value = m_Value; } } }
        public float value {
            get => m_Value;
            set {
                float v = Mathf.Clamp(value, m_MinValue, m_MaxValue);
                if (m_Value == v) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Scrollbar : Selectable {}
}
