// Stand-in for the Unity engine's Animator (Animator, AnimatorStateInfo, AnimatorCullingMode,
// AnimatorControllerParameter, RuntimeAnimatorController): stand-in, holds the parameters and the state last
// played per layer; animates nothing.
using System.Collections.Generic;

namespace UnityEngine {
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class RuntimeAnimatorController : Object {}

    public class AnimatorControllerParameter {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public struct AnimatorStateInfo {
        internal string state;
        // A state is named by its short name or "Layer.Name".
        public bool IsName(string name) => state != null && (state == name || name.EndsWith("." + state));
    }

    public class Animator : Behaviour {
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public AnimatorCullingMode cullingMode;
        // name -> value (float, int or bool; a trigger is a bool until reset).
        Dictionary<string, object> values = new Dictionary<string, object>();
        Dictionary<int, string> states = new Dictionary<int, string>();
        Animator owner; // a clone shares the dictionaries until its first write

        void Own() {
            if (ReferenceEquals(owner, this)) return;
            owner = this;
            values = new Dictionary<string, object>(values);
            states = new Dictionary<int, string>(states);
        }

        T Get<T>(string name) => values.TryGetValue(name, out object v) && v is T t ? t : default;
        void Set(string name, object value) { Own(); values[name] = value; }

        public void SetFloat(string name, float value) { Set(name, value); }
        public float GetFloat(string name) => Get<float>(name);
        public void SetInteger(string name, int value) { Set(name, value); }
        public int GetInteger(string name) => Get<int>(name);
        public void SetBool(string name, bool value) { Set(name, value); }
        public bool GetBool(string name) => Get<bool>(name);
        public void SetTrigger(string name) { Set(name, true); }
        public void ResetTrigger(string name) { Set(name, false); }

        // The parameters known so far: those the game has set.
        public AnimatorControllerParameter[] parameters {
            get {
                var list = new List<AnimatorControllerParameter>();
                foreach (var kv in values)
                    list.Add(new AnimatorControllerParameter { name = kv.Key, type = kv.Value is float ? AnimatorControllerParameterType.Float
                        : kv.Value is int ? AnimatorControllerParameterType.Int : AnimatorControllerParameterType.Bool });
                return list.ToArray();
            }
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) {
            Own();
            states[layer < 0 ? 0 : layer] = stateName;
        }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1) { Play(stateName, layer); }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) {
            states.TryGetValue(layerIndex, out string s);
            return new AnimatorStateInfo { state = s };
        }
    }
}
