using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Preferences as key/value lists, one list per value type. It is not a file of its own: it is
/// kept as the "Prefs" entry of the input settings, so it is saved in client.json in the data path.
/// </summary>
[System.Serializable]
public class FilePrefs {
    [System.Serializable]
    public class StringItem {
        [JsonProperty("Key")] public string key;
        [JsonProperty("Value")] public string value;
    }

    [System.Serializable]
    public class IntItem {
        [JsonProperty("Key")] public string key;
        [JsonProperty("Value")] public int value;
    }

    [System.Serializable]
    public class FloatItem {
        [JsonProperty("Key")] public string key;
        [JsonProperty("Value")] public float value;
    }

    [System.Serializable]
    public class BoolItem {
        [JsonProperty("Key")] public string key;
        [JsonProperty("Value")] public bool value;
    }

    [JsonProperty("Strings")] public List<StringItem> strings = new List<StringItem>();
    [JsonProperty("Ints")] public List<IntItem> ints = new List<IntItem>();
    [JsonProperty("Floats")] public List<FloatItem> floats = new List<FloatItem>();
    [JsonProperty("Bools")] public List<BoolItem> bools = new List<BoolItem>();

    public string GetString(string key, string defaultValue = "") {
        var item = strings.Find(i => i.key == key);
        return item != null ? item.value : defaultValue;
    }

    public void SetString(string key, string value) {
        var item = strings.Find(i => i.key == key);
        if (item == null) {
            strings.Add(item = new StringItem { key = key });
        }
        item.value = value;
    }
}
