/*
 * Makes an object's renderers glow by easing a current colour toward a target colour every frame
 * and writing it into materials. Start appends the optional glowMaterial to every child renderer
 * and remembers the last material of each, and SetColor later writes into those. Glow, GlowFor and
 * Unglow only change the target; Update does the easing, and in auto mode it flips the target back
 * and forth to pulse. Picking up an Item disables the component and clears the colour, and
 * dropping it re-enables it. The static SetObjectGlow helpers start a timed glow on every
 * GlowObject under a GameObject.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class GlowObject : Modifiable
{
    /// <summary>
    /// Target colour for Glow and GlowFor(secs); the second SetObjectGlow overload overwrites it
    /// for good.
    /// </summary>
    public Color GlowColor = Color.green;
    /// <summary>
    /// When set, Update pulses between black and GlowColor instead of stopping at glowStopTime.
    /// </summary>
    public bool auto;
    /// <summary>
    /// Fraction of the gap closed per second; at 60 fps and 10, each frame moves about 10/60 ≈ 17%
    /// of the way to the target.
    /// </summary>
    public float LerpFactor = 10f;
    /// <summary>
    /// When set, SetColor writes the glow into _Color as well, even when
    /// GraphicSettings.GlowObjects is on.
    /// </summary>
    public bool glowWhole;
    public Material glowMaterial;
    Color _currentColor;
    public Color CurrentColor { get { return _currentColor; } }
    Color _targetColor;

    public Renderer[] Renderers { get; private set; }

    /// <summary>
    /// One material per renderer, in Renderers order: the appended glow material, or the renderer's
    /// own last material when glowMaterial is null.
    /// </summary>
    List<Material> glowMaterials = new List<Material>();

    /// <summary>
    /// Time.time after which non-auto mode sets the target back to black.
    /// </summary>
    float glowStopTime;
    TimeOut timeOut;

    Color black = new Color(0, 0, 0, 0);

    void Awake()
    {
        var item = GetComponent<Item>();
        if (item)
        {
            item.Picked.AddListener(OnItemPicked);
            item.Dropped.AddListener(OnItemDropped);
        }
        timeOut = GetComponent<TimeOut>();
        // On a dedicated server Update, Start and OnWillRenderObject never run, so no materials
        // are touched.
        if (Net.IsDedicated)
            enabled = false;
    }

    MaterialPropertyBlock props;

    void Start()
    {
        AddMaterials();
        _targetColor = Color.black;
    }

    void AddMaterials()
    {
        glowMaterials.Clear();
        Renderers = GetComponentsInChildren<Renderer>();
        foreach (Renderer renderer in Renderers)
        {
            var mats = new List<Material>();
            // renderer.materials hands back per-renderer instances, so writing colours later does
            // not change the shared assets.
            mats.AddRange(renderer.materials);
            if (glowMaterial)
                mats.Add(glowMaterial);
            renderer.materials = mats.ToArray();
            // Reads back the array just assigned so the stored entry is the renderer's own
            // instance, not glowMaterial itself.
            glowMaterials.Add(renderer.materials[renderer.materials.Length - 1]);
        }
    }

    void Update()
    {
        // While the HUD or game camera is off, the target is forced to black each frame so the
        // glow fades out.
        if (Global.NoHUD || !GameCamera.IsEnabled())
        {
            Unglow();
        }
        SetColor(Color.Lerp(_currentColor, _targetColor, Time.deltaTime * LerpFactor));
        if (auto)
        {
            // Auto pulse: once the colour is within 0.02 of the target, the target becomes
            // GlowColor; once it reaches GlowColor, the target becomes black again.
            if (_currentColor.IsEqualRGB(_targetColor, accuracy: 0.02f))
                Glow();
            if (_currentColor.IsEqualRGB(GlowColor, accuracy: 0.02f))
                Unglow();
            // As the TimeOut runs down the pulse speeds up: 15 below 4 seconds left, 30 below 1.5
            // seconds. LerpFactor is never lowered again.
            if (timeOut)
            {
                if (timeOut.GetRemainingSecs() < 1.5f)
                    LerpFactor = 30;
                else if (timeOut.GetRemainingSecs() < 4f)
                    LerpFactor = 15;
            }
            if (Players.instance)
            {
                var player = Players.instance.GetLocalPlayer();
                // With no local player, or a dead controlled one, the auto glow fades to black and
                // the rest of Update is skipped.
                if (player == null || player.controlled == null || player.controlled.GetComponent<StandardObject>().Dead)
                {
                    _targetColor = black;
                    return;
                }
            }
        }
        else
        {
            // Holds the GlowFor colour only until glowStopTime; after that the target drops to
            // black every frame.
            if (Time.time - glowStopTime > 0f)
                Unglow();
        }
    }

    public void Glow()
    {
        _targetColor = GlowColor;
    }

    public void GlowFor(float secs)
    {
        _targetColor = GlowColor;
        glowStopTime = Time.time + secs;
    }

    public void GlowFor(Color color, float secs)
    {
        _targetColor = color;
        glowStopTime = Time.time + secs;
    }

    public void Unglow()
    {
        _targetColor = black;
    }

    void SetColor(Color color)
    {
        // Skipping equal colours avoids rewriting every material once the lerp has settled.
        if (_currentColor == color)
            return;
        _currentColor = color;
        foreach (Material mat in glowMaterials)
        {
            if (glowMaterial)
            {
                mat.SetColor("_GlowColor", _currentColor);
                // With object glow enabled, only _GlowColor carries the colour and the base colour
                // stays black, unless glowWhole is set.
                if (GraphicSettings.instance.GlowObjects && !glowWhole)
                    mat.SetColor("_Color", black);
                else
                    mat.SetColor("_Color", _currentColor);
            }
            else
                mat.SetColor("_EmissionColor", _currentColor);
        }
    }
    /// <summary>
    /// Without a glowMaterial, the emission colour is also pushed each render through a shared
    /// property block, which applies to all of the renderer's materials.
    /// </summary>
    void OnWillRenderObject()
    {
        if (props == null)
            props = new MaterialPropertyBlock();

        if (Renderers != null)
        {
            foreach (Renderer renderer in Renderers)
            {
                if (glowMaterial == null)
                {
                    renderer.GetPropertyBlock(props);
                    props.SetColor("_EmissionColor", _currentColor);
                    renderer.SetPropertyBlock(props);
                }
            }
        }

    }

    void OnItemPicked(ItemPickup holder)
    {
        enabled = false;
        // Update no longer runs once disabled, so the colour is cleared here at once instead of
        // being faded out.
        SetColor(black);
    }

    void OnItemDropped(ItemPickup holder)
    {
        enabled = true;
    }

    public static void SetObjectGlow(GameObject go, float glowFor)
    {
        GlowObject[] items = go.GetComponentsInChildren<GlowObject>();
        foreach (GlowObject item in items)
        {
            // Objects tagged "Room Item" are never made to glow by these helpers.
            if (item.gameObject.HasTag("Room Item"))
                continue;
            item.GlowFor(glowFor);
        }
    }

    public static void SetObjectGlow(GameObject go, Color color, float glowFor = 0.15f)
    {
        GlowObject[] items = go.GetComponentsInChildren<GlowObject>();
        foreach (GlowObject item in items)
        {
            if (item.gameObject.HasTag("Room Item"))
                continue;
            // Changes GlowColor permanently, so later Glow calls on the item use this colour too.
            item.GlowColor = color;
            item.GlowFor(glowFor);
        }
    }
}
