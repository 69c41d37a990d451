// Stand-in for Unity's UI event system (UnityEngine.EventSystems: UIBehaviour, EventSystem, BaseEventData,
// PointerEventData, RaycastResult, the handler interfaces): replacement for selection (Select/Deselect sent to
// the selectables), stand-in for pointer raycasts (nothing is drawn, so a raycast hits nothing).
using System.Collections.Generic;

namespace UnityEngine.EventSystems {
    public abstract class UIBehaviour : MonoBehaviour {}

    public interface IEventSystemHandler {}
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData {
        /// <summary>
        /// The event system argument is dropped here, whereas Unity's BaseEventData keeps it for
        /// its selection and input-module properties.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) {}
    }

    public class PointerEventData : BaseEventData {
        public Vector2 position;
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) {}
    }

    public struct RaycastResult {
        public GameObject gameObject;
    }

    public class EventSystem : UIBehaviour {
        GameObject selected;
        bool selecting;

        // The first enabled event system.
        public static EventSystem current {
            get {
                foreach (EventSystem s in Engine.Live<EventSystem>())
                    if (s.enabled && s.gameObject.activeInHierarchy) return s;
                return null;
            }
        }

        public GameObject currentSelectedGameObject => selected;
        public bool alreadySelecting => selecting;

        public void SetSelectedGameObject(GameObject selected) {
            // A nested call returns silently here, where Unity also logs an error about selecting
            // while already selecting.
            if (selecting) return;
            if (this.selected == selected) return;
            selecting = true;
            try {
                var data = new BaseEventData(this);
                GameObject old = this.selected;
                if (old != null)
                    foreach (IDeselectHandler h in old.GetComponents<IDeselectHandler>()) h.OnDeselect(data);
                this.selected = selected;
                if (selected != null)
                    foreach (ISelectHandler h in selected.GetComponents<ISelectHandler>()) h.OnSelect(data);
            } finally {
                selecting = false;
            }
        }

        // Nothing is drawn, so no UI element is under any point.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) { raycastResults.Clear(); }
    }
}
