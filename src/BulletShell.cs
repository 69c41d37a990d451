/*
 * Plays the fall sound at the point where a shell particle collides, once per collision callback.
 */
using UnityEngine;
using System.Collections.Generic;

public class BulletShell : MonoBehaviour
{
	public string soundOnFall = "Shell";

	ParticleSystem parts;
	List<ParticleCollisionEvent> CollisionEvents;

	void Awake()
	{
		parts = GetComponent<ParticleSystem>();
	}

	public void OnParticleCollision(GameObject other)
	{
		int safeLength = parts.GetSafeCollisionEventSize();
		if(CollisionEvents == null || safeLength > CollisionEvents.Count)
			CollisionEvents = new List<ParticleCollisionEvent>(safeLength);

		parts.GetCollisionEvents(other, CollisionEvents);
		foreach(ParticleCollisionEvent collisionEvent in CollisionEvents)
		{
			// The return ends the loop after the first event, so a callback with several contacts
			// still plays one sound.
			UberAudio.AudioManager.Instance.Play(soundOnFall, collisionEvent.intersection);
			return;
		}
	}
}
