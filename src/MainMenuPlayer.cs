/*
 * Runs the main-menu character editor. Sliders, colour pickers, toggles and the name field write
 * into static fields that hold the player's look and name, and each change goes straight onto the
 * preview character through GostekAppearance, ModelVariations and ScaleCharacter. Awake seeds the
 * pickers from the statics and wires the listeners. Start and the model-loaded event then fit the
 * sliders to the loaded model. Every body, head or colour change ends in OnCustomizationChanged,
 * which may show a panel asking for a higher Patreon pledge. Name edits go through GetPlayerName,
 * which filters and validates them and gives a numbered default when nothing usable is left.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.IO;

public class MainMenuPlayer : MonoBehaviour
{
    public GostekAppearance gostek;
    public Slider headSlider;
    public Slider bodySlider;
    public Slider headSizeSlider;
    public Slider armsSizeSlider;
    public Slider chestSizeSlider;
    public Slider legsSizeSlider;
    public MattsCreations.ColorPicker skinColorPicker;
    public MattsCreations.ColorPicker hairColorPicker;
    public MattsCreations.ColorPicker hatColorPicker;
    public MattsCreations.ColorPicker chestColorPicker;
    public MattsCreations.ColorPicker pelvisColorPicker;
    public MattsCreations.ColorPicker upperarmColorPicker;
    public MattsCreations.ColorPicker forearmColorPicker;
    public MattsCreations.ColorPicker handColorPicker;
    public MattsCreations.ColorPicker thighColorPicker;
    public MattsCreations.ColorPicker calfColorPicker;
    public MattsCreations.ColorPicker footColorPicker;
    public MattsCreations.ColorPicker jetsColorPicker;
    public Toggle chestColorToggle;
    public Toggle pelvisColorToggle;
    public Toggle upperarmColorToggle;
    public Toggle forearmColorToggle;
    public Toggle handColorToggle;
    public Toggle thighColorToggle;
    public Toggle calfColorToggle;
    public Toggle footColorToggle;
    public InputField playerNameInput;
    public GameObject denied;
    public Button AlreadyPatronButton;
    public Button BecomePatronButton;
    public Text deniedText;
    /// <summary>
    /// Read only in DefaultPropertiesIfNotAvailable: when false, non-patrons there also lose their
    /// custom colours.
    /// </summary>
    public bool allowChangeColor = true;
    /// <summary>
    /// When false, OnNameChanged reverts a guest's edit unless the text still starts with the
    /// default name.
    /// </summary>
    public bool allowGuestsToChangeName = true;
    /// <summary>
    /// Gates both DefaultPropertiesIfNotAvailable and the denied panel in OnCustomizationChanged;
    /// when false, neither of them does anything.
    /// </summary>
    public bool onlyPatrons;
    public string pledgeWebsite;
    /// <summary>
    /// Caps on the body and head slider ranges; zero or less means the model's full variation count
    /// is used, as worked through in OnModelLoaded.
    /// </summary>
    public int maxModels;
    public int maxHeads;

    ModelVariations models;
    ScaleCharacter scaleCharacter;
    public RenderTexture previewTexture;

    /// <summary>
    /// The current look and name are static, so they outlive this menu object; all of them except
    /// the model, head and body indices carry Config.
    /// </summary>
    public static int PlayerModel = Global.defaultPlayerModel;
    public static int PlayerHead = Global.defaultPlayerHead;
    public static int PlayerBody = Global.defaultPlayerBody;
    [Config]
    public static string PlayerName = Global.defaultPlayerName;
    [Config]
    public static Color SkinColor = Global.defaultSkinColor;
    [Config]
    public static Color HairColor = Global.defaultHairColor;
    [Config]
    public static Color HatColor = Global.defaultHatColor;
    [Config]
    public static Color ChestColor = Global.defaultChestColor;
    [Config]
    public static Color PelvisColor = Global.defaultPantsColor;
    [Config]
    public static Color UpperarmColor = Global.defaultUpperarmColor;
    [Config]
    public static Color ForearmColor = Global.defaultForearmColor;
    [Config]
    public static Color HandColor = Global.defaultHandColor;
    [Config]
    public static Color ThighColor = Global.defaultThighColor;
    [Config]
    public static Color CalfColor = Global.defaultCalfColor;
    [Config]
    public static Color FootColor = Global.defaultFootColor;
    [Config]
    public static Color JetsColor = Global.defaultJetsColor;
    /// <summary>
    /// The four size values are scale factors where 1 is normal; the size sliders show them times
    /// 100, so 1 appears as 100.
    /// </summary>
    [Config]
    public static float HeadSize = 1;
    [Config]
    public static float ArmsSize = 1;
    [Config]
    public static float ChestSize = 1;
    [Config]
    public static float LegsSize = 1;

    MainMenuAuth auth;
    bool loaded;
    /// <summary>
    /// Holds every ColorPicker and every Toggle found under this object, not only the named fields,
    /// so any such toggle re-runs the skin sync.
    /// </summary>
    MattsCreations.ColorPicker[] colorPickers;
    Toggle[] toggles;

    void Awake()
    {
        // Start also calls this handler directly; binding it to the load event refits sliders and
        // scale whenever the event fires for a new model.
        gostek.OnModelLoaded.AddListener(OnModelLoaded);

        // Each handler ignores the passed value and reads its slider itself, so the direct calls
        // in OnModelLoaded behave the same as user input.
        headSlider.onValueChanged.AddListener(a => { OnHeadChanged(); });
        bodySlider.onValueChanged.AddListener(a => { OnBodyChanged(); });
        headSizeSlider.onValueChanged.AddListener(a => { OnHeadSizeChanged(); });
        armsSizeSlider.onValueChanged.AddListener(a => { OnArmsSizeChanged(); });
        chestSizeSlider.onValueChanged.AddListener(a => { OnChestSizeChanged(); });
        legsSizeSlider.onValueChanged.AddListener(a => { OnLegsSizeChanged(); });

        // Pickers and their Viewer swatches are seeded from the statics; ToggleSkins later reads
        // the Viewer swatch as a part's own colour, so it must hold that colour before the first
        // sync.
        skinColorPicker.Result = SkinColor;
        hairColorPicker.Result = HairColor;
        hatColorPicker.Result = HatColor;
        chestColorPicker.Result = ChestColor;
        pelvisColorPicker.Result = PelvisColor;
        upperarmColorPicker.Result = UpperarmColor;
        forearmColorPicker.Result = ForearmColor;
        handColorPicker.Result = HandColor;
        thighColorPicker.Result = ThighColor;
        calfColorPicker.Result = CalfColor;
        footColorPicker.Result = FootColor;
        jetsColorPicker.Result = JetsColor;
        skinColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color = SkinColor;
        hairColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color = HairColor;
        hatColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color = HatColor;
        chestColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color = ChestColor;
        pelvisColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color = PelvisColor;
        upperarmColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color = UpperarmColor;
        forearmColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color = ForearmColor;
        handColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color = HandColor;
        thighColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color = ThighColor;
        calfColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color = CalfColor;
        footColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color = FootColor;
        jetsColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color = JetsColor;
        // This runs before the picker and toggle listeners are added below, so toggles switched on
        // here, for parts whose colour differs from the skin, do not call back into
        // OnColorsSkinToggle or OnColorsChanged.
        ChangeColors(false);

        colorPickers = GetComponentsInChildren<MattsCreations.ColorPicker>();
        foreach(var cp in colorPickers)
            cp.Event.AddListener(OnColorsChanged);
        toggles = GetComponentsInChildren<Toggle>();
        foreach(var toggle in toggles)
            toggle.onValueChanged.AddListener(OnColorsSkinToggle);
        playerNameInput.onValueChanged.AddListener(a => { OnNameChanged(); });
        playerNameInput.onEndEdit.AddListener(a => { OnNameChangeEnd(); });
        // The denied panel is optional; its buttons are wired only when it exists, and it starts
        // hidden.
        if (denied)
        {
            denied.SetActive(false);
            AlreadyPatronButton.onClick.AddListener(AlreadyAPatron);
            BecomePatronButton.onClick.AddListener(BecomeAPatron);
        }

        // auth is found on a parent and used only by OnYesAccount.
        auth = GetComponentInParent<MainMenuAuth>();
    }

    void Start()
    {
        // Applies the stored body, head and sizes to the character already present, without
        // waiting for the load event.
        OnModelLoaded(this.gostek.gameObject);
        // Unauthenticated players and guests never keep a saved name: they start from the default,
        // which GetPlayerName turns into the default plus a four-digit number.
        if (!Authenticator.IsAuthenticated || Authenticator.IsAuthenticatedAsGuest)
        {
            PlayerName = Global.defaultPlayerName;
        }
        playerNameInput.text = GetPlayerName(PlayerName);
        // Storing the result through OnNameChangeEnd filters it once more; a numbered name no
        // longer equals the default, so it gets no second number unless validation changes it.
        OnNameChangeEnd();

        // make sure the texture is empty (avoid small randomized image on start)
        if (previewTexture != null)
        {
            previewTexture.Release();
            previewTexture.Create();
        }
    }

    public void OnModelLoaded(GameObject m)
    {
        models = m.GetComponentInChildren<ModelVariations>();
        if (models.bodies.Length > 0)
        {
            // The maximum is the last valid index, optionally capped: 8 bodies give 7, or 3 with
            // maxModels 3, while maxModels 10 still gives 7 because Min keeps the smaller.
            bodySlider.maxValue = (maxModels > 0) ? Mathf.Min(maxModels, models.bodies.Length - 1) : models.bodies.Length - 1;
            // The stored index is clamped into range, so an index beyond this model's variations
            // falls back to the last one. Setting value fires OnBodyChanged only when it changes,
            // so the explicit call covers an unchanged value.
            bodySlider.value = (int)Mathf.Clamp(PlayerBody, 0f, bodySlider.maxValue);
            OnBodyChanged();
        }
        if (models.heads.Length > 0)
        {
            headSlider.maxValue = (maxHeads > 0) ? Mathf.Min(maxHeads, models.heads.Length - 1) : models.heads.Length - 1;
            headSlider.value = Mathf.Clamp(PlayerHead, 0f, headSlider.maxValue);
            OnHeadChanged();
        }
        // scaleCharacter must be assigned before the size sliders are set, because their handlers
        // call UpdateScale on it.
        scaleCharacter = m.GetComponentInChildren<ScaleCharacter>();
        // Stored factors become percents for the slider, clamped to its range: HeadSize 1.2 gives
        // 120.
        headSizeSlider.value = Mathf.Clamp(HeadSize * 100, headSizeSlider.minValue, headSizeSlider.maxValue);
        OnHeadSizeChanged();
        armsSizeSlider.value = Mathf.Clamp(ArmsSize * 100, armsSizeSlider.minValue, armsSizeSlider.maxValue);
        OnArmsSizeChanged();
        chestSizeSlider.value = Mathf.Clamp(ChestSize * 100, chestSizeSlider.minValue, chestSizeSlider.maxValue);
        OnChestSizeChanged();
        legsSizeSlider.value = Mathf.Clamp(LegsSize * 100, legsSizeSlider.minValue, legsSizeSlider.maxValue);
        OnLegsSizeChanged();
    }

    void OnHeadChanged()
    {
        // Colours are reapplied after a head or body switch so the newly activated meshes get the
        // current colours; then the patron check runs.
        PlayerHead = (int)headSlider.value;
        models.ActivateHead(PlayerHead);
        OnColorsChanged();
        OnCustomizationChanged();
    }

    void OnBodyChanged()
    {
        PlayerBody = (int)bodySlider.value;
        models.ActivateBody(PlayerBody);
        OnColorsChanged();
        OnCustomizationChanged();
    }

    void OnHeadSizeChanged()
    {
        HeadSize = headSizeSlider.value / 100f;
        // The percent is turned back into a factor (120 gives 1.2), and the second clamp keeps the
        // character's scale within the slider's own bounds.
        scaleCharacter.headScale = Mathf.Clamp(HeadSize, headSizeSlider.minValue / 100f, headSizeSlider.maxValue / 100f);
        scaleCharacter.UpdateScale();
    }

    void OnArmsSizeChanged()
    {
        ArmsSize = armsSizeSlider.value / 100f;
        scaleCharacter.armsScale = Mathf.Clamp(ArmsSize, armsSizeSlider.minValue / 100f, armsSizeSlider.maxValue / 100f);
        scaleCharacter.UpdateScale();
    }

    void OnChestSizeChanged()
    {
        ChestSize = chestSizeSlider.value / 100f;
        scaleCharacter.chestScale = Mathf.Clamp(ChestSize, chestSizeSlider.minValue / 100f, chestSizeSlider.maxValue / 100f);
        scaleCharacter.UpdateScale();
    }

    void OnLegsSizeChanged()
    {
        LegsSize = legsSizeSlider.value / 100f;
        scaleCharacter.legsScale = Mathf.Clamp(LegsSize, legsSizeSlider.minValue / 100f, legsSizeSlider.maxValue / 100f);
        scaleCharacter.UpdateScale();
    }

    void OnColorsChanged()
    {
        ChangeColors(true);
    }

    /// <summary>
    /// The parameter shadows the toggles field. True means a picker changed, and only the toggle of
    /// the last selected part picker is switched on. False means a sync from the skin or a toggle,
    /// and every part toggle is recomputed: it is on where the part's colour differs from the skin.
    /// </summary>
    void ChangeColors(bool toggles)
    {
        // Skin is read first because both branches and ToggleSkins compare against it or copy it.
        SkinColor = skinColorPicker.Result;

        // detect last selected picker to automatically toggle color
        if (toggles)
        {
            // This branch only switches toggles on, never off; the skin, hair, hat and jets
            // pickers have no toggle and match no test here.
            if (MattsCreations.ColorPicker.lastSelectedPicker == chestColorPicker.gameObject)
                chestColorToggle.isOn = true;
            if (MattsCreations.ColorPicker.lastSelectedPicker == upperarmColorPicker.gameObject)
                upperarmColorToggle.isOn = true;
            if (MattsCreations.ColorPicker.lastSelectedPicker == forearmColorPicker.gameObject)
                forearmColorToggle.isOn = true;
            if (MattsCreations.ColorPicker.lastSelectedPicker == pelvisColorPicker.gameObject)
                pelvisColorToggle.isOn = true;
            if (MattsCreations.ColorPicker.lastSelectedPicker == thighColorPicker.gameObject)
                thighColorToggle.isOn = true;
            if (MattsCreations.ColorPicker.lastSelectedPicker == calfColorPicker.gameObject)
                calfColorToggle.isOn = true;
            if (MattsCreations.ColorPicker.lastSelectedPicker == footColorPicker.gameObject)
                footColorToggle.isOn = true;
            if (MattsCreations.ColorPicker.lastSelectedPicker == handColorPicker.gameObject)
                handColorToggle.isOn = true;
        }
        // auto toggle color when skin is changed and color is different
        else
        {
            chestColorToggle.isOn = chestColorPicker.Result != SkinColor;
            upperarmColorToggle.isOn = upperarmColorPicker.Result != SkinColor;
            forearmColorToggle.isOn = forearmColorPicker.Result != SkinColor;
            pelvisColorToggle.isOn = pelvisColorPicker.Result != SkinColor;
            thighColorToggle.isOn = thighColorPicker.Result != SkinColor;
            calfColorToggle.isOn = calfColorPicker.Result != SkinColor;
            footColorToggle.isOn = footColorPicker.Result != SkinColor;
            handColorToggle.isOn = handColorPicker.Result != SkinColor;
        }
        // ToggleSkins runs before the statics are copied, so a part whose toggle is off is stored
        // and drawn in the skin colour: with a red skin and the chest toggle off, ChestColor
        // becomes red.
        ToggleSkins();

        HairColor = hairColorPicker.Result;
        HatColor = hatColorPicker.Result;
        ChestColor = chestColorPicker.Result;
        PelvisColor = pelvisColorPicker.Result;
        UpperarmColor = upperarmColorPicker.Result;
        ForearmColor = forearmColorPicker.Result;
        HandColor = handColorPicker.Result;
        ThighColor = thighColorPicker.Result;
        CalfColor = calfColorPicker.Result;
        FootColor = footColorPicker.Result;
        JetsColor = jetsColorPicker.Result;
        // All twelve parts are pushed to the preview, then the patron check runs.
        gostek.SetColor("skin", SkinColor, false);
        gostek.SetColor("hair", HairColor, false);
        gostek.SetColor("hat", HatColor, false);
        gostek.SetColor("chest", ChestColor, false);
        gostek.SetColor("pelvis", PelvisColor, false);
        gostek.SetColor("upperarm", UpperarmColor, false);
        gostek.SetColor("forearm", ForearmColor, false);
        gostek.SetColor("hand", HandColor, false);
        gostek.SetColor("thigh", ThighColor, false);
        gostek.SetColor("calf", CalfColor, false);
        gostek.SetColor("foot", FootColor, false);
        gostek.SetColor("jets", JetsColor, false);
        OnCustomizationChanged();
    }

    /// <summary>
    /// ToggleSkins first sets each part picker to the skin or its own colour for the new toggle
    /// state; ChangeColors(false) then recomputes the toggles from those colours and stores them.
    /// Turning chest off copies the skin into it, so the recompute finds them equal and leaves
    /// chest off.
    /// </summary>
    void OnColorsSkinToggle(bool toggled)
    {
        ToggleSkins();
        ChangeColors(false);
    }

    /// <summary>
    /// A part's own colour lives in its Viewer swatch, so switching a toggle back on restores it
    /// from there rather than from Result, which may already hold the skin colour.
    /// </summary>
    void ToggleSkins()
    {
        chestColorPicker.Result = !chestColorToggle.isOn
            ? skinColorPicker.Result
            : chestColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color;
        upperarmColorPicker.Result = !upperarmColorToggle.isOn
            ? skinColorPicker.Result
            : upperarmColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color;
        forearmColorPicker.Result = !forearmColorToggle.isOn
            ? skinColorPicker.Result
            : forearmColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color;
        pelvisColorPicker.Result = !pelvisColorToggle.isOn
            ? skinColorPicker.Result
            : pelvisColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color;
        thighColorPicker.Result = !thighColorToggle.isOn
            ? skinColorPicker.Result
            : thighColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color;
        calfColorPicker.Result = !calfColorToggle.isOn
            ? skinColorPicker.Result
            : calfColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color;
        footColorPicker.Result = !footColorToggle.isOn
            ? skinColorPicker.Result
            : footColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color;
        handColorPicker.Result = !handColorToggle.isOn
            ? skinColorPicker.Result
            : handColorPicker.transform.parent.parent.FindDeepChild("Viewer").GetComponent<Image>().color;
    }

    void OnNameChanged()
    {
        // Acts only while this component is enabled. A guest's reverted text is the numbered
        // default from Start, which starts with the default name, so the revert does not trip this
        // check again.
        if (enabled && !playerNameInput.text.StartsWith(Global.defaultPlayerName) && !allowGuestsToChangeName)
            if (!Authenticator.IsAuthenticated || Authenticator.IsAuthenticatedAsGuest)
            {
                playerNameInput.text = PlayerName;
                // A yes answer leads to OnYesAccount; a no answer has no callback.
                Popup.instance.ShowYesNo("You need to login to change your name", OnYesAccount, null);
            }
    }

    void OnNameChangeEnd()
    {
        // Empty text and text ending in a space are left alone, and PlayerName keeps its old
        // value. Otherwise the filtered name is written to both the field and PlayerName.
        if (!string.IsNullOrEmpty(playerNameInput.text) && !playerNameInput.text.EndsWith(" "))
        {
            playerNameInput.text = PlayerName = GetPlayerName(playerNameInput.text);
        }
    }

    void OnYesAccount()
    {
        // Reached only from the popup shown to unauthenticated players and guests; a guest counts
        // as authenticated, so the else branch offers account creation.
        if (!Authenticator.IsAuthenticated)
            auth.ShowLogin();
        else
            auth.ShowCreateAccount();
    }

    /// <summary>
    /// Returns at once unless onlyPatrons. A missing Patreon instance or a pledge of zero or less
    /// counts as not a patron and resets model, head and body; colours reset too only when
    /// allowChangeColor is false.
    /// </summary>
    public void DefaultPropertiesIfNotAvailable()
    {
        if (!onlyPatrons)
            return;

        // if not patreon, reset to default skin, including body!
        if (Patreon.instance == null || Patreon.instance.pledge <= 0)
        {
            PlayerModel = Global.defaultPlayerModel;
            PlayerHead = Global.defaultPlayerHead;
            PlayerBody = Global.defaultPlayerBody;
            if (!allowChangeColor)
            {
                SkinColor = Global.defaultSkinColor;
                HairColor = Global.defaultHairColor;
                HatColor = Global.defaultHatColor;
                ChestColor = Global.defaultChestColor;
                PelvisColor = Global.defaultPantsColor;
                UpperarmColor = Global.defaultUpperarmColor;
                ForearmColor = Global.defaultForearmColor;
                ThighColor = Global.defaultThighColor;
                CalfColor = Global.defaultCalfColor;
                FootColor = Global.defaultFootColor;
                JetsColor = Global.defaultJetsColor;
            }
        }
        // if patreon get perks depending on pledge amount
        else 
        {
            // Bodies 1–2 need a pledge of 5, bodies 3–4 need 10, and body 5 needs 20; body 0 or
            // above 5 needs nothing. A pledge of 7 resets body 4 but keeps body 2. The head is not
            // checked for patrons.
            if ((PlayerBody >= 1 && PlayerBody <= 2 && Patreon.instance.pledge < 5) ||
                (PlayerBody >= 3 && PlayerBody <= 4 && Patreon.instance.pledge < 10) ||
                (PlayerBody == 5 && Patreon.instance.pledge < 20))
            {
                PlayerModel = Global.defaultPlayerModel;
                PlayerHead = Global.defaultPlayerHead;
                PlayerBody = Global.defaultPlayerBody;
            }
        }
    }

    void OnCustomizationChanged()
    {
        // The three-second wait keeps calls made while the menu loads from opening the panel for a
        // saved look. Non-patrons with head or body changed get the patron prompt. Otherwise only
        // the body index decides: the first tier that matches asks for its pledge, and body 0
        // reaches the last branch, which hides the panel.
        if (Time.timeSinceLevelLoad > 3 && denied && onlyPatrons)
        {
            // not patreon but changed body or head
            if (Patreon.instance.pledge <= 0)
            {
                if (PlayerBody != 0 || PlayerHead != 0)
                {
                    denied.SetActive(true);
                    AlreadyPatronButton.GetComponentInChildren<Text>().text = "I'm already a Patron";
                    BecomePatronButton.GetComponentInChildren<Text>().text = "Become a Patron!";
                    return;
                }
            }
            // patron of 5$
            if (PlayerBody >= 1 && PlayerBody <= 2 && Patreon.instance.pledge < 5)
            {
                denied.SetActive(true);
                AlreadyPatronButton.GetComponentInChildren<Text>().text = "Check pledge";
                BecomePatronButton.GetComponentInChildren<Text>().text = "Increase pledge to $5 or more";
            }
            // patron of 10$
            else if (PlayerBody >= 3 && PlayerBody <= 4 && Patreon.instance.pledge < 10)
            {
                denied.SetActive(true);
                AlreadyPatronButton.GetComponentInChildren<Text>().text = "Check pledge";
                BecomePatronButton.GetComponentInChildren<Text>().text = "Increase pledge to $10 or more";
            }
            // patron of 20$
            else if (PlayerBody == 5 && Patreon.instance.pledge < 20)
            {
                denied.SetActive(true);
                AlreadyPatronButton.GetComponentInChildren<Text>().text = "Check pledge";
                BecomePatronButton.GetComponentInChildren<Text>().text = "Increase pledge to $20 or more";
            }
            // legit!
            else
            {
                denied.SetActive(false);
            }
        }
    }

    public void AlreadyAPatron()
    {
        // Nothing happens without a PatreonIntegration in the scene; otherwise Connect gets
        // HasToken() and OnCustomizationChanged as its callback.
        PatreonIntegration patreon = FindObjectOfType<PatreonIntegration>();
        if (patreon)
            patreon.Connect(patreon.HasToken(), OnCustomizationChanged);
    }

    public void BecomeAPatron()
    {
        Helper.OpenURL(pledgeWebsite);
    }

    /// <summary>
    /// Colours from the skin and pelvis pickers' source textures are kept greedily in pixel order.
    /// A pixel is dropped when ColorDiff to any colour already kept is below tolerance, so the
    /// first pixel of each close group stands for it; each pixel is compared with every kept
    /// colour.
    /// </summary>
    public void SavePalettes(float tolerance)
    {
        var colors = new List<Color>();
        var allowedColors = new List<Color>();

        colors.AddRange(skinColorPicker.TextureSource.GetPixels());
        colors.AddRange(pelvisColorPicker.TextureSource.GetPixels());
        // Capacity is set to the pixel count because at most every pixel is kept, which avoids
        // regrowing the list.
        allowedColors.Capacity = colors.Count;

        TimeMeasure.Start();

        foreach (var c in colors)
        {
            bool alreadyExists = false;
            foreach (var ac in allowedColors)
            {
                if (ac.ColorDiff(c) < tolerance)
                {
                    alreadyExists = true;
                    break;
                }
            }

            if (!alreadyExists)
                allowedColors.Add(c);
        }

        // Side is the ceiling of the square root, at least 1, so the image holds every allowed
        // colour. For example, 10 allowed colours give ceil(3.16) = 4, a 4x4 image whose last
        // pixels repeat the last colour, so a loaded palette gains no other colour.
        var w = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(allowedColors.Count)));
        var h = w;
        var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
        // Pixels take list index y * h + x, so in a 4x4 image x 1, y 2 reads index 9. The Count
        // guard leaves the single pixel of a 1x1 image unset when no colour was kept.
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h; y++)
                if (allowedColors.Count > 0)
                    tex.SetPixel(x, y, allowedColors[Mathf.Min(y * h + x, allowedColors.Count - 1)]);
        tex.Apply();
        var bytes = tex.EncodeToPNG();
        // The PNG name comes from Screenshot.GetScreenshotFilename with the Palette_ prefix;
        // TimeMeasure logs the path, the count and the elapsed time.
        var path = Screenshot.GetScreenshotFilename("Palette_");
        File.WriteAllBytes(path, bytes);

        TimeMeasure.End("Saved " + path + " with " + allowedColors.Count + " allowed colors added in ");
    }

    public void StartAnimations()
    {
        // Fires the Start trigger on the first Animator found under the preview character.
        this.gostek.GetComponentInChildren<Animator>().SetTrigger("Start");
    }

    /// <summary>
    /// Static, but it needs a FamilyFriendly object in the scene. Filtered words become "x", then
    /// the name is validated and trimmed. An empty or exact-default result gets the default name, a
    /// space and a number from 1 to 9998 padded to four digits, so 7 gives 0007.
    /// </summary>
    public static string GetPlayerName(string playerName)
    {
        playerName = GameObject.FindObjectOfType<FamilyFriendly>().ToFamilyFriendlyString(playerName, "x");
        playerName = Helper.ValidatePlayerName(playerName).Trim();
        if (String.IsNullOrEmpty(playerName) || playerName.Trim() == Global.defaultPlayerName)
            playerName = Global.defaultPlayerName + " " + UnityEngine.Random.Range(1, 9999).ToString("D4");
        return playerName;
    }
}
