/*
 * Shows key hints above the local player's character through the shared HUD key indicator, or,
 * when showPressedKeys is set, displays the movement and mouse inputs currently held. The
 * component stays disabled until a global Assign event names its own Controls and a local player.
 * It is disabled again on Unassign or death. While no indicator is active, FixedUpdate picks hints
 * in order: the Drop key when standing on an item, then reload, grenade and platform hints while
 * help is on. Each hint installs an update callback that refreshes its subtext and removes the
 * indicator when its condition ends, and static counters cap how often the tutorial hints appear.
 */
using System;
using UnityEngine;
using TMPro;

public class GostekHelp : Modifiable
{   
    /// <summary>
    /// When true, FixedUpdate only mirrors held inputs and LateUpdate pins the camera and hides
    /// UIObject, so none of the hint logic runs.
    /// </summary>
    public bool showPressedKeys = false;
    public GameObject UIObject;

    /// <summary>
    /// Fraction of clipCount below which HasLowAmmo reports low ammo; with clipCount 30 and 0.2 the
    /// threshold is 6.0, so 5 or fewer rounds count as low.
    /// </summary>
    public float lowAmmoPercent = 0.2f;
    public float pickupRadius = 1.5f;
    public string pickupTag = "Weapon";

    StandardObject standard;
    GostekWeapon gostekWeapon;
    GostekGrenade gostekGrenade;
    GostekPlatforms gostekPlatforms;
    GostekPickup gostekPickup;
    Controls controls;
    /// <summary>
    /// Shared HUD object taken in Start; every hint and the pressed-key display reuse this single
    /// indicator.
    /// </summary>
    UIFollow keyIndicator;
    /// <summary>
    /// Text of the hint set up by this component; null means none, and FixedUpdate also clears it
    /// whenever the indicator has been hidden elsewhere.
    /// </summary>
    TMP_Text followText;

    public TMP_FontAsset keyboardFont;
    public TMP_FontAsset mouseFont;

    GameObject pickupItem;
    /// <summary>
    /// Static, so these counts are shared by every instance and never reset here: the grenade hint
    /// needs 0, reload allows counts 0 to 5 (six showings), platforms 0 to 3 (four showings).
    /// </summary>
    static int nadesShown = 0;
    static int reloadShown = 0;
    static int platformsShown = 0;

    void Awake()
    {
        gostekWeapon = GetComponent<GostekWeapon>();
        gostekGrenade = GetComponent<GostekGrenade>();
        gostekPlatforms = GetComponent<GostekPlatforms>();
        gostekPickup = GetComponent<GostekPickup>();
        controls = GetComponent<Controls>();
        standard = GetComponent<StandardObject>();
        standard.Died.AddListener(OnDied);

        EventAggregator.AddListener(EventAggregator.Events.Assign, OnPlayerAssigned);
        EventAggregator.AddListener(EventAggregator.Events.Unassign, OnPlayerUnAssigned);

        // Starts disabled so FixedUpdate and LateUpdate do nothing until OnPlayerAssigned matches
        // this character to a local player.
        enabled = false;
    }

    void Start()
    {
        // Without a HUD, keyIndicator stays null and AddKeyIndicator and RemoveIndicator return
        // early.
        if (HUD.instance)
        {
            keyIndicator = HUD.instance.keyIndicator;
        }
    }

    void OnDestroy()
    {
        if (HUD.instance && HUD.instance.keyIndicator)
        {
            RemoveIndicator();
        }

        EventAggregator.RemoveListener(EventAggregator.Events.Assign, OnPlayerAssigned);
        EventAggregator.RemoveListener(EventAggregator.Events.Unassign, OnPlayerUnAssigned);
    }

    void OnPlayerAssigned(IGameEvent e)
    {
        // The global listeners can fire after this component is destroyed; Unity's overloaded null
        // comparison catches that before any field is used.
        if (this == null)
        {
            return;
        }

           GlobalAssignPlayerEvent assignEvent = e as GlobalAssignPlayerEvent;

        if (assignEvent.Controls == controls && assignEvent.Player.IsLocal())
        {
            enabled = true;
            controls.GetComponent<ItemPickup>().ItemPicked.AddListener(OnPicked);
        }
    }

