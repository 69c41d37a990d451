/*
 * Holds the tunable gameplay values as one component: health and damage multipliers, collision and
 * friendly-fire toggles, and weapon, bullet, explosion and bot scales. Each value can be loaded or
 * patched by its JSON key. A static instance is set in Awake only when exactly one such component
 * exists, and the same component clears it in OnDestroy. Create and Apply are empty, so nothing is
 * pushed from here into other objects. Weapon, bullet and explosion values use obscured types;
 * trail and bot scales and the top-level toggles are plain fields.
 */
#pragma warning disable 0649 // disable never assigned warnings

using UnityEngine;
using Newtonsoft.Json;
using CodeStage.AntiCheat.ObscuredTypes;
using System;

//!!! significant changes of this file may require clear player settings

[DisallowMultipleComponent]
public class GameplaySettings : ClientSettingsComponent
{
  /// <summary>
  /// Stays null unless some Awake found exactly one GameplaySettings. When a second copy wakes, the
  /// count is two, so a reference already set is kept rather than replaced.
  /// </summary>
  public static GameplaySettings instance;

  void Awake ()
  {
    // FindObjectsOfType counts only active loaded objects, so an inactive duplicate does not block
    // the assignment.
    if (FindObjectsOfType<GameplaySettings> ().Length == 1)
      instance = this;
  }

  void OnDestroy ()
  {
    // Clears the reference only if it points at this component, so destroying a duplicate leaves
    // the live instance in place.
    if (instance == this) instance = null;
  }

  /// <summary>
  /// Create and Apply are both empty overrides, so building or applying this component changes no
  /// other object.
  /// </summary>
  public override void Create ()
  {
  }

  public override void Apply ()
  {
  }

  /// <summary>
  /// A patch can name each field either by its JsonProperty key or by its C# field name, because
  /// the loader in Serialization accepts both.
  /// </summary>
  [JsonProperty("DefaultPlayerHealthScale")]
  [CustomRange (0.01f, 2, 0.1f, 100)]
  public float defaultPlayerHealthScale = 1f;

  [JsonProperty("DamageScale")]
  [CustomRange  (0, 2, 0.1f, 100)]
  public float damageScale = 1f; // outgoing damage

  [JsonProperty("SelfDamageScale")]
  [CustomRange (0, 2, 0.1f, 100)]
  public float selfDamageScale = 0.5f; // scales all damage we cause ourselves (bullet/rocket/etc.)

  [JsonProperty("EnemyCollisions")]
  public bool enemyCollisions = true;

  [JsonProperty("FriendlyCollisions")]
  public bool friendlyCollisions;

  [JsonProperty("FriendlyFire")]
  public bool friendlyFire;

  [JsonProperty("FriendlyBulletCollisions")]
  public bool friendlyBulletCollisions;

  /// <summary>
  /// Supports list patches. With ["a"] here, a "+Unavailable" of ["b","c"] gives ["a","b","c"], and
  /// a later "-Unavailable" of ["a"] leaves ["b","c"].
  /// </summary>
  [JsonProperty("Unavailable")]
  public string[] unavailable = new string[] { };


    [JsonProperty("Bridges")]
    public bool bridges = true;

    [JsonProperty("Ladders")]
    public bool ladders = true;

    // weapon
    [JsonProperty("WeaponMuzzleVelocityScale")]
    public ObscuredFloat muzzleVelocityScale = 0.75f;

    /// <summary>
    /// Obscured values are read through the obscured-type converters that Serialization registers
    /// in its serializers and global defaults.
    /// </summary>
    [JsonProperty("WeaponFireIntervalSecsScale")]
    public ObscuredFloat fireIntervalSecsScale  = 1;

    [JsonProperty("WeaponBulletKnockOutScale")]
    public ObscuredFloat bulletKnockOutScale = 1;

    [JsonProperty("WeaponBulletKickBackScale")]
    public ObscuredFloat bulletKickBackScale = 1;

    [JsonProperty("WeaponClipCountScale")]
    public ObscuredFloat clipCountScale = 1;

