/*
 * Debug-only: bots announced by the Assign event are set not to shoot. While drop is set, each
 * grounded bot that gets past four units left of the spawn point is put back on it with its motion
 * cleared.
 */
using System.Collections.Generic;
using UnityEngine;

public class TestAntiLag : MonoBehaviour
{
	public Transform spawnPoint;

	public bool drop;

	private List<Rigidbody2D> bots = new List<Rigidbody2D>();

	private void Awake()
	{
		if (!Global.Debug)
		{
			enabled = false;
		}
	}

	private void Start()
	{
		EventAggregator.AddListener(EventAggregator.Events.Assign, OnPlayerAssigned);
	}

	private void OnDestroy()
	{
		EventAggregator.RemoveListener(EventAggregator.Events.Assign, OnPlayerAssigned);
	}

	private void Update()
	{
		if (!drop)
		{
			return;
		}
		for (int i = 0; i < bots.Count; i++)
		{
			Rigidbody2D rigidbody2D = bots[i];
			if (rigidbody2D == null)
			{
				// A destroyed bot is removed, and this frame's pass ends there.
				bots.Remove(rigidbody2D);
				break;
			}
			GostekMovement movement = rigidbody2D.GetComponent<GostekMovement>();
			if (movement.transform.position.x > spawnPoint.position.x - 4f && movement.v.grounded)
			{
				rigidbody2D.velocity = Vector2.zero;
				rigidbody2D.angularVelocity = 0f;
				rigidbody2D.position = spawnPoint.position;
			}
		}
	}

	private void OnPlayerAssigned(IGameEvent e)
	{
		// The check keeps a destroyed or disabled component from collecting bots through the
		// static event.
		if (this != null && enabled)
		{
			Rigidbody2D body = e.Sender.GetComponent<Rigidbody2D>();
			body.GetComponent<GostekBot>().brain.dontShoot = true;
			bots.Add(body);
		}
	}
}
