using System.Linq;
using Newtonsoft.Json.Linq;

/// <summary>
/// Reads a JSON array, given bare ("[…]") or wrapped in an object ({"Items": […]}).
/// </summary>
public static class JsonHelper {
    public static T[] FromJson<T>(string json) {
        JToken token = JToken.Parse(json);
        if (token is JObject obj) {
            token = obj.Properties().Select(p => p.Value).FirstOrDefault(v => v is JArray);
        }
        return token == null ? new T[0] : token.ToObject<T[]>();
    }
}
