/*
 * Holds a room entry's click function name, weapon flag and hide-on-click flag, and finds its
 * parent RoomBase in Awake.
 */
using Beebyte.Obfuscator;
using DarkRift.Client.Unity;
using System;
using UberAudio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class RoomItem : Modifiable {
	public string clickFunction;
	public bool isWeapon;
	public bool hideOnClick = true;

	[NonSerialized]
	public RoomBase roomBase;

	private void Awake() {
		roomBase = GetComponentInParent<RoomBase>();
	}
}
