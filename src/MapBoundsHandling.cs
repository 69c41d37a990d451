/*
 * Keeps physics objects inside the map's bounds. Objects with a Rigidbody2D are tracked through
 * create and destroy events. Each physics step, every tracked root object that is alive, networked
 * and outside Map.bounds is handled according to per-side flags. It is pushed back to the edge
 * with its velocity into that edge removed, destroyed, or both. Clamping is applied before the
 * destroy test, so that test reads the position after any clamp.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

[DisallowMultipleComponent]
public class MapBoundsHandling : MonoBehaviour
{
	/// <summary>
	/// Each side has its own destroy and collide switch, serialized under the PascalCase names.
	/// </summary>
	[JsonProperty("DestroyObjectsOutOfBoundsBottom")]
	public bool destroyObjectsOutOfBoundsBottom = true;

	[JsonProperty("DestroyObjectsOutOfBoundsTop")]
	public bool destroyObjectsOutOfBoundsTop = true;

	[JsonProperty("DestroyObjectsOutOfBoundsLeft")]
	public bool destroyObjectsOutOfBoundsLeft = true;

	[JsonProperty("DestroyObjectsOutOfBoundsRight")]
	public bool destroyObjectsOutOfBoundsRight = true;

	[JsonProperty("CollideObjectsOutOfBoundsBottom")]
	public bool collideObjectsOutOfBoundsBottom = true;

	[JsonProperty("CollideObjectsOutOfBoundsTop")]
	public bool collideObjectsOutOfBoundsTop = true;

	[JsonProperty("CollideObjectsOutOfBoundsLeft")]
	public bool collideObjectsOutOfBoundsLeft = true;

	[JsonProperty("CollideObjectsOutOfBoundsRight")]
	public bool collideObjectsOutOfBoundsRight = true;

	/// <summary>
	/// Filled only through the creation and destruction events; holds the StandardObject of each
	/// object that has a Rigidbody2D.
	/// </summary>
	[HideInInspector]
	public List<StandardObject> objects;

	private Map map;

	private void Awake()
	{
		map = GetComponent<Map>();
		objects = new List<StandardObject>();
		EventAggregator.AddListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
		EventAggregator.AddListener(EventAggregator.Events.StandardObjectDestroyed, OnDestroyedGameObject);
	}

	private void OnDestroy()
	{
		EventAggregator.RemoveListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
		EventAggregator.RemoveListener(EventAggregator.Events.StandardObjectDestroyed, OnDestroyedGameObject);
	}

	private void FixedUpdate()
	{
		// Skipped while a level change is under way, and while the bounds are near empty as after
		// Map.Clear, when every object would count as outside.
		if (!GamesCycle.ChangingLevel && map != null && map.bounds.size.sqrMagnitude > 0.1f)
		{
			Master_DestroyObjectsOutOfBounds();
		}
	}

	private void Master_DestroyObjectsOutOfBounds()
	{
		foreach (StandardObject standardObject in objects)
		{
			// Only root objects that are not dead and have net set are handled.
			if (standardObject.transform.parent == null && !standardObject.Dead && standardObject.net && !map.bounds.Contains(standardObject.Center))
			{
				// Vertical and horizontal sides are checked separately, so an escape past a corner
				// clamps both axes. The else-if handles at most one vertical side per step.
				if (standardObject.Center.y < map.bounds.min.y && collideObjectsOutOfBoundsBottom)
				{
					Vector3 position = standardObject.transform.position;
					position.y = map.bounds.min.y;
					standardObject.transform.position = position;
					Rigidbody2D body = standardObject.GetComponent<Rigidbody2D>();
					body.velocity = new Vector2(body.velocity.x, 0f);
				}
				else if (standardObject.Center.y > map.bounds.max.y && collideObjectsOutOfBoundsTop)
				{
					Vector3 position2 = standardObject.transform.position;
					position2.y = map.bounds.max.y;
					standardObject.transform.position = position2;
					Rigidbody2D body = standardObject.GetComponent<Rigidbody2D>();
					body.velocity = new Vector2(body.velocity.x, 0f);
				}
				if (standardObject.Center.x < map.bounds.min.x && collideObjectsOutOfBoundsLeft)
				{
					Vector3 position3 = standardObject.transform.position;
					position3.x = map.bounds.min.x;
					standardObject.transform.position = position3;
					Rigidbody2D body = standardObject.GetComponent<Rigidbody2D>();
					body.velocity = new Vector2(0f, body.velocity.y);
				}
				else if (standardObject.Center.x > map.bounds.max.x && collideObjectsOutOfBoundsRight)
				{
					Vector3 position4 = standardObject.transform.position;
					position4.x = map.bounds.max.x;
					standardObject.transform.position = position4;
					Rigidbody2D body = standardObject.GetComponent<Rigidbody2D>();
					body.velocity = new Vector2(0f, body.velocity.y);
				}
				// Destruction is tested against Center after any clamp above.
				if ((standardObject.Center.y < map.bounds.min.y && destroyObjectsOutOfBoundsBottom) || (standardObject.Center.y > map.bounds.max.y && destroyObjectsOutOfBoundsTop) || (standardObject.Center.x > map.bounds.max.x && destroyObjectsOutOfBoundsRight) || (standardObject.Center.x < map.bounds.min.x && destroyObjectsOutOfBoundsLeft))
				{
					standardObject.Master_DeathAndDestroy();
					// On a client with a RigidbodyPump the pump is reverted after the death call;
					// otherwise the escape is logged.
					if (!Net.IsServer && standardObject.GetComponent<RigidbodyPump>())
					{
						standardObject.GetComponent<RigidbodyPump>().Revert();
					}
					else
					{
						Global.DebugLog(standardObject.gameObject.name + " out of bounds " + standardObject.Center);
					}
				}
			}
		}
	}

	private bool ShouldBoundHandle(GameObject go)
	{
		// Uses Unity's object truthiness: true when a Rigidbody2D is attached.
		return go.GetComponent<Rigidbody2D>();
	}

	public void OnCreateGameObject(IGameEvent ev)
	{
		// The this != null test uses Unity's destroyed-object comparison, so events that arrive
		// after this component is destroyed are ignored.
		if (this != null && ShouldBoundHandle(ev.Sender))
		{
			objects.Add(ev.Sender.GetComponent<StandardObject>());
		}
	}

	public void OnDestroyedGameObject(IGameEvent ev)
	{
		if (this != null && ShouldBoundHandle(ev.Sender))
		{
			objects.Remove(ev.Sender.GetComponent<StandardObject>());
		}
	}
}
