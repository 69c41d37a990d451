// Stand-ins for engine namespaces the game imports but takes nothing from (UnityEngine.Assertions,
// UnityEngine.Experimental.PlayerLoop, UnityEngine.SocialPlatforms.Impl): a namespace exists in a referenced assembly
// only if it has a type, so each gets one small type the engine has there. PostLateUpdate and UserProfile are
// stand-ins that hold nothing (no player loop, no social platform); Assert logs a failed check as an error.
namespace UnityEngine.Assertions {
    public static class Assert {
        public static void IsTrue(bool condition, string message = null) {
            if (!condition) Debug.LogError("Assertion failed. Value was False" + (message != null ? "\n" + message : ""));
        }
        public static void IsNotNull(object value, string message = null) {
            if (value == null || (value is Object o && o == null))
                Debug.LogError("Assertion failed. Value was Null" + (message != null ? "\n" + message : ""));
        }
    }
}

namespace UnityEngine.Experimental.PlayerLoop {
    public struct PostLateUpdate { }
}

namespace UnityEngine.SocialPlatforms.Impl {
    public class UserProfile {
        public string userName { get; set; } = "";
        public string id { get; set; } = "";
    }
}
