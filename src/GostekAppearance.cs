/*
 * Loads and configures the character's visual model: ActivateModel instantiates a named prefab
 * under modelContainer when the model index changes, and SetupModel picks head and body
 * variations, applies colours and raises OnModelLoaded with the variations object. Colours are
 * named CustomColor entries changed through SetColor; a dirty flag makes FixedUpdate reapply them
 * to each ColorMaterial under the model. The first colour entry is treated as skin, and its
 * material replaces that of any entry whose colour matches it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

[System.Serializable]
public class ModelEvent : UnityEvent<GameObject> { }

[DisallowMultipleComponent]
public class GostekAppearance : MonoBehaviour
{
    public Transform modelContainer;

    /// <summary>
    /// Active indices; SetupModel resolves a negative head or body to a random variation.
    /// </summary>
    [System.NonSerialized]
    public int model;
    [System.NonSerialized]
    public int head;
    [System.NonSerialized]
    public int body;

    [HideInInspector]
    public ModelEvent OnModelLoaded = new ModelEvent();
    public string[] prefabs;
    public List<CustomColor> colors;

    private ColorMaterial[] colorsMaterials;
    private bool dirty = false;

    [HideInInspector]
    public ModelVariations currentVariations;

    [System.NonSerialized]
    public ScaleCharacter scaleCharacter;

    [HideInInspector]
    public bool modelLoadedInvoked = false;

    /// <summary>
    /// Sets up a model already in the hierarchy, unless SetupModel has already run or variations
    /// are known.
    /// </summary>
    private void Start()
    {
        if (currentVariations == null && !modelLoadedInvoked)
            SetupModel(model, head, body);
    }

    void OnDestroy()
    {
        OnModelLoaded.RemoveAllListeners();
    }

    /// <summary>
    /// Detaches every Weapon first so destroying the old model leaves them intact; colour targets
    /// stay cleared until the next setup.
    /// </summary>
    private void DestroyChildren()
    {
        Weapon[] weapons = modelContainer.GetComponentsInChildren<Weapon>(true);
        foreach (Weapon w in weapons)
            w.transform.parent = null;
        Transform[] components = modelContainer.GetComponentsInChildren<Transform>(true);
        foreach (Transform c in components)
            if (c != modelContainer)
                Destroy(c.gameObject);
        colorsMaterials = null;
    }

    void FixedUpdate()
    {
        // When Global.Debug is set colours are reapplied every step, so edits show at once.
        if (Global.Debug)
            UpdateColors();

        if (dirty)
        {
            UpdateColors();
            dirty = false;
        }
    }

    private void SetupModel(int model, int head, int body)
    {
        currentVariations = GetComponentInChildren<ModelVariations>();
        scaleCharacter = GetComponentInChildren<ScaleCharacter>();

        // Without ModelVariations no indices are stored and OnModelLoaded is never raised.
        if (currentVariations == null)
            return;

        colorsMaterials = currentVariations.GetComponentsInChildren<ColorMaterial>();
        UpdateColors();

        if (head < 0)
            head = Maths.Random(currentVariations.heads.Length);
        if (body < 0)
            body = Maths.Random(currentVariations.bodies.Length);

        this.model = model;
        this.head = head;
        this.body = body;

        currentVariations.ActivateHead(head);
        currentVariations.ActivateBody(body);
        // Invoke event
        OnModelLoaded.Invoke(currentVariations.gameObject);
        modelLoadedInvoked = true;
    }

    public void ActivateModel(int model, int head, int body)
    {
        // Wraps the index, e.g. 5 with 3 prefabs gives 2; the same index only re-runs setup on the
        // existing model.
        model = model % prefabs.Length;

        if (model == this.model)
        {
            SetupModel(model, head, body);
            return;
        }

        DestroyChildren();

        // Instantiation finishes in a callback; SetupModel runs only after the new model is
        // parented and reset under modelContainer.
        Prefabs.instance.InstantiateFromPrefabName(prefabs[model], Vector3.zero, Vector3.zero, Vector3.zero, delegate (GameObject m)
        {
            m.transform.parent = modelContainer;
            m.transform.localPosition = Vector3.zero;
            m.transform.localRotation = Quaternion.identity;
            m.transform.localScale = Vector3.one;
            SetupModel(model, head, body);
        });
    }

    /// <summary>
    /// Changes the first entry whose name matches, ignoring case, that passes the notIfSkin check,
    /// which skips entries currently showing the skin colour. Alpha below 0.1 means use the skin
    /// colour; alpha is then forced to 1 and a redraw flagged.
    /// </summary>
    public void SetColor(string name, Color color, bool notIfSkin = false)
    {
        if (Net.IsDedicated)
            return;

        for (int i = 0; i < colors.Count; i++)
        {
            CustomColor col = colors[i];
            if (string.Equals(name, col.name, System.StringComparison.OrdinalIgnoreCase))
            {
                if ((!notIfSkin) || (notIfSkin && col.color != GetSkinColor()))
                {
                    col.color = color.a < 0.1f ? GetSkinColor() : color;
                    col.color.a = 1.0f;
                    dirty = true;
                    break;
                }
            }
        }
    }

    public Color GetColor(string name)
    {
        for (int i = 0; i < colors.Count; i++)
        {
            CustomColor col = colors[i];
            if (string.Equals(name, col.name, System.StringComparison.OrdinalIgnoreCase))
                return col.color;
        }

        // A missing name logs a warning and falls back to white.
        Debug.LogWarning("Color not found " + name + " in " + gameObject.name);
        return Color.white;
    }

    /// <summary>
    /// Entry 0 is the skin, so colors must not be empty.
    /// </summary>
    public Color GetSkinColor()
    {
        return colors[0].color;
    }

    public Material GetSkinMaterial()
    {
        return colors[0].material;
    }

    private void UpdateColors()
    {
        if (Net.IsDedicated)
            return;

        if (colorsMaterials != null)
        {
            foreach (ColorMaterial c in colorsMaterials)
            {
                foreach (CustomColor col in colors)
                {
                    if (c == null)
                        continue;

                    // The object name is lowercased but the colour name is not, so only lowercase
                    // colour names match; the skin colour also applies to an object named head,
                    // and later matches overwrite earlier ones.
                    if (c.gameObject.name.ToLower().Contains(col.name) || (col.name == "skin" && c.gameObject.name.ToLower() == "head"))
                    {
                        c.render.sharedMaterial = GetMaterial(col);
                        c.Color = col.color;
                        c.mainTexture = c.render.sharedMaterial.mainTexture;
                        c.normalTexture = c.render.sharedMaterial.GetTexture("_BumpMap");
                    }
                }
            }
        }
    }

    private Material GetMaterial(CustomColor col)
    {
        // Any colour equal to the skin colour uses the skin material.
        if (col.color == GetSkinColor())
            return GetSkinMaterial();
        
        return col.material;
    }
}
