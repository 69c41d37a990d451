/*
 * Melee attack kinds; None is the default value 0.
 */
using System;

[Serializable]
public enum MeleeType
{
	None,
	Punch,
	Hammer,
	Sword,
	Wand,
	Shield
}
