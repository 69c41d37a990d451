/*
 * Marks an item as a melee weapon and holds its Melee data; the static checks only test for this
 * component.
 */
using UnityEngine;

public class MeleeWeapon : Modifiable
{
	public Melee melee;

	public static bool IsMeleeWeapon(GameObject gameObject)
	{
		return gameObject.GetComponent<MeleeWeapon>() != null;
	}

	public static bool IsMeleeWeapon(Item item)
	{
		return IsMeleeWeapon(item.gameObject);
	}
}
