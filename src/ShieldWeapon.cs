/*
 * Caches the Item component of the same object when it wakes.
 */
using UnityEngine;

public class ShieldWeapon : MonoBehaviour {

	[System.NonSerialized]
	public Item item;

	void Awake(){
		item = GetComponent<Item>();
	}
}
