// Stand-in for Rewired's control mapper screen (Rewired.UI.ControlMapper.ControlMapper): stand-in. Opening shows its
// canvas child; Rebind (stand-in only) changes the key map and saves it through the scene's UserDataStore.
using UnityEngine;

namespace Rewired.UI.ControlMapper {
    public class ControlMapper : MonoBehaviour {
        public bool isOpen { get; private set; }

        public void Open() { Show(true); }
        public void Close(bool save) { Show(false); }
        public void Toggle() { Show(!isOpen); }

        void Show(bool open) {
            isOpen = open;
            Canvas canvas = GetComponentInChildren<Canvas>(true);
            if (canvas) canvas.gameObject.SetActive(open);
        }

        public void Rebind(string action, KeyCode positive, KeyCode negative = KeyCode.None) {
            ReInput.keyMap.Bind(action, positive, negative);
            Data.UserDataStore store = ReInput.userDataStore;
            if (store) store.Save();
        }
    }
}
