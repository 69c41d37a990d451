/*
 * Bit flags for impact effect kinds, combined with bitwise OR.
 */
using System;

[Flags]
public enum ImpactEffectMask
{
	None = 0,
	Bullet = 1,
	Melee = 2,
	Dead = 4,
	FamilyFriendly = 8,
	FamilyUnfriendly = 0x10,
	Explosion = 0x20,
	Collide = 0x40,
	Scrape = 0x80
}
