/*
 * Applies each player's chosen model, body-part colors and body-part sizes to their character
 * whenever the player is assigned a character, the character's model loads, or a color or size
 * property changes. The static palettes are loaded once from Resources, and the shared palette
 * also feeds a cache that maps any requested color to its nearest allowed one. ModifyColors is the
 * single place where colors are rebuilt: it snaps the player's colors to the palette, lays the
 * team's colors over them and then fills parts still in skin color with the team color.
 * Unassigning only removes the model-loaded listener.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PlayFab;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class ChangePlayerAppearance : Modifiable {
    /// <summary>
    /// Filled with every pixel of the "Palette" texture; player-chosen colors are snapped to the
    /// nearest of these.
    /// </summary>
    public static List<Color> allowedColors = new List<Color>();
    static Texture2D allowedColorsTexture;
    /// <summary>
    /// Cache of requested color to nearest palette color, filled lazily by GetClosestColor.
    /// </summary>
    static Dictionary<Color, Color> allowedLookup;

    /// <summary>
    /// One sample per 64 pixels of the "SkinPalette" texture.
    /// </summary>
    public static List<Color> skinColors = new List<Color>();
    static Texture2D skinColorsTexture;

    Teams teams;

    void Awake() {
        // Palettes load before the listeners are added, so allowedLookup exists before any event
        // can reach GetClosestColor.
        LoadPalettes();
        EventAggregator.AddListener(EventAggregator.Events.Assign, OnPlayerAssigned);
        EventAggregator.AddListener(EventAggregator.Events.Unassign, OnPlayerUnassigned);
        EventAggregator.AddListener(EventAggregator.Events.GlobalPropertyChangeEvent, OnPropertiesChanged);
    }

    void OnDestroy() {
        EventAggregator.RemoveListener(EventAggregator.Events.Assign, OnPlayerAssigned);
        EventAggregator.RemoveListener(EventAggregator.Events.Unassign, OnPlayerUnassigned);
        EventAggregator.RemoveListener(EventAggregator.Events.GlobalPropertyChangeEvent, OnPropertiesChanged);
    }

    /// <summary>
    /// Static and safe to call repeatedly: each texture is loaded only while its field is null, and
    /// the Count checks keep the lists from being filled twice.
    /// </summary>
    public static void LoadPalettes() {
        if(allowedColorsTexture == null) {
            allowedColorsTexture = Resources.Load("Palette") as Texture2D;
            if(allowedColorsTexture && allowedColors.Count == 0) {
                allowedColors.AddRange(allowedColorsTexture.GetPixels());
            }

            allowedLookup = new Dictionary<Color, Color>(allowedColors.Count);
        }

        if(skinColorsTexture == null) {
            skinColorsTexture = Resources.Load("SkinPalette") as Texture2D;
            if(skinColorsTexture && skinColors.Count == 0) {
                Color[] colors = skinColorsTexture.GetPixels();
                // Steps 64 pixels at a time, so a 256-pixel texture yields 4 skin colors, taken
                // from pixels 0, 64, 128 and 192.
                for(int i = 0; i < colors.Length; i += 64) {
                    skinColors.Add(colors[i]);
                }
            }
        }
    }

    void OnPlayerAssigned(IGameEvent e) {
        // Unity's overloaded == is true for a destroyed component, so an event arriving after
        // destruction is ignored.
        if(this == null)
            return;

        var ev = e as GlobalAssignPlayerEvent;

        var ap = ev.Controls.gameObject.GetComponentInChildren<GostekAppearance>();
        if(ap) {
            // The listener is registered first so colors are reapplied whenever the model finishes
            // loading; ModifyColors below also applies them to the current model straight away.
            ap.OnModelLoaded.AddListener(OnModelLoaded);
            ap.ActivateModel((int)ev.Player.props["model"], (int)ev.Player.props["head"], (int)ev.Player.props["body"]);
            ModifyColors(ev.Player, ap);
        }
    }

    void OnPlayerUnassigned(IGameEvent e) {
        if(this == null)
            return;

        var ev = e as GlobalAssignPlayerEvent;
        if(ev.Controls) {
            var ap = ev.Controls.gameObject.GetComponentInChildren<GostekAppearance>();
            if(ap) {
                ap.OnModelLoaded.RemoveListener(OnModelLoaded);
            }
        }
    }

    void OnModelLoaded(GameObject m) {
        // The components are read from the root of the loaded model's hierarchy, where
        // GostekAppearance and Controls sit.
        var ap = m.transform.root.GetComponent<GostekAppearance>();
        var cont = m.transform.root.GetComponent<Controls>();
        ModifyColors(cont.player, ap);
    }

    void ModifyColors(Player player, GostekAppearance ap) {
        if(player && ap) {
            teams = GetComponent<Teams>();
            int n = (int)player.props["team"];
            // The team index wraps with the team count: team 3 with 2 teams gives teams[1]. With
            // no Teams component td is null and no team overrides apply.
            var td = teams ? teams.teams[n % teams.teams.Count] : null;
            bool hasTeam = td != null;
            var teamColor = td != null ? teams.teams[n % teams.teams.Count].color : Color.white;
            bool useUpperBodyColor = hasTeam && td.useTeamUpperBodyColor;
            bool useLowerBodyColor = hasTeam && td.useTeamLowerBodyColor;
            bool useTeamHat = hasTeam && td.useTeamHatColor;

            for(int i = 0; i < ap.colors.Count; i++) {
                // Each part's color is read from the property named after the part plus " color"
                // and snapped to the palette before being set.
                ap.SetColor(ap.colors[i].name, GetClosestColor(ColorExtensions.HexToColor((int)player.props[ap.colors[i].name + " color"])));
            }

            // Team colors are applied after the player's own colors so they override them.
            if(useUpperBodyColor) {
                ap.SetColor("chest", td.upperBodyColor, true);
                ap.SetColor("upperarm", td.upperBodyColor, true);
                ap.SetColor("forearm", td.upperBodyColor, true);
            }

            if(useLowerBodyColor) {
                ap.SetColor("pelvis", td.lowerBodyColor, true);
                ap.SetColor("thigh", td.lowerBodyColor, true);
                ap.SetColor("calf", td.lowerBodyColor, true);
            }

            if(useTeamHat)
                ap.SetColor("hat", td.hatColor);

            // If pelvis and chest both still show skin color, the pelvis gets the plain team color
            // so some team marking remains.
            if((useLowerBodyColor || useUpperBodyColor) && ap.GetColor("pelvis") == ap.GetSkinColor() && ap.GetColor("chest") == ap.GetSkinColor()) {
                ap.SetColor("pelvis", teamColor);
            }

            // When the upper body is entirely skin-colored, the lower body is painted with the
            // team color instead.
            if(useUpperBodyColor && ap.GetColor("chest") == ap.GetSkinColor() && ap.GetColor("upperarm") == ap.GetSkinColor() && ap.GetColor("forearm") == ap.GetSkinColor()) {
                ap.SetColor("pelvis", teamColor, true);
                ap.SetColor("thigh", teamColor, true);
                ap.SetColor("calf", teamColor, true);
            }

            // Likewise, a fully skin-colored lower body puts the team color on the upper body.
            if(useLowerBodyColor && ap.GetColor("pelvis") == ap.GetSkinColor() && ap.GetColor("thigh") == ap.GetSkinColor() && ap.GetColor("calf") == ap.GetSkinColor()) {
                ap.SetColor("chest", teamColor, true);
                ap.SetColor("upperarm", teamColor, true);
                ap.SetColor("forearm", teamColor, true);
            }

            // Sizes are read from the "head size", "arms size", "chest size" and "legs size"
            // properties and applied together by UpdateScale.
            ap.scaleCharacter.headScale = (float)player.props["head size"];
            ap.scaleCharacter.armsScale = (float)player.props["arms size"];
            ap.scaleCharacter.chestScale = (float)player.props["chest size"];
            ap.scaleCharacter.legsScale = (float)player.props["legs size"];
            ap.scaleCharacter.UpdateScale();
        }
    }

    /// <summary>
    /// Property names decide the branch: "hat color" sets the "hat" part, "legs size" sets
    /// legsScale. Players without a controlled character are skipped.
    /// </summary>
    void OnPropertiesChanged(IGameEvent e) {
        var ev = e as GlobalPropertiesEvent;
        if(ev.Property.Contains("color")) {
            var player = Players.instance.GetPlayerByPropertyId(ev.Props.Id);
            if(player.controlled) {
                var prop = ev.Property.Replace(" color", "");
                var ap = player.controlled.GetComponent<GostekAppearance>();
                // This raw color is set first, then ModifyColors rebuilds every part so palette
                // snapping and team overrides still win.
                ap.SetColor(prop, ColorExtensions.HexToColor((int)ev.Value), false);
                ModifyColors(player.controlled.player, ap);
            }
        }
        else if(ev.Property.Contains("size")) {
            var player = Players.instance.GetPlayerByPropertyId(ev.Props.Id);
            if(player.controlled) {
                var size = ev.Property.Replace(" size", "");
                var ap = player.controlled.GetComponent<GostekAppearance>();
                if(size == "head")
                    ap.scaleCharacter.headScale = (float)ev.Value;
                if(size == "legs")
                    ap.scaleCharacter.legsScale = (float)ev.Value;
                if(size == "chest")
                    ap.scaleCharacter.chestScale = (float)ev.Value;
                if(size == "arms")
                    ap.scaleCharacter.armsScale = (float)ev.Value;
                ap.scaleCharacter.UpdateScale();
            }
        }
    }

    /// <summary>
    /// First lookup of a color searches allowedColors and caches the result; later lookups of the
    /// same color return the cached value.
    /// </summary>
    Color GetClosestColor(Color color) {
        Color ret;
        if(allowedLookup.TryGetValue(color, out ret)) {
            return ret;
        } else {
            ret = ColorExtensions.GetClosestColorRGB(allowedColors, color);
            allowedLookup.Add(color, ret);
            return ret;
        }
    }
}
