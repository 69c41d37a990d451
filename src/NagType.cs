/*
 * Kinds of nag, numbered from 0 in declaration order; Notify is the default.
 */
using System;

[Serializable]
public enum NagType
{
	Notify,
	PressKey,
	TakeItem,
	Build,
	ChangeElement,
	DropItem,
	Attach,
	UseItem,
	AttachRope,
	Destroy,
	PickupObject
}
