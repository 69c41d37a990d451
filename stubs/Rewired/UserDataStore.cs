// Stand-in for Rewired's user data store base (Rewired.Data.UserDataStore): stand-in. A game store derives it and
// keeps ReInput.keyMap (as ReInput.keyMap.ToJson() / FromJson(text)) where it likes.
using UnityEngine;

namespace Rewired.Data {
    public abstract class UserDataStore : MonoBehaviour {
        public abstract void Save();
        public abstract void Load();
    }
}