    void OnPlayerUnAssigned(IGameEvent e)
    {
        if (this == null)
        {
            return;
        }

        GlobalAssignPlayerEvent assignEvent = e as GlobalAssignPlayerEvent;

        if (assignEvent.Controls == controls && assignEvent.Player.IsLocal())
        {
            enabled = false;

            RemoveIndicator();
        }
    }

    void FixedUpdate()
    {
        if (showPressedKeys)
        {
            ShowPressedKeys();
            return;
        }

        // wait till tutorial is done
        if (!keyIndicator || !Global.TutorialDone)
        {
            return;
        }

        pickupItem = gostekPickup.stayingOnItem;

        // If the indicator was hidden by something else, drop the stale text so a new hint can be
        // chosen below.
        if (!keyIndicator.gameObject.activeSelf)
        {
            followText = null;
        }

        // when not currently showing a keyindicator, determine what one to show
        if (followText == null && !keyIndicator.gameObject.activeSelf)
        {
            if (pickupItem != null)
            {
                // The callback keeps the hint only while gostekPickup still stands on the same
                // item captured here, and shows that item's name in upper case.
                followText = AddKeyIndicator(gameObject, InputHelper.GetActionKeyCodeString("Drop"), false, (ui) =>
                {
                    // remove if player no longer near item
                    if (gostekPickup == null || gostekPickup.stayingOnItem == null || gostekPickup.stayingOnItem != pickupItem)
                    {
                        RemoveIndicator();
                    }
                    else
                    {
                        PlayerIndicator.SetIndicatorSubText(ui, Prefabs.GetName(gostekPickup.stayingOnItem).ToUpper());
                    }
                });
            }
            else if(Global.ShowHelp)
            {
                // is weapon low in ammo?
                if (gostekWeapon && gostekWeapon.weapon && HasLowAmmo() && reloadShown <= 5)
                {
                    // Removed when the weapon is gone, ammo is no longer low or Priority() is
                    // true; only the first two cases raise reloadShown, so a hint pre-empted by an
                    // item or by disabled help can show again.
                    followText = AddKeyIndicator(gameObject, InputHelper.GetActionKeyCodeString("Reload"), false, (ui) =>
                    {
                        PlayerIndicator.SetIndicatorSubText(ui, "RELOAD");
                    
                        if (gostekWeapon == null || gostekWeapon.weapon == null || !HasLowAmmo() || Priority())
                        {
                            if (!Priority())
                            {
                                reloadShown++;
                            }

                            RemoveIndicator();
                        }
                    });
                    // Returning keeps the grenade and platform branches from overwriting the
                    // reload hint in the same step.
                    return;
                }
                else if (nadesShown == 0 && gostekGrenade.grenadesAmount > 0)
                {
                    followText = AddKeyIndicator(gameObject, InputHelper.GetActionKeyCodeString("Item"), false, (ui) =>
                    {
                        PlayerIndicator.SetIndicatorSubText(ui, "HOLD (nade)");

                        // The hint counts as seen once the Item input is pressed, which also
                        // removes it.
                        if (controls == null || controls.JustPressed(InputCode.Item) || Priority())
                        {
                            if (!Priority())
                            {
                                nadesShown++;
                            }

                            RemoveIndicator();
                        }
                    });
                }
                
                // Not chained with else, so this can set up the indicator again right after the
                // grenade hint and replace followText.
                if (platformsShown <= 3 && gostekPlatforms.IsOnPlatform())
                {
                    // No platform hint while any platform touched has a BaseCapture component in
                    // its parents.
                    foreach (Collider2D col in gostekPlatforms.platforms)
                    {
                        if (col.GetComponentInParent<BaseCapture>() != null)
                        {
                            return;
                        }
                    }

                    followText = AddKeyIndicator(gameObject, InputHelper.GetActionKeyCodeString("Crouch"), false, (ui) =>
                    {
                        PlayerIndicator.SetIndicatorSubText(ui, "DOUBLE TAP");

                        if (controls == null || !gostekPlatforms.IsOnPlatform() || Priority())
                        {
                            if (!Priority())
                            {
                                platformsShown++;
                            }
                            RemoveIndicator();
                        }
                    });
                }
            }
        }
    }

