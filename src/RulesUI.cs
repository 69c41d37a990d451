/*
 * On start, creates each listed UI prefab under the child named "UI", replacing any existing child
 * with the same name.
 */
using Newtonsoft.Json;
using UnityEngine;

[DisallowMultipleComponent]
public class RulesUI : Modifiable
{
    [JsonProperty("UIObjects")]
    public string[] UIprefabs;

    private Transform rootUI;

    void Start()
    {
        rootUI = transform.Find("UI");

        foreach (string prefab in UIprefabs)
            CreateUIElement(prefab);
    }

    public void CreateUIElement(string prefabName)
    {
        // Looked up again when this is called before Start has run.
        if (rootUI == null)
            rootUI = transform.Find("UI");

        Transform existing = rootUI.Find(prefabName);
        if (existing)
            Destroy(existing.gameObject);

        Prefabs.instance.InstantiateFromPrefabName(prefabName, Vector3.zero, Vector3.zero, Vector3.zero,
            (GameObject go) =>
            {
                RectTransform rect = go.GetComponent<RectTransform>();
                // Parents the element without keeping its world position, then puts it at zero
                // with unit scale.
                rect.SetParent(rootUI, false);
                rect.position = new Vector3(0, 0, 0);
                rect.localScale = new Vector3(1, 1, 1);
            });
    }
}
