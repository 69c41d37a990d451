// Stand-ins for engine namespaces the game imports but takes nothing from (UnityEngine.Assertions,
// UnityEngine.Experimental.PlayerLoop, UnityEngine.SocialPlatforms.Impl): a namespace exists in a referenced assembly
// only if it has a type, so each gets one empty type the engine has there (no assertions, player loop or social platform).
namespace UnityEngine.Assertions {
    public static class Assert { }
}

namespace UnityEngine.Experimental.PlayerLoop {
    public struct PostLateUpdate { }
}

namespace UnityEngine.SocialPlatforms.Impl {
    public class UserProfile { }
}
