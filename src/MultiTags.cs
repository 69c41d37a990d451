using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Extra tags of an object, besides its one engine tag (helpers in MultiTagsCustom.cs).
/// </summary>
[DisallowMultipleComponent]
public class MultiTags : MonoBehaviour {
    public List<MT> localTagList = new List<MT>();

    /// <summary>
    /// Every active object carrying the tag, as its engine tag or in its list.
    /// </summary>
    public static List<GameObject> FindGameObjectsWithMultiTag(string tag) {
        return FindGameObjectsWithMultiTags(new List<string> { tag });
    }

    /// <summary>
    /// Every active object carrying any of the tags.
    /// </summary>
    public static List<GameObject> FindGameObjectsWithMultiTags(List<string> tags) {
        var found = new List<GameObject>();
        var tagArray = tags.ToArray();
        foreach (var t in FindObjectsOfType<Transform>()) {
            if (t.gameObject.HasTag(tagArray)) {
                found.Add(t.gameObject);
            }
        }
        return found;
    }
}
