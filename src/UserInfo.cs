/*
 * Reads one value from the nested "UserInfo" object of PlayFab user data, returning null when any
 * level is missing.
 */
using PlayFab.ClientModels;
using PlayFab.Json;

public static class UserInfo {
    public static object GetInfo(JsonObject userData, string key) {
        if (userData == null)
            return null;

        object o;
        if (userData.TryGetValue("UserInfo", out o))
            return GetValue(o, key);

        return null;
    }

    /// <summary>
    /// Returns null when the input is not a JsonObject or lacks the key.
    /// </summary>
    public static object GetValue(object precastJsonObject, string key) {
        if (precastJsonObject == null)
            return null;

        JsonObject o = precastJsonObject as JsonObject;
        object o2;
        if (o != null && o.TryGetValue(key, out o2))
            return o2;

        return null;
    }
}
