/*
 * Drains health from objects on the chosen layers while they stay in the trigger, at most once per
 * frequencySecs.
 */
using UnityEngine;

public class TriggerKill : MonoBehaviour
{
	public LayerMask killLayer;

	public float takeHealth = 1f;

	public float frequencySecs = 0.5f;

	private float lastTime;

	private void Start()
	{
		lastTime = Time.time;
	}

	private void OnTriggerStay2D(Collider2D col)
	{
		// Passes after the interval, or when lastTime equals the current time. That lets every
		// collider staying during the same step be hit, including the first step after Start.
		if (!((Time.time - lastTime > frequencySecs) | (lastTime == Time.time)))
		{
			return;
		}
		if (Helper.IsInLayer(killLayer, col.gameObject.layer))
		{
			StandardObject victim = col.gameObject.GetComponentInParent<StandardObject>();
			if (victim)
			{
				victim.Master_SetHealth((float)victim.Health - takeHealth);
			}
			lastTime = Time.time;
		}
	}
}
