/*
 * Unity component holding one runtime-only float; it has no behaviour of its own.
 */
using System;
using UnityEngine;

public class AudioSourceControl : MonoBehaviour
{
	public AudioSourceControl()
	{
	}

	/// <summary>
	/// Unity neither saves nor shows this field, so each instance starts at zero.
	/// </summary>
	[NonSerialized]
	public float preStunVolume;
}