    [JsonProperty("WeaponReloadSecsScale")]
    public ObscuredFloat reloadSecsScale = 1;

    [JsonProperty("WeaponTimeOutSecsScale")]
    public ObscuredFloat timeOutSecsScale = 1.2f;

    [JsonProperty("WeaponGravityScale")]
    public ObscuredFloat gravityScale = 1;

    [JsonProperty("WeaponDampScale")]
    public ObscuredFloat dampScale = 1;

    /// <summary>
    /// Key matching is exact, so a patch must spell this WeaponCamShakeScale or
    /// weaponcamShakeScale; the camel-case spelling weaponCamShakeScale matches nothing.
    /// </summary>
    [JsonProperty("WeaponCamShakeScale")]
    public ObscuredFloat weaponcamShakeScale = 1;

    [JsonProperty("WeaponLightRangeScale")]
    public ObscuredFloat weaponLightRangeScale = 1;

    [JsonProperty("WeaponLightIntensityScale")]
    public ObscuredFloat weaponLightIntensityScale = 1;

    // bullets
    [JsonProperty("BulletForceOnlyOnDead")]
    public ObscuredBool bulletForceOnlyDead = false;

    [JsonProperty("BulletTimeOutSecs")]
    public ObscuredFloat bulletTimeOutSecs = 1f;

    [JsonProperty("BulletDamageScale")]
    public ObscuredFloat bulletDamageScale = 1;

    [JsonProperty("BulletForceScale")]
    public ObscuredFloat bulletForceScale = 1;

    [JsonProperty("BulletForceUpwardsScale")]
    public ObscuredFloat bulletForceUpwardsScale = 1;


    [JsonProperty("BulletDropAfterDistanceScreenScale")]
    public ObscuredFloat bulletDropAfterDistanceScreenScale = 1;

    [JsonProperty("BulletDropGravityScale")]
    public ObscuredFloat bulletDropGravityScale = 1;

    [JsonProperty("BulletDropDampScale")]
    public ObscuredFloat bulletDropDampScale = 1;

    [JsonProperty("BulletDamageDropScale")]
    public ObscuredFloat bulletDamageDropScale = 1;

    [JsonProperty("BulletRicochetCoefScale")]
    public ObscuredFloat bulletRicochetCoefScale = 1;

    // bullet trails
    [JsonProperty("BulletTrailTimeScale")]
    public float bulletTrailTimeScale = 1;

    /// <summary>
    /// Trail scales are plain floats, unlike the obscured bullet values above them.
    /// </summary>
    [JsonProperty("BulletTrailWidthScale")]
    public float bulletTrailWidthScale = 1;


    // explosives
    [JsonProperty("ExplosionDamageScale")]
    public ObscuredFloat explosionDamageScale = 1;

    [JsonProperty("ExplosionRadiusScale")]
    public ObscuredFloat explosionRadiusScale = 1;

    [JsonProperty("ExplosionForceScale")]
    public ObscuredFloat explosionForceScale = 1;

    [JsonProperty("ExplosionUpliftScale")]
    public ObscuredFloat explosionUpliftScale = 1;

    [JsonProperty("ExplosionCamShakeScale")]
    public ObscuredFloat explosionCamShakeScale = 1;

    // bots
    [JsonProperty("BotsReactionTimeScale")]
    [Range (0, 3)]
    public float botsReactionTimeScale = 1;

    /// <summary>
    /// Range limits only the Inspector slider. Values loaded through JSON are not clamped to 0–3.
    /// </summary>
    [JsonProperty("BotsAimDispersionScale")]
    [Range (0, 3)]
    public float botsAimDispersionScale = 1;

    [JsonProperty("UnbalancedDifference")]
    public int unbalancedDifference = 2;

    /// <summary>
    /// These two strings have no JsonProperty. The attribute-only resolver and SetComponentField
    /// both skip them, so they keep their inline or Inspector values.
    /// </summary>
    public string playerJoinedMsg = "{0} joined the game.";
    public string playerLeftMsg = "{0} has left the building.";
}
