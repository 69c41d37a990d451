/*
 * Bit flags for item slots; Hand2 is implicitly 2, so every slot is its own bit.
 */
using System;

[Flags]
public enum ItemSlotType
{
	None = 0,
	Hand1 = 1,
	Hand2,
	Holster = 4,
	Back = 8,
	Leg = 0x10,
	Flag = 0x20
}
