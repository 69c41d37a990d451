// Stand-in for Newtonsoft.Json.Utilities.AotHelper of the Unity AOT build of Newtonsoft.Json: stand-in, no-ops
// (the regular runtime needs no ahead-of-time type hints).
namespace Newtonsoft.Json.Utilities {
    public static class AotHelper {
        public static void EnsureType<T>() { }
        public static void EnsureList<T>() { }
        public static void EnsureDictionary<TKey, TValue>() { }
    }
}