    /// <summary>
    /// True when an item is underfoot or help is off; hint callbacks treat it as pre-emption and
    /// remove themselves without counting a showing.
    /// </summary>
    bool Priority()
    {
        return gostekPickup.stayingOnItem != null || !Global.ShowHelp;
    }

    bool HasLowAmmo()
    {
        // A reloading weapon never counts as low, so the reload hint disappears as soon as a
        // reload starts.
        return !gostekWeapon.weapon.IsReloading() && gostekWeapon.weapon.GetAmmoCount() < (int)gostekWeapon.weapon.clipCount * lowAmmoPercent;
    }

    void OnDied(StandardObject died, Player damagePlayer)
    {
        RemoveIndicator();
        enabled = false;
    }

    void OnPicked(Item item)
    {
    }

    /// <summary>
    /// Returns null when there is no HUD indicator, leaving followText null; mouse picks mouseFont
    /// instead of keyboardFont.
    /// </summary>
    public TMP_Text AddKeyIndicator(GameObject go, string text, bool mouse, Action<UIFollow> update = null)
    {
        if (keyIndicator == null)
        {
            return null;
        }

        TMP_Text textMesh = PlayerIndicator.SetupIndicator(keyIndicator, go, text, update);
        keyIndicator.SetFont(mouse ? mouseFont : keyboardFont);

        return textMesh;
    }

    public void RemoveIndicator()
    {
        if (keyIndicator == null)
        {
            return;
        }

        // Clearing customUpdate first detaches the old hint's callback from the shared indicator
        // before it is hidden.
        keyIndicator.customUpdate = null;
        keyIndicator.gameObject.SetActive(false);
        followText = null;
    }

    void LateUpdate()
    {
        if (showPressedKeys)
        {
            // Re-applied every frame while showPressedKeys is set: no aim offset, immediate
            // follow, all field-of-view limits forced to 9, no cursor line.
            GameCamera.instance.aimScreenPercent = 0;
            GameCamera.instance.followLerp = 1;
            GameCamera.instance.minPlayFieldOfView = GameCamera.instance.maxPlayFieldOfView = GameCamera.instance.defaultPlayFieldOfView = 9;
            GameCursor.instance.lineOn = false;

            UIObject.SetActive(false);
        }
    }

    void ShowPressedKeys()
    {
        // Builds letters in keyboard font from held inputs, e.g. moving right while jumping gives
        // "dw"; Fire1 or Jets replace the whole string with one letter in mouseFont, and Jets wins
        // when both are held.
        keyIndicator.gameObject.SetActive(true);

        string keys = "";
        keyIndicator.SetFont(keyboardFont);

        if (controls.input.h > 0.0f) { keys += "d";}
        if (controls.input.h < 0.0f) { keys += "a";}
        if (controls.IsPressed(InputCode.Jump)) { keys += "w";}
        if (controls.IsPressed(InputCode.Crouch)) { keys += "c";}

        if (controls.IsPressed(InputCode.Fire1))
        {
            keys = "a";
            keyIndicator.SetFont(mouseFont);
        }

        if (controls.IsPressed(InputCode.Jets))
        {
            keys = "d";
            keyIndicator.SetFont(mouseFont);
        }
        

        TMP_Text indicatorText = keyIndicator.text;

        if (indicatorText)
        {
            // Clears the subtext so only the pressed-key letters show.
            PlayerIndicator.SetIndicatorSubText(keyIndicator, "");
            indicatorText.text = keys;
            indicatorText.enabled = true;
        }
    }
}
