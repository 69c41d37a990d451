/*
 * Holds the client's graphics options under the JSON names given in their attributes and applies
 * them to the running game. Apply rescans background-layer objects, decorative particles and the
 * reflection camera, then calls UpdateSettings for each camera. For the main camera only,
 * UpdateSettings sets vsync, frame rate, quality preset, backgrounds, particles, reflections and
 * resolution. For each camera, it turns that camera's optional image effects on or off. A
 * resolution change runs as a coroutine that asks the user to confirm and reverts after five
 * seconds without an answer. On a dedicated server, the component disables itself after applying a
 * minimal setup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandardAssets.ImageEffects;
using UnityStandardAssets.CinematicEffects;
using MEC;
using Newtonsoft.Json;

public class GraphicSettings : ClientSettingsComponent
{
    /// <summary>
    /// Assigned only when exactly one GraphicSettings exists at Awake, and cleared in OnDestroy if
    /// it still points here.
    /// </summary>
    public static GraphicSettings instance;
    [JsonProperty("Resolution")]
    public Resolution resolution;
    [JsonProperty("FullscreenMode")]
    public FullScreenMode fullscreenMode = FullScreenMode.FullScreenWindow;

    /// <summary>
    /// -2 means "match the monitor's refresh rate". Any positive value is a cap that also turns
    /// vsync off. Other values are passed to Application.targetFrameRate unchanged.
    /// </summary>
    [JsonProperty("TargetFrameRate")]
    public int TargetFrameRate = -2;

    [JsonProperty("VSync")]
    public bool VSync = true;

    /// <summary>
    /// Used as a QualitySettings level and as the preset number in DefaultSettings. Presets 1 to 5
    /// are named there, and anything else falls to the lowest preset.
    /// </summary>
    [JsonProperty("Quality")]
    [CustomRange(0, 5, 0, 5)]
    public int Quality = 4;
    [JsonProperty("Backgrounds")]
    public bool DetailedBackgrounds = true;
    [JsonProperty("Shadows")]
    public bool Shadows = true;
    [JsonProperty("WaterReflections")]
    public bool WaterReflections = true;

    [JsonProperty("Bloom")]
    public bool Bloom = true;
    [JsonProperty("DepthOfField")]
    public bool DepthOfField = true;
    [JsonProperty("AntiAliasing")]
    public bool AntiAliasing = true;
    [JsonProperty("Vignette")]
    public bool Vignette = true;
    [JsonProperty("ColorGrading")]
    public bool ColorGrading = true;
    [JsonProperty("Fog")]
    public bool Fog = true;
    [JsonProperty("AmbientOcclusion")]
    public bool AmbientOcclusion = true;
    [JsonProperty("DecorativeParticles")]
    public bool DecorativeParticles = true;
    [JsonProperty("GlowObjects")]
    public bool GlowObjects = true;
    [JsonProperty("Ragdolls")]
    public bool Ragdolls = true;
    [JsonProperty("GifRecording")]
    public bool GifRecording = true;
    [JsonProperty("Sharpen")]
    public bool Sharpen;
    [JsonProperty("DecorativeDecals")]
    public bool DecorativeDecals;

    /// <summary>
    /// Defaults to the single bit for Layer.BackPlatform. FindObjects and SetBackgrounds both test
    /// against this mask.
    /// </summary>
    public LayerMask backgroundLayer = 1 << (int)Layer.BackPlatform;

    /// <summary>
    /// Both sets are only ever added to. Entries from unloaded scenes stay in them and are skipped
    /// by the null checks in SetDecorative and SetBackgrounds.
    /// </summary>
    HashSet<Transform> backgrounds = new HashSet<Transform>();
    HashSet<Transform> particles = new HashSet<Transform>();
    ReflectionCamera reflectionCamera;

    /// <summary>
    /// Stays true until the main camera has gone through UpdateSettings once. While true, the saved
    /// quality and resolution are replaced by what the engine is already using.
    /// </summary>
    bool firstStart = true;

    /// <summary>
    /// Set before the resolution coroutine starts and cleared when it finishes, so repeated Apply
    /// calls cannot start a second prompt.
    /// </summary>
    bool changingResolution;
    /// <summary>
    /// The last resolution requested through this component. UpdateSettings starts a change only
    /// when resolution differs from both this and the actual screen.
    /// </summary>
    Resolution lastChangedRes;
    /// <summary>
    /// The resolution to revert to when the user cancels or does not answer.
    /// </summary>
    Resolution lastWorkingRes;
    FullScreenMode lastFullscreenMode;
    FullScreenMode lastWorkingFullscreen;

    [Serializable]
    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;

        public Resolution(int w, int h, int r)
        {
            width = w;
            height = h;
            refreshRate = r;
        }

        /// <summary>
        /// Produces the same "WxH@R" text that FromString parses, for example "1920x1080@60".
        /// </summary>
        public override string ToString()
        {
            return width + "x" + height + "@" + refreshRate;
        }

        /// <summary>
        /// Parses "WxH@R". For "1280x720@144", x is at 4 and @ at 8, so the height comes from
        /// Substring(5, 3), which is "720". If any part is missing or not a number, the whole
        /// current screen resolution is returned, not a partly parsed value. For example,
        /// "1280x720" returns the monitor's resolution.
        /// </summary>
        public static Resolution FromString(string input)
        {
            // get defaults from current resolution
            Resolution res = FromUnity(Screen.currentResolution);

            Resolution ret = res;
            int firstIndex = input.IndexOf("x");
            if (firstIndex < 0) return res;


            if (!int.TryParse(input.Substring(0, firstIndex), out ret.width)) return res;

            int secondIndex = input.IndexOf("@", firstIndex+1);
            if (secondIndex < 0) return res;

            if (!int.TryParse(input.Substring(firstIndex + 1, secondIndex - firstIndex - 1), out ret.height)) return res;
            
            if (!int.TryParse(input.Substring(secondIndex + 1), out ret.refreshRate)) return res;
            return ret;
        }

        /// <summary>
        /// Copies width, height and refresh rate from the engine's own Resolution type into this
        /// serializable one.
        /// </summary>
        public static Resolution FromUnity(UnityEngine.Resolution res)
        {
            return new Resolution(res.width, res.height, res.refreshRate);
        }
    }

    public override void Create()
    {
    }

    public override void Apply()
    {
        // The rescan comes first so that SetBackgrounds and SetDecorative in UpdateSettings see
        // objects from the current scene.
        FindObjects();
        var cameras = FindObjectsOfType<Camera>();
        foreach (var c in cameras)
        {
            UpdateSettings(c);
        }
    }

    void Awake()
    {
        // A second instance leaves the static field unchanged.
        if (FindObjectsOfType<GraphicSettings>().Length == 1)
        {
            instance = this;
        }

        // A dedicated server disables this component, drops to quality level 0 and hides
        // particles. It never subscribes to scene loads.
        if (Net.IsDedicated)
        {
            this.enabled = false;
            QualitySettings.SetQualityLevel(0);
            SetDecorative(false);
            Apply();
            return;
        }

        SceneManager.sceneLoaded += OnSceneLoaded;
        FindObjects();

        // Without a main camera, the resolution fields keep whatever was set on them before Awake.
        if (Camera.main)
        {
            // The screen's fullscreen mode is adopted only when no resolution has been stored yet.
            if (resolution.width == 0)
            {
                fullscreenMode = Screen.fullScreenMode;
            }
            // The current screen size becomes both the setting and the revert target, with the
            // monitor's refresh rate.
            resolution = lastWorkingRes = new Resolution(Screen.width, Screen.height, Screen.currentResolution.refreshRate);
            lastWorkingFullscreen = Screen.fullScreenMode;
        }
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    public void UpdateSettings(Camera cam)
    {
        // Global state is changed only for the main camera. Every camera still gets its per-camera
        // effects below.
        if (cam == Camera.main)
        {
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            if (!Net.IsDedicated)
            {
                Application.targetFrameRate = TargetFrameRate;
                // Example: on a 144 Hz monitor, -2 sets the frame rate to 144 and keeps the VSync
                // choice, while 60 sets it to 60 and turns vsync off.
                if (TargetFrameRate == -2)
                {
                    Application.targetFrameRate = Screen.currentResolution.refreshRate;
                } else if (TargetFrameRate > 0)
                {
                    QualitySettings.vSyncCount = 0;
                }
            }

            int oldQuality = QualitySettings.GetQualityLevel();
            if (Quality != oldQuality)
            {
                QualitySettings.SetQualityLevel(Quality);
                // On the first pass, the engine switches to the saved level, but the field is
                // reset to the previous engine level. The presets below are then taken from that
                // previous level. Example: saved 2 and engine at 4 means the engine moves to 2,
                // the field becomes 4 and the preset for 4 is applied.
                if (firstStart) Quality = oldQuality;
                // Whenever the quality level changes, the preset overwrites every individual
                // toggle, including any values loaded from the file.
                DefaultSettings();
            }
            SetBackgrounds(DetailedBackgrounds);
            SetDecorative(DecorativeParticles);
            if (reflectionCamera)
            {
                reflectionCamera.enabled = WaterReflections;
            }

            // On the first pass, the stored resolution is always replaced by the current screen. A
            // saved resolution is therefore never requested at startup.
            if (resolution.width == 0 || resolution.height == 0 || firstStart) { 
                resolution = new Resolution(Screen.width, Screen.height, Screen.currentResolution.refreshRate);
                fullscreenMode = lastFullscreenMode = Screen.fullScreenMode;
                lastChangedRes = resolution;
            }

            if (!changingResolution && !firstStart && !Net.IsDedicated)
            {
                // Two tests must both hold: the setting differs from the actual screen, and it
                // differs from the last request. A request the display did not honour is then not
                // re-sent on every Apply.
                if (resolution.width != Screen.width || resolution.height != Screen.height || resolution.refreshRate != Screen.currentResolution.refreshRate || fullscreenMode != Screen.fullScreenMode)
                {
                    if (lastChangedRes.width != resolution.width || lastChangedRes.height != resolution.height || lastChangedRes.refreshRate != resolution.refreshRate || lastFullscreenMode != fullscreenMode)
                    {
                        changingResolution = true;
                        Timing.RunCoroutine(ChangeResolution());
                    }
                }
            }

            // Cleared only inside the main-camera branch, so calls made with other cameras keep
            // the first-start behaviour.
            firstStart = false;
        }

        // Each effect is optional on a camera. Missing components are simply skipped, and both the
        // older and the newer depth-of-field and bloom variants are set.
        var cef = cam.GetComponentInChildren<ContrastEnhance>();
        if (cef)
        {
            cef.enabled = Sharpen;
        } 

        var dof = cam.GetComponentInChildren<UnityStandardAssets.CinematicEffects.DepthOfField>();
        if (dof)
        {
            dof.enabled = DepthOfField;
        }
        var dofold = cam.GetComponentInChildren<UnityStandardAssets.ImageEffects.DepthOfField>();
        if (dofold)
        {
            dofold.enabled = DepthOfField;
        }
        var aa = cam.GetComponentInChildren<Antialiasing>();
        if (aa)
        {
            aa.enabled = AntiAliasing;
        }
        var vig = cam.GetComponentInChildren<VignetteAndChromaticAberration>();
        if (vig)
        {
            vig.enabled = Vignette;
        }
        var cc = cam.GetComponentInChildren<TonemappingColorGrading>();
        if (cc)
        {
            cc.enabled = ColorGrading;
        }
        var fog = cam.GetComponentInChildren<VolumetricFogAndMist.VolumetricFog>();
        if (fog)
        {
            fog.enabled = Fog;
        }
        var ao = cam.GetComponentInChildren<UnityStandardAssets.CinematicEffects.AmbientOcclusion>();
        if (ao)
        {
            ao.enabled = AmbientOcclusion;
        }
        var bloom = cam.GetComponentInChildren<UnityStandardAssets.ImageEffects.Bloom>();
        if (bloom)
        {
            bloom.enabled = Bloom;
        }
        var bloomNew = cam.GetComponentInChildren<UnityStandardAssets.CinematicEffects.Bloom>();
        if (bloomNew)
        {
            bloomNew.enabled = Bloom;
        }
        var colorfulFog = cam.GetComponentInChildren<ColorfulFog>();
        if (colorfulFog)
        {
            // A forced background also turns off this fog and the sun's shadows, whatever the Fog
            // and Shadows flags say.
            colorfulFog.enabled = Fog && !GameSettings.instance.UseForcedBackground;
        }
        if (RenderSettings.sun)
        {
            RenderSettings.sun.GetComponent<Light>().shadows = Shadows && !GameSettings.instance.UseForcedBackground ? LightShadows.Soft : LightShadows.None;
        }
        var pre = cam.GetComponentInChildren<GlowPrePass>();
        if (pre)
        {
            pre.enabled = GlowObjects;
            // The glow pre-pass object itself is deactivated along with its component.
            pre.gameObject.SetActive(GlowObjects);
        }
        var post = cam.GetComponentInChildren<GlowComposite>();
        if (post)
        {
            post.enabled = GlowObjects;
        }
    }

    /// <summary>
    /// Maps each quality number to a graphics tier and a full set of toggles. 0 and any other
    /// out-of-range value take the lowest preset, which also turns off particles, glow and
    /// ragdolls. DecorativeDecals is false in every case.
    /// </summary>
    void DefaultSettings()
    {
        switch (Quality)
        {
            case 1:
                Graphics.activeTier = UnityEngine.Rendering.GraphicsTier.Tier1;
                DetailedBackgrounds = false;
                Sharpen = false;
                DepthOfField = false;
                AntiAliasing = false;
                Vignette = false;
                ColorGrading = false;
                Fog = false;
                AmbientOcclusion = false;
                DecorativeDecals = false;
                DecorativeParticles = true;
                GlowObjects = true;
                Ragdolls = true;
                GifRecording = false;
                Bloom = false;
                WaterReflections = false;
                Shadows = false;
                break;
            case 2:
                Graphics.activeTier = UnityEngine.Rendering.GraphicsTier.Tier2;
                DetailedBackgrounds = false;
                Sharpen = false;
                DepthOfField = false;
                AntiAliasing = true;
                Vignette = false;
                ColorGrading = false;
                Fog = true;
                AmbientOcclusion = true;
                DecorativeDecals = false;
                DecorativeParticles = true;
                GlowObjects = true;
                Ragdolls = true;
                GifRecording = false;
                Bloom = false;
                WaterReflections = false;
                Shadows = false;
                break;
            case 3:
                Graphics.activeTier = UnityEngine.Rendering.GraphicsTier.Tier2;
                DetailedBackgrounds = true;
                Sharpen = false;
                DepthOfField = false;
                AntiAliasing = true;
                Vignette = false;
                ColorGrading = true;
                Fog = true;
                AmbientOcclusion = true;
                DecorativeDecals = false;
                DecorativeParticles = true;
                GlowObjects = true;
                Ragdolls = true;
                GifRecording = true;
                Bloom = false;
                WaterReflections = false;
                Shadows = true;
                break;
            case 4:
                Graphics.activeTier = UnityEngine.Rendering.GraphicsTier.Tier3;
                DetailedBackgrounds = true;
                Sharpen = false;
                DepthOfField = true;
                AntiAliasing = true;
                Vignette = true;
                ColorGrading = true;
                Fog = true;
                AmbientOcclusion = true;
                DecorativeDecals = false;
                DecorativeParticles = true;
                GlowObjects = true;
                Ragdolls = true;
                GifRecording = true;
                Bloom = false;
                WaterReflections = true;
                Shadows = true;
                break;
            case 5:
                Graphics.activeTier = UnityEngine.Rendering.GraphicsTier.Tier3;
                DetailedBackgrounds = true;
                Sharpen = true;
                DepthOfField = true;
                AntiAliasing = true;
                Vignette = true;
                ColorGrading = true;
                Fog = true;
                AmbientOcclusion = true;
                DecorativeDecals = false;
                DecorativeParticles = true;
                GlowObjects = true;
                Ragdolls = true;
                GifRecording = true;
                Bloom = true;
                WaterReflections = true;
                Shadows = true;
                break;
            default:
                Graphics.activeTier = UnityEngine.Rendering.GraphicsTier.Tier1;
                DetailedBackgrounds = false;
                Sharpen = false;
                DepthOfField = false;
                AntiAliasing = false;
                Vignette = false;
                ColorGrading = false;
                Fog = false;
                AmbientOcclusion = false;
                DecorativeDecals = false;
                DecorativeParticles = false;
                GlowObjects = false;
                Ragdolls = false;
                GifRecording = false;
                Bloom = false;
                WaterReflections = false;
                Shadows = false;
                break;
        }
    }

    public void SetDecorative(bool on)
    {
        foreach (Transform t in particles)
        {
            // Skips entries whose objects have been destroyed since they were collected.
            if (t && t.gameObject)
            {
                t.gameObject.SetActive(on);
            }
        }
    }

    public void SetBackgrounds(bool on)
    {
        // A forced background hides background objects whatever the caller asks for.
        if (GameSettings.instance.UseForcedBackground) on = false;
        foreach (Transform t in backgrounds)
        {
            // The layer is tested again because an object may have left the background layer after
            // it was collected.
            if (t && t.gameObject && Helper.IsInLayer(backgroundLayer, t.gameObject.layer))
            {
                t.gameObject.SetActive(on);
            }
        }
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode == LoadSceneMode.Additive) return;
        var map = FindObjectOfType<Map>();
        if (map)
        {
            // Each full scene load adds Apply to the map's post-generation event, so settings are
            // reapplied once the map finishes building.
            map.OnPostGenerated.AddListener(Apply);
        }
    }

    void FindObjects()
    {
        // Scans every Transform in the loaded scenes, which can be costly on large scenes.
        var trans = FindObjectsOfType<Transform>();
        foreach (var t in trans)
        {
            if (Helper.IsInLayer(backgroundLayer, t.gameObject.layer))
            {
                backgrounds.Add(t);
            }
        }
        // Decorative particles are found by tag, while backgrounds are found by layer.
        var parts = GameObject.FindGameObjectsWithTag("Decorative Particles");
        foreach (var p in parts)
        {
            particles.Add(p.transform);
        }

        // The reflection camera is replaced on every scan and may be null. UpdateSettings checks
        // it before use.
        reflectionCamera = FindObjectOfType<ReflectionCamera>();
    }

    IEnumerator<float> ChangeResolution()
    {
        // The current screen is recorded as the revert target before anything changes.
        lastWorkingRes.width = Screen.width;
        lastWorkingRes.height = Screen.height;
        lastWorkingFullscreen = Screen.fullScreenMode;

        // A zero width or height falls back to the current screen instead of requesting an empty
        // mode.
        if (resolution.width == 0 || resolution.height == 0)
        {
            resolution = lastWorkingRes;
            fullscreenMode = lastWorkingFullscreen;
        }

        Popup.instance.Show("Changing resolution to " + resolution + " " + fullscreenMode, 0f);
        // One frame passes so the popup can appear before the display switches.
        yield return Timing.WaitForOneFrame;
        Screen.SetResolution(resolution.width, resolution.height, fullscreenMode, resolution.refreshRate);
        // A further frame passes after switching, before the confirmation prompt is shown.
        yield return Timing.WaitForOneFrame;

        bool confirmed = false;
        bool cancel = false;


        Popup.instance.ShowYesNo("Is this screen resolution OK?", () =>
        {
            confirmed = true;
        },() => {
            cancel = true;

        });

        // Time is counted from Time.deltaTime, one frame at a time, and more than 5 seconds
        // without an answer counts as a cancel.
        float timeElapsed = 0f;
        while (true)
        {
            timeElapsed += Time.deltaTime;
            if (cancel || timeElapsed > 5f)
            {
                cancel = true;
                Debug.Log("Reverting resolution to " + lastWorkingRes);
                Popup.instance.ClearPopup();
                Screen.SetResolution(lastWorkingRes.width, lastWorkingRes.height, lastWorkingFullscreen, lastWorkingRes.refreshRate);
                // Reverting also updates the last requested values, so UpdateSettings will not try
                // the rejected mode again.
                lastChangedRes = resolution = lastWorkingRes;
                fullscreenMode = lastFullscreenMode = lastWorkingFullscreen;
                changingResolution = false;
                yield break;
            }

            if (confirmed || cancel)
            {
                Debug.Log("confirmed "+confirmed+" cancel "+cancel);
                changingResolution = false;
                lastChangedRes = resolution;
                lastFullscreenMode = fullscreenMode;
                // Only a confirmed mode becomes the new revert target.
                if (confirmed)
                {
                    lastWorkingRes = resolution;
                    lastWorkingFullscreen = fullscreenMode;
                }
                yield break;
            }
            yield return Timing.WaitForOneFrame;
        }
    }
}
