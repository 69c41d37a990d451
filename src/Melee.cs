/*
 * Holds the settings of one melee attack, read from and written to JSON under the names in the
 * JsonProperty attributes. The numeric and bool settings use anti-cheat obscured types rather than
 * plain float and bool. The last five fields have no JSON name attribute and are hidden from the
 * Inspector.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;

[Serializable]
public struct Melee
{
    /// <summary>
    /// The JSON keys are PascalCase and the fields are camelCase, so a field can be renamed without
    /// changing stored data, but a renamed key breaks existing files.
    /// </summary>
    [JsonProperty("MeleeType")]
	public MeleeType type;
    [JsonProperty("CollisionLayer")]
	public LayerMask collisionLayer;
    [JsonProperty("AttackSecs")]
	[CustomRange(0f, 1f, 0f, 2f)]
	public ObscuredFloat attackSecs;
    [JsonProperty("RecoverySecs")]
    [CustomRange(0f, 1f, 0f, 2f)]
    public ObscuredFloat recoverySecs;
    [JsonProperty("Distance")]
	[CustomRange(0f, 1f, 0f, 5f)]
	public ObscuredFloat distance;
    [JsonProperty("Damage")]
	[CustomRange(0f, 1f, 0f, 2f)]
	public ObscuredFloat damage;
    [JsonProperty("VelocityDamage")]
	[CustomRange(0f, 1f, 0f, 2f)]
	public ObscuredFloat velocityDamage;
    [JsonProperty("Force")]
	[CustomRange(0f, 10f, 0f, 50f)]
	public ObscuredFloat force;
    [JsonProperty("Penetrate")]
	public ObscuredBool penetrate;
    [JsonProperty("VelocityKnockOut")]
	[CustomRange(0f, 1f, 0f, 2f)]
	public ObscuredFloat velocityKnockOut;
    [JsonProperty("UpwardsPercent")]
	[CustomRange(0f, 1f, 0f, 1f)]
	public ObscuredFloat upwardsPercent;
    [JsonProperty("Hit1Key")]
    public InputCode hit1Key;
    [JsonProperty("Hit2Key")]
	public InputCode hit2Key;
    [JsonProperty("SparSound")]
	public string sparSound;
    [JsonProperty("HitSound")]
	public string hitSound;
	[HideInInspector]
	public float multiplier;
	[HideInInspector]
	public float startTime;
	[HideInInspector]
	public float lagSecs;
	[HideInInspector]
	public bool hitting;
	[HideInInspector]
	public bool hit;
}
